/*
 * Loads portfolio data for the editor and manages the element selection and the element editing
 * commands of the current page. The selection is a set of element ids. `Primary`, the last
 * selected element in page order, supplies every property getter, while the setters go through
 * `Apply` to all selected elements of the matching type. Each edit runs inside `ChangeDocument`
 * with the page and, for coalescable edits, a key. Structural edits call `RebuildLayers` before
 * changing the selection, and `SelectionChanged` resets `_coalesceKey`, syncs the layers and calls
 * `RefreshElementState`, which prunes stale ids and raises a change for every property.
 */
using System.Data.Common;
using System.IO;
using Avalonia;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using RazvojnaMapa.Application.Portfolios;
using RazvojnaMapa.Application.Workspaces;
using RazvojnaMapa.Desktop.Portfolio;
using RazvojnaMapa.Desktop.ViewModels.Workspace;

namespace RazvojnaMapa.Desktop.ViewModels.Pages;

public sealed partial class PortfolioEditorViewModel : ViewModelBase
{
    /// <summary>
    /// Returns null when data cannot be produced, whether something is missing or one of the caught
    /// exceptions is thrown; any other exception type propagates to the caller.
    /// </summary>
    private async Task<PortfolioData?> DataAsync()
    {
        try
        {
            // Demonstration documents need neither a subject nor the store, so they are built
            // before the subject check.
            if (Document.IsDemonstration)
                return PortfolioDataBuilder.Demonstration(_workspace.MasterData, Document.Language, _today()).Item1;
            // Null when the document has no subject child or the workspace master data is not
            // loaded.
            if (Document.Subject?.ChildId is not Guid childId || _workspace.MasterData is not WorkspaceMasterData master)
                return null;
            // Loads all children and picks the one with the subject id; if that child no longer
            // exists the result is null.
            var selection = (await _store.GetChildrenAsync()).FirstOrDefault(item => item.Id == childId);
            return selection is null
                ? null
                : await PortfolioDataBuilder.BuildAsync(_store, master, selection, 60, 12, Document.Language, _today());
        }
        catch (Exception exception) when (exception is InvalidOperationException or SqliteException or IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Refreshes each page, template and theme item, then raises the page, save and zoom texts
    /// before rebuilding the layers and the panel and output texts.
    /// </summary>
    internal void Refresh()
    {
        foreach (var page in Pages)
            page.Refresh();
        foreach (var template in PageTemplates)
            template.Refresh();
        foreach (var theme in Themes)
            theme.Refresh();
        OnPropertyChanged(nameof(PageText));
        OnPropertyChanged(nameof(SaveText));
        OnPropertyChanged(nameof(ZoomText));
        RebuildLayers();
        RefreshPanelTexts();
        RefreshOutputTexts();
    }

    // Izbor in osnutki
    [ObservableProperty] public partial int SelectionVersion { get; private set; }
    /// <summary>
    /// Non-null while a text element is being edited inline; `IsEditingText` is raised together
    /// with it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEditingText))] public partial TextElement? EditingText { get; private set; }
    [ObservableProperty] public partial string EditingDraft { get; set; } = "";
    public bool IsEditingText => EditingText is not null;
    public bool HasLayers => Layers.Count > 0;

    [RelayCommand]
    private void OpenTool(string? id) => ActiveTool = id;
    /// <summary>
    /// Exposes the live set itself, not a snapshot.
    /// </summary>
    public IReadOnlyCollection<Guid> SelectedIds => _selection;
    public bool IsSelected(Guid id) => _selection.Contains(id);
    /// <summary>
    /// Ordered by `page.Elements`, not by the order of selection; an empty array when there is no
    /// page.
    /// </summary>
    public IReadOnlyList<PageElement> SelectedElements
    {
        get
        {
            if (CurrentPage is not { } page)
                return Array.Empty<PageElement>();
            return [.. page.Elements.Where(element => _selection.Contains(element.Id))];
        }
    }
    /// <summary>Osnova primerjav: zadnji element izbora v vrstnem redu dokumenta.</summary>
    public PageElement? Primary => CurrentPage is { } page
        ? page.Elements.LastOrDefault(element => _selection.Contains(element.Id))
        : null;
    public bool HasElement => _selection.Count > 0;
    public bool IsSingle => _selection.Count == 1;
    public bool IsMultiple => _selection.Count > 1;
    public bool IsTextElement => Primary is TextElement;
    public bool IsImageElement => Primary is ImageElement;
    public bool IsShapeElement => Primary is ShapeElement;
    /// <summary>
    /// Matches the guard in `Distribute`, which needs at least three elements.
    /// </summary>
    public bool CanDistribute => _selection.Count >= 3;

    /// <summary>
    /// `Copy` raises this explicitly, because filling the clipboard changes no selection.
    /// </summary>
    public bool CanPaste => _clipboard.Count > 0 && CurrentPage is not null;
    public string SelectionText => string.Format(Text.Culture, Text.EditorSelectedFormat, _selection.Count);
    public bool IsLocked => Primary is { Locked: true };
    public bool IsBound => Primary?.Binding is not null;
    public string BindingText => Primary?.Binding is not { } binding ? ""
        : binding.Overridden ? Text.EditorBindingOverridden : Text.EditorBindingGenerated;

    /// <summary>
    /// Commits any open text edit first. A null element with toggle keeps the selection as it is,
    /// and a null element without toggle clears it. With toggle, a failed `Remove` means the id was
    /// absent, so it is added instead.
    /// </summary>
    public void Select(PageElement? element, bool toggle = false)
    {
        CommitTextEditing();
        if (element is null)
        {
            if (!toggle)
                _selection.Clear();
        }
        else if (toggle)
        {
            if (!_selection.Remove(element.Id))
                _selection.Add(element.Id);
        }
        else
        {
            _selection.Clear();
            _selection.Add(element.Id);
        }
        SelectionChanged();
    }

    /// <summary>
    /// With `add` false the selection is replaced; ids already present are kept once, since
    /// `_selection` is a set.
    /// </summary>
    public void SelectMany(IEnumerable<PageElement> elements, bool add)
    {
        CommitTextEditing();
        if (!add)
            _selection.Clear();
        foreach (var element in elements)
            _selection.Add(element.Id);
        SelectionChanged();
    }

    [RelayCommand]
    private void SelectAll()
    {
        if (CurrentPage is not { } page)
            return;
        // Hidden and locked elements are left out.
        SelectMany(page.Elements.Where(element => element.Visible && !element.Locked), false);
    }

    [RelayCommand]
    private void ClearSelection()
    {
        CommitTextEditing();
        // An open text edit is committed even when nothing is selected; no notification is raised
        // in that case.
        if (_selection.Count == 0)
            return;
        _selection.Clear();
        SelectionChanged();
    }

    private void SelectionChanged()
    {
        _coalesceKey = null;
        foreach (var layer in Layers)
            layer.SyncSelected();
        RefreshElementState();
    }

    /// <summary>
    /// A lighter refresh than `RefreshElementState`: it bumps the version and raises only the names
    /// in `GeometryProperties`.
    /// </summary>
    private void RefreshGeometry()
    {
        SelectionVersion++;
        foreach (var property in GeometryProperties)
            OnPropertyChanged(property);
    }

    private void RefreshElementState()
    {
        // Drops ids that are not on the current page; with no current page the comparison is true
        // for every id, so the whole selection is cleared.
        _selection.RemoveWhere(id => CurrentPage?.Elements.Any(element => element.Id == id) != true);
        SyncColorEditors();
        SelectionVersion++;
        // An empty property name tells bindings that all properties changed.
        OnPropertyChanged(string.Empty);
    }

    // Dodajanje, kopiranje in podatovni vezava
    [RelayCommand]
    private void AddText()
    {
        if (CurrentPage is not { } page)
            return;
        // Width is 110 or less, so it fits the page. A page 100 wide gives min(110, 80) = 80.
        var element = new TextElement
        {
            Style = "body",
            Width = Math.Min(110, page.Width - 20),
            Height = 22,
            Label = null
        };
        // Centres the box: a page 210 wide with width 110 gives X = 50.
        element.X = Math.Round((page.Width - element.Width) / 2, 2);
        element.Y = Math.Round((page.Height - element.Height) / 2, 2);
        Add(page, element);
        // The id is stored before `BeginTextEdit` starts editing the new element.
        _newText = element.Id;
        BeginTextEdit();
    }

    [RelayCommand]
    private void AddShape(ShapeKind kind)
    {
        if (CurrentPage is not { } page)
            return;
        // A line is 70 × 0 with no fill, an ellipse is 50 × 50, and any other kind is 50 × 34;
        // only rectangles get a corner radius of 5.
        var element = new ShapeElement
        {
            Shape = kind,
            Width = kind == ShapeKind.Line ? 70 : 50,
            Height = kind == ShapeKind.Line ? 0 : kind == ShapeKind.Ellipse ? 50 : 34,
            Fill = kind == ShapeKind.Line ? null : "@soft",
            Stroke = kind == ShapeKind.Line ? "@primary" : "@line",
            StrokeWidth = kind == ShapeKind.Line ? .8 : .5,
            CornerRadius = kind == ShapeKind.Rectangle ? 5 : 0
        };
        element.X = Math.Round((page.Width - element.Width) / 2, 2);
        element.Y = Math.Round((page.Height - element.Height) / 2, 2);
        Add(page, element);
    }

    /// <summary>Vstavi sliko: v primerni rame zamenjá izborno sliko, preostalo ustvari znotraj strani.</summary>
    public void PlaceImage(ImageSource source, double aspect, ImageElement? target = null,
        (double X, double Y)? at = null, bool decoration = false)
    {
        if (CurrentPage is not { } page)
            return;
        // Without an explicit target, only a single selected image is replaced.
        target ??= _selection.Count == 1 ? Primary as ImageElement : null;
        // An unlocked target is replaced in place: the source is swapped and the crop reset to
        // full. Decorations always create a new element.
        if (target is { Locked: false } && !decoration)
        {
            ChangeDocument(() =>
            {
                target.Source = source;
                target.Crop = CropRect.Full;
                PortfolioEditing.MarkEdited(target);
            }, page);
            Select(target);
            return;
        }
        // An aspect outside the open range 0.05 to 20, including NaN, falls back to 16/12.
        aspect = aspect is > .05 and < 20 ? aspect : (double)16 / 12;
        var width = decoration ? (double)45 : 90;
        // Height is capped at 60% of the page. For example, width 90 and aspect 0.5 give height
        // 180; on a page 297 high the cap is 178.2, so the width becomes 89.1.
        var height = width / aspect;
        if (height > page.Height * .6)
        {
            height = page.Height * .6;
            width = height * aspect;
        }
        // `at` is the intended centre point; the default is the page centre.
        var (x0, y0) = at ?? (page.Width / 2, page.Height / 2);
        var element = new ImageElement
        {
            Source = source,
            Width = Math.Round(width, 2),
            Height = Math.Round(height, 2),
            Fit = decoration ? ImageFit.Cover : ImageFit.Contain,
            CornerRadius = decoration ? 0 : 2
        };
        // The clamp keeps at least half of the element on the page. With width 90 on a page 210
        // wide, X stays between −45 and 165.
        element.X = Math.Round(Math.Clamp(x0 - width / 2, -width / 2, page.Width - width / 2), 2);
        element.Y = Math.Round(Math.Clamp(y0 - height / 2, -height / 2, page.Height - height / 2), 2);
        Add(page, element);
    }

    /// <summary>
    /// Commits text editing before the page changes. Layers are rebuilt before selecting, so
    /// `SyncSelected` runs on a layer list that includes the new element.
    /// </summary>
    private void Add(DocumentPage page, PageElement element)
    {
        CommitTextEditing();
        ChangeDocument(() => page.Elements.Add(element), page);
        RebuildLayers();
        _selection.Clear();
        _selection.Add(element.Id);
        SelectionChanged();
    }

    // Urejanje: brisanje, podvajanje in odložišče deluje po klonih elementov
    [RelayCommand]
    private void DeleteElements()
    {
        if (CurrentPage is not { } page || _selection.Count == 0)
            return;
        // Copies the ids into a list, so the change action works on a snapshot and not on the live
        // set.
        var ids = _selection.ToList();
        ChangeDocument(() => PortfolioEditing.Delete(page, ids), page);
        RebuildLayers();
        // Prunes the deleted ids from the selection and refreshes all state.
        RefreshElementState();
    }

    [RelayCommand]
    private void DuplicateElements()
    {
        if (CurrentPage is not { } page || _selection.Count == 0)
            return;
        IReadOnlyList<PageElement> copies = [];
        var ids = _selection.ToList();
        // `copies` is filled by the lambda. `SelectMany` reads it afterwards and selects the
        // duplicates, or nothing if it is still the empty list.
        ChangeDocument(() => copies = PortfolioEditing.Duplicate(page, ids), page);
        RebuildLayers();
        SelectMany(copies, false);
    }

    [RelayCommand]
    private void Copy()
    {
        if (SelectedElements is { Count: > 0 } selected)
            _clipboard = [.. selected.Select(element => element.Clone())];
        OnPropertyChanged(nameof(CanPaste));
    }

    [RelayCommand]
    private void Cut()
    {
        // Copies first, so the clipboard holds the elements before `DeleteElements` removes them.
        Copy();
        DeleteElements();
    }

    [RelayCommand]
    private void Paste()
    {
        if (CurrentPage is not { } page || _clipboard.Count == 0)
            return;
        IReadOnlyList<PageElement> copies = [];
        // Pri lepljenju na staro mesto premakne element za nekaj točk, da se vidi, da je nastal nov.
        var offset = _clipboard.All(element => page.Elements.Any(other => other.X == element.X && other.Y == element.Y)) ? PortfolioEditing.CopyOffset : 0d;
        ChangeDocument(() => copies = PortfolioEditing.Paste(page, _clipboard, offset), page);
        RebuildLayers();
        SelectMany(copies, false);
    }

    // Razpored je prikazan v seznamu slojev; gumbi pokrivajo standardne ukaze urejevalnikov.
    [RelayCommand]
    private void BringForward() => Reorder(LayerMove.Forward);
    [RelayCommand]
    private void SendBackward() => Reorder(LayerMove.Backward);
    [RelayCommand]
    private void BringToFront() => Reorder(LayerMove.Front);
    [RelayCommand]
    private void SendToBack() => Reorder(LayerMove.Back);

    /// <summary>
    /// Only the order changes, so the layers are rebuilt but the selection is left untouched.
    /// </summary>
    private void Reorder(LayerMove move)
    {
        if (CurrentPage is not { } page || _selection.Count == 0)
            return;
        var ids = _selection.ToList();
        ChangeDocument(() => PortfolioEditing.Reorder(page, ids, move), page);
        RebuildLayers();
    }

    [RelayCommand]
    private void Align(AlignMode mode)
    {
        if (CurrentPage is not { } page || _selection.Count == 0)
            return;
        var ids = _selection.ToList();
        ChangeDocument(() => PortfolioEditing.Align(page, ids, mode), page);
    }

    [RelayCommand]
    private void Distribute(bool horizontal)
    {
        if (CurrentPage is not { } page || _selection.Count < 3)
            return;
        var ids = _selection.ToList();
        ChangeDocument(() => PortfolioEditing.Distribute(page, ids, horizontal), page);
    }

    public void Nudge(double dx, double dy)
    {
        if (CurrentPage is not { } page || _selection.Count == 0)
            return;
        var ids = _selection.ToList();
        // The "nudge" key is passed to `ChangeDocument` with each nudge.
        ChangeDocument(() => PortfolioEditing.Move(page, ids, dx, dy), page, "nudge");
    }

    /// <summary>
    /// Applies a change to the selected elements that are of type `T` and does nothing when there
    /// are none. The key names the edited property for `ChangeDocument`.
    /// </summary>
    private void Apply<T>(string key, Action<T> change) where T : PageElement
    {
        if (CurrentPage is not { } page)
            return;
        var targets = page.Elements.Where(element => _selection.Contains(element.Id)).OfType<T>().ToList();
        if (targets.Count == 0)
            return;
        ChangeDocument(() => targets.ForEach(change), page, key !);
    }

    // Geometrija, videz in besedila v slogu
    public double ElementX
    {
        get => Primary?.X ?? 0;
        // Differences under 0.005 are ignored, which is below the two-decimal rounding. The new
        // value is compared with `Primary` but written to every unlocked selected element.
        set { if (HasElement && Math.Abs(value - ElementX) >= .005) Apply<PageElement>("x", element => { if (!element.Locked) element.X = Math.Round(value, 2); }); }
    }

    public double ElementY
    {
        get => Primary?.Y ?? 0;
        set { if (HasElement && Math.Abs(value - ElementY) >= .005) Apply<PageElement>("y", element => { if (!element.Locked) element.Y = Math.Round(value, 2); }); }
    }

    public double ElementWidth
    {
        get => Primary?.Width ?? 0;
        set { if (HasElement && Math.Abs(value - ElementWidth) >= .005) Apply<PageElement>("w", element => { if (!element.Locked) element.Width = Math.Round(Math.Max(PortfolioEditing.MinimumSize, value), 2); }); }
    }

    public double ElementHeight
    {
        get => Primary?.Height ?? 0;
        // Lines may be set to height 0; every other element is held at
        // `PortfolioEditing.MinimumSize` or more.
        set { if (HasElement && Math.Abs(value - ElementHeight) >= .005) Apply<PageElement>("h", element => { if (!element.Locked) element.Height = Math.Round(Math.Max(element is ShapeElement { Shape: ShapeKind.Line } ? 0 : PortfolioEditing.MinimumSize, value), 2); }); }
    }

    public double ElementRotation
    {
        get => Primary?.Rotation ?? 0;
        // Every unlocked selected element gets the value after `PortfolioEditing.Normalize`.
        set { if (HasElement && Math.Abs(value - ElementRotation) >= .005) Apply<PageElement>("r", element => { if (!element.Locked) element.Rotation = PortfolioEditing.Normalize(value); }); }
    }

    public double ElementOpacity
    {
        // Shown as a whole percent, so an opacity of 0.4 reads as 40. The setter clamps to 5–100
        // and divides by 100, and it has no `Locked` check.
        get => System.Math.Round((Primary?.Opacity ?? 1) * 100);
        set { if (HasElement && System.Math.Abs(value - ElementOpacity) >= .005) Apply<PageElement>("o", element => element.Opacity = System.Math.Clamp(value, 5, 100) / 100); }
    }

    private TextElement? PrimaryText => Primary as TextElement;

    /// <summary>
    /// Resolves the primary text element's style against its page and the document theme, so the
    /// getter shows the effective size, or 11 when there is none.
    /// </summary>
    private StyleResolver.Resolved? ResolvedText => PrimaryText is { } text && CurrentPage is { } page
        ? StyleResolver.Resolve(text, page, Document.Theme)
        : null;

    public double TextFontSize
    {
        get => Math.Round(ResolvedText?.FontSize ?? 11, 1);
        set
        {
            if (!HasElement || Math.Abs(value - TextFontSize) < .005)
                return;
            // Rounds to one decimal, then clamps to 4–200, and writes only to the text elements in
            // the selection.
            Apply<TextElement>("fs", text => text.FontSize = Math.Clamp(Math.Round(value, 1), 4, 200));
        }
    }
}
