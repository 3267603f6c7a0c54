using System.Collections.ObjectModel;
using System.IO;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RazvojnaMapa.Application.Documentation;
using RazvojnaMapa.Application.Portfolios;
using RazvojnaMapa.Application.Workspaces;
using RazvojnaMapa.Desktop.Navigation;
using RazvojnaMapa.Desktop.ViewModels.Workspace;
using RazvojnaMapa.Infrastructure.Workspaces;

namespace RazvojnaMapa.Desktop.ViewModels.Pages;

/// <summary>The materials module: a filtered gallery of photos, videos and notes, with tagging, deletion and face review.</summary>
public sealed partial class MaterialsPageViewModel : ViewModelBase, IModulePage
{
    private readonly WorkspaceViewModel _workspace;
    /// <summary>Selected material ids, kept across refreshes while they are still in scope.</summary>
    private readonly HashSet<Guid> _selected = [];

    private readonly Func<IMaterialLibrary, Guid, CancellationToken, Task<Stream?>> _openImage;

    /// <summary>Materials a running save is removing; they must not be rebuilt as absent cards meanwhile.</summary>
    private IReadOnlyCollection<Guid> _deleting = [];

    /// <summary>Invalidates detail loads that a newer open or close has overtaken.</summary>
    private int _detailSequence;
    /// <summary>The gallery's cards in display order; rebuilt on every refresh.</summary>
    private List<MaterialCard> _cards = [];
    /// <summary>Display names for tooltips and properties; an unknown id resolves to an empty string.</summary>
    private Dictionary<Guid, string> _childNames = [];
    private Dictionary<Guid, string> _tagNames = [];
    /// <summary>Cards per row, fitted to the gallery's width by the view.</summary>
    private int _columns = 4;
    /// <summary>Workspaces load concurrently; changing workspace mid-load must not publish the old one's answer.</summary>
    private int _reloadSequence;
    /// <summary>Kept for cards the table virtualizes away, so panning does not decode them again.</summary>
    private readonly ThumbnailCache _cache;
    private Guid? _anchor;
    private ThumbnailSize _size = GalleryPreferences.ThumbnailSize;

    /// <summary>
    /// The default opens images through the library itself; the second constructor lets the caller
    /// supply the image source.
    /// </summary>
    public MaterialsPageViewModel(WorkspaceViewModel workspace)
        : this(workspace, (store, id, token) => store.TryOpenImageAsync(id, token))
    {
    }

    public MaterialsPageViewModel(
        WorkspaceViewModel workspace,
        Func<IMaterialLibrary, Guid, CancellationToken, Task<Stream?>> openImage)
    {
        _workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
        _openImage = openImage ?? throw new ArgumentNullException(nameof(openImage));
        _cache = new ThumbnailCache(200);
        KindFilters = [.. Enum.GetValues<MaterialKind>().Select(NewKind)];
        CompositionFilters = [.. Enum.GetValues<PhotoComposition>().Select(NewComposition)];
        // A correction cannot set NotAnalyzed; resetting passes null instead.
        CompositionOptions = [.. Enum.GetValues<PhotoComposition>()
            .Where(value => value != PhotoComposition.NotAnalyzed)
            .Select(Option)];
    }

    /// <inheritdoc cref="ThumbnailSize"/>
    public ThumbnailSize ThumbnailSize
    {
        get => _size;
        set
        {
            // Undefined values are ignored, so a cast number cannot reach the size switch or the
            // saved preference. Size and sort are always saved together.
            if (value == _size || !Enum.IsDefined(value))
            {
                return;
            }
            _size = value;
            GalleryPreferences.Save(_size, _sort);
            OnPropertyChanged();
            OnPropertyChanged(nameof(TileWidth));
            OnPropertyChanged(nameof(TileImageHeight));
            OnPropertyChanged(nameof(IsSmall));
            OnPropertyChanged(nameof(IsMedium));
            OnPropertyChanged(nameof(IsLarge));
            OnPropertyChanged(nameof(ShowTileFooterTags));
        }
    }

    /// <summary>Tiles keep the same aspect ratio; only their footprint changes.</summary>
    public double TileWidth => _size switch
    {
        ThumbnailSize.Small => 100,
        ThumbnailSize.Large => 240,
        _ => 160,
    };

    /// <summary>The tile's actual width after the grid fits its columns; the nominal width until it lays out.</summary>
    public double TileActualWidth => _fittedWidth > 0 ? _fittedWidth : TileWidth;

    /// <summary>Image height derives from the actual fitted width rather than <see cref="ThumbnailSize"/>.</summary>
    public double TileImageHeight => Math.Round(TileActualWidth * 0.75);

    internal const int ThumbnailDecodeWidth = 320;
    private CancellationTokenSource? _searchDelay;
    private string? _statusKey;
    private object[] _statusArgs = [];
    private double _fittedWidth;

    /// <summary>Called by the view with the gallery's width: fits as many columns as the tile size allows and stretches the tiles to fill the row.</summary>
    internal void FitColumns(double available, double spacing)
    {
        // As many nominal tiles fit as the width allows, never fewer than one, and the width then
        // spreads the leftover space. Example: 700 wide with spacing 8 and medium tiles of 160
        // gives 708 / 168 = 4 columns. Each is Floor((700 - 24) / 4) = 169 wide, with an image
        // height of Round(169 × 0.75) = 127.
        var columns = Math.Max(1, (int)((available + spacing) / (TileWidth + spacing)));
        var width = Math.Floor((available - (spacing * (columns - 1))) / columns);
        // Changes under half a pixel raise nothing, so small width jitter does not re-lay every
        // tile.
        if (Math.Abs(width - _fittedWidth) >= 0.5)
        {
            _fittedWidth = width;
            OnPropertyChanged(nameof(TileActualWidth));
            OnPropertyChanged(nameof(TileImageHeight));
        }
        Columns = columns;
    }

    /// <summary>Small tiles have no room for the tag footer.</summary>
    public bool ShowTileFooterTags => _size != ThumbnailSize.Small;

    /// <summary>The size chooser, as radios; exactly one is set, so the menu always shows what the grid is.</summary>
    public bool IsSmall
    {
        get => _size == ThumbnailSize.Small;
        // Unchecking a radio does not change the size; the notification puts the check back on the
        // binding.
        set { if (value) ThumbnailSize = ThumbnailSize.Small; else OnPropertyChanged(); }
    }
    /// <inheritdoc cref="IsSmall"/>
    public bool IsMedium
    {
        get => _size == ThumbnailSize.Medium;
        set { if (value) ThumbnailSize = ThumbnailSize.Medium; else OnPropertyChanged(); }
    }
    /// <inheritdoc cref="IsSmall"/>
    public bool IsLarge
    {
        get => _size == ThumbnailSize.Large;
        set { if (value) ThumbnailSize = ThumbnailSize.Large; else OnPropertyChanged(); }
    }

    /// <summary>Fixed choices in a fixed order, so the radio group always names every value.</summary>
    public IReadOnlyList<SortChoice> SortChoices { get; } =
        Enum.GetValues<MaterialSort>().Select(sort => new SortChoice(sort)).ToArray();

    /// <summary>The radio group's view of <see cref="Sort"/>.</summary>
    public SortChoice SelectedSort
    {
        // SortChoices holds one entry per enum value and the setter accepts only defined values,
        // so Single finds exactly one.
        get => SortChoices.Single(choice => choice.Sort == _sort);
        set { if (value != null && value.Sort != _sort) Sort = value.Sort; }
    }

    private MaterialSort _sort = GalleryPreferences.Sort;
    private IReadOnlyList<MaterialSummary> _storeOrder = [];

    /// <summary>Reorders the current result without querying again; the choice is remembered with the tile size.</summary>
    public MaterialSort Sort
    {
        get => _sort;
        set
        {
            if (value == _sort || !Enum.IsDefined(value))
            {
                return;
            }
            _sort = value;
            GalleryPreferences.Save(_size, _sort);
            var byId = _cards.ToDictionary(card => card.Id);
            // The new order comes from the store's last answer and keeps only ids that still have
            // a card. No query runs, and the existing cards keep their state.
            _cards = [.. Order(_storeOrder)
                .Where(summary => byId.ContainsKey(summary.Id))
                .Select(summary => byId[summary.Id])];
            // Each row holds its own slice of cards, so a new order needs new rows.
            BuildRows();
            OnPropertyChanged();
            OnPropertyChanged(nameof(SelectedSort));
            OnPropertyChanged(nameof(Cards));
            OnPropertyChanged(nameof(DetailPosition));
        }
    }

    /// <summary>
    /// Oldest is the store's order reversed, and the default keeps it as returned. Name compares
    /// titles case-insensitively in the UI culture, breaking ties by newest date, then newest
    /// creation.
    /// </summary>
    private IEnumerable<MaterialSummary> Order(IEnumerable<MaterialSummary> items) => _sort switch
    {
        MaterialSort.Oldest => items.Reverse(),
        MaterialSort.Name => items
            .OrderBy(item => MaterialCard.TitleOf(item), StringComparer.Create(Text.Culture, true))
            .ThenByDescending(item => item.Date)
            .ThenByDescending(item => item.CreatedAt),
        _ => items,
    };

    /// <summary>The workspace's catalog; absent until a workspace opens.</summary>
    public IMaterialLibrary? Store => _workspace.Store?.Materials;

    /// <summary>Status messages say where the files went, since the page never shows paths.</summary>
    public string WorkspaceFolder => _workspace.Store?.Folder ?? "";

    /// <summary>Counts of the query just answered, raised after every refresh.</summary>
    public event EventHandler<MaterialCounts>? CountsChanged;

    /// <summary>
    /// Source of truth for this module's filter state.
    /// </summary>
    [ObservableProperty]
    public partial bool NewOnly { get; set; }

    [ObservableProperty]
    public partial bool UntaggedOnly { get; set; }

    [ObservableProperty]
    public partial bool MatchAny { get; set; }

    /// <summary>Free text, applied after a short pause in typing.</summary>
    [ObservableProperty]
    public partial string Search { get; set; } = "";

    [ObservableProperty]
    public partial DateTime? FromDate { get; set; }

    [ObservableProperty]
    public partial DateTime? ToDate { get; set; }

    partial void OnNewOnlyChanged(bool value) => FilterChanged();

    partial void OnUntaggedOnlyChanged(bool value) => FilterChanged();

    partial void OnMatchAnyChanged(bool value) => FilterChanged();

    partial void OnSearchChanged(string value)
    {
        // Each keystroke cancels the previous pause. The continuation takes the same token and
        // runs only on completion, so a cancelled pause never filters. It posts to the UI thread
        // because it runs on the pool.
        _searchDelay?.Cancel();
        var delay = _searchDelay = new CancellationTokenSource();
        Task.Delay(250, delay.Token).ContinueWith(
            _ => Dispatcher.UIThread.Post(FilterChanged),
            delay.Token,
            TaskContinuationOptions.OnlyOnRanToCompletion,
            TaskScheduler.Default);
    }

    partial void OnFromDateChanged(DateTime? value) => FilterChanged();

    partial void OnToDateChanged(DateTime? value) => FilterChanged();

    /// <summary>Whether the tag editor drawer is open.</summary>
    [ObservableProperty]
    public partial bool ShowTagEditor { get; set; }

    public IReadOnlyList<KindChoice> KindFilters { get; }
    public ObservableCollection<TagChoice> ChildTags { get; } = [];
    public ObservableCollection<TagChoice> CustomTags { get; } = [];
    public IReadOnlyList<CompositionChoice> CompositionFilters { get; }

    /// <summary>Compositions a correction of the selected photos can choose.</summary>
    public IReadOnlyList<CompositionOption> CompositionOptions { get; }

    /// <summary>Cheaper than enumerating four collections to ask a boolean question.</summary>
    public bool HasActiveFilters =>
        NewOnly || UntaggedOnly || !string.IsNullOrWhiteSpace(Search)
        || FromDate != null || ToDate != null
        || KindFilters.Any(choice => choice.IsSelected)
        || ChildTags.Any(tag => tag.IsSelected) || CustomTags.Any(tag => tag.IsSelected)
        || CompositionFilters.Any(choice => choice.IsSelected);

    /// <summary>Every change to a filter drops the selection, repaints the labels and re-queries.</summary>
    internal void FilterChanged()
    {
        ClearSelectionCore();
        NotifyFilters();
        RefreshAsync();
    }

    /// <summary>Each label names its own filter, and counts what the popup is hiding behind it.</summary>
    public int KindFilterCount => KindFilters.Count(choice => choice.IsSelected);
    /// <inheritdoc cref="KindFilterCount"/>
    public int ChildFilterCount => ChildTags.Count(tag => tag.IsSelected);
    /// <inheritdoc cref="KindFilterCount"/>
    public int TagFilterCount => CustomTags.Count(tag => tag.IsSelected);
    /// <inheritdoc cref="KindFilterCount"/>
    public int CompositionFilterCount => CompositionFilters.Count(choice => choice.IsSelected);
    public bool HasCompositionFilters => CompositionFilterCount > 0;
    public string CompositionFilterLabel => Counted(Text.CompositionFilter, CompositionFilterCount);
    public bool HasKindFilters => KindFilterCount > 0;
    public bool HasChildFilters => ChildFilterCount > 0;
    public bool HasTagFilters => TagFilterCount > 0;
    /// <inheritdoc cref="KindFilterCount"/>
    public int MoreFilterCount => (UntaggedOnly ? 1 : 0) + (FromDate != null ? 1 : 0) + (ToDate != null ? 1 : 0);
    public bool HasMoreFilters => MoreFilterCount > 0;

    public string KindFilterLabel => Counted(Text.MaterialsFilterType, KindFilterCount);
    /// <inheritdoc cref="KindFilterLabel"/>
    public string ChildFilterLabel => Counted(Text.MaterialsFilterChildren, ChildFilterCount);
    /// <inheritdoc cref="KindFilterLabel"/>
    public string TagFilterLabel => Counted(Text.MaterialsTags, TagFilterCount);
    /// <inheritdoc cref="KindFilterLabel"/>
    public string MoreFilterLabel => Counted(Text.MaterialsFilterMore, MoreFilterCount);

    /// <summary>
    /// Example: a label with 2 active filters reads "Type (2)", while zero shows the bare label.
    /// </summary>
    private string Counted(string label, int count) =>
        count != 0 ? string.Format(Text.Culture, "{0} ({1})", label, count) : label;

    private void NotifyFilters()
    {
        OnPropertyChanged(nameof(HasActiveFilters));
        foreach (var name in new[]
        {
            nameof(KindFilterCount), nameof(ChildFilterCount), nameof(TagFilterCount), nameof(MoreFilterCount),
            nameof(KindFilterLabel), nameof(ChildFilterLabel), nameof(TagFilterLabel), nameof(MoreFilterLabel),
            nameof(HasKindFilters), nameof(HasChildFilters), nameof(HasTagFilters), nameof(HasMoreFilters),
            nameof(CompositionFilterCount), nameof(HasCompositionFilters), nameof(CompositionFilterLabel),
        })
        {
            OnPropertyChanged(name);
        }
        RebuildActiveFilters();
    }

    /// <summary>Resets every facet to the page's fresh state rather than leaving it stranded.</summary>
    [RelayCommand]
    private void ClearFilters()
    {
        // Cancelled before and after clearing Search, because setting Search starts a fresh pause.
        // The second cancel stops that pause, so the explicit FilterChanged below applies the
        // cleared text.
        _searchDelay?.Cancel();
        foreach (var choice in KindFilters)
        {
            // Facet choices are reset silently; the closing FilterChanged repaints their labels
            // and queries.
            choice.SetSilently(false);
        }
        foreach (var choice in CompositionFilters)
        {
            choice.SetSilently(false);
        }
        foreach (var tag in ChildTags.Concat(CustomTags))
        {
            tag.SetSilently(false);
        }
        NewOnly = UntaggedOnly = MatchAny = false;
        Search = "";
        FromDate = ToDate = null;
        _searchDelay?.Cancel();
        FilterChanged();
    }

    [RelayCommand]
    private void ShowNew() => NewOnly = true;

    /// <summary>Resets every other filter and shows only the materials that name this child.</summary>
    public async Task ShowChildAsync(Guid child)
    {
        // The refresh comes first, so a child added since the last sync is among the choices
        // before it is selected.
        await RefreshAsync();
        foreach (var choice in KindFilters)
        {
            choice.SetSilently(false);
        }
        foreach (var choice in CompositionFilters)
        {
            choice.SetSilently(false);
        }
        foreach (var tag in ChildTags.Concat(CustomTags))
        {
            // Only the child entry with this id is selected; a custom tag with the same id stays
            // off.
            tag.SetSilently(tag.Id == child && tag.IsChild);
        }
        _searchDelay?.Cancel();
        Search = "";
        _searchDelay?.Cancel();
        NewOnly = UntaggedOnly = MatchAny = false;
        FromDate = ToDate = null;
        FilterChanged();
    }

    /// <summary>
    /// Children and tags must all match unless MatchAny is set. Blank search text is sent as null
    /// rather than as whitespace.
    /// </summary>
    private MaterialQuery Query() => new()
    {
        NewOnly = NewOnly,
        UntaggedOnly = UntaggedOnly,
        Match = MatchAny ? TagMatch.Any : TagMatch.All,
        Kinds = KindFilters.Where(choice => choice.IsSelected).Select(choice => choice.Kind).ToList(),
        Children = [.. ChildTags.Where(tag => tag.IsSelected).Select(tag => tag.Id)],
        Tags = [.. CustomTags.Where(tag => tag.IsSelected).Select(tag => tag.Id)],
        // The filter compares days, so the pickers' time part is dropped.
        From = FromDate is { } from ? DateOnly.FromDateTime(from) : null,
        To = ToDate is { } to ? DateOnly.FromDateTime(to) : null,
        Search = string.IsNullOrWhiteSpace(Search) ? null : Search,
        Compositions = [.. CompositionFilters.Where(choice => choice.IsSelected).Select(choice => choice.Composition)],
    };

    /// <summary>Cards wrapped into rows: the gallery is a table of tiles, not one scrolling heap of all of them.</summary>
    public ObservableCollection<MaterialCardRow> Rows { get; } = [];

    /// <summary>Counts reported by the last query.</summary>
    [ObservableProperty] public partial int Total { get; private set; }
    /// <inheritdoc cref="Total"/>
    [ObservableProperty] public partial int NewCount { get; private set; }
    /// <summary>Set while a store operation runs; another one is ignored meanwhile.</summary>
    [ObservableProperty] public partial bool Busy { get; private set; }

    /// <summary>
    /// Work that is underway but not blocked on, so browsing continues alongside it. <c>null</c> is not
    /// running; the banner hides, rather than showing a spinner nothing has set.
    /// </summary>
    [ObservableProperty] public partial string? Progress { get; private set; }

    /// <summary>How many cards the current filters show.</summary>
    public int ResultCount => _cards.Count;
    public bool HasResults => _cards.Count > 0;
    /// <summary>The whole library, with nothing filtered; the first-run screen keys on this, not a zero result.</summary>
    public bool IsEmpty => Total == 0;
    /// <summary>Filters that match nothing are distinguishable from a library that has nothing.</summary>
    public bool HasNoMatches => Total > 0 && _cards.Count == 0;
    public bool HasNew => NewCount > 0;
    public string ResultText => string.Format(Text.Culture, Text.MaterialsResultFormat, _cards.Count, Total);
    public string NewCountText => NewCount.ToString(Text.Culture);

    /// <summary>Recomputed so an outcome message retranslates instead of staying in the language it was produced in.</summary>
    public string? Status => _statusKey is null ? null : string.Format(Text.Culture, Text.Get(_statusKey), _statusArgs);

    public IReadOnlyList<MaterialCard> Cards => _cards;

    public int Columns
    {
        get => _columns;
        set
        {
            // Out-of-range values are clamped to 1–12 rather than rejected, so 0 never reaches the
            // row arithmetic.
            value = Math.Clamp(value, 1, 12);
            if (value == _columns)
            {
                return;
            }
            _columns = value;
            BuildRows();
        }
    }

    /// <summary>The most recent reload; panes that must not decide from an empty gallery wait on it.</summary>
    public Task Loading { get; private set; } = Task.CompletedTask;

    /// <summary>Every change to the query, grouping or contents calls this; that is the whole reload path.</summary>
    public Task RefreshAsync() => Loading = RefreshCoreAsync();

    private async Task RefreshCoreAsync()
    {
        // With no workspace open nothing is queried, and the cards and counts stay as they were.
        if (Store is not IMaterialLibrary library || _workspace.Store is not { } workspace)
        {
            return;
        }
        // Each reload takes a number. After every await the work stops if a newer reload, a delete
        // or Release has moved the number on, so only the latest query is ever applied.
        var sequence = ++_reloadSequence;
        try
        {
            var children = await workspace.GetChildrenAsync();
            var tags = await library.GetTagsAsync();
            if (sequence != _reloadSequence)
            {
                return;
            }
            // Tags sync before the query is built, so the query reads the selections as merged.
            SyncTags(children, tags);
            var result = await library.QueryAsync(Query());
            if (sequence != _reloadSequence)
            {
                return;
            }
            Apply(result);
            // A changed title, tag set or kind must reach an open note too, but only after the list has
            // resolved this query.
            if (Detail is { } open)
            {
                await OpenDetailCoreAsync(open.Id, keepEdits: true);
            }
        }
        catch (Exception ex) when (IsStorageFailure(ex))
        {
            SetStatus("NoteFailed");
        }
    }

    private void SyncTags(
        IReadOnlyList<ChildDetails> children,
        IReadOnlyList<MaterialTag> tags)
    {
        // Children with the same name get their birth date, or a number, so the choices can be told apart.
        var duplicates = children
            .GroupBy(child => child.FullName, StringComparer.CurrentCultureIgnoreCase)
            .Where(group => group.Count() > 1)
            .SelectMany(group => group.Select((child, index) => (Child: child, Index: index)))
            .ToDictionary(
                item => item.Child.Id,
                item => item.Child.BirthDate is { } birth
                    ? $"{item.Child.FullName} ({birth.ToString("d", Text.Culture)})"
                    : $"{item.Child.FullName} ({item.Index + 1})");
        _childNames = children.ToDictionary(
            child => child.Id,
            child => duplicates.GetValueOrDefault(child.Id, child.FullName));
        _tagNames = tags.ToDictionary(tag => tag.Id, tag => tag.Name);
        // Child choices carry no usage count.
        Merge(ChildTags, children.Select(child => (child.Id, _childNames[child.Id], 0)), isChild: true);
        Merge(CustomTags, tags.Select(tag => (tag.Id, tag.Name, tag.Count)), isChild: false);
        OnPropertyChanged(nameof(HasCustomTags));
        OnPropertyChanged(nameof(HasChildTags));
        NotifyFilters();
    }

    public bool HasChildTags => ChildTags.Count > 0;
    public bool HasCustomTags => CustomTags.Count > 0;

    /// <summary>
    /// Adopts refreshed values on the choices already shown; replacing the choices would drop a popup's own
    /// bindings while it is open, rather than refreshing them.
    /// </summary>
    private void Merge(
        ObservableCollection<TagChoice> target,
        IEnumerable<(Guid Id, string Name, int Count)> source,
        bool isChild)
    {
        // Selections are read before the list may be cleared, so rebuilt choices keep them. A
        // selected id missing from the new source drops out without a new query.
        var selected = target.Where(tag => tag.IsSelected).Select(tag => tag.Id).ToHashSet();
        var updated = source.ToList();
        // The same ids in the same order means the values can be updated in place.
        if (target.Select(tag => tag.Id).SequenceEqual(updated.Select(item => item.Id)))
        {
            foreach (var (tag, item) in target.Zip(updated))
            {
                tag.Update(item.Name, item.Count);
            }
            return;
        }
        target.Clear();
        foreach (var item in updated)
        {
            var choice = new TagChoice(item.Id, item.Name, isChild, this) { Count = item.Count };
            choice.SetSilently(selected.Contains(item.Id));
            target.Add(choice);
        }
    }

    private void Apply(MaterialResult result)
    {
        // Old cards are retired before their list is replaced.
        foreach (var card in _cards)
        {
            card.Retire();
        }
        _storeOrder = result.Items;
        _cards = [.. Order(result.Items).Select(summary => new MaterialCard(summary, this))];
        // Only selections no longer on screen go; a database change must not discard what the page
        // still shows as selected.
        var ids = _cards.Select(card => card.Id).ToHashSet();
        // Intersecting keeps only ids present in the new result, so SelectedIds never names a card
        // the gallery does not show.
        _selected.IntersectWith(ids);
        foreach (var card in _cards)
        {
            card.SetSelectedSilently(_selected.Contains(card.Id));
        }
        Total = result.Counts.Total;
        NewCount = result.Counts.New;
        BuildRows();
        NotifyResults();
        PanelsAfterResults();
        CountsChanged?.Invoke(this, result.Counts);
        // Imports without automatic detection and deletions change what the faces panel counts.
        _faces?.LoadAsync();
    }

    private void BuildRows()
    {
        // Ceiling division: 10 cards in 4 columns make 3 rows, the last holding 2. No cards gives
        // 0 rows, and the loop below removes them all.
        var count = (_cards.Count + _columns - 1) / _columns;
        for (var index = 0; index < count; index++)
        {
            var slice = _cards.Skip(index * _columns).Take(_columns).ToList();
            if (index < Rows.Count)
            {
                // A row whose slice is unchanged is kept, so its tiles survive the rebuild. A
                // changed row is released before it is replaced.
                if (!Rows[index].Cards.SequenceEqual(slice))
                {
                    Rows[index].Release();
                    Rows[index] = new MaterialCardRow(slice);
                }
            }
            else
            {
                Rows.Add(new MaterialCardRow(slice));
            }
        }
        // Rows beyond the new count are released from the end.
        while (Rows.Count > count)
        {
            var row = Rows[^1];
            row.Release();
            Rows.RemoveAt(Rows.Count - 1);
        }
    }

    internal Bitmap? TakeCachedThumbnail(Guid id) => _cache.Take(id);
    internal void ParkThumbnail(Guid id, Bitmap bitmap) => _cache.Park(id, bitmap);
    /// <summary>Observable through trimming and clearing alone, without a decode to trigger either.</summary>
    internal int CachedThumbnails => _cache.Count;

    private void NotifyResults()
    {
        OnPropertyChanged(nameof(ResultCount));
        OnPropertyChanged(nameof(HasResults));
        OnPropertyChanged(nameof(ResultText));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(HasNoMatches));
        OnPropertyChanged(nameof(HasNew));
        OnPropertyChanged(nameof(NewCountText));
        OnPropertyChanged(nameof(HasActiveFilters));
        OnPropertyChanged(nameof(Cards));
        OnPropertyChanged(nameof(HasPreviousDetail));
        OnPropertyChanged(nameof(HasNextDetail));
        OnPropertyChanged(nameof(DetailPosition));
        NotifySelection();
    }

    /// <summary>A child the reference no longer resolves shows no name rather than an id.</summary>
    internal string ChildName(Guid id) => _childNames.GetValueOrDefault(id, "");
    internal string TagName(Guid id) => _tagNames.GetValueOrDefault(id, "");

    public int SelectedCount => _selected.Count;
    public bool HasSelection => _selected.Count > 0;
    public string SelectedText => string.Format(Text.Culture, Text.MaterialsSelectedFormat, _selected.Count);
    /// <summary>Every card currently in scope, not just those on screen; scrolling away does not unselect.</summary>
    public IReadOnlyCollection<Guid> SelectedIds => _selected;

    /// <summary>Called by the card; kept off the model so selection can follow whatever the view decides.</summary>
    internal void SetSelected(MaterialCard card, bool selected)
    {
        if (selected)
        {
            _selected.Add(card.Id);
        }
        else
        {
            _selected.Remove(card.Id);
        }
        _anchor = card.Id;
        // Any selection change drops a pending delete confirmation, whose targets were taken from
        // the earlier selection.
        ConfirmDelete = false;
        NotifySelection();
    }

    /// <summary>
    /// Ctrl adds or removes one; Shift extends a range between the last one touched and this one. A bare
    /// click selects this card alone.
    /// </summary>
    public void Click(MaterialCard card, bool toggle, bool range)
    {
        var at = _cards.IndexOf(card);
        if (at < 0)
        {
            return;
        }
        // Shift extends from the anchor. When the anchor is not among the current cards, the click
        // falls back to a Ctrl toggle or a plain click.
        var from = range && _anchor is { } anchor ? _cards.FindIndex(item => item.Id == anchor) : -1;
        if (from >= 0)
        {
            if (!toggle)
            {
                ClearSelectionCore();
                // ClearSelectionCore nulls the anchor, so it is restored here and repeated
                // Shift-clicks stretch from the same start. Shift with Ctrl adds the range to the
                // selection and leaves the anchor as it was.
                _anchor = _cards[from].Id;
            }
            for (var index = Math.Min(from, at); index <= Math.Max(from, at); index++)
            {
                _selected.Add(_cards[index].Id);
                _cards[index].SetSelectedSilently(true);
            }
        }
        else if (toggle)
        {
            var selected = !card.IsSelected;
            card.SetSelectedSilently(selected);
            if (selected)
            {
                _selected.Add(card.Id);
            }
            else
            {
                _selected.Remove(card.Id);
            }
            _anchor = card.Id;
        }
        else
        {
            ClearSelectionCore();
            _selected.Add(card.Id);
            card.SetSelectedSilently(true);
            _anchor = card.Id;
        }
        ConfirmDelete = false;
        NotifySelection();
    }

    /// <summary>The card last touched, or else the first selected one.</summary>
    public MaterialCard? FocusCard =>
        _cards.FirstOrDefault(card => card.Id == _anchor)
        ?? _cards.FirstOrDefault(card => card.IsSelected);

    [RelayCommand]
    private void SelectAll()
    {
        foreach (var card in _cards)
        {
            _selected.Add(card.Id);
            card.SetSelectedSilently(true);
        }
        NotifySelection();
    }

    [RelayCommand]
    private void ClearSelection()
    {
        ClearSelectionCore();
        NotifySelection();
    }

    private void ClearSelectionCore()
    {
        _selected.Clear();
        _anchor = null;
        foreach (var card in _cards)
        {
            card.SetSelectedSilently(false);
        }
        ConfirmDelete = false;
    }

    private void NotifySelection()
    {
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(ShowSelectionBar));
        OnPropertyChanged(nameof(SelectedText));
        OnPropertyChanged(nameof(SelectionTags));
        OnPropertyChanged(nameof(SelectionScopeText));
        OnPropertyChanged(nameof(SelectedPhotoCount));
        OnPropertyChanged(nameof(HasSelectedPhotos));
        OnPropertyChanged(nameof(AnalyzeSelectionText));
        PanelsAfterSelection();
    }

    /// <summary>How many are selected out of how many the gallery shows.</summary>
    public string SelectionScopeText =>
        string.Format(Text.Culture, Text.MaterialsSelectionScopeFormat, _selected.Count, _cards.Count);

    /// <summary>Children offered in the multi-select tagging popup, each with how many of the selection have it.</summary>
    public ObservableCollection<BulkChildChoice> BulkChildren { get; } = [];

    /// <summary>Called when the bulk tagging popup opens.</summary>
    public void PrepareBulkChildren()
    {
        var selected = _cards.Where(card => _selected.Contains(card.Id)).ToList();
        BulkChildren.Clear();
        foreach (var child in ChildTags)
        {
            BulkChildren.Add(new BulkChildChoice(child, selected.Count(card => card.Summary.Children.Contains(child.Id)), selected.Count));
        }
        OnPropertyChanged(nameof(HasBulkChildrenChecked));
    }

    public bool HasBulkChildrenChecked => BulkChildren.Any(choice => choice.IsChecked);

    internal void BulkChildChecked() => OnPropertyChanged(nameof(HasBulkChildrenChecked));

    [RelayCommand]
    private Task AddChildrenToSelectionAsync() => RunAsync(async store =>
    {
        var children = BulkChildren.Where(choice => choice.IsChecked).Select(choice => choice.Child.Id).ToList();
        // Nothing is written unless there is both a checked child and a selection.
        if (children.Count == 0 || _selected.Count == 0)
        {
            return;
        }
        await store.AddTagsAsync([.. _selected], Array.Empty<Guid>(), children);
        await RefreshCoreAsync();
        // Counts are recomputed from the refreshed cards, so the popup shows the applied result.
        PrepareBulkChildren();
    });

    /// <summary>Children and tags that at least one of the selected materials carries.</summary>
    public IReadOnlyList<TagChoice> SelectionTags
    {
        get
        {
            var selected = _cards.Where(card => _selected.Contains(card.Id)).ToList();
            var children = selected.SelectMany(card => card.Summary.Children).ToHashSet();
            var tags = selected.SelectMany(card => card.Summary.Tags).ToHashSet();
            return ChildTags.Where(tag => children.Contains(tag.Id))
                .Concat(CustomTags.Where(tag => tags.Contains(tag.Id)))
                .ToList();
        }
    }

    [ObservableProperty] public partial string? NewTagName { get; set; }
    /// <summary>Surfaced inline under the field instead of disappearing into the status line.</summary>
    [ObservableProperty] public partial bool TagNameInvalid { get; private set; }
    [ObservableProperty] public partial bool ConfirmDelete { get; private set; }

    partial void OnNewTagNameChanged(string? value) => TagNameInvalid = false;

    [RelayCommand]
    private Task AddTagToSelectionAsync(TagChoice tag) =>
        tag is null ? Task.CompletedTask : TagAsync([.. _selected], tag, add: true);

    [RelayCommand]
    private Task RemoveTagFromSelectionAsync(TagChoice tag) =>
        tag is null ? Task.CompletedTask : TagAsync([.. _selected], tag, add: false);

    [RelayCommand]
    private Task CreateTagForSelectionAsync() => CreateAndApplyAsync([.. _selected]);

    /// <summary>Tagging from the detail must not spread across the rest of the selection.</summary>
    [RelayCommand]
    private Task AddTagToDetailAsync(TagChoice tag) =>
        tag is not null && Detail is not null ? TagAsync([Detail.Id], tag, add: true) : Task.CompletedTask;

    [RelayCommand]
    private Task RemoveTagFromDetailAsync(TagChoice tag) =>
        tag is not null && Detail is not null ? TagAsync([Detail.Id], tag, add: false) : Task.CompletedTask;

    [RelayCommand]
    private Task CreateTagForDetailAsync() => Detail is { } detail ? CreateAndApplyAsync([detail.Id]) : Task.CompletedTask;

    /// <summary>Adds or removes one tag or child on the given materials.</summary>
    private Task TagAsync(IReadOnlyCollection<Guid> ids, TagChoice tag, bool add) => RunAsync(async store =>
    {
        if (ids.Count == 0)
        {
            return;
        }
        var tags = tag.IsChild ? Array.Empty<Guid>() : new[] { tag.Id };
        var children = tag.IsChild ? new[] { tag.Id } : Array.Empty<Guid>();
        if (add)
        {
            await store.AddTagsAsync(ids, tags, children);
        }
        else
        {
            await store.RemoveTagsAsync(ids, tags, children);
        }
        await RefreshCoreAsync();
    });

    /// <summary>Creates a tag from <see cref="NewTagName"/> and applies it straight away.</summary>
    private Task CreateAndApplyAsync(IReadOnlyCollection<Guid> ids) => RunAsync(async store =>
    {
        if (ids.Count == 0)
        {
            return;
        }
        MaterialTag tag;
        try
        {
            // A null name is sent as empty text, which the store judges like any other name.
            tag = await store.CreateTagAsync(NewTagName ?? "");
        }
        catch (TagNameException)
        {
            TagNameInvalid = true;
            return;
        }
        // The name clears only after creation succeeds, so a rejected name stays in the field for
        // correction.
        NewTagName = "";
        await store.AddTagsAsync(ids, new[] { tag.Id }, Array.Empty<Guid>());
        await RefreshCoreAsync();
    });

    [RelayCommand]
    private Task MarkSelectionSeenAsync() => RunAsync(async store =>
    {
        await store.MarkSeenAsync([.. _selected]);
        await RefreshCoreAsync();
    });

    [RelayCommand]
    private Task MarkAllSeenAsync() => RunAsync(async store =>
    {
        // null marks every material as seen, not only those in view.
        await store.MarkSeenAsync(null);
        await RefreshCoreAsync();
    });

    [RelayCommand]
    private Task MarkDetailSeenAsync() => Detail is { } d
        ? RunAsync(async store => { await store.MarkSeenAsync([d.Id]); await RefreshCoreAsync(); })
        : Task.CompletedTask;

    /// <summary>Shown in the confirmation itself, since the notice scrolls past with the rest of the page.</summary>
    public string ConfirmDeleteText => string.Format(Text.Culture, Text.MaterialsConfirmDeleteFormat, _deleteTargets.Count);

    /// <summary>Asks first; the confirmation names how many materials will go.</summary>
    [RelayCommand]
    private void RequestDeleteSelection() => RequestDelete([.. _selected]);

    [RelayCommand]
    private void RequestDeleteDetail()
    {
        if (Detail is { } detail)
        {
            RequestDelete([detail.Id]);
        }
    }

    private void RequestDelete(IReadOnlyCollection<Guid> ids)
    {
        if (ids.Count == 0)
        {
            return;
        }
        // The targets are captured now, so the confirmation deletes exactly what it counted, even
        // if the selection changes in the meantime.
        _deleteTargets = ids;
        ConfirmDelete = true;
        OnPropertyChanged(nameof(ConfirmDeleteText));
    }

    [RelayCommand]
    private void CancelDelete() => ConfirmDelete = false;

    /// <summary>Consumed on use, so a stale target never survives a second press.</summary>
    private IReadOnlyCollection<Guid> _deleteTargets = [];

    [RelayCommand]
    private Task DeleteConfirmedAsync() => RunAsync(async store =>
    {
        if (!ConfirmDelete)
        {
            return;
        }
        // The targets are copied and the confirmation is consumed before any await. A second press
        // then finds ConfirmDelete false and returns, and _deleting keeps loaders away from these
        // ids until the finally clears it.
        var targets = _deleteTargets.ToHashSet();
        ConfirmDelete = false;
        _deleteTargets = [];
        _deleting = targets;
        // Bumping both sequences discards any detail load or reload already in flight, which could
        // otherwise publish cards or a detail for materials about to vanish.
        _detailSequence++;
        _reloadSequence++;
        var affected = _cards.Where(card => targets.Contains(card.Id)).ToList();
        // Detach before the file goes, else the tile rebuilds itself as a failed image.
        foreach (var card in affected)
        {
            card.CancelThumbnail();
        }
        // An open photo among the targets closes before the files go. Any other open detail closes
        // only once the delete has succeeded.
        if (Detail is { Kind: MaterialKind.Photo } detail && targets.Contains(detail.Id))
        {
            CloseDetail();
        }
        try
        {
            await store.DeleteAsync(targets);
            if (Detail is { } open && targets.Contains(open.Id))
            {
                CloseDetail();
            }
            foreach (var card in affected)
            {
                card.Retire();
            }
            _cache.Forget(targets);
            _selected.ExceptWith(targets);
            // This refresh is the only repaint of the gallery, so the deleted cards clear here along with
            // every Selected flag the removal invalidated.
            await RefreshCoreAsync();
        }
        finally
        {
            // Cleared even when the delete throws, so the surviving cards can load their
            // thumbnails again.
            _deleting = [];
            // A still-visible card whose delayed realization was suppressed has nothing else
            // coming to request its thumbnail.
            foreach (var card in affected.Where(card => card.Realized))
            {
                card.RealizeAsync();
            }
        }
    });

    [RelayCommand]
    private Task RenameTagAsync(TagChoice tag) => tag is not null && !tag.IsChild
        ? RunAsync(async store =>
        {
            try
            {
                await store.RenameTagAsync(tag.Id, tag.EditName);
            }
            catch (TagNameException)
            {
                tag.EditInvalid = true;
                return;
            }
            await RefreshCoreAsync();
        })
        : Task.CompletedTask;

    [RelayCommand]
    private Task DeleteTagAsync(TagChoice tag) => tag is not null && !tag.IsChild
        ? RunAsync(async store =>
        {
            await store.DeleteTagAsync(tag.Id);
            await RefreshCoreAsync();
        })
        : Task.CompletedTask;

    /// <summary>True while the new-note form is open.</summary>
    [ObservableProperty] public partial bool Composing { get; set; }
    [ObservableProperty] public partial string NoteDraft { get; set; } = "";

    /// <summary>Opens the note form in place of any open detail.</summary>
    [RelayCommand]
    private void WriteNote()
    {
        Composing = true;
        CloseDetail();
    }

    /// <summary>Hides the form without saving; the draft text is kept for the next time it opens.</summary>
    [RelayCommand]
    private void CancelNote() => Composing = false;

    [RelayCommand]
    private Task SaveNoteAsync() => RunAsync(async store =>
    {
        if (string.IsNullOrWhiteSpace(NoteDraft))
        {
            return;
        }
        await store.AddNoteAsync(NoteDraft);
        NoteDraft = "";
        Composing = false;
        await RefreshCoreAsync();
        SetStatus("CommonSaved");
    });

    /// <summary>
    /// Imports dropped or picked files one at a time; a file of no recognized kind is skipped, never
    /// imported as something else.
    /// </summary>
    public Task ImportFilesAsync(IReadOnlyList<(string Name, Func<Stream> Open)> files) => RunAsync(async store =>
    {
        var added = 0;
        var skipped = 0;
        for (var index = 0; index < files.Count; index++)
        {
            // Shown one-based, so the first of 10 reads as 1 of 10.
            Progress = string.Format(Text.Culture, Text.MaterialsImportingFormat, index + 1, files.Count);
            var (name, open) = files[index];
            if (MaterialRules.Classify(name) is not { } kind)
            {
                skipped++;
                continue;
            }
            try
            {
                // A full disk here counts this file and every one after it as skipped. With 10
                // files and the failure at index 3, 7 are added to skipped.
                await store.AddFilesAsync([new CaptureFile(name, kind, open)]);
                added++;
            }
            catch (MaterialStorageFullException)
            {
                // A full disk stops the batch: the rest would fail the same way, and the status should
                // name the real reason.
                skipped += files.Count - index;
                Progress = null;
                await RefreshCoreAsync();
                SetStatus("MaterialsStorageFull");
                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                skipped++;
            }
            // Refresh now and then, so a long import shows its progress in the gallery.
            if (index % 25 == 24)
            {
                await RefreshCoreAsync();
            }
        }
        Progress = null;
        await RefreshCoreAsync();
        // Any skipped file makes the status report skips instead of the added count.
        if (skipped > 0)
        {
            SetStatus("MaterialsSkippedFormat", skipped);
        }
        else
        {
            SetStatus("MaterialsAddedCountFormat", added);
        }
        // Face detection hears of the import only when something was added.
        if (added > 0)
        {
            _faces?.NotifyImported();
        }
    });

    /// <summary>Choosing another card replaces it; closing is a single click, never a destructive action.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasDetail), nameof(ShowSelectionBar))]
    public partial MaterialDetailViewModel? Detail { get; private set; }
    public bool HasDetail => Detail is not null;
    /// <summary>One action-bar, not two: the detail presentation replaces the selection count while it is open.</summary>
    public bool ShowSelectionBar => HasSelection && !HasDetail;

    partial void OnDetailChanged(MaterialDetailViewModel? value)
    {
        OnPropertyChanged(nameof(HasPreviousDetail));
        OnPropertyChanged(nameof(HasNextDetail));
        OnPropertyChanged(nameof(DetailPosition));
    }

    [RelayCommand]
    private Task OpenDetailAsync(MaterialCard card) => card is not null
        ? OpenDetailCoreAsync(card.Id, keepEdits: false)
        : Task.CompletedTask;

    /// <summary>Only a completed refresh may call this with keepEdits: the list must settle before the open note is pruned.</summary>
    private async Task OpenDetailCoreAsync(Guid id, bool keepEdits)
    {
        // A material that is being deleted is never opened.
        if (Store is not { } store || _deleting.Contains(id))
        {
            return;
        }
        // A refresh-driven reload keeps the current sequence, so it never overtakes a card the
        // user has just opened. A user open bumps it and overtakes any reload in flight.
        if (!keepEdits)
        {
            ++_detailSequence;
        }
        var sequence = _detailSequence;
        MaterialDetails? details;
        try
        {
            details = await store.GetAsync(id);
        }
        catch (Exception ex) when (IsStorageFailure(ex))
        {
            details = null;
        }
        // The answer is dropped if another open or close came first, the workspace changed, or the
        // material has since entered a delete.
        if (sequence != _detailSequence || Store != store || _deleting.Contains(id))
        {
            return;
        }
        // A material that is missing, or whose read failed, closes the detail rather than leaving
        // the old one showing.
        if (details is null)
        {
            CloseDetail();
            return;
        }
        // A reload updates the open detail in place and keeps its selected face.
        if (keepEdits && Detail is { } current && current.Id == id)
        {
            current.Update(details);
            // The face that was selected stays selected through the reload.
            await LoadDetailFacesAsync(current, current.SelectedFace?.Id);
            return;
        }
        Composing = false;
        // The previous detail is disposed before it is replaced.
        Detail?.Dispose();
        var detail = Detail = new MaterialDetailViewModel(details, this);
        _anchor = id;
        // Only photos load faces and a preview. Faces come first, and the preview reads from the
        // store captured at the start.
        if (details.Kind == MaterialKind.Photo)
        {
            await LoadDetailFacesAsync(detail, null);
            await detail.LoadPreviewAsync(store);
        }
    }

    [RelayCommand]
    private void CloseDetail()
    {
        // Invalidates any detail load still in flight, so none reopens what was just closed.
        _detailSequence++;
        // Review ends with the detail, so navigation returns to the page.
        EndReview();
        Detail?.Dispose();
        Detail = null;
    }

    /// <summary>Position of the open detail in the page, or in the review queue while reviewing; -1 when none is open.</summary>
    private int DetailIndex => Detail is not { } detail
        ? -1
        : _reviewQueue is { } queue
            ? queue.IndexOf(detail.Id)
            : _cards.FindIndex(card => card.Id == detail.Id);

    /// <summary>Review steps through its queue, not the page, so each one is a photo still known to need a decision.</summary>
    private int NavigationCount => _reviewQueue?.Count ?? _cards.Count;
    /// <summary>
    /// Indexes into the queue while reviewing, otherwise into the cards.
    /// </summary>
    private Guid NavigationId(int index) => _reviewQueue is { } queue ? queue[index] : _cards[index].Id;

    public bool HasPreviousDetail => DetailIndex > 0;
    /// <summary>
    /// An index of -1, meaning no detail or one not in the list, fails the first test, so nothing
    /// offers a next item.
    /// </summary>
    public bool HasNextDetail => DetailIndex is var index and >= 0 && index < NavigationCount - 1;
    /// <summary>Empty rather than "0 of 0", which reads as an error when there is simply nothing showing.</summary>
    public string DetailPosition => DetailIndex < 0
        ? ""
        : string.Format(
            Text.Culture,
            IsReviewingFaces ? Text.FacesReviewPositionFormat : Text.MaterialsPositionFormat,
            DetailIndex + 1,
            NavigationCount);

    [RelayCommand]
    private Task PreviousDetailAsync()
    {
        var index = DetailIndex;
        return index > 0 ? OpenDetailCoreAsync(NavigationId(index - 1), keepEdits: false) : Task.CompletedTask;
    }

    [RelayCommand]
    private Task NextDetailAsync()
    {
        var index = DetailIndex;
        return index >= 0 && index < NavigationCount - 1 ? OpenDetailCoreAsync(NavigationId(index + 1), keepEdits: false) : Task.CompletedTask;
    }

    public Task OpenFocusedAsync() => FocusCard is { } card
        ? OpenDetailCoreAsync(card.Id, keepEdits: false)
        : Task.CompletedTask;

    [RelayCommand]
    private async Task SaveDetailNoteAsync()
    {
        // The busy check comes before the empty-text check, so a press during another operation
        // shows no error.
        if (Detail is not { Kind: MaterialKind.Note } detail || Busy || Store is null)
        {
            return;
        }
        detail.SaveError = null;
        // The note can never be empty.
        if (string.IsNullOrWhiteSpace(detail.EditText))
        {
            detail.SaveError = Text.NoteEmpty;
            return;
        }
        var saved = false;
        // saved turns true only once the action gets past the write. RunAsync skips the action
        // while busy and swallows storage failures, and both leave saved false.
        await RunAsync(async store =>
        {
            // An unchanged note still counts as saved, so the detail closes without a write.
            if (detail.HasTextChanges)
            {
                await store.UpdateNoteAsync(detail.Id, detail.EditText);
            }
            saved = true;
            await RefreshCoreAsync();
        });
        if (!saved)
        {
            // RunAsync has left the failure reason in Status. If the action never ran there is no
            // status, and the generic message is shown instead.
            detail.SaveError = Status ?? Text.NoteFailed;
            return;
        }
        // Opening or closing another detail while the write was running wins; the earlier outcome must not
        // close the newer choice.
        if (Detail == detail)
        {
            CloseDetail();
        }
    }

    /// <summary>Sets the date of one material; the refresh carries it into the gallery and the open detail.</summary>
    internal Task SetDetailDateAsync(MaterialDetailViewModel detail, DateOnly date) => RunAsync(async store =>
    {
        await store.SetDateAsync([detail.Id], date);
        await RefreshCoreAsync();
    });

    internal Task<Bitmap?> LoadThumbnailAsync(MaterialCard card, CancellationToken token)
    {
        if (Store is not { } store || _deleting.Contains(card.Id))
        {
            return Task.FromResult<Bitmap?>(null);
        }
        return LoadImageAsync(store, card.Id, ThumbnailDecodeWidth, thumbnail: true, token);
    }

    /// <summary>
    /// The gallery and detail decode a stream here rather than a path, so the bytes are checked against the
    /// rules they were stored under and a multi-gigabyte video never becomes an image.
    /// </summary>
    internal Task<Bitmap?> LoadImageAsync(
        IMaterialLibrary store, Guid id, int width, bool thumbnail, CancellationToken token) =>
        MaterialImageLoading.DecodeAsync(cancel => _openImage(store, id, cancel), width, thumbnail, token);

    /// <summary>
    /// Every store call the page makes runs in here, so one that fails leaves the gallery and its status
    /// line describing the same state rather than an action that silently never happened.
    /// </summary>
    private async Task RunAsync(Func<IMaterialLibrary, Task> action)
    {
        // Only one store operation runs at a time; a request made while busy is dropped, not
        // queued. The status clears as each operation starts.
        if (Busy || Store is not { } store)
        {
            return;
        }
        Busy = true;
        SetStatus(null);
        try
        {
            await action(store);
        }
        catch (MaterialStorageFullException)
        {
            SetStatus("MaterialsStorageFull");
        }
        catch (Exception ex) when (IsStorageFailure(ex))
        {
            SetStatus("NoteFailed");
        }
        finally
        {
            // Progress is cleared here, so a failed import never leaves the banner up.
            Busy = false;
            Progress = null;
        }
    }

    /// <summary>Every way these stores fail on purpose; anything else is a bug the catch must not hide.</summary>
    private static bool IsStorageFailure(Exception ex) =>
        ex is IOException or UnauthorizedAccessException or ArgumentException
            or InvalidOperationException or Microsoft.EntityFrameworkCore.DbUpdateException
            or Microsoft.Data.Sqlite.SqliteException;

    private void SetStatus(string? key, params object[] args)
    {
        _statusKey = key;
        _statusArgs = args;
        OnPropertyChanged(nameof(Status));
    }

    protected override void OnLanguageChanged()
    {
        foreach (var card in _cards)
        {
            card.Refresh();
        }
        Detail?.Refresh();
        base.OnLanguageChanged();
    }

    public void Release()
    {
        // Moving the sequence on makes any reload in flight give up instead of applying to a
        // released page.
        ++_reloadSequence;
        foreach (var card in _cards)
        {
            card.Retire();
        }
        CloseDetail();
        _cache.Clear();
        _selected.Clear();
        _anchor = null;
        NotifySelection();
    }

    /// <summary>Optional like the store, so a workspace without detection still constructs this page.</summary>
    public FaceDetectionViewModel? Faces
    {
        get => _faces;
        init
        {
            _faces = value;
            if (value is null)
            {
                return;
            }
            value.Analyzed += (_, _) =>
            {
                // While a store operation runs, a finished analysis does not start a refresh of
                // its own.
                if (!Busy)
                {
                    RefreshAsync();
                }
            };
        }
    }
    private FaceDetectionViewModel? _faces;

    public bool HasFaceDetection => _faces is not null;

    private bool _showFaceBoxes = true;

    /// <summary>A display preference, not a material property: hidden regions are never lost for want of display.</summary>
    public bool ShowFaceBoxes
    {
        get => _showFaceBoxes;
        set
        {
            if (SetProperty(ref _showFaceBoxes, value))
            {
                Detail?.NotifyFaces();
            }
        }
    }

    /// <summary>Photos only, and only how many of them are visibly in the selection the action was built on.</summary>
    public int SelectedPhotoCount => _cards.Count(card => card.IsPhoto && _selected.Contains(card.Id));
    public bool HasSelectedPhotos => SelectedPhotoCount > 0;
    public string AnalyzeSelectionText => string.Format(Text.Culture, Text.FacesAnalyzeSelectionFormat, SelectedPhotoCount);

    private List<Guid>? _reviewQueue;

    /// <summary>True while walking the review queue; navigation then stays within it rather than the page.</summary>
    public bool IsReviewingFaces => _reviewQueue != null;

    /// <summary>Any step that reads a photo's faces waits here, since a fresh workspace starts with none loaded.</summary>
    public Task PrepareFacesAsync() => _faces?.LoadAsync(checkModel: true) ?? Task.CompletedTask;

    /// <summary>Only the library's own definition decides which of the selection are photos at all.</summary>
    [RelayCommand]
    private Task AnalyzeSelectionFacesAsync()
    {
        var photos = _cards.Where(card => card.IsPhoto && _selected.Contains(card.Id)).Select(card => card.Id).ToList();
        return _faces?.AnalyzeAsync(photos) ?? Task.CompletedTask;
    }

    [RelayCommand]
    private Task AnalyzeDetailFacesAsync() => Detail is { IsPhoto: true } detail && _faces is { } faces
        ? faces.AnalyzeAsync(new[] { detail.Id })
        : Task.CompletedTask;

    /// <summary>Opens the first pending photo and steps through the rest, so a whole queue needs no returning to the gallery.</summary>
    [RelayCommand]
    private Task ReviewFacesAsync() => RunAsync(async _ =>
    {
        if (_workspace.Store is not { } workspace)
        {
            return;
        }
        var queue = await workspace.GetFaceReviewQueueAsync();
        if (queue.Count == 0)
        {
            SetStatus("FacesReviewNothing");
            return;
        }
        // The note form closes, and the queue is in place before the first photo opens, so its
        // position and faces read as review.
        Composing = false;
        _reviewQueue = [.. queue];
        OnPropertyChanged(nameof(IsReviewingFaces));
        await OpenDetailCoreAsync(queue[0], keepEdits: false);
    });

    /// <summary>Closing the detail leaves the queue.</summary>
    private void EndReview()
    {
        if (_reviewQueue is null)
        {
            return;
        }
        _reviewQueue = null;
        OnPropertyChanged(nameof(IsReviewingFaces));
        OnPropertyChanged(nameof(DetailPosition));
    }

    private async Task LoadDetailFacesAsync(MaterialDetailViewModel detail, Guid? keepSelected)
    {
        if (!detail.IsPhoto || _workspace.Store is not { } workspace)
        {
            return;
        }
        FaceAnalysis loaded;
        try
        {
            loaded = await workspace.GetFacesAsync(detail.Id);
        }
        catch (Exception ex) when (IsStorageFailure(ex))
        {
            return;
        }
        // The detail changed while this read.
        if (Detail != detail)
        {
            return;
        }
        detail.SetFaces(loaded, keepSelected);
        // While reviewing, start on the first face that still needs a decision.
        if (detail.SelectedFace is null && IsReviewingFaces)
        {
            // A reload that kept a selected face does not jump to another.
            detail.SelectFace(detail.NextPendingFace());
        }
    }

    /// <summary>The image's own boxes and the face list select through here.</summary>
    [RelayCommand]
    private void SelectFace(FaceRegionViewModel face) => Detail?.SelectFace(face);

    /// <summary>The order the detail numbers the regions in; <c>false</c> for no such one.</summary>
    public bool SelectFaceNumber(int number)
    {
        // Numbers are one-based: 1 selects Faces[0], and 0 or anything past the count returns
        // false.
        if (Detail is not { } detail || number < 1 || number > detail.Faces.Count)
        {
            return false;
        }
        detail.SelectFace(detail.Faces[number - 1]);
        return true;
    }

    /// <summary>Names a confirmed person whether or not any of that person's suggestions are on the page.</summary>
    [RelayCommand]
    private Task AssignFaceAsync(TagChoice? child) => child is null || !child.IsChild
        ? Task.CompletedTask
        : ReviewFaceAsync(child.Id, ignored: false);

    /// <summary>Assigns the first child the face's filtered choices still offer.</summary>
    public Task AssignFirstFilteredChildAsync() => Detail?.FaceChildChoices is { Count: >= 1 } choices
        ? ReviewFaceAsync(choices[0].Id, ignored: false)
        : Task.CompletedTask;

    /// <summary>Marks the face as ignored without touching the material's own tags.</summary>
    [RelayCommand]
    private Task IgnoreFaceAsync() => ReviewFaceAsync(null, ignored: true);

    /// <summary>Detection stays on; only the reviewed state and any stored tag change, through one path.</summary>
    [RelayCommand]
    private Task ClearFaceAsync() => ReviewFaceAsync(null, ignored: false);

    [RelayCommand]
    private Task SetCompositionAsync(CompositionOption? option) =>
        option is null ? Task.CompletedTask : CorrectCompositionAsync(option.Composition);

    [RelayCommand]
    private Task ResetCompositionAsync() => CorrectCompositionAsync(null);

    /// <summary>Corrects, or with <c>null</c> resets, the open photo's composition.</summary>
    private Task CorrectCompositionAsync(PhotoComposition? value) => RunAsync(async library =>
    {
        if (Detail is not { IsPhoto: true } target || _workspace.Store is not { } workspace)
        {
            return;
        }
        await workspace.SetCompositionAsync([target.Id], value);
        await RefreshCoreAsync();
    });

    [RelayCommand]
    private void NextFace()
    {
        if (Detail is { } detail)
        {
            // With no pending face, the current selection stays.
            detail.SelectFace(detail.NextPendingFace() ?? detail.SelectedFace);
        }
    }

    /// <summary>
    /// Records the decision on the selected face, refreshes the gallery, then moves on: to the next face
    /// that needs one, to the next photo in review, or out of review when the queue is done.
    /// </summary>
    private Task ReviewFaceAsync(Guid? child, bool ignored) => RunAsync(async library =>
    {
        MaterialDetailViewModel? detail = Detail;
        if (detail is null || detail.SelectedFace is not { } face || _workspace.Store is not { } workspace)
        {
            return;
        }
        await workspace.AssignFaceAsync(detail.Id, face.Id, child, ignored);
        await RefreshCoreAsync();
        // If another detail opened during the write, this one no longer moves anything.
        if (Detail != detail)
        {
            return;
        }
        // Reload the faces keeping this one selected, then move on to the next one still pending.
        await LoadDetailFacesAsync(detail, face.Id);
        if (detail.NextPendingFace() is { } next)
        {
            detail.SelectFace(next);
            return;
        }
        // With no pending face left, review moves to the next queued photo and leaves review with
        // a status after the last. Outside review the detail stays open.
        if (IsReviewingFaces && DetailIndex is var index && index >= 0 && index < NavigationCount - 1)
        {
            await OpenDetailCoreAsync(NavigationId(index + 1), keepEdits: false);
        }
        else if (IsReviewingFaces)
        {
            CloseDetail();
            SetStatus("FacesReviewDone");
        }
        _faces?.LoadAsync(checkModel: false);
    });

    /// <summary>
    /// The single exit path for every control that can navigate away from this page while text has changed:
    /// one question, one decision list, rather than a second prompt for the two that used to get one.
    /// Returns <c>false</c> when the change stays and the navigation must not happen.
    /// </summary>
    public async Task<bool> PrepareLeaveAsync(IDecisionHost decisions)
    {
        // A pending delete confirmation never outlives leaving the page.
        ConfirmDelete = false;
        if (Composing)
        {
            if (!string.IsNullOrWhiteSpace(NoteDraft))
            {
                var saveFirst = await AskNoteAsync(decisions);
                // "continue" keeps the user on the page with the draft intact.
                if (saveFirst == "continue")
                {
                    return false;
                }
                if (saveFirst == "save")
                {
                    await SaveNoteCommand.ExecuteAsync(null);
                    // Composing still true means the save did not finish, so leaving is refused.
                    if (Composing)
                    {
                        // The save refused; the decision is not met while text remains.
                        return false;
                    }
                }
                else
                {
                    NoteDraft = "";
                    Composing = false;
                }
            }
            else
            {
                Composing = false;
            }
        }
        if (Detail is { } detail)
        {
            if (detail.HasTextChanges)
            {
                var saveFirst = await AskNoteAsync(decisions);
                if (saveFirst == "continue")
                {
                    return false;
                }
                if (saveFirst == "save")
                {
                    await SaveDetailNoteCommand.ExecuteAsync(null);
                    // The failure kept the same material open; the decision stays pending.
                    return Detail is null;
                }
            }
            // Another path may have replaced the detail while the question was open; only the one
            // asked about is closed.
            if (Detail == detail)
            {
                CloseDetail();
            }
        }
        return true;
    }

    /// <summary>Returns to the gallery; an empty note form closes, one with text stays.</summary>
    public void ShowOverview()
    {
        ConfirmDelete = false;
        if (Detail is not null)
        {
            CloseDetail();
        }
        // A form with text stays open, so returning to the gallery never drops a draft.
        if (Composing && string.IsNullOrWhiteSpace(NoteDraft))
        {
            Composing = false;
        }
    }

    private Task<string?> AskNoteAsync(IDecisionHost decisions) => decisions.AskAsync(
        Text.NoteLeaveTitle,
        Text.NoteLeaveText,
        [
            new DecisionOption("save", Text.LeaveSave, Primary: true),
            new DecisionOption("discard", Text.LeaveDiscard, Danger: true),
            new DecisionOption("continue", Text.LeaveContinue),
        ]);

    /// <summary>The open side panel: "tagging", "properties" or "faces".</summary>
    [ObservableProperty] public partial string? ActiveTool { get; set; }

    partial void OnActiveToolChanged(string? value)
    {
        if (value == "tagging")
        {
            RebuildTagging();
        }
        else if (value == "properties")
        {
            // Not awaited; a newer load overtakes this one through _propertiesSequence.
            _ = LoadPropertiesAsync();
        }
        else if (value == "faces")
        {
            _ = PrepareFacesAsync();
        }
    }

    public ObservableCollection<ActiveFilterChip> ActiveFilters { get; } = [];

    /// <summary>Filtering is just query state plus a way to read and undo it; the popups behind it stay unchanged.</summary>
    public string ActiveFilterResultText => string.Format(Text.Culture, Text.MaterialsResultFormat, ResultCount, Total);

    private void RebuildActiveFilters()
    {
        ActiveFilters.Clear();
        if (!string.IsNullOrWhiteSpace(Search))
        {
            Add(string.Format(Text.Culture, Text.MaterialsSearchChipFormat, Search.Trim()), () => Search = "");
        }
        if (NewOnly)
        {
            Add(Text.MaterialsNewTag, () => NewOnly = false);
        }
        foreach (var kind in KindFilters.Where(choice => choice.IsSelected))
        {
            Add(kind.Label, () => kind.IsSelected = false);
        }
        foreach (var child in ChildTags.Where(tag => tag.IsSelected))
        {
            Add(child.Name, () => child.IsSelected = false);
        }
        foreach (var tag in CustomTags.Where(tag => tag.IsSelected))
        {
            Add(tag.Name, () => tag.IsSelected = false);
        }
        foreach (var composition in CompositionFilters.Where(choice => choice.IsSelected))
        {
            Add(composition.Label, () => composition.IsSelected = false);
        }
        if (UntaggedOnly)
        {
            Add(Text.MaterialsUntagged, () => UntaggedOnly = false);
        }
        if (FromDate is { } from)
        {
            Add(string.Format(Text.Culture, Text.MaterialsFromChipFormat,
                from.ToString("d", Text.Culture)), () => FromDate = null);
        }
        if (ToDate is { } to)
        {
            Add(string.Format(Text.Culture, Text.MaterialsToChipFormat,
                to.ToString("d", Text.Culture)), () => ToDate = null);
        }
        // Match-any differs from match-all only with two or more child or tag filters, so only
        // then does it get a chip.
        if (MatchAny && ChildFilterCount + TagFilterCount > 1)
        {
            Add(Text.MaterialsMatchAny, () => MatchAny = false);
        }
        OnPropertyChanged(nameof(HasActiveFilters));
        OnPropertyChanged(nameof(ActiveFilterResultText));
        foreach (var name in SectionSummaries)
        {
            OnPropertyChanged(name);
        }
    }

    /// <summary>
    /// Zero gives null, so the badge disappears.
    /// </summary>
    private string? Active(int count) =>
        count > 0 ? string.Format(Text.Culture, Text.SectionActiveFormat, count) : null;

    /// <summary>Each section names its part of the query while collapsed; idle is no badge at all, not "0 hidden".</summary>
    public string? TypeFilterSummary => Active(KindFilters.Count(choice => choice.IsSelected));
    /// <inheritdoc cref="TypeFilterSummary"/>
    public string? ChildFilterSummary => Active(ChildTags.Count(tag => tag.IsSelected));
    /// <inheritdoc cref="TypeFilterSummary"/>
    public string? CompositionFilterSummary => Active(CompositionFilters.Count(choice => choice.IsSelected));
    /// <inheritdoc cref="TypeFilterSummary"/>
    public string? TagFilterSummary => Active(CustomTags.Count(tag => tag.IsSelected));
    public string? MoreFilterSummary => Active(UntaggedOnly ? 1 : 0);
    /// <inheritdoc cref="TypeFilterSummary"/>
    public string? DateFilterSummary => Active((FromDate != null ? 1 : 0) + (ToDate != null ? 1 : 0));

    /// <summary>The control's own badge, so the header shows how much is filtered without opening the popover.</summary>
    public string? FilterBadge => ActiveFilters.Count > 0 ? ActiveFilters.Count.ToString(Text.Culture) : null;
    public string? FilterBadgeDescription => ActiveFilters.Count > 0
        ? string.Format(Text.Culture, Text.FilterBadgeFormat, ActiveFilters.Count)
        : null;

    private static readonly string[] SectionSummaries =
    [
        nameof(TypeFilterSummary),
        nameof(ChildFilterSummary),
        nameof(CompositionFilterSummary),
        nameof(TagFilterSummary),
        nameof(MoreFilterSummary),
        nameof(DateFilterSummary),
        nameof(FilterBadge),
        nameof(FilterBadgeDescription),
    ];

    private void Add(string label, Action remove) => ActiveFilters.Add(new(label, remove, this));

    private KindChoice NewKind(MaterialKind kind) => new(kind, this);
    private CompositionChoice NewComposition(PhotoComposition composition) => new(composition, this);
    private CompositionOption Option(PhotoComposition value) => new(value, CompositionChoice.Name(Text, value), false);

    /// <summary>Children and tags offered by the tagging panel, each with how many selected materials carry it.</summary>
    public ObservableCollection<SelectionTagItem> TaggingChildren { get; } = [];
    public ObservableCollection<SelectionTagItem> TaggingTags { get; } = [];

    public string TaggingTitle => string.Format(Text.Culture, Text.MaterialsTaggingSelectedFormat, SelectedCount);

    /// <summary>Rebuilt from the selected cards whenever the selection changes while the panel is open.</summary>
    private void RebuildTagging()
    {
        var cards = Cards.Where(card => card.IsSelected).ToList();
        void Fill(ObservableCollection<SelectionTagItem> target, IEnumerable<TagChoice> tags, Func<MaterialCard, IReadOnlyList<Guid>> of)
        {
            target.Clear();
            // With nothing selected, both lists stay empty.
            if (cards.Count == 0)
            {
                return;
            }
            foreach (var tag in tags)
            {
                target.Add(new SelectionTagItem(tag, cards.Count(card => of(card).Contains(tag.Id)), cards.Count, this));
            }
        }
        Fill(TaggingChildren, ChildTags, card => card.Summary.Children);
        Fill(TaggingTags, CustomTags, card => card.Summary.Tags);
        OnPropertyChanged(nameof(TaggingTitle));
    }

    /// <summary>A tag every selected material carries is removed; otherwise it is added to all of them.</summary>
    [RelayCommand]
    private Task ToggleSelectionTagAsync(SelectionTagItem? item) => item is null || SelectedCount == 0
        ? Task.CompletedTask
        : TagAsync([.. SelectedIds], item.Tag, add: item.State != SelectionTagState.All);

    [ObservableProperty] public partial MaterialProperties? Properties { get; private set; }
    /// <summary>Discards a properties load that a newer selection has overtaken.</summary>
    private int _propertiesSequence;

    private async Task LoadPropertiesAsync()
    {
        // The number is taken before the early exits, so a slower earlier load that finishes after
        // the selection emptied is discarded.
        var sequence = ++_propertiesSequence;
        var selected = Cards.Where(card => card.IsSelected).ToList();
        if (selected.Count == 0 || _workspace.Store is not { } store)
        {
            Properties = null;
            return;
        }
        if (selected.Count > 1)
        {
            // Example: "Photo 3, Note 1", ordered by enum value.
            var kinds = string.Join(", ", selected.GroupBy(card => card.Summary.Kind).OrderBy(group => group.Key).Select(group => $"{Text.KindName(group.Key)} {group.Count()}"));
            // A multi-selection carries no card, so OpenSelectedAsync has nothing to open.
            var multiple = new MaterialProperties(null!, [],
                string.Format(Text.Culture, Text.MaterialsPropertiesMultipleFormat, selected.Count,
                    FormatSize(selected.Sum(card => card.Summary.Size))),
                kinds,
                selected.Count(card => card.IsPhoto));
            if (sequence == _propertiesSequence)
            {
                Properties = multiple;
            }
            return;
        }
        var card = selected[0];
        MaterialDetails? details = null;
        MediaSize? dimensions = null;
        try
        {
            details = await store.Materials.GetAsync(card.Id);
            // Dimensions show only when the first record returned has a positive width.
            if (card.IsPhoto && await store.Portfolios.GetPhotoMediaAsync([card.Id]) is { Count: >= 1 } found && found[0] is { Width: > 0 } hit)
            {
                dimensions = new MediaSize(hit.Width, hit.Height);
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or Microsoft.Data.Sqlite.SqliteException or IOException)
        {
        }
        if (sequence != _propertiesSequence)
        {
            return;
        }
        // A failed read leaves details and dimensions null, and the rows then come from the card
        // alone.
        var rows = new List<PropertyRow>
        {
            new(Text.MaterialsPropType, card.KindName),
        };
        var name = details?.FileName;
        if (name is { Length: > 0 })
        {
            rows.Add(new(Text.MaterialsPropFile, name));
        }
        rows.Add(new(Text.MaterialsPropDate, card.DateText));
        if (details?.CapturedAt is { } captured)
        {
            // Local time, so the phone's timezone does not appear as if it were the computer's.
            rows.Add(new(Text.MaterialsPropCaptured, captured.LocalDateTime.ToString("g", Text.Culture)));
        }
        if (details != null)
        {
            rows.Add(new(Text.MaterialsPropAdded, details.CreatedAt.LocalDateTime.ToString("g", Text.Culture)));
        }
        if (card.Summary.Size > 0)
        {
            rows.Add(new(Text.MaterialsPropSize, FormatSize(card.Summary.Size)));
        }
        if (dimensions is { } size)
        {
            rows.Add(new(Text.MaterialsPropDimensions, $"{size.Width} × {size.Height} px"));
        }
        if (details != null)
        {
            rows.Add(new(Text.MaterialsPropSource,
                details.Source == CaptureSource.Desktop ? Text.MaterialsPropSourceDesktop : Text.MaterialsFromPhone));
        }
        rows.Add(new(Text.MaterialsPropChildren, card.Summary.Children.Count == 0 ? "–" : string.Join(", ", card.Summary.Children.Select(ChildName))));
        rows.Add(new(Text.MaterialsPropTags, card.Summary.Tags.Count == 0 ? "–" : string.Join(", ", card.Summary.Tags.Select(TagName))));
        if (card.IsPhoto)
        {
            rows.Add(new(Text.MaterialsPropAnalysis,
                card.Summary.Composition == PhotoComposition.NotAnalyzed
                    ? Text.CompositionNotAnalyzed
                    : CompositionChoice.Name(Text, card.Summary.Composition)
                        + (card.Summary.CompositionIsManual ? " (" + Text.MaterialsPropCorrected + ")" : "")
                        + (card.Summary.Faces > 0 ? " · " + card.FaceTooltip : "")));
        }
        Properties = new MaterialProperties(card, rows, card.Title, null, card.IsPhoto ? 1 : 0);
    }

    /// <summary>
    /// Binary units, with one decimal for MB. Example: 1_572_864 bytes is "1.5 MB" with the
    /// culture's separator, 2_048 is "2 KB" and 1_023 is "1023 B".
    /// </summary>
    private string FormatSize(long bytes) => (bytes >= 1_048_576 ? (bytes / 1_048_576.0).ToString("0.0", Text.Culture) + " MB"
        : bytes >= 1_024 ? (bytes / 1_024.0).ToString("0", Text.Culture) + " KB"
        : bytes.ToString(Text.Culture) + " B");

    [RelayCommand]
    private Task CorrectSelectionCompositionAsync(CompositionOption? option) =>
        CorrectSelectedAsync(option?.Composition, option is null);

    [RelayCommand]
    private Task ResetSelectionCompositionAsync() => CorrectSelectedAsync(null, true);

    private Task CorrectSelectedAsync(PhotoComposition? value, bool reset) => RunAsync(async _ =>
    {
        var photos = Cards.Where(card => card.IsSelected && card.IsPhoto).Select(card => card.Id).ToList();
        // A null value resets only when reset is true; otherwise the call does nothing.
        if (photos.Count == 0 || _workspace.Store is not { } store || (!value.HasValue && !reset))
        {
            return;
        }
        await store.SetCompositionAsync(photos, value);
        await RefreshCoreAsync();
    });

    /// <summary>The same path as opening a card, so notes, detection and navigation keep one home.</summary>
    [RelayCommand]
    private Task OpenSelectedAsync()
    {
        var card = Properties?.Card;
        return card is null ? Task.CompletedTask : OpenDetailCommand.ExecuteAsync(card);
    }

    [RelayCommand]
    private void OpenTool(string? id) => ActiveTool = ActiveTool == id ? null : id;

    /// <summary>Keeps an open side panel in step with the selection.</summary>
    internal void PanelsAfterSelection()
    {
        if (ActiveTool == "tagging")
        {
            RebuildTagging();
        }
        else if (ActiveTool == "properties")
        {
            _ = LoadPropertiesAsync();
        }
    }

    /// <summary>A filter that stopped matching has dropped selections out of the recomputed sets, so they must not survive in the action bar.</summary>
    internal void PanelsAfterResults()
    {
        RebuildActiveFilters();
        PanelsAfterSelection();
    }
}
