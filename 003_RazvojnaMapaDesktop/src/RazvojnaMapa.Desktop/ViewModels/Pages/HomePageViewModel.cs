/*
 * Drives the home page. It loads the workspace's children, keeps only those who are members today,
 * and filters them by the search text into Children. It then decodes list portraits one at a time.
 * Header texts come from the workspace master data, and the commands call the callbacks passed to
 * the constructor. Each LoadAsync call increments a sequence number, so an older load stops
 * applying results once a newer one has started, and Loading holds the latest load task.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Media.Imaging;
using RazvojnaMapa.Application.Children;
using RazvojnaMapa.Desktop.Navigation;
using RazvojnaMapa.Desktop.ViewModels.Workspace;
using RazvojnaMapa.Application.Documentation;
using RazvojnaMapa.Application.Workspaces;
using RazvojnaMapa.Infrastructure.Workspaces;
namespace RazvojnaMapa.Desktop.ViewModels.Pages;
public sealed partial class HomePageViewModel : ViewModelBase
{
    private readonly Action<NavigationDestination> _navigate;
    private readonly WorkspaceViewModel? _workspace;
    private readonly Func<Guid, Task>? _openChild;
    private readonly Func<Task>? _addChild;
    private readonly Func<Task>? _quickImport;
    private readonly Func<DateOnly> _today;
    /// <summary>
    /// Holds every child who is a member today, before search filtering. Children is the filtered
    /// subset, and the count and empty-state flags read from this list.
    /// </summary>
    private readonly List<ChildListItem> _active = [];
    /// <summary>
    /// Incremented by each load. A load compares its captured value with this field to learn
    /// whether it has been superseded.
    /// </summary>
    private int _loadSequence;
    [ObservableProperty]
    private string _search = string.Empty;
    /// <summary>
    /// Stays at zero totals until SetMaterialCounts supplies real values.
    /// </summary>
    private MaterialCounts _materials = new(0, 0);

    public ObservableCollection<ChildListItem> Children { get; } = [];
    public Task Loading { get; private set; } = Task.CompletedTask;

    public HomePageViewModel(
        Action<NavigationDestination> navigate, WorkspaceViewModel? workspace = null,
        Func<Guid, Task>? openChild = null, Func<Task>? addChild = null,
        Func<Task>? quickImport = null, Func<DateOnly>? today = null)
    {
        _navigate = navigate ?? throw new ArgumentNullException(nameof(navigate));
        _workspace = workspace;
        _openChild = openChild;
        _addChild = addChild;
        _quickImport = quickImport;
        // Defaults to the local calendar date. A caller can supply a fixed day so that membership
        // is evaluated for that day.
        _today = today ?? (() => DateOnly.FromDateTime(DateTime.Today));
    }

    public Action? ShowNewMaterials { get; init; }
    public string MaterialsText => string.Format(
        Text.Culture, Text.HomeMaterialsFormat, _materials.Total, _materials.New);
    public bool HasNewMaterials => _materials.New > 0;

    /// <summary>
    /// Both derived properties are recomputed from _materials, so both are notified explicitly.
    /// </summary>
    internal void SetMaterialCounts(MaterialCounts counts)
    {
        _materials = counts;
        OnPropertyChanged(nameof(MaterialsText));
        OnPropertyChanged(nameof(HasNewMaterials));
    }

    [RelayCommand]
    private void ShowNew() => ShowNewMaterials?.Invoke();

    public string Title => string.Format(Text.Culture, Text.HomeTitleFormat, "Mraz");
    public string Introduction => Text.HomeIntro;
    public bool HasGroup => _workspace?.MasterData is not null;
    public string GroupName => _workspace?.MasterData?.GroupName ?? string.Empty;

    public string GroupContext => _workspace?.MasterData is { } data
        ? data.Kindergarten.DisplayName + " · " + data.Year.Label
        : string.Empty;

    public string ChildCountText => string.Format(Text.Culture, Text.HomeChildCountFormat, _active.Count);

    public string EducatorsText
    {
        get
        {
            var names = _workspace?.MasterData?.Educators.Select(e => e.FullName).ToList();
            return names is { Count: > 0 }
                ? string.Format(Text.Culture, Text.HomeEducatorsFormat, string.Join(", ", names))
                : Text.HomeNoEducators;
        }
    }
    public bool HasChildren => _active.Count > 0;

    /// <summary>
    /// True only when there are active children but the current search filters out all of them.
    /// </summary>
    public bool HasNoMatches => HasChildren && Children.Count == 0;

    public bool ShowEmptyState => HasGroup && !HasChildren;

    /// <summary>
    /// Stores the task so callers can await the most recent load.
    /// </summary>
    public Task LoadAsync() => Loading = LoadCoreAsync();

    private async Task LoadCoreAsync()
    {
        var load = ++_loadSequence;
        var store = _workspace?.Store;
        if (store is null)
        {
            // With no store, the cards are cleared and Children is emptied, so the counts read
            // zero.
            ClearCards();
            ApplySearch();
            return;
        }

        var today = _today();
        IReadOnlyList<ChildDetails> children;
        try { children = await store.GetChildrenAsync(); }
        catch (InvalidOperationException) { return; }
        // A newer load started during the await, so its results win and this one is dropped.
        if (load != _loadSequence) return;

        ClearCards();
        _active.AddRange(children
            .Where(child => child.IsMemberOn(today))
            .Select(child => new ChildListItem(child, today)));
        ApplySearch();
        // An empty name notifies every property, so group header texts refresh along with the
        // counts.
        OnPropertyChanged(string.Empty);

        var library = store.Materials;
        if (library is null) return;
        // ToArray takes a snapshot because a newer load may clear _active during the awaits below.
        foreach (var item in _active.ToArray())
        {
            if (load != _loadSequence) break;
            var portrait = await ChildrenPageViewModel.DecodePortraitAsync(library, item.Details.Id, ChildrenPageViewModel.ListPortraitWidth);
            // A portrait decoded after this load was superseded is disposed instead of being
            // attached to a card that is no longer listed.
            if (load == _loadSequence) item.SetPortrait(portrait);
            else portrait?.Dispose();
        }
    }

    private void ClearCards()
    {
        // Each card's portrait is detached before the list is dropped.
        foreach (var card in _active) card.SetPortrait(null);
        _active.Clear();
    }

    [RelayCommand]
    private async Task OpenChildAsync(ChildListItem? item)
    {
        // Does nothing when the item is null or no callback was supplied.
        if (item is not null && _openChild is not null) await _openChild(item.Details.Id);
    }

    [RelayCommand]
    private Task AddChildAsync() => _addChild?.Invoke() ?? Task.CompletedTask;

    [RelayCommand]
    private Task QuickImportAsync() => _quickImport?.Invoke() ?? Task.CompletedTask;

    [RelayCommand]
    private void OpenModule(NavigationDestination destination) => _navigate(destination);

    private void ApplySearch()
    {
        Children.Clear();
        // Matches on first and last name through ChildImport.MatchesSearch and keeps the order of
        // _active.
        foreach (var item in _active.Where(item => ChildImport.MatchesSearch(
            item.Details.FirstName, item.Details.LastName, Search)))
            Children.Add(item);
        OnPropertyChanged(nameof(HasChildren));
        OnPropertyChanged(nameof(HasNoMatches));
        OnPropertyChanged(nameof(ShowEmptyState));
        OnPropertyChanged(nameof(ChildCountText));
    }

    protected override void OnLanguageChanged()
    {
        // Cards refresh their own text before the base class notifies the page.
        foreach (var item in _active) item.Refresh();
        base.OnLanguageChanged();
    }

    /// <summary>
    /// Runs on every Search change and filters the list again.
    /// </summary>
    partial void OnSearchChanged(string value) => ApplySearch();
}
