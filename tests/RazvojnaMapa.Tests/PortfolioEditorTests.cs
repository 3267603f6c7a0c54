/*
 * Headless Avalonia tests of PortfolioEditorViewModel working on a portfolio that
 * PortfoliosPageViewModel creates in a real workspace. They cover adding, moving and deleting
 * pages and switching themes, and dragging a page in the scrolled thumbnail list. They also cover
 * placing, snapping, arranging and layering elements, and styling text, shapes and images. Undo
 * and redo, PDF export of a page range, and hex colour validation are tested as well. Each test
 * starts from OpenAsync, which stores a child and a tagged photo and creates the portfolio.
 * FlushAsync or BackCommand writes the document out so the store can be compared against it.
 */
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using RazvojnaMapa.Application.Documentation;
using RazvojnaMapa.Application.Portfolios;
using RazvojnaMapa.Application.Workspaces;
using RazvojnaMapa.Desktop.Navigation;
using RazvojnaMapa.Desktop.Portfolio;
using RazvojnaMapa.Desktop.ViewModels.Pages;
using RazvojnaMapa.Desktop.ViewModels.Workspace;
using RazvojnaMapa.Desktop.Views.Pages;
using RazvojnaMapa.Infrastructure.Workspaces;
using SkiaSharp;

namespace RazvojnaMapa.Tests;

// The editor on a portfolio made by the portfolios page, in a real workspace.
public sealed class PortfolioEditorTests : IAsyncLifetime
{
    private static readonly DateOnly Today = new(2026, 5, 20);
    /// <summary>
    /// The fixed date is the workspace clock, so the results do not depend on when the tests run.
    /// </summary>
    private readonly TestWorkspace _test = new("editor", () => Today);

    private WorkspaceViewModel Workspace => _test.Workspace;

    private WorkspaceStore Store => _test.Store;

    /// <summary>
    /// Each test gets a workspace opened for the named school year.
    /// </summary>
    public async ValueTask InitializeAsync() => await _test.OpenAsync("2025./2026.");

    public ValueTask DisposeAsync()
    {
        _test.Dispose();
        return ValueTask.CompletedTask;
    }

    [AvaloniaFact]
    public async Task PagesAreAddedDuplicatedMovedRenamedAndDeleted()
    {
        var editor = await OpenAsync();
        var count = editor.Document.Pages.Count;

        // The first template adds an empty page, inserted after the selected first page and
        // selected itself.
        await editor.AddPageCommand.ExecuteAsync(editor.PageTemplates[0]);
        Assert.Equal(2, editor.SelectedPage!.Number);
        Assert.Empty(editor.CurrentPage!.Elements);
        // The closing template lands at index 2, right after the page just added.
        await editor.AddPageCommand.ExecuteAsync(editor.PageTemplates.First(choice => choice.Template?.Id == "mraz.story.closing"));
        Assert.Equal("mraz.story.closing", editor.Document.Pages[2].Template!.Id);
        // Duplicate adds one page and delete removes one, so together with the two adds the net
        // change is +2.
        await editor.DuplicateCommand.ExecuteAsync(null);
        await editor.MoveUpCommand.ExecuteAsync(null);
        editor.PageName = "Kraj";
        await editor.DeletePageCommand.ExecuteAsync(null);

        Assert.Equal(count + 2, editor.Document.Pages.Count);
        // The generated portfolio's last page carries the closing template; dropping it at index 0
        // moves it to the front.
        await editor.MovePageAsync(editor.Pages[^1], 0);
        Assert.Equal("mraz.story.closing", editor.Document.Pages[0].Template!.Id);
        await editor.FlushAsync();
        Assert.Equal(count + 2, (await Store.Portfolios.GetPortfolioAsync(editor.Document.Id))!.Pages.Count);

        var current = editor.SelectedPage!.Number;
        // Changing the theme must keep the selected page and re-resolve theme tokens such as
        // "@paper".
        editor.SelectedTheme = editor.Themes.First(choice => choice.Id == "wellevel.theme.meadow");
        Assert.Equal(current, editor.SelectedPage!.Number);
        Assert.Equal("#FAFDF7", editor.PageColors.First(choice => choice.Value == "@paper").Hex);
        var heading = editor.Document.Pages.SelectMany(page => page.Elements).OfType<TextElement>().First(text => text.Style == "heading");
        // The page background and the heading colour are resolved through the new theme rather
        // than stored as fixed colours.
        Assert.Equal("#FAFDF7", ColorValue.Resolve(editor.CurrentPage!.Background.Color, editor.CurrentPage, editor.Theme));
        Assert.Equal("#4F8A4B", StyleResolver.Resolve(heading, null, editor.Theme).Color);
        Assert.All(editor.Pages, item => Assert.Equal("wellevel.theme.meadow", item.Theme.Id));
        await editor.FlushAsync();
        Assert.Equal("wellevel.theme.meadow", (await Store.Portfolios.GetPortfolioAsync(editor.Document.Id))!.Theme.Id);
    }

    [AvaloniaFact]
    public async Task APageDraggedInTheScrolledPageListLandsWhereItIsDropped()
    {
        var editor = await OpenAsync();
        var view = new PortfolioEditorView { DataContext = editor };
        // A 600-pixel window is too short for every thumbnail, so selecting the last page scrolls
        // the list, which the next assertion checks.
        var window = new Window { Width = 1200, Height = 600, Content = view };
        window.Show();
        var dragged = editor.Pages[^1];
        editor.SelectedPage = dragged;
        Dispatcher.UIThread.RunJobs();
        Assert.True(view.Thumbnails.Scroll!.Offset.Y > 0);
        // Row centres are converted into window coordinates because the headless mouse events take
        // window positions.
        Point Centre(PortfolioPageItem item)
        {
            var row = view.Thumbnails.ContainerFromItem(item)!;
            return row.TranslatePoint(new Point(row.Bounds.Width / 2, row.Bounds.Height / 2), window)!.Value;
        }
        var (from, to) = (Centre(dragged), Centre(editor.Pages[^2]));

        window.MouseDown(from, MouseButton.Left);
        // The pointer passes a midpoint before the target, so the move reaches the target through
        // an intermediate position.
        window.MouseMove(new Point(from.X, (from.Y + to.Y) / 2), RawInputModifiers.LeftMouseButton);
        window.MouseMove(to, RawInputModifiers.LeftMouseButton);
        window.MouseUp(to, MouseButton.Left);
        await editor.FlushAsync();

        // Dropping on the second-to-last row puts the dragged page at that index, which shows the
        // scroll offset was accounted for.
        Assert.Equal(dragged.Page.Id, editor.Document.Pages[^2].Id);
        window.Close();
    }

    [AvaloniaFact]
    public async Task ElementsAreAddedEditedArrangedAndLayered()
    {
        var editor = await OpenAsync();
        await editor.AddPageCommand.ExecuteAsync(editor.PageTemplates[0]);
        var page = editor.CurrentPage!;

        editor.AddTextCommand.Execute(null);
        Assert.True(editor.IsEditingText);
        editor.EditingDraft = "Gradimo toranj.";
        // Committing the draft creates the text element, the only element on the new page.
        editor.CommitTextEditing();
        var text = Assert.IsType<TextElement>(Assert.Single(page.Elements));
        Assert.Equal("Gradimo toranj.", text.Text);

        editor.AddShapeCommand.Execute(ShapeKind.Ellipse);
        // An 800×600 material with an empty stream is enough for placement, which uses only its
        // size.
        var photo = new EditorMaterial(new ImageSource(ImageSourceKind.Material, "ab", Guid.NewGuid(), null, 800, 600), "", () => Stream.Null);
        editor.ClearSelectionCommand.Execute(null);
        // The drop point becomes the image centre, as the next assertion checks.
        editor.Drop(photo, 40, 60);
        var image = Assert.IsType<ImageElement>(page.Elements[^1]);
        Assert.Equal((40d, 60d), (image.X + image.Width / 2, image.Y + image.Height / 2));

        // A drag near the page's centre snaps onto it, with its guide, and is one undo step.
        var undo = editor.UndoCount;
        // Snap takes a 63.5-unit horizontal move with a tolerance of 2 and returns the adjusted dx
        // and the guides shown.
        var (dx, _, guides) = PortfolioEditing.Snap(page, PortfolioEditing.BoxOf(image), [image.Id], 63.5, 0, 2);
        // Changes between BeginGesture and EndGesture count as one undo step.
        editor.BeginGesture();
        image.X += dx;
        editor.GestureChanged();
        editor.EndGesture();
        Assert.Equal(page.Width / 2, image.X + image.Width / 2, 3);
        Assert.Contains(new SnapGuide(true, page.Width / 2), guides);
        Assert.Equal(undo + 1, editor.UndoCount);

        editor.Nudge(0, 5);
        editor.CopyCommand.Execute(null);
        editor.PasteCommand.Execute(null);
        // Text, ellipse, image and the pasted copy make four elements.
        Assert.Equal(4, page.Elements.Count);
        editor.SelectAllCommand.Execute(null);
        editor.AlignCommand.Execute(AlignMode.Left);
        // After aligning left, every element shares one visual left edge.
        Assert.Single(page.Elements.Select(element => PortfolioEditing.VisualBounds(element).X).Distinct());
        editor.Select(text);
        editor.SendToBackCommand.Execute(null);
        Assert.Same(text, page.Elements[0]);

        var layer = editor.Layers.Single(item => item.Element == text);
        layer.ToggleLockCommand.Execute(null);
        layer.StartRenameCommand.Execute(null);
        layer.EditName = "Naslov";
        layer.CommitRenameCommand.Execute(null);
        // The first layer item is the pasted copy, the element left on top after the text is sent
        // to the back.
        var copy = editor.Layers[0].Element;
        editor.Layers[0].ToggleVisibleCommand.Execute(null);
        Assert.True(text.Locked);
        Assert.Equal("Naslov", text.Label);
        Assert.False(copy.Visible);
        editor.SelectAllCommand.Execute(null);
        editor.DeleteElementsCommand.Execute(null);
        // Only the locked text and the hidden copy remain after select-all and delete.
        Assert.Equal(new[] { text, copy }, page.Elements);
    }

    [AvaloniaFact]
    public async Task TextImageAndShapeAreStyled()
    {
        var editor = await OpenAsync();
        await editor.AddPageCommand.ExecuteAsync(editor.PageTemplates[0]);
        editor.AddTextCommand.Execute(null);
        editor.EditingDraft = "Ana";
        editor.CommitTextEditing();
        var text = (TextElement)editor.Primary!;

        editor.TextFont = "Georgia";
        editor.TextFontSize = 20;
        editor.TextBold = editor.TextItalic = editor.TextUnderline = true;
        editor.AlignRight = true;
        // The colour is stored as the "@accent" token, so it follows the theme.
        editor.SetTextColorCommand.Execute(editor.TextColors.First(color => color.Value == "@accent"));
        Assert.Equal(("Georgia", 20d, true, true, true), (text.FontFamily, text.FontSize, text.Bold, text.Italic, text.Underline));
        Assert.Equal((HorizontalAlign.Right, "@accent"), (text.Align, text.Color));
        editor.TextColorEditor.OpenCommand.Execute(null);
        // Hex text without '#' is accepted and stored with it.
        editor.TextColorEditor.HexText = "336699";
        Assert.Equal("#336699", text.Color);

        editor.AddShapeCommand.Execute(ShapeKind.Rectangle);
        var shape = (ShapeElement)editor.Primary!;
        // The first shape colour choice leaves the fill null.
        editor.SetFillCommand.Execute(editor.ShapeColors[0]);
        editor.StrokeWidth = 2;
        // A non-zero corner radius turns the rectangle into a RoundedRectangle.
        editor.ShapeCorner = 4;
        Assert.Equal((null, 2d, 4d, ShapeKind.RoundedRectangle), (shape.Fill, shape.StrokeWidth, shape.CornerRadius, shape.Shape));

        editor.PlaceImage(new ImageSource(ImageSourceKind.Material, "ab", Guid.NewGuid(), null, 800, 600), 4d / 3);
        var image = (ImageElement)editor.Primary!;
        editor.ImageFill = true;
        // A crop zoom of 2 gives a crop width of 1/2, and ImageFill switches the fit to Cover.
        editor.CropZoom = 2;
        editor.ImageCorner = 10;
        Assert.Equal((ImageFit.Cover, 0.5, 10d), (image.Fit, image.Crop.Width, image.CornerRadius));
    }

    [AvaloniaFact]
    public async Task UndoAndRedoStepThroughChangesAndTheDocumentIsSavedAsLeft()
    {
        var editor = await OpenAsync();
        var pages = editor.Document.Pages.Count;
        await editor.AddPageCommand.ExecuteAsync(editor.PageTemplates[0]);
        editor.AddShapeCommand.Execute(ShapeKind.Ellipse);
        editor.ElementX = 12;
        // The two X edits make one undo step. After three undos the page count is back to the
        // start: the X edits, the shape, then the page.
        editor.ElementX = 13;

        editor.UndoCommand.Execute(null);
        Assert.Single(editor.CurrentPage!.Elements);
        Assert.NotEqual(13, editor.CurrentPage.Elements[0].X);
        editor.UndoCommand.Execute(null);
        editor.UndoCommand.Execute(null);
        Assert.Equal(pages, editor.Document.Pages.Count);
        editor.RedoCommand.Execute(null);
        editor.RedoCommand.Execute(null);
        Assert.Equal(pages + 1, editor.Document.Pages.Count);
        Assert.Single(editor.CurrentPage!.Elements);

        // Back saves the document; the stored copy must serialize exactly like the one in the
        // editor.
        await editor.BackCommand.ExecuteAsync(null);
        var saved = (await Store.Portfolios.GetPortfolioAsync(editor.Document.Id))!;
        Assert.Equal(PortfolioJson.Serialize(editor.Document), PortfolioJson.Serialize(saved));
    }

    [AvaloniaFact]
    public async Task PdfHasTheChosenPages()
    {
        var editor = await OpenAsync();
        var path = Path.Combine(_test.Root, "portfolio.pdf");
        editor.Scope = ExportScope.Range;
        editor.RangeText = "1-2";

        await editor.ExportToAsync(path, editor.SelectedPages()!);

        Assert.False(editor.OutputFailed);
        Assert.Equal(path, editor.ExportResultPath);
        // The PDF is read as Latin-1 text and page objects are counted. \b keeps /Pages from
        // matching, so the range "1-2" gives 2.
        Assert.Equal(2, Regex.Matches(File.ReadAllText(path, System.Text.Encoding.Latin1), @"/Type\s*/Page\b").Count);
    }

    [AvaloniaFact]
    public async Task RangePastTheLastPageIsRefused()
    {
        var editor = await OpenAsync();
        editor.Scope = ExportScope.Range;

        // The range ends one page past the last page.
        editor.RangeText = $"2-{editor.Document.Pages.Count + 1}";

        Assert.False(editor.RangeValid);
        Assert.False(editor.CanStartExport);
        Assert.Null(editor.SelectedPages());
        Assert.Equal(editor.Text.ExportRangeInvalid, editor.SelectedPagesText);
    }

    [AvaloniaFact]
    public async Task BadHexIsInvalidAndChangesNothing()
    {
        var editor = await OpenAsync();
        editor.AddTextCommand.Execute(null);
        editor.EditingDraft = "Ana";
        editor.CommitTextEditing();
        var text = (TextElement)editor.Primary!;
        var undo = editor.UndoCount;

        // 'G' is not a hex digit, so the colour stays unset and no undo step is recorded.
        editor.TextColorEditor.HexText = "#12G";

        Assert.False(editor.TextColorEditor.IsHexValid);
        Assert.Null(text.Color);
        Assert.Equal(undo, editor.UndoCount);
    }

    // The child, a photo, and the portfolio as the page creates it; the editor it opens.
    private async Task<PortfolioEditorViewModel> OpenAsync()
    {
        // Guid.Empty marks a new child; the store assigns its id and returns it.
        var child = await Store.SaveChildAsync(new ChildDetails(Guid.Empty, "Ana", "Horvat", new(2021, 3, 4), new(2025, 9, 1), null, []));
        var photos = await Store.AddFilesAsync([new CaptureFile("kula.jpg", MaterialKind.Photo, () => new MemoryStream(Jpeg()))]);
        // Tagging the photo with the child makes it part of that child's portfolio data.
        await Store.AddTagsAsync(photos, [], [child.Id]);
        var page = new PortfoliosPageViewModel(NavigationCatalog.Get(NavigationDestination.Portfolios), Workspace, () => Today);
        await page.ShowChildAsync(child.Id);
        await page.CreateCommand.ExecuteAsync(null);
        // CreateCommand opens the editor on the new portfolio.
        return page.Editor!;
    }

    private static byte[] Jpeg()
    {
        // An 80×60 solid-colour bitmap is encoded as JPEG with quality 80, giving real image bytes
        // for the store.
        using var bitmap = new SKBitmap(80, 60);
        bitmap.Erase(SKColors.SteelBlue);
        return bitmap.Encode(SKEncodedImageFormat.Jpeg, 80).ToArray();
    }
}
