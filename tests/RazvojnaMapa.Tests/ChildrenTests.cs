/*
 * Exercises the children page end to end on a freshly created workspace. Each test opens the page
 * through OpenPageAsync or through the main window, drives its commands and forms, and checks both
 * the view-model state and what the workspace store holds. A fixed Today is handed to the
 * workspace and to the page, so the future-birth-date check and the default admission date do not
 * depend on the real clock. AddAsync is the shared path for creating a child through the form. The
 * headless tests also show real views, click buttons by automation id and pump the UI dispatcher
 * between steps.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using RazvojnaMapa.Application.Documentation;
using RazvojnaMapa.Application.Portfolios;
using RazvojnaMapa.Application.Updates;
using RazvojnaMapa.Application.Workspaces;
using RazvojnaMapa.Desktop.Navigation;
using RazvojnaMapa.Desktop.ViewModels;
using RazvojnaMapa.Desktop.ViewModels.Pages;
using RazvojnaMapa.Desktop.ViewModels.Workspace;
using RazvojnaMapa.Desktop.Views;
using RazvojnaMapa.Desktop.Views.Pages;
using RazvojnaMapa.Infrastructure.Workspaces;
using SkiaSharp;

namespace RazvojnaMapa.Tests;

// The children page as the program opens it: a workspace created by WorkspaceManager,
// adopted by the WorkspaceViewModel, and the page's own view models on top.
public sealed class ChildrenTests : IDisposable
{
    /// <summary>
    /// Fixed clock value for the workspace and the page; the refused future birth date and the
    /// default admission date checked in the quick-import test are both measured against it.
    /// </summary>
    private static readonly DateOnly Today = new(2026, 3, 16);
    /// <summary>
    /// Owns the temporary workspace for the whole test class; Dispose releases it.
    /// </summary>
    private readonly TestWorkspace _test = new("children", () => Today);

    private WorkspaceViewModel Workspace => _test.Workspace;

    /// <summary>
    /// Null-forgiving access, valid only after OpenPageAsync or OpenAsync has given the
    /// WorkspaceViewModel a store.
    /// </summary>
    private WorkspaceStore Store => Workspace.Store!;

    /// <summary>
    /// Creates a fresh workspace and adopts its store together with its master data. It then builds
    /// the page with the Children navigation entry and the fixed clock. LoadAsync runs before
    /// returning, so the list and the empty state are already filled.
    /// </summary>
    private async Task<ChildrenPageViewModel> OpenPageAsync()
    {
        var created = await _test.CreateAsync();
        Workspace.Adopt(created.Store!, await created.Store!.GetMasterDataAsync());
        var page = new ChildrenPageViewModel(
            new NavigationEntry(NavigationDestination.Children, "NavChildren", "ChildrenDescription", "IconChildren"),
            Workspace, () => Today);
        await page.LoadAsync();
        return page;
    }

    /// <summary>
    /// Opens a new child form, fills its name and birth date in one tuple assignment and saves it.
    /// The form is returned whether or not the save succeeded, so callers can inspect the
    /// validation errors of a refused save.
    /// </summary>
    private static async Task<ChildFormViewModel> AddAsync(ChildrenPageViewModel page, string first, string last, DateTime? birth)
    {
        await page.AddChildCommand.ExecuteAsync(null);
        var form = page.Form!;
        (form.FirstName, form.LastName, form.BirthDate) = (first, last, birth);
        await form.SaveCommand.ExecuteAsync(null);
        return form;
    }

    [AvaloniaFact]
    public async Task ClosingTheWindowWithAnUnfinishedChildIsRefusedEachTime()
    {
        // Opens the workspace without the page helper, because here the shell itself navigates to
        // the page and builds it.
        await _test.OpenAsync();
        using var coordinator = new UpdateCoordinator(new UpdateViewTests.ScriptedUpdater(), new UpdateTests.FakeShutdown());
        var shell = new MainWindowViewModel(new("1.0.0", null), new UpdateViewModel(coordinator), Workspace);
        var window = new MainWindow { DataContext = shell };
        window.Show();
        shell.NavigateTo(NavigationDestination.Children);
        // Navigation must yield the children page view model; IsType fails the test otherwise and
        // returns the typed page.
        var page = Assert.IsType<ChildrenPageViewModel>(shell.CurrentPage);
        await page.AddChildCommand.ExecuteAsync(null);
        // Only the last name is typed, leaving a new child that is neither saved nor complete.
        page.Form!.LastName = "Horvat";

        // Each Close is followed by RunJobs so queued dispatcher work from the closing attempt
        // finishes before the next step. Closing twice checks that the refusal holds on every
        // attempt, not only the first.
        window.Close();
        Dispatcher.UIThread.RunJobs();
        window.Close();
        Dispatcher.UIThread.RunJobs();

        Assert.True(window.IsVisible);
        // Cancelling the form removes the unfinished child, after which closing the window ends
        // the test.
        page.Form.CancelCommand.Execute(null);
        window.Close();
    }

    [Fact]
    public async Task ChildrenAreAddedEditedCancelledAndDiscardedThroughTheForm()
    {
        var page = await OpenPageAsync();
        Assert.True(page.ShowEmptyState);

        await AddAsync(page, "Ana", "Horvat", new DateTime(2021, 3, 12));
        // The second child has no birth date, which the form accepts.
        await AddAsync(page, "Luka", "Kovač", null);
        // A saved new child closes its form and opens as the selected child.
        Assert.Equal("Luka Kovač", page.SelectedChild!.Name);
        Assert.False(page.Form!.IsNew);
        Assert.Equal(2, (await Store.GetChildrenAsync()).Count);
        // The count text is the resource format filled with the culture from page.Text and a count
        // of 2, matching the two stored children.
        Assert.Equal(string.Format(page.Text.Culture, page.Text.ChildrenCountFormat, 2), page.CountText);

        var form = page.Form;
        form.Guardian1Email = "mama@example.com";
        // CommitAsync writes the pending edit straight to the store and reports success, so the
        // guardian email is on the saved child without pressing save.
        Assert.True(await form.CommitAsync());
        Assert.Equal("mama@example.com", (await Store.GetChildrenAsync()).Single(c => c.FirstName == "Luka").Guardians[0].Email);

        form.LastName = "Novak";
        // Discard returns the unsaved last name to the stored value and clears the dirty flag.
        form.DiscardCommand.Execute(null);
        Assert.Equal("Kovač", form.LastName);
        Assert.False(form.IsDirty);

        await page.AddChildCommand.ExecuteAsync(null);
        page.Form!.FirstName = "Petra";
        // Cancelling a new form closes it (Form becomes null) and leaves the store with the same
        // two children.
        page.Form.CancelCommand.Execute(null);
        Assert.Null(page.Form);
        Assert.Equal(2, (await Store.GetChildrenAsync()).Count);
    }

    [Fact]
    public async Task AnEmptyFirstNameAndAFutureBirthDateShowTheirErrorsAndAreNotSaved()
    {
        var page = await OpenPageAsync();

        // An empty first name plus a birth date after Today: the save is refused and the same form
        // stays open with state Invalid. Only the two offending fields carry errors, and nothing
        // reaches the store.
        var form = await AddAsync(page, "", "Horvat", new DateTime(2026, 5, 1));

        Assert.Same(form, page.Form);
        Assert.Equal(ChildSaveState.Invalid, form.SaveState);
        Assert.NotNull(form.FirstNameError);
        Assert.NotNull(form.BirthDateError);
        Assert.Null(form.LastNameError);
        Assert.Empty(await Store.GetChildrenAsync());
    }

    [Fact]
    public async Task SearchFiltersTheListAndSelectingOpensTheChild()
    {
        var page = await OpenPageAsync();
        await AddAsync(page, "Ana", "Horvat", null);
        await AddAsync(page, "Luka", "Kovač", null);

        // Search ignores case: lowercase text finds only the child whose last name contains it,
        // and a text that matches no one sets HasNoMatches.
        page.Search = "kov";
        var luka = Assert.Single(page.Children);
        page.Search = "marko";
        Assert.True(page.HasNoMatches);

        // Clearing the search restores the full list; selecting an item then opens the form for
        // that child's id.
        page.Search = "";
        var ana = page.Children.Single(item => item.Name == "Ana Horvat");
        page.SelectedChild = ana;
        Assert.Equal(ana.Details.Id, page.Form!.ChildId);
        Assert.NotEqual(luka.Details.Id, page.Form.ChildId);
    }

    [Fact]
    public async Task DeletingAChildKeepsOrDeletesItsPortfolios()
    {
        var page = await OpenPageAsync();
        await AddAsync(page, "Ana", "Horvat", null);
        var ana = page.Form!.ChildId;
        await AddAsync(page, "Luka", "Kovač", null);
        var luka = page.Form!.ChildId;
        // One portfolio for each child, linked through its Subject child id.
        var kept = await SavePortfolioAsync(ana);
        var removed = await SavePortfolioAsync(luka);

        await page.OpenChildAsync(ana);
        // Delete only asks first: the confirmation comes up with the count of linked portfolios,
        // and keeping them is the default.
        await page.DeleteChildCommand.ExecuteAsync(null);
        Assert.True(page.ConfirmDeleteChild);
        Assert.Equal(1, page.DeletePortfolioCount);
        Assert.True(page.KeepChildPortfolios);
        // With the default choice the child is removed but its portfolio stays, unlinked; its
        // Subject.ChildId is checked as null at the end.
        await page.ConfirmDeleteChildCommand.ExecuteAsync(null);

        await page.OpenChildAsync(luka);
        await page.DeleteChildCommand.ExecuteAsync(null);
        // Choosing to delete portfolios for the second child removes its portfolio from the store
        // entirely.
        page.DeleteChildPortfolios = true;
        await page.ConfirmDeleteChildCommand.ExecuteAsync(null);

        // After both deletions the list is empty, no form is open and the status reports the
        // deletion.
        Assert.Empty(page.Children);
        Assert.Null(page.Form);
        Assert.Equal(page.Text.ChildDeleted, page.Status);
        Assert.Null((await Store.Portfolios.GetPortfolioAsync(kept.Id))!.Subject.ChildId);
        Assert.Null(await Store.Portfolios.GetPortfolioAsync(removed.Id));
    }

    [Fact]
    public async Task QuickImportDetectsPreparesMarksDuplicatesAndImports()
    {
        var page = await OpenPageAsync();
        await AddAsync(page, "Ana", "Horvat", new DateTime(2021, 3, 12));
        await page.OpenQuickImportCommand.ExecuteAsync(null);
        var import = page.Import!;

        import.SourceText = "Ime\tPrezime\tDatum rođenja\nMarko\tBabić\t01.02.2021\n";
        // Tab-separated text whose first line is a header: the header is detected with three
        // tab-delimited columns and left out of the preview, leaving one row.
        Assert.True(import.HasHeaderRow);
        Assert.Equal("Marko", Assert.Single(import.PreviewRows).First);
        Assert.Equal(string.Format(page.Text.Culture, page.Text.QuickDetectedHeader, page.Text.QuickDelimiterTab, 3), import.PreparationStatus);

        var pasted = "Ana Horvat 12.03.2021\nLuka Kovač 05.06.2020";
        import.SourceText = pasted;
        // Space-separated lines give no detectable columns, so no header is found and the status
        // asks the user to choose a preparation.
        Assert.False(import.HasHeaderRow);
        Assert.Equal(page.Text.QuickDetectedChoose, import.PreparationStatus);

        // Find and replace the spaces with tabs: three detected columns with the birth dates.
        import.SelectedPreparationIndex = (int)Application.Children.TextPreparationOperation.Replace;
        (import.PreparationPattern, import.PreparationReplacement) = (" ", "\t");
        import.ApplyPreparationCommand.Execute(null);
        // After each space is replaced with a tab the lines split into first name, last name and
        // birth date. Dates are read day, month, year, as the second row's parsed value shows.
        Assert.Equal(["Ana", "Luka"], import.PreviewRows.Select(row => row.First));
        Assert.Equal(new DateOnly(2020, 6, 5), import.PreviewRows[1].BirthDate);
        // The first row has the same name and birth date as the child saved earlier, so it is
        // marked Duplicate with the duplicate status text.
        Assert.True(import.PreviewRows[0].Duplicate);
        Assert.Equal(page.Text.QuickDuplicate, import.PreviewRows[0].Status);
        import.UndoPreparationCommand.Execute(null);
        // Undo restores the exact pasted text; applying again reuses the replace settings, which
        // are still set.
        Assert.Equal(pasted, import.SourceText);
        import.ApplyPreparationCommand.Execute(null);

        // Submitting closes the import and reports QuickResult filled with 1, 1 and 0. The list
        // then holds the existing child and the new one, and the new child's admission date
        // defaults to Today because none was set.
        await import.SubmitCommand.ExecuteAsync(null);

        Assert.Null(page.Import);
        Assert.Equal(["Ana Horvat", "Luka Kovač"], page.Children.Select(item => item.Name).Order());
        Assert.Equal(string.Format(page.Text.Culture, page.Text.QuickResult, 1, 1, 0), page.Status);
        Assert.Equal(Today, (await Store.GetChildrenAsync()).Single(c => c.FirstName == "Luka").AdmissionDate);
    }

    [Fact]
    public async Task QuickImportRefusesAnAdmissionDateOutsideTheYear()
    {
        var page = await OpenPageAsync();
        await page.OpenQuickImportCommand.ExecuteAsync(null);
        var import = page.Import!;
        import.SourceText = "Marko\tBabić\t01.02.2021";

        import.Admission = new DateTime(2026, 9, 1);
        // The import refuses this admission date: it stays open with QuickAdmissionInvalid as its
        // error, and the store remains empty.
        await import.SubmitCommand.ExecuteAsync(null);

        Assert.Same(import, page.Import);
        Assert.True(import.HasError);
        Assert.Equal(page.Text.QuickAdmissionInvalid, import.ErrorMessage);
        Assert.Empty(await Store.GetChildrenAsync());
    }

    [Fact]
    public async Task AnUnfinishedImportIsParkedResumedAndDiscarded()
    {
        var page = await OpenPageAsync();
        await page.OpenQuickImportCommand.ExecuteAsync(null);
        var import = page.Import!;
        import.SourceText = "Marko\tBabić";

        // Going back with source text already entered parks the import instead of discarding it;
        // the page keeps it and flags it as unfinished.
        await import.BackCommand.ExecuteAsync(null);
        Assert.Null(page.Import);
        Assert.True(page.HasRetainedImport);
        Assert.True(page.HasUnfinishedImport);

        // Resuming returns the same import instance with its preview still parsed.
        await page.ResumeImportCommand.ExecuteAsync(null);
        Assert.Same(import, page.Import);
        Assert.Equal("Marko", Assert.Single(import.PreviewRows).First);

        page.ShowOverview();
        // Discarding from the overview drops the parked import and clears both flags.
        await page.DiscardRetainedImportCommand.ExecuteAsync(null);
        Assert.False(page.HasRetainedImport);
        Assert.False(page.HasUnfinishedImport);
    }

    // The view with a portrait: removal in two steps through its buttons, and the
    // child's materials and portfolios opened from the form.
    [AvaloniaFact]
    public async Task ThePortraitIsShownAndRemovedAndTheChildsPagesOpenFromTheView()
    {
        var page = await OpenPageAsync();
        await AddAsync(page, "Ana", "Horvat", null);
        var id = page.Form!.ChildId;
        Guid? materials = null, portfolios = null;
        // The navigation callbacks are replaced by recorders, so the test sees which child id each
        // button passes on.
        page.OpenMaterials = child => { materials = child; return Task.CompletedTask; };
        page.OpenPortfolios = child => { portfolios = child; return Task.CompletedTask; };
        // A shown window with a real size makes the view lay out, so its buttons exist in the
        // visual tree for Click to find.
        var window = new Window { Width = 1100, Height = 800, Content = new ChildrenPageView { DataContext = page } };
        window.Show();

        // As PickPortrait stores the chosen file.
        await Store.Materials.SetPortraitAsync(id, new CaptureFile("ana.png", MaterialKind.Photo, () => new MemoryStream(Png())));
        // Storing the portrait does not update the page by itself; PortraitChangedAsync reloads
        // the selected portrait and the list item's HasPortrait flag.
        await page.PortraitChangedAsync(id);
        Assert.NotNull(page.SelectedPortrait);
        Assert.True(page.Children[0].HasPortrait);

        // Removal takes two steps. Setting the pending flag stands for the first button. The
        // confirm button then removes the portrait from the store and the page and clears the
        // flag.
        page.Form.PortraitRemovalPending = true;
        Click(window, "Child.ConfirmRemovePortrait");
        await Until(() => page.SelectedPortrait is null);
        Assert.Null(await Store.Materials.GetPortraitAsync(id));
        Assert.False(page.Form.PortraitRemovalPending);
        Assert.False(page.Children[0].HasPortrait);

        // Both buttons forward the form's child id, so the two recorders end with the same id.
        Click(window, "Child.OpenMaterials");
        Click(window, "Child.OpenPortfolios");
        await Until(() => materials is not null && portfolios is not null);
        Assert.Equal((id, id), (materials, portfolios));
        window.Close();
    }

    private static void Click(Window window, string automationId)
    {
        // Runs pending dispatcher jobs first so bindings and layout have caught up. Single then
        // requires exactly one button with that automation id, and the Click routed event is
        // raised on it directly, without pointer input.
        Dispatcher.UIThread.RunJobs();
        window.GetVisualDescendants().OfType<Button>()
            .Single(button => AutomationProperties.GetAutomationId(button) == automationId)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    private static async Task Until(Func<bool> condition)
    {
        // Polls every 10 ms for at most 500 rounds, about five seconds, running dispatcher jobs
        // each time. When time runs out it returns without failing, leaving the asserts that
        // follow to report it.
        for (var wait = 0; wait < 500 && !condition(); wait++)
        {
            await Task.Delay(10);
            Dispatcher.UIThread.RunJobs();
        }
    }

    private static byte[] Png()
    {
        // A 120 by 160 solid orange bitmap encoded as PNG, giving the portrait test a real image
        // to store.
        using var bitmap = new SKBitmap(120, 160);
        bitmap.Erase(SKColors.Orange);
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>
    /// Saves a minimal portfolio linked to the given child through its Subject, with equal created
    /// and modified times, and returns it so tests can look it up by id.
    /// </summary>
    private async Task<PortfolioDocument> SavePortfolioAsync(Guid child)
    {
        var now = DateTimeOffset.UtcNow;
        var document = new PortfolioDocument
        {
            Title = "Portfolio", Created = now, Modified = now,
            Subject = new PortfolioSubject(child, "Ana Horvat"), Template = new TemplateReference("mraz.story", 1)
        };
        await Store.Portfolios.SavePortfolioAsync(document);
        return document;
    }

    public void Dispose()
    {
        _test.Dispose();
    }
}
