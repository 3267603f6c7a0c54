/*
 * Lists children from the workspace store, filters them by search, and shows the selected child's
 * saved portfolios alongside demonstration portfolios and portfolios whose child is gone. Picking
 * a template, theme or language rebuilds the thumbnails and page previews. Creating a portfolio
 * builds data for the child, generates a document, saves it and opens it in an editor. Loading,
 * selection changes, deletion and closing the editor all end in RefreshListsAsync, which re-reads
 * every portfolio and sorts it into the three lists. While an editor is set, the page reports
 * itself as a focus workspace and follows the editor's Mode to report full screen.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RazvojnaMapa.Application.Children;
using RazvojnaMapa.Application.Portfolios;
using RazvojnaMapa.Application.Workspaces;
using RazvojnaMapa.Desktop.Localization;
using RazvojnaMapa.Desktop.Navigation;
using RazvojnaMapa.Desktop.Portfolio;
using RazvojnaMapa.Desktop.ViewModels.Workspace;
using RazvojnaMapa.Infrastructure.Workspaces;

namespace RazvojnaMapa.Desktop.ViewModels.Pages;

public sealed partial class PortfoliosPageViewModel : ViewModelBase, IFocusWorkspace, IModulePage
{
    /// <summary>
    /// Unfiltered children from the last load; Children holds only those passing the current
    /// search, so HasChildren looks here.
    /// </summary>
    private readonly List<ChildListItem> _all = [];
    private readonly WorkspaceViewModel _workspace;
    /// <summary>
    /// Date given to each ChildListItem, the data builder and the editor; it defaults to today's
    /// local date and can be replaced to fix the date.
    /// </summary>
    private readonly Func<DateOnly> _today;

    public PortfoliosPageViewModel(
        NavigationEntry module,
        WorkspaceViewModel workspace,
        Func<DateOnly>? today = null)
    {
        Module = module;
        _workspace = workspace;
        _today = today ?? (() => DateOnly.FromDateTime(DateTime.Today));
        var library = PortfolioContent.Library;
        // A 0/1 sort key puts the item with that id first, and OrderBy is stable, so the rest keep
        // library order: A, story, B becomes story, A, B.
        Templates = library.OrderedPortfolios
            .OrderBy(t => t.Id == "wellevel.portfolio.story" ? 0 : 1)
            .Select(t => new TemplateChoice(t)).ToList();
        Themes = library.OrderedThemes
            .OrderBy(t => t.Id == "wellevel.theme.sand" ? 0 : 1)
            .Select(t => new ThemeChoice(t)).ToList();
        // Setting these properties runs their change handlers, so the previews are built during
        // construction, possibly more than once.
        SelectedTemplate = Templates.Count > 0 ? Templates[0] : null;
        // Falls back to the first theme when the template's theme is not listed; both stay null
        // when the library is empty.
        SelectedTheme = Themes.FirstOrDefault(t => t.Id == SelectedTemplate?.Template.Theme) ?? (Themes.Count > 0 ? Themes[0] : null);
        // Matches the current UI culture, else takes the first supported language, which requires
        // at least one language.
        SelectedLanguage = LocalizationService.Languages
            .FirstOrDefault(l => l.CultureName == Text.Culture.Name) ?? LocalizationService.Languages[0];
    }

    public NavigationEntry Module { get; }
    public string Title => Module.Label;
    public string Description => Module.Description;
    public string IntroText => string.Format(Text.Culture, Text.PortfoliosIntro, "Wellevel");

    public IReadOnlyList<TemplateChoice> Templates { get; }
    public IReadOnlyList<ThemeChoice> Themes { get; }
    public static IReadOnlyList<SupportedLanguage> Languages => LocalizationService.Languages;

    public ObservableCollection<ChildListItem> Children { get; } = [];
    public ObservableCollection<PortfolioListItem> Portfolios { get; } = [];   // this child's
    public ObservableCollection<PortfolioListItem> Examples { get; } = [];     // demonstrations
    public ObservableCollection<PortfolioListItem> Retained { get; } = [];     // child deleted

    /// Preview of the selected template and theme: its first eight pages.
    public ObservableCollection<PreviewPage> PreviewPages { get; } = [];

    [ObservableProperty]
    public partial string Search { get; set; } = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasChild), nameof(NoPortfolioText))]
    public partial ChildListItem? SelectedChild { get; set; }

    [ObservableProperty] public partial TemplateChoice? SelectedTemplate { get; set; }
    [ObservableProperty] public partial ThemeChoice? SelectedTheme { get; set; }
    [ObservableProperty] public partial SupportedLanguage? SelectedLanguage { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStatus))]
    public partial string? Status { get; private set; }

    [ObservableProperty]
    public partial bool Busy { get; private set; }

    /// The task of the latest load.
    public Task Loading { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Keeps the running task so callers can await the latest load; a new call replaces it without
    /// cancelling the earlier one.
    /// </summary>
    public Task LoadAsync() => Loading = LoadCoreAsync();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEditorOpen), nameof(ShowLibrary),
        nameof(IsFocusWorkspace), nameof(IsFullScreen))]
    public partial PortfolioEditorViewModel? Editor { get; private set; }

    public bool HasChild => SelectedChild is not null;
    public bool HasChildren => _all.Count > 0;
    public bool HasPortfolios => Portfolios.Count > 0;
    public bool HasExamples => Examples.Count > 0;
    public bool HasRetained => Retained.Count > 0;
    public bool HasStatus => Status is not null;
    public bool IsEditorOpen => Editor is not null;
    public bool ShowLibrary => Editor is null;

    // An open editor takes the focus workspace; presenting in it enters full screen.
    public bool IsFocusWorkspace => Editor is not null;
    public bool IsFullScreen => Editor?.IsPresenting == true;

    /// <summary>
    /// Subscribed to the current editor in OnEditorChanged; only Mode changes are passed on,
    /// because IsFullScreen reads the editor's IsPresenting.
    /// </summary>
    private void OnEditorModeChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(PortfolioEditorViewModel.Mode))
            OnPropertyChanged(nameof(IsFullScreen));
    }

    public string NoPortfolioText => SelectedChild is { } c
        ? string.Format(Text.Culture, Text.PortfoliosNoneFormat, c.Name) : "";

    /// <summary>
    /// Null when the workspace has no store; every method that uses the store returns early then.
    /// </summary>
    private WorkspaceStore? Store => _workspace.Store;

    /// Reads the children again on each load, keeping the selected child.
    private async Task LoadCoreAsync()
    {
        // The local copy keeps one store through all later awaits.
        var store = Store;
        if (store is null) return;

        PortfolioEditorViewModel.EnsureImages(store);
        UpdatePreviews();

        var children = await store.GetChildrenAsync();
        // Remembers the id before the list is rebuilt, because new ChildListItem objects replace
        // the old ones and the old reference would not be found.
        var previous = SelectedChild?.Details.Id;
        _all.Clear();
        _all.AddRange(children.Select(c => new ChildListItem(c, _today())));
        ApplySearch();
        // Re-selects by id among the filtered children, giving null if the child is gone or hidden
        // by the search. The new item also fires OnSelectedChildChanged, which starts a refresh of
        // its own.
        SelectedChild = previous is { } id
            ? Children.FirstOrDefault(i => i.Details.Id == id)
            : SelectedChild;
        await RefreshListsAsync();
        OnPropertyChanged(nameof(HasChildren));
    }

    private void UpdatePreviews()
    {
        if (SelectedTemplate is null || SelectedTheme is null) return;
        // Uses the "hr-HR" culture name when no language is selected.
        var language = SelectedLanguage?.CultureName ?? "hr-HR";
        try
        {
            // Each template thumbnail shows its template in the selected theme.
            foreach (var t in Templates)
                t.SetPreview(TemplatePreviews.Portfolio(t.Template, SelectedTheme.Id, language));
            // Each theme thumbnail shows the selected template in that theme.
            foreach (var t in Themes)
                t.SetPreview(TemplatePreviews.Portfolio(SelectedTemplate.Template, t.Id, language));
            // The main preview shows at most eight pages, each drawn with the document's own
            // theme.
            var document = TemplatePreviews.Portfolio(SelectedTemplate.Template, SelectedTheme.Id, language);
            PreviewPages.Clear();
            foreach (var page in document.Pages.Take(8))
                PreviewPages.Add(new PreviewPage(page, document.Theme));
        }
        catch (Exception ex) when (
            ex is KeyNotFoundException or IOException or InvalidOperationException or System.Text.Json.JsonException)
        {
            // Leaves the previews as they are.
        }
    }

    /// <summary>
    /// Rebuilds Children in load order from _all, keeping the children whose first and last names
    /// match Search; this runs on every Search change.
    /// </summary>
    private void ApplySearch()
    {
        Children.Clear();
        foreach (var item in _all.Where(i =>
                     ChildImport.MatchesSearch(i.Details.FirstName, i.Details.LastName, Search)))
            Children.Add(item);
    }

    /// <summary>
    /// Closes any editor, loads if nothing is loaded yet, and clears the search so the child can be
    /// found; an unknown id leaves no child selected.
    /// </summary>
    public async Task ShowChildAsync(Guid childId)
    {
        Editor = null;
        if (_all.Count == 0) await LoadAsync();
        Search = "";
        SelectedChild = Children.FirstOrDefault(item => item.Details.Id == childId);
        await RefreshListsAsync();
    }

    private async Task RefreshListsAsync()
    {
        var store = Store;
        if (store is null) return;
        try
        {
            // The lists are cleared only after a successful read; on failure they keep their old
            // contents.
            var items = await store.Portfolios.GetPortfoliosAsync();
            Portfolios.Clear();
            Examples.Clear();
            Retained.Clear();
            foreach (var summary in items)
            {
                // A demonstration goes to Examples even when it has a child id; otherwise a
                // missing child means Retained; the rest appear only for the selected child and
                // are skipped otherwise.
                if (summary.IsDemonstration) Examples.Add(new PortfolioListItem(summary, this));
                else if (summary.ChildId is null) Retained.Add(new PortfolioListItem(summary, this));
                else if (SelectedChild is { } child && summary.ChildId == child.Details.Id)
                    Portfolios.Add(new PortfolioListItem(summary, this));
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or Microsoft.Data.Sqlite.SqliteException or IOException)
        {
        }
        // Raised even after a failed read, because these flags derive from the collections and are
        // not notified otherwise.
        OnPropertyChanged(nameof(HasPortfolios));
        OnPropertyChanged(nameof(HasExamples));
        OnPropertyChanged(nameof(HasRetained));
    }

    [RelayCommand]
    public async Task CreateAsync()
    {
        // Does nothing unless the page is idle, a store and master data exist, and a child,
        // template and theme are all selected; Busy blocks a second create during the awaits.
        if (Busy || Store is not { } store || _workspace.MasterData is not { } master
            || SelectedChild is not { } child || SelectedTemplate is not { } template
            || SelectedTheme is not { } theme) return;
        Busy = true;
        Status = Text.PortfoliosCreating;
        try
        {
            var language = SelectedLanguage?.CultureName ?? "hr-HR";
            // Gathers the child's data for the template and today's date, then generates the
            // document with the library, theme id, language and current time.
            var data = await PortfolioDataBuilder.BuildAsync(
                store, master, child.Details, template.Template, language, _today());
            var document = new PortfolioGenerator(PortfolioContent.Library)
                .Generate(template.Template, theme.Id, data, language, DateTimeOffset.Now);
            // Saving before the refresh makes the new portfolio appear in the child's list before
            // it opens in the editor.
            await store.Portfolios.SavePortfolioAsync(document);
            Status = null;
            await RefreshListsAsync();
            Open(store, document);
        }
        catch (Exception ex) when (
            ex is InvalidOperationException or Microsoft.Data.Sqlite.SqliteException
                or IOException or UnauthorizedAccessException or PortfolioFormatException)
        {
            // Shows a message for the listed failures; the finally block clears Busy in every
            // case.
            Status = Text.PortfoliosCreateFailed;
        }
        finally { Busy = false; }
    }

    internal async Task OpenAsync(PortfolioListItem item)
    {
        if (Store is not { } store) return;
        try
        {
            var document = await store.Portfolios.GetPortfolioAsync(item.Summary.Id);
            // A null result means the portfolio no longer exists, so the lists are refreshed to
            // drop the stale entry.
            if (document is not null) Open(store, document);
            else await RefreshListsAsync();
        }
        catch (Exception ex) when (ex is PortfolioFormatException or InvalidOperationException or Microsoft.Data.Sqlite.SqliteException or IOException)
        {
            Status = Text.PortfoliosOpenFailed;
        }
    }

    internal async Task DeleteAsync(PortfolioListItem item)
    {
        if (Store is not { } store) return;
        try
        {
            await store.Portfolios.DeletePortfolioAsync(item.Summary.Id);
        }
        catch (Exception ex) when (ex is InvalidOperationException or Microsoft.Data.Sqlite.SqliteException or IOException)
        {
            // Uses the shared save-failed message; the lists are refreshed afterwards either way.
            Status = Text.CommonSaveFailed;
        }
        await RefreshListsAsync();
    }

    private void Open(WorkspaceStore store, PortfolioDocument document)
    {
        // Close is passed as the callback so the editor can return the page to the library.
        Editor = new PortfolioEditorViewModel(store, document, _workspace, _today, Close);
        // Not awaited; it continues while the editor is shown.
        Editor.MakeResourcesPortableAsync();
    }

    private void Close()
    {
        Editor = null;
        // Not awaited; it brings changes made in the editor into the lists.
        _ = RefreshListsAsync();
    }

    /// <summary>
    /// Leaving this page needs no decision and is always allowed.
    /// </summary>
    public Task<bool> PrepareLeaveAsync(IDecisionHost decisions) => Task.FromResult(true);

    public void ShowOverview()
    {
    }

    /// <summary>
    /// Refreshes the text of every list item, choice and the open editor before the base handling
    /// runs.
    /// </summary>
    protected override void OnLanguageChanged()
    {
        foreach (var item in _all) item.Refresh();
        foreach (var item in Portfolios.Concat(Examples).Concat(Retained)) item.Refresh();
        foreach (var template in Templates) template.Refresh();
        foreach (var theme in Themes) theme.Refresh();
        Editor?.Refresh();
        base.OnLanguageChanged();
    }

    partial void OnSearchChanged(string value) => ApplySearch();
    partial void OnSelectedChildChanged(ChildListItem? value)
    {
        // Clears any message and reloads the lists for the new child without awaiting.
        Status = null;
        _ = RefreshListsAsync();
    }

    partial void OnSelectedTemplateChanged(TemplateChoice? value)
    {
        // Switches to the template's own theme when it is available.
        if (value is not null)
        {
            var theme = Themes.FirstOrDefault(t => t.Id == value.Template.Theme);
            if (theme is not null) SelectedTheme = theme;
        }
        // Runs even when no template is selected; UpdatePreviews then returns at once.
        UpdatePreviews();
    }

    partial void OnSelectedThemeChanged(ThemeChoice? value) => UpdatePreviews();
    partial void OnSelectedLanguageChanged(SupportedLanguage? value) => UpdatePreviews();
    /// <summary>
    /// Moves the Mode subscription to the new editor, so a closed editor no longer affects
    /// IsFullScreen.
    /// </summary>
    partial void OnEditorChanged(PortfolioEditorViewModel? oldValue, PortfolioEditorViewModel? newValue)
    {
        if (oldValue is not null) oldValue.PropertyChanged -= OnEditorModeChanged;
        if (newValue is not null) newValue.PropertyChanged += OnEditorModeChanged;
    }
}
