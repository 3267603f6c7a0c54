/*
 * Tests PortfoliosPageViewModel and PortfolioDataBuilder against a real workspace store. Stored
 * children, portraits, photos and notes are turned into generated pages, and a child with no
 * materials keeps the placeholders. The page creates, reopens and deletes portfolios, and a
 * portfolio kept after its child is deleted is listed as retained. Switching to another workspace
 * while the portfolios page is shown reloads its children.
 */
using Avalonia.Headless.XUnit;
using RazvojnaMapa.Application.Documentation;
using RazvojnaMapa.Application.Portfolios;
using RazvojnaMapa.Application.Updates;
using RazvojnaMapa.Application.Workspaces;
using RazvojnaMapa.Desktop.Navigation;
using RazvojnaMapa.Desktop.Portfolio;
using RazvojnaMapa.Desktop.ViewModels;
using RazvojnaMapa.Desktop.ViewModels.Pages;
using RazvojnaMapa.Desktop.ViewModels.Workspace;
using RazvojnaMapa.Infrastructure.Workspaces;

namespace RazvojnaMapa.Tests;

public sealed class PortfoliosPageTests : IAsyncLifetime
{
    private static readonly DateOnly Today = new(2026, 5, 20);
    private readonly TestWorkspace _test = new("portfolios", () => Today);

    private WorkspaceViewModel Workspace => _test.Workspace;

    private WorkspaceStore Store => _test.Store;

    public async ValueTask InitializeAsync() => await _test.OpenAsync("2025./2026.");

    public ValueTask DisposeAsync()
    {
        _test.Dispose();
        return ValueTask.CompletedTask;
    }

    [Fact]
    public async Task ChildWithMaterialsFillsThePages()
    {
        var child = await SaveChildAsync("Ana", "Horvat");
        // The portrait is set apart from the materials and is expected as a Media source, not as a
        // material.
        await Store.SetPortraitAsync(child.Id, Photo("portret.jpg", 3));
        var photos = await Store.AddFilesAsync([Photo("kula.jpg", 1), Photo("vrt.jpg", 2)]);
        var note = await Store.AddNoteAsync("Ana broji do dvadeset.");
        // Tagging both photos and the note with the child is what puts them into the child's
        // portfolio data.
        await Store.AddTagsAsync([.. photos, note], [], [child.Id]);

        var document = await GenerateAsync(child);

        var texts = Elements<TextElement>(document).Select(text => text.Text).ToList();
        Assert.Contains("Ana Horvat", texts);
        Assert.Contains("Skupina Leptirići", texts);
        Assert.Contains("Ana broji do dvadeset.", texts);
        var images = Elements<ImageElement>(document).ToList();
        Assert.All(images.Where(image => image.Binding?.Path == "child.portrait"),
            image => Assert.Equal(ImageSourceKind.Media, image.Source!.Kind));
        // Exactly the two tagged photos appear among the placed material ids.
        Assert.Equal(photos.Order(), images.Select(image => image.Source?.MaterialId).OfType<Guid>().Distinct().Order());
    }

    [Fact]
    public async Task ChildWithoutMaterialsKeepsThePlaceholders()
    {
        var child = await SaveChildAsync("Luka", "Babić");

        var document = await GenerateAsync(child);

        Assert.Contains("Luka Babić", Elements<TextElement>(document).Select(text => text.Text));
        var images = Elements<ImageElement>(document).Where(image => image.Binding is not null).ToList();
        Assert.All(images, image => Assert.Null(image.Source));
        // Without a portrait, the portrait slots show the initials.
        Assert.All(images.Where(image => image.Binding!.Path == "child.portrait"), image => Assert.Equal("LB", image.Fallback));
        Assert.All(images.Where(image => image.Binding!.Path == "photo"), image => Assert.NotNull(image.Placeholder));
    }

    [Fact]
    public async Task PortfolioIsCreatedOpenedAndDeletedOnThePage()
    {
        var child = await SaveChildAsync("Ana", "Horvat");
        var page = NewPage();
        _ = page.LoadAsync();   // as navigating to the page does, before the Children page's open-portfolios
        await page.ShowChildAsync(child.Id);
        Assert.Equal(child.Id, page.SelectedChild!.Details.Id);

        // Creating a portfolio opens the editor on it and lists it once for the child.
        await page.CreateCommand.ExecuteAsync(null);
        var created = page.Editor!.Document;
        Assert.Equal(child.Id, created.Subject.ChildId);
        Assert.Equal(created.Id, Assert.Single(page.Portfolios).Summary.Id);

        // Showing the child again closes the editor and returns to the list.
        await page.ShowChildAsync(child.Id);
        Assert.Null(page.Editor);
        var item = Assert.Single(page.Portfolios);
        await item.OpenCommand.ExecuteAsync(null);
        Assert.Equal(created.Id, page.Editor!.Document.Id);

        // Deleting takes two steps: the item is marked pending, then the deletion is confirmed.
        item.DeletePending = true;
        await item.ConfirmDeleteCommand.ExecuteAsync(null);
        Assert.Empty(page.Portfolios);
        Assert.Empty(await Store.Portfolios.GetPortfoliosAsync());
    }

    [Fact]
    public async Task DeletedChildsKeptPortfolioIsRetained()
    {
        var child = await SaveChildAsync("Ana", "Horvat");
        var page = NewPage();
        await page.ShowChildAsync(child.Id);
        await page.CreateCommand.ExecuteAsync(null);

        // The child is removed but its portfolios are kept.
        await Store.DeleteChildAsync(child.Id, deletePortfolios: false);
        await page.LoadAsync();

        Assert.Empty(page.Children);
        // The kept portfolio moves to Retained once the page reloads.
        Assert.Equal(page.Editor!.Document.Id, Assert.Single(page.Retained).Summary.Id);
    }

    [AvaloniaFact]
    public async Task AnotherWorkspaceOpenedOnThePortfoliosPageIsLoaded()
    {
        // The shell needs an update view model; the scripted updater and fake shutdown keep
        // updates out of the test.
        using var coordinator = new UpdateCoordinator(new UpdateViewTests.ScriptedUpdater(), new UpdateTests.FakeShutdown());
        var shell = new MainWindowViewModel(new("1.0.0", null), new UpdateViewModel(coordinator), Workspace);
        shell.NavigateTo(NavigationDestination.Portfolios);

        var other = (await _test.Manager.CreateAsync(Path.Combine(_test.Root, "Documents", "other"),
            new WorkspaceSetup("Dječji vrtić Zvjezdica", "Sovice", new("2025/2026", new(2025, 9, 1), new(2026, 8, 31))))).Store!;
        await other.SaveChildAsync(new ChildDetails(Guid.Empty, "Ana", "Horvat", new(2021, 3, 4), new(2025, 9, 1), null, []));
        // Adopt switches the shared workspace view model to the new store while the portfolios
        // page is current.
        Workspace.Adopt(other, await other.GetMasterDataAsync());

        var page = Assert.IsType<PortfoliosPageViewModel>(shell.CurrentPage);
        // Loading is awaited so the reload that the switch started has finished before the
        // children are checked.
        await page.Loading;
        Assert.Equal("Ana Horvat", Assert.Single(page.Children).Name);
    }

    private PortfoliosPageViewModel NewPage() =>
        new(NavigationCatalog.Get(NavigationDestination.Portfolios), Workspace, () => Today);

    private Task<ChildDetails> SaveChildAsync(string first, string last) =>
        Store.SaveChildAsync(new ChildDetails(Guid.Empty, first, last, new(2021, 3, 4), new(2025, 9, 1), null, []));

    private async Task<PortfolioDocument> GenerateAsync(ChildDetails child)
    {
        var template = PortfolioContent.Library.Portfolios["wellevel.portfolio.story"];
        // The data comes from the store through PortfolioDataBuilder, unlike the hand-built data
        // in the generation tests.
        var data = await PortfolioDataBuilder.BuildAsync(Store, Workspace.MasterData!, child, template, "hr-HR", Today);
        return new PortfolioGenerator(PortfolioContent.Library).Generate(template, template.Theme, data, "hr-HR", DateTimeOffset.Now);
    }

    private static IEnumerable<T> Elements<T>(PortfolioDocument document) where T : PageElement =>
        document.Pages.SelectMany(page => page.Elements).OfType<T>().Where(element => element.Visible);

    /// <summary>
    /// The seed varies the 64 bytes (index × seed), so each photo has different content.
    /// </summary>
    private static CaptureFile Photo(string name, byte seed) =>
        new(name, MaterialKind.Photo, () => new MemoryStream([.. Enumerable.Range(0, 64).Select(index => (byte)(index * seed))]));
}
