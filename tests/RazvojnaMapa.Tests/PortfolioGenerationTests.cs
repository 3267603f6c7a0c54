/*
 * Tests PortfolioGenerator on the story template without any workspace. The template library is
 * loaded once from the content folder found above the test output, and PortfolioData is built by
 * hand. The tests check page order, texts and images bound to child data, placeholders and
 * initials when data is missing, and an extra gallery page holding photos that do not fit.
 */
using RazvojnaMapa.Application.Portfolios;

namespace RazvojnaMapa.Tests;

public sealed class PortfolioGenerationTests
{
    /// <summary>
    /// The library is loaded once for the class, from the single content root found below.
    /// </summary>
    private static readonly TemplateLibrary Library = TemplateLibrary.Load([(ContentRoot(), true)]);

    // The content that ships beside the program, found upward from the test output.
    private static string ContentRoot()
    {
        // Parent folders are walked up to the root, and the search throws if none holds the
        // content folder.
        for (var folder = new DirectoryInfo(AppContext.BaseDirectory); folder is not null; folder = folder.Parent)
        {
            var root = Path.Combine(folder.FullName, "003_RazvojnaMapaDesktop", "PortfolioContent");
            if (Directory.Exists(root)) return root;
        }
        throw new DirectoryNotFoundException("003_RazvojnaMapaDesktop/PortfolioContent");
    }

    private static PortfolioData Child(ImageSource? portrait, IReadOnlyList<PortfolioPhoto> photos, IReadOnlyList<PortfolioNote> notes) => new(
        new PortfolioSubject(Guid.NewGuid(), "Ana Kovač"),
        new ChildFacts("Ana", "Kovač", new DateOnly(2021, 3, 4), new DateOnly(2024, 9, 1)),
        new PeriodReference(Guid.NewGuid(), "2025./2026.", new DateOnly(2025, 9, 1), new DateOnly(2026, 8, 31), "Leptirići", "", "Dječji vrtić Sunce"),
        "", ["Marija Horvat"], portrait, photos, notes, [], new DateOnly(2026, 5, 20));

    private static PortfolioPhoto Photo(string hash) =>
        new(new ImageSource(ImageSourceKind.Material, hash, Guid.NewGuid(), null, 1600, 1200), new DateOnly(2026, 3, 2), "Gradimo toranj.");

    private static PortfolioDocument Generate(PortfolioData data)
    {
        var template = Library.Portfolios["wellevel.portfolio.story"];
        return new PortfolioGenerator(Library).Generate(template, template.Theme, data, "hr-HR", DateTimeOffset.Now);
    }

    /// <summary>
    /// Only visible elements count, so template slots that the generator hides are ignored.
    /// </summary>
    private static IEnumerable<T> Visible<T>(PortfolioDocument document) where T : PageElement =>
        document.Pages.SelectMany(page => page.Elements).OfType<T>().Where(element => element.Visible);

    [Fact]
    public void ChildWithMaterialsIsShownOnThePages()
    {
        var portrait = new ImageSource(ImageSourceKind.Media, "portrait", PixelWidth: 400, PixelHeight: 400);
        var photo = Photo("photo1");
        var note = new PortfolioNote(Guid.NewGuid(), new DateOnly(2026, 4, 1), "Ana broji do dvadeset.");

        var document = Generate(Child(portrait, [photo], [note]));

        Assert.Equal("Ana Kovač – Moja godina", document.Title);
        // One photo and one note give no gallery page.
        Assert.Equal(["mraz.story.cover", "mraz.story.about", "mraz.story.photos", "mraz.story.notes", "mraz.story.closing"],
            document.Pages.Select(page => page.Template!.Id));
        var texts = Visible<TextElement>(document).Select(text => text.Text).ToList();
        Assert.Contains("Ana Kovač", texts);
        Assert.Contains("Skupina Leptirići", texts);
        Assert.Contains("Gradimo toranj.", texts);
        // The note text is labelled with the note's material id in "N" format, 32 hex digits
        // without hyphens.
        Assert.Equal(note.MaterialId.ToString("N"), Assert.Single(Visible<TextElement>(document), text => text.Text == note.Text).Label);
        // The first note slot is filled, so only the second one keeps its placeholder.
        Assert.Single(texts, text => text == "Prostor za bilješku odgojitelja.");
        var images = Visible<ImageElement>(document).ToList();
        // Every image bound to child.portrait shows the given portrait.
        Assert.All(images.Where(image => image.Binding?.Path == "child.portrait"), image => Assert.Equal(portrait, image.Source));
        Assert.Single(images, image => image.Source == photo.Source);
        // The cover background is resolved through the theme to a resource whose file must exist.
        var background = document.Pages[0].Background.Image!.ResourceId;
        Assert.True(File.Exists(Library.Resources[TemplateLibrary.ResolveResource(background, document.Theme)!].Path));
    }

    [Fact]
    public void ChildWithoutMaterialsShowsThePlaceholders()
    {
        var document = Generate(Child(null, [], []));

        var images = Visible<ImageElement>(document).ToList();
        Assert.All(images.Where(image => image.Binding?.Path == "child.portrait"), image =>
        {
            Assert.Null(image.Source);
            // The fallback takes the initials of the first and last name.
            Assert.Equal("AK", image.Fallback);
        });
        var photos = images.Where(image => image.Binding?.Path == "photo").ToList();
        // The story template has two photo slots, and both keep their placeholder text.
        Assert.Equal(2, photos.Count);
        Assert.All(photos, image => Assert.Equal("Ovdje stavite fotografiju djeteta", image.Placeholder));
        Assert.All(photos, image => Assert.Null(image.Source));
        var texts = Visible<TextElement>(document).Select(text => text.Text).ToList();
        Assert.Contains("Ana Kovač", texts);
        Assert.Equal(2, texts.Count(text => text == "Prostor za bilješku odgojitelja."));
        // Photo captions are hidden when there are no photos to caption.
        Assert.DoesNotContain(Visible<TextElement>(document), text => text.Binding?.Path == "photo.caption");
    }

    [Fact]
    public void GalleryPageFollowsOnlyWhilePhotosRemain()
    {
        var photos = new[] { Photo("a"), Photo("b"), Photo("c") };

        var document = Generate(Child(null, photos, []));

        // With three photos, two fill the photos page and the third starts one gallery page.
        var gallery = Assert.Single(document.Pages, page => page.Template!.Id == "mraz.story.gallery");
        var placed = gallery.Elements.OfType<ImageElement>().Where(image => image.Binding?.Path == "photo").ToList();
        Assert.Equal(photos[2].Source, placed[0].Source);
        // The third photo fills the first gallery slot; the remaining slots stay empty.
        Assert.All(placed.Skip(1), image => Assert.Null(image.Source));
    }
}
