/*
 * Drives the materials page view model on a real workspace opened by TestWorkspace. Files are
 * written into a scratch folder, staged as name-and-opener pairs and imported. Each test then
 * checks cards, filters, selection, tags, the detail view or face review against the page and the
 * store. Gallery preferences are loaded from a Settings folder under the test root in the
 * constructor and reset in Dispose. That way sort and tile size survive a simulated restart within
 * one test but not into the next. Many commands start background reloads, so tests await
 * page.Loading or poll with Until before asserting.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Platform.Storage;
using RazvojnaMapa.Application.Children;
using RazvojnaMapa.Application.Documentation;
using RazvojnaMapa.Application.Workspaces;
using RazvojnaMapa.Desktop.ViewModels.Pages;
using RazvojnaMapa.Desktop.ViewModels.Workspace;
using RazvojnaMapa.Desktop.Views.Pages;
using RazvojnaMapa.Infrastructure.Vision;
using RazvojnaMapa.Infrastructure.Workspaces;
using SkiaSharp;

namespace RazvojnaMapa.Tests;

// The materials page on a real workspace, opened as the program opens it: WorkspaceManager, then WorkspaceViewModel.
public sealed class MaterialsTests : IDisposable
{
    private readonly TestWorkspace _test = new("materials");

    public MaterialsTests() =>
        GalleryPreferences.Load(Directory.CreateDirectory(Path.Combine(_test.Root, "Settings")).FullName);

    public void Dispose()
    {
        GalleryPreferences.Reset();
        _test.Dispose();
    }

    /// <summary>
    /// Opens the workspace only if no store is set yet, so a second call in the same test reuses
    /// it. The optional face view model is attached before RefreshAsync fills the cards.
    /// </summary>
    private async Task<MaterialsPageViewModel> OpenAsync(FaceDetectionViewModel? faces = null)
    {
        if (_test.Workspace.Store is null)
            await _test.OpenAsync();
        // The gallery never decodes here: tests run without a renderer.
        var page = new MaterialsPageViewModel(_test.Workspace, (_, _, _) => Task.FromResult<Stream?>(null)) { Faces = faces };
        await page.RefreshAsync();
        return page;
    }

    /// <summary>
    /// Writes a dark 640 by 480 PNG into the in folder, with the optional white square that the
    /// face test looks for, and returns its path.
    /// </summary>
    private string Photo(string name, bool square = false)
    {
        using var bitmap = new SKBitmap(640, 480);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(new SKColor(30, 30, 30));
            if (square)
                canvas.DrawRect(new SKRect(400, 150, 520, 270), new SKPaint { Color = SKColors.White });
        }
        var path = Path.Combine(Directory.CreateDirectory(Path.Combine(_test.Root, "in")).FullName, name);
        using (var file = File.Create(path))
            bitmap.Encode(file, SKEncodedImageFormat.Png, 100);
        return path;
    }

    private string Document(string name, string text)
    {
        var path = Path.Combine(Directory.CreateDirectory(Path.Combine(_test.Root, "in")).FullName, name);
        File.WriteAllText(path, text);
        return path;
    }

    // As the picker and the drop handler stage them.
    private static List<(string Name, Func<Stream> Open)> Staged(params string[] paths) =>
        [.. paths.Select(path => (Path.GetFileName(path), (Func<Stream>)(() => File.OpenRead(path))))];

    /// <summary>
    /// Saves a child with an empty id; the returned details carry the id the store assigned, which
    /// child tags and card summaries refer to.
    /// </summary>
    private async Task<ChildDetails> ChildAsync(string first) => await _test.Workspace.Store!.SaveChildAsync(
        new ChildDetails(Guid.Empty, first, "Horvat", new(2021, 3, 4), new(2025, 9, 1), null, []));

    /// <summary>
    /// Polls every 25 ms for at most 200 rounds, about five seconds, then asserts the condition, so
    /// a timeout fails the test right here.
    /// </summary>
    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 200 && !done(); i++)
            await Task.Delay(25);
        Assert.True(done());
    }

    /// <summary>
    /// Single requires exactly one card with that title; file names are distinct within each test.
    /// </summary>
    private static MaterialCard Card(MaterialsPageViewModel page, string title) =>
        page.Cards.Single(card => card.Title == title);

    [Fact]
    public async Task ImportedFilesShowAsTilesInRows()
    {
        var page = await OpenAsync();
        Assert.True(page.IsEmpty);

        await page.ImportFilesAsync(Staged(Photo("a.png"), Photo("b.png"), Photo("c.png"), Document("plan.txt", "plan")));

        Assert.Equal(4, page.Total);
        Assert.Equal(3, page.Cards.Count(card => card.IsPhoto));
        Assert.Equal(MaterialKind.Document, Card(page, "plan.txt").Summary.Kind);
        // A width of 3 × 160 + 2 × 8 = 496 with a gap of 8 fits three 160-wide tiles, so the four
        // cards lay out as a row of three and a row of one.
        page.FitColumns(3 * 160 + 2 * 8, 8);
        Assert.Equal(3, page.Columns);
        Assert.Equal([3, 1], page.Rows.Select(row => row.Cards.Count));
    }

    [AvaloniaFact]
    public async Task TwoPhotosDroppedOnThePageAreImported()
    {
        var page = await OpenAsync();
        var view = new MaterialsPageView { DataContext = page };
        var window = new Window { Width = 1100, Height = 800, Content = view };
        window.Show();
        // Each file is wrapped as a storage item from the headless window's provider before it is
        // added to the transfer.
        var drop = new DataTransfer();
        foreach (var path in new[] { Photo("a.png"), Photo("b.png") })
            drop.Add(DataTransferItem.CreateFile((await window.StorageProvider.TryGetFileFromPathAsync(path))!));
        var zone = view.FindControl<Border>("DropZone")!;
        // The drop point is the centre of the DropZone border, translated into window coordinates
        // because DragDrop takes window positions.
        var point = zone.TranslatePoint(new Point(zone.Bounds.Width / 2, zone.Bounds.Height / 2), window)!.Value;

        // DragEnter, then Drop, both offering Copy; the import finishes asynchronously, hence the
        // wait for the total.
        window.DragDrop(point, RawDragEventType.DragEnter, drop, DragDropEffects.Copy);
        window.DragDrop(point, RawDragEventType.Drop, drop, DragDropEffects.Copy);

        await Until(() => page.Total == 2);
        Assert.Equal(["a.png", "b.png"], page.Cards.Where(card => card.IsPhoto).Select(card => card.Title).Order());
        window.Close();
    }

    [Fact]
    public async Task UnreadableOrUnsupportedFileIsSkippedWithItsStatus()
    {
        var page = await OpenAsync();
        // The file is created and then deleted, so its opener fails when the import reads it.
        var gone = Photo("gone.png");
        File.Delete(gone);

        // The missing file and the .xyz document are both skipped and counted in the status (2);
        // only the readable PNG becomes a card.
        await page.ImportFilesAsync(Staged(gone, Document("notes.xyz", "?"), Photo("ok.png")));

        Assert.Equal("ok.png", Assert.Single(page.Cards).Title);
        Assert.Equal(string.Format(page.Text.Culture, page.Text.MaterialsSkippedFormat, 2), page.Status);
    }

    [Fact]
    public async Task NoteIsWrittenEditedAndRedated()
    {
        var page = await OpenAsync();
        page.WriteNoteCommand.Execute(null);
        page.NoteDraft = "Igra u pijesku";
        // Saving closes the composer and yields a single note card.
        await page.SaveNoteCommand.ExecuteAsync(null);
        Assert.False(page.Composing);
        var card = Assert.Single(page.Cards);
        Assert.True(card.IsNote);

        await page.OpenDetailCommand.ExecuteAsync(card);
        page.Detail!.EditText = "Igra u pijesku i vodi";
        // Saving the edited text closes the detail, and the card's preview shows the new text.
        await page.SaveDetailNoteCommand.ExecuteAsync(null);
        Assert.Null(page.Detail);
        Assert.Equal("Igra u pijesku i vodi", Assert.Single(page.Cards).Preview);

        await page.OpenDetailCommand.ExecuteAsync(page.Cards[0]);
        // The new date is applied without any command, so the test polls until the reloaded card
        // shows it.
        page.Detail!.EditDate = new DateTime(2025, 10, 1);
        await Until(() => page.Cards.Count == 1 && page.Cards[0].Summary.Date == new DateOnly(2025, 10, 1));
    }

    [Fact]
    public async Task FiltersNarrowAndClear()
    {
        var page = await OpenAsync();
        var ana = await ChildAsync("Ana");
        // One photo gets the child and a custom tag, the other gets a chosen date, and the
        // document is marked seen, so each filter below picks out a different card.
        await page.ImportFilesAsync(Staged(Photo("kula.png"), Photo("vrt.png"), Document("plan.txt", "plan")));
        var library = _test.Workspace.Store!.Materials;
        var trip = await library.CreateTagAsync("Izlet");
        var kula = Card(page, "kula.png").Id;
        await library.AddTagsAsync([kula], [trip.Id], [ana.Id]);
        await library.SetDateAsync([Card(page, "vrt.png").Id], new DateOnly(2025, 9, 15));
        await library.MarkSeenAsync([Card(page, "plan.txt").Id]);
        await page.RefreshAsync();

        // Selecting a tag starts a reload, which is awaited through page.Loading before the cards
        // are read.
        page.ChildTags.Single(tag => tag.Id == ana.Id).IsSelected = true;
        await page.Loading;
        Assert.Equal(kula, Assert.Single(page.Cards).Id);
        page.ClearFiltersCommand.Execute(null);
        page.CustomTags.Single(tag => tag.Id == trip.Id).IsSelected = true;
        await page.Loading;
        Assert.Equal(kula, Assert.Single(page.Cards).Id);
        Assert.Single(page.ActiveFilters);

        page.ClearFiltersCommand.Execute(null);
        // New only: the seen document drops out, leaving the two photos.
        page.NewOnly = true;
        await page.Loading;
        Assert.Equal(2, page.Cards.Count);
        page.ClearFiltersCommand.Execute(null);
        // Only the redated photo falls inside this range.
        page.FromDate = new DateTime(2025, 9, 1);
        page.ToDate = new DateTime(2025, 9, 30);
        await page.Loading;
        Assert.Equal("vrt.png", Assert.Single(page.Cards).Title);
        page.ClearFiltersCommand.Execute(null);
        // Search is followed by an explicit FilterChanged call before the reload is awaited.
        page.Search = "plan";
        page.FilterChanged();
        await page.Loading;
        Assert.Equal("plan.txt", Assert.Single(page.Cards).Title);

        // Clearing every filter brings back all three cards and turns HasActiveFilters false.
        page.ClearFiltersCommand.Execute(null);
        await page.Loading;
        Assert.Equal(3, page.Cards.Count);
        Assert.False(page.HasActiveFilters);
    }

    [Fact]
    public async Task SortAndTileSizeAreKeptAcrossARestart()
    {
        var page = await OpenAsync();
        // Two separate imports make the second photo the newer one; the captured default order is
        // what the Oldest sort must reverse.
        await page.ImportFilesAsync(Staged(Photo("a.png")));
        await page.ImportFilesAsync(Staged(Photo("b.png")));
        var newest = page.Cards.Select(card => card.Id).ToList();

        page.SelectedSort = page.SortChoices.Single(choice => choice.Sort == MaterialSort.Oldest);
        // IsLarge maps to ThumbnailSize.Large, which is what the restarted page reports.
        page.IsLarge = true;
        Assert.Equal(newest.AsEnumerable().Reverse(), page.Cards.Select(card => card.Id));

        // Reset followed by Load simulates a restart; the new page reads its sort and tile size
        // from the saved preferences.
        GalleryPreferences.Reset();
        GalleryPreferences.Load(Path.Combine(_test.Root, "Settings"));
        var restarted = await OpenAsync();
        Assert.Equal(MaterialSort.Oldest, restarted.Sort);
        Assert.Equal(ThumbnailSize.Large, restarted.ThumbnailSize);
    }

    [Fact]
    public async Task ClickCtrlShiftAndSelectAllSelect()
    {
        var page = await OpenAsync();
        await page.ImportFilesAsync(Staged(Photo("a.png"), Photo("b.png"), Photo("c.png"), Photo("d.png")));
        var cards = page.Cards;
        var changed = new List<string?>();
        cards[0].PropertyChanged += (_, args) => changed.Add(args.PropertyName);

        // A plain click selects the first card and raises IsSelected on it; a toggle click then
        // adds the third card, for a count of 2.
        page.Click(cards[0], toggle: false, range: false);
        Assert.Contains(nameof(MaterialCard.IsSelected), changed);
        page.Click(cards[2], toggle: true, range: false);
        Assert.Equal(2, page.SelectedCount);
        // The range click on the fourth card leaves exactly the third and fourth selected, ordered
        // here by card position. The range click on the first card then selects the first through
        // the third (count 3) and drops the fourth, so both ranges start from the toggled third
        // card.
        page.Click(cards[3], toggle: false, range: true);
        Assert.Equal([cards[2].Id, cards[3].Id], page.SelectedIds.OrderBy(id => cards.ToList().FindIndex(card => card.Id == id)));
        page.Click(cards[0], toggle: false, range: true);
        Assert.Equal(3, page.SelectedCount);
        Assert.False(cards[3].IsSelected);
        // Select all takes all four cards; clearing empties the selection.
        page.SelectAllCommand.Execute(null);
        Assert.Equal(4, page.SelectedCount);
        page.ClearSelectionCommand.Execute(null);
        Assert.False(page.HasSelection);
    }

    [Fact]
    public async Task SelectionIsTaggedUntaggedAndGetsANewTag()
    {
        var page = await OpenAsync();
        var ana = await ChildAsync("Ana");
        await page.ImportFilesAsync(Staged(Photo("a.png"), Photo("b.png")));
        await page.RefreshAsync();
        page.SelectAllCommand.Execute(null);

        // The workspace has one child, so ChildTags holds a single tag. It and a newly created tag
        // are both applied to every selected card.
        await page.AddTagToSelectionCommand.ExecuteAsync(page.ChildTags.Single());
        page.NewTagName = "Izlet";
        await page.CreateTagForSelectionCommand.ExecuteAsync(null);
        Assert.All(page.Cards, card => Assert.Equal([ana.Id], card.Summary.Children));
        var trip = page.CustomTags.Single(tag => tag.Name == "Izlet");
        Assert.All(page.Cards, card => Assert.Equal([trip.Id], card.Summary.Tags));

        // With only the first card selected, removing the custom tag leaves its count at 1, from
        // the other card.
        page.ClearSelectionCommand.Execute(null);
        page.Click(page.Cards[0], toggle: false, range: false);
        await page.RemoveTagFromSelectionCommand.ExecuteAsync(trip);
        Assert.Empty(page.Cards[0].Summary.Tags);
        Assert.Equal(1, page.CustomTags.Single().Count);
    }

    [Fact]
    public async Task BulkChildrenAreAddedToTheSelection()
    {
        var page = await OpenAsync();
        var ana = await ChildAsync("Ana");
        var luka = await ChildAsync("Luka");
        await page.ImportFilesAsync(Staged(Photo("a.png"), Photo("b.png")));
        await page.RefreshAsync();
        page.SelectAllCommand.Execute(null);

        // PrepareBulkChildren builds one choice per child. Only the second child is checked, so
        // every card gets just that child; its choice shows ✓ and the unchecked one shows no
        // state.
        page.PrepareBulkChildren();
        page.BulkChildren.Single(choice => choice.Child.Id == luka.Id).IsChecked = true;
        await page.AddChildrenToSelectionCommand.ExecuteAsync(null);

        Assert.All(page.Cards, card => Assert.Equal([luka.Id], card.Summary.Children));
        Assert.Equal("✓", page.BulkChildren.Single(choice => choice.Child.Id == luka.Id).State);
        Assert.False(page.BulkChildren.Single(choice => choice.Child.Id == ana.Id).HasState);
    }

    [Fact]
    public async Task TagIsRenamedAndDeletedInTheEditorAndBadNamesShowTheirError()
    {
        var page = await OpenAsync();
        await page.ImportFilesAsync(Staged(Photo("a.png")));
        page.Click(page.Cards[0], toggle: false, range: false);
        // The name field as it opens, never typed in.
        await page.CreateTagForSelectionCommand.ExecuteAsync(null);
        // An empty name and a 300-character name are both refused with TagNameInvalid; a valid
        // name then creates the tag.
        Assert.True(page.TagNameInvalid);
        page.NewTagName = new string('x', 300);
        await page.CreateTagForSelectionCommand.ExecuteAsync(null);
        Assert.True(page.TagNameInvalid);
        page.NewTagName = "Izlet";
        await page.CreateTagForSelectionCommand.ExecuteAsync(null);

        var tag = page.CustomTags.Single();
        // A rename to whitespace only is refused through the tag's own EditInvalid, and a valid
        // rename then changes its name.
        tag.EditName = " ";
        await page.RenameTagCommand.ExecuteAsync(tag);
        Assert.True(tag.EditInvalid);
        tag.EditName = "Izlet na more";
        await page.RenameTagCommand.ExecuteAsync(tag);
        Assert.Equal("Izlet na more", page.CustomTags.Single().Name);

        // Deleting the tag also removes it from the card that carried it.
        await page.DeleteTagCommand.ExecuteAsync(page.CustomTags.Single());
        Assert.Empty(page.CustomTags);
        Assert.Empty(page.Cards[0].Summary.Tags);
    }

    [Fact]
    public async Task DetailStepsThroughTheGallery()
    {
        var page = await OpenAsync();
        await page.ImportFilesAsync(Staged(Photo("a.png"), Photo("b.png"), Photo("c.png")));

        // From the first card there is no previous one. Next moves to the second, and the position
        // text is MaterialsPositionFormat filled with 2 and 3.
        await page.OpenDetailCommand.ExecuteAsync(page.Cards[0]);
        Assert.False(page.HasPreviousDetail);
        await page.NextDetailCommand.ExecuteAsync(null);
        Assert.Equal(page.Cards[1].Id, page.Detail!.Id);
        Assert.Equal(string.Format(page.Text.Culture, page.Text.MaterialsPositionFormat, 2, 3), page.DetailPosition);
        await page.PreviousDetailCommand.ExecuteAsync(null);
        Assert.Equal(page.Cards[0].Id, page.Detail!.Id);
        Assert.True(page.Detail.CanOpen);
        page.CloseDetailCommand.Execute(null);
        Assert.False(page.HasDetail);
    }

    [Fact]
    public async Task MarkingSeenLowersTheNewCount()
    {
        var page = await OpenAsync();
        var reported = new List<int>();
        page.CountsChanged += (_, counts) => reported.Add(counts.New);
        // The import counts all three photos as new; marking the selected one seen gives 2 and
        // marking all gives 0. The last two CountsChanged reports carry the same numbers.
        await page.ImportFilesAsync(Staged(Photo("a.png"), Photo("b.png"), Photo("c.png")));
        Assert.Equal(3, page.NewCount);

        page.Click(page.Cards[0], toggle: false, range: false);
        await page.MarkSelectionSeenCommand.ExecuteAsync(null);
        Assert.Equal(2, page.NewCount);
        await page.MarkAllSeenCommand.ExecuteAsync(null);
        Assert.Equal(0, page.NewCount);
        Assert.Equal([2, 0], reported.TakeLast(2));
    }

    [Fact]
    public async Task DeletionAsksFirstAndCanBeCancelled()
    {
        var page = await OpenAsync();
        await page.ImportFilesAsync(Staged(Photo("a.png"), Photo("b.png")));
        page.Click(page.Cards[0], toggle: false, range: false);

        // Request only asks for confirmation; after cancelling, DeleteConfirmed leaves both cards
        // in place.
        page.RequestDeleteSelectionCommand.Execute(null);
        Assert.True(page.ConfirmDelete);
        page.CancelDeleteCommand.Execute(null);
        await page.DeleteConfirmedCommand.ExecuteAsync(null);
        Assert.Equal(2, page.Cards.Count);

        var kept = page.Cards[1].Id;
        // Request and confirm remove the selected first card, keep the second and clear the
        // selection.
        page.RequestDeleteSelectionCommand.Execute(null);
        await page.DeleteConfirmedCommand.ExecuteAsync(null);
        Assert.Equal(kept, Assert.Single(page.Cards).Id);
        Assert.False(page.HasSelection);
    }

    [Fact]
    public async Task FoundFaceIsAssignedToAChildThroughTheReview()
    {
        // The face view model runs the detector over the bundled models on this workspace and is
        // disposed at the end of the test.
        using var faces = new FaceDetectionViewModel(_test.Workspace, new LocalPhotoDetector([LocalPhotoDetector.BundledDirectory]));
        var page = await OpenAsync(faces);
        var ana = await ChildAsync("Ana");
        await page.ImportFilesAsync(Staged(Photo("square.png", square: true)));
        await page.RefreshAsync();
        await Until(() => faces.CanStartRemaining); // counted without automatic detection
        page.Click(page.Cards[0], toggle: false, range: false);

        // Analysing the selected card runs detection; both the detection run and the page reload
        // it triggers are awaited before the detail opens.
        await page.AnalyzeSelectionFacesCommand.ExecuteAsync(null);
        await faces.Running;
        await page.Loading;
        await page.OpenDetailCommand.ExecuteAsync(page.Cards[0]);
        var face = Assert.Single(page.Detail!.Faces);
        // The face box centre must lie over the drawn square, within the same 0.05 margin as the
        // detector test.
        Assert.InRange(face.X + face.Width / 2, 400.0 / 640 - 0.05, 520.0 / 640 + 0.05);
        // Faces are picked by a 1-based number; Status serves as the failure message if no face
        // becomes selected.
        Assert.True(page.SelectFaceNumber(1));
        Assert.True(page.Detail.HasSelectedFace, page.Status);
        // Assigning the face to the only child tag leaves no status, marks the face assigned, adds
        // the child to the card and sets the photo's composition to Individual.
        await page.AssignFaceCommand.ExecuteAsync(page.ChildTags.Single());
        Assert.Null(page.Status);

        Assert.True(Assert.Single(page.Detail!.Faces).IsAssigned);
        Assert.Equal([ana.Id], page.Cards[0].Summary.Children);
        Assert.Equal(PhotoComposition.Individual, page.Detail.Composition);
    }
}
