using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RazvojnaMapa.Application.Portfolios;
using RazvojnaMapa.Desktop.Portfolio;
using RazvojnaMapa.Desktop.Portfolio.Export;

namespace RazvojnaMapa.Desktop.ViewModels.Pages;

public sealed partial class PortfolioEditorViewModel
{
    public bool TextBold
    {
        get => ResolvedText?.Bold ?? false;
        set { if (HasElement && value != TextBold) Apply<TextElement>("b", text => text.Bold = value); }
    }

    public bool TextItalic
    {
        get => ResolvedText?.Italic ?? false;
        set { if (HasElement && value != TextItalic) Apply<TextElement>("i", text => text.Italic = value); }
    }

    public bool TextUnderline
    {
        get => PrimaryText?.Underline == true;
        set { if (HasElement && value != TextUnderline) Apply<TextElement>("u", text => text.Underline = value); }
    }

    public string? TextFont
    {
        get => ResolvedText?.FontFamily;
        // A null font is ignored rather than cleared.
        set { if (value is not null && value != TextFont) Apply<TextElement>("ff", text => text.FontFamily = value); }
    }

    public bool AlignLeft
    {
        get => PrimaryText?.Align == HorizontalAlign.Left;
        // Only a true write acts, so a radio button being unchecked leaves the alignment as it is.
        set { if (value) SetTextAlign(HorizontalAlign.Left); }
    }

    public bool AlignCenter
    {
        get => PrimaryText?.Align == HorizontalAlign.Center;
        set { if (value) SetTextAlign(HorizontalAlign.Center); }
    }

    public bool AlignRight
    {
        get => PrimaryText?.Align == HorizontalAlign.Right;
        set { if (value) SetTextAlign(HorizontalAlign.Right); }
    }

    private void SetTextAlign(HorizontalAlign align) => Apply<TextElement>("ta", text => text.Align = align);

    [RelayCommand]
    private void SetTextColor(ColorChoice? color)
    {
        if (color?.Value is { } value) Apply<TextElement>("tc", text => text.Color = value);
    }

    /// <summary>Starts editing a text element in place — the stage shows an editor and the
    /// text is written back as a single, undoable change. A locked element does not edit.</summary>
    [RelayCommand]
    public void BeginTextEdit()
    {
        // Editing needs exactly one selected element, and it must be an unlocked text.
        if (_selection.Count != 1 || Primary is not TextElement { Locked: false } text) return;
        EditingDraft = text.Text;
        EditingText = text;
    }

    /// <summary>Writes the open editor's draft back and closes it. Text that is still the
    /// element a click just added, and is left empty, removes the element instead: the
    /// click creates it and Escape is how you back out of adding something.</summary>
    public void CommitTextEditing()
    {
        if (EditingText is not { } text) return;
        // Line endings are made "\n" first. A draft that only differs from the stored text in
        // "\r\n" then compares equal and is not written as an edit.
        var draft = EditingDraft.Replace("\r\n", "\n", StringComparison.Ordinal);
        // Cleared before anything else, so a second call while this one runs returns at once
        // instead of committing twice.
        EditingText = null;
        var page = CurrentPage;
        if (page is null) return;
        // Only text a click has just added is removed when left blank. Emptying text that existed
        // before keeps the element with empty text.
        if (_newText == text.Id && string.IsNullOrWhiteSpace(draft))
        {
            _newText = null;
            ChangeDocument(() => page.Elements.Remove(text), page);
            _selection.Remove(text.Id);
            RebuildLayers();
            RefreshElementState();
            return;
        }
        _newText = null;
        if (draft == text.Text) return;
        ChangeDocument(() =>
        {
            text.Text = draft;
            PortfolioEditing.MarkEdited(text);
        }, page);
        RebuildLayers();
    }

    /// <summary>Leaves editing without keeping the typing.</summary>
    public void CancelTextEditing()
    {
        if (EditingText is not { } text) return;
        // Putting the stored text back makes the commit see no change. Text just added whose
        // stored text is blank is still removed, which is how Escape backs out of adding it.
        EditingDraft = text.Text;
        CommitTextEditing();
    }

    private ImageElement? PrimaryImage => Primary as ImageElement;

    /// <summary>Whether the picture fills its frame. Aspect fit shows the whole picture, so the
    /// crop controls don't apply to it; the crop itself is kept and comes back with fill.</summary>
    public bool ImageFill
    {
        // Anything but Contain counts as fill, and so does having no picture.
        get => PrimaryImage?.Fit != ImageFit.Contain;
        set { if (HasElement && value != ImageFill) Apply<ImageElement>("fit", image => image.Fit = value ? ImageFit.Cover : ImageFit.Contain); }
    }

    /// <summary>How far in the picture is taken: 1 is the whole picture, more is more zoomed in.
    /// Held as a zoom factor because that is how the control is read; the crop itself is the
    /// rectangle that comes out.</summary>
    public double CropZoom
    {
        // The crop width is the share of the picture's width that shows, so the zoom is its
        // inverse: a width of 0.5 reads as 2, and a width of 0.4 reads as 2.5. A width of zero or
        // no picture reads as 1, which also keeps the division from running on zero.
        get => PrimaryImage is { Crop.Width: > 0 } image ? Math.Round(1 / image.Crop.Width, 2) : 1;
        set
        {
            // Values within 0.005 of the current one count as unchanged. A control writing back
            // the rounded value it was given therefore does not go through Apply again.
            if (!HasElement || Math.Abs(value - CropZoom) < 0.005) return;
            // Zooming keeps the crop's current centre. For example, X 0.25 with width 0.5 centres
            // at 0.5.
            Apply<ImageElement>("cz", image => image.Crop = PortfolioEditing.Crop(value,
                image.Crop.X + image.Crop.Width / 2, image.Crop.Y + image.Crop.Height / 2));
        }
    }

    public double CropX
    {
        // The position is the crop's centre in percent of the picture. X 0.1 with width 0.4
        // centres at 0.3 and reads as 30. With no picture it reads as 50, the middle.
        get => PrimaryImage is { } image ? Math.Round((image.Crop.X + image.Crop.Width / 2) * 100) : 50;
        set
        {
            if (!HasElement || Math.Abs(value - CropX) < 0.005) return;
            // The zoom stays as it is and only the horizontal centre moves, given back as a
            // fraction (30 becomes 0.3).
            Apply<ImageElement>("cx", image => image.Crop = PortfolioEditing.Crop(
                1 / image.Crop.Width, value / 100, image.Crop.Y + image.Crop.Height / 2));
        }
    }

    public double CropY
    {
        get => PrimaryImage is { } image ? Math.Round((image.Crop.Y + image.Crop.Height / 2) * 100) : 50;
        set
        {
            if (!HasElement || Math.Abs(value - CropY) < 0.005) return;
            Apply<ImageElement>("cy", image => image.Crop = PortfolioEditing.Crop(
                1 / image.Crop.Width, image.Crop.X + image.Crop.Width / 2, value / 100));
        }
    }

    [RelayCommand]
    private void ResetCrop() => Apply<ImageElement>("crop", image => image.Crop = CropRect.Full);

    /// <summary>The corner radius, in percent.</summary>
    public double ImageCorner
    {
        get => PrimaryImage?.CornerRadius ?? 0;
        set
        {
            if (!HasElement || Math.Abs(value - ImageCorner) < 0.005) return;
            Apply<ImageElement>("ic", image => image.CornerRadius = Math.Clamp(Math.Round(value, 1), 0, 100));
        }
    }

    private ShapeElement? PrimaryShape => Primary as ShapeElement;

    [RelayCommand]
    private void SetFill(ColorChoice? color) => Apply<ShapeElement>("sf", shape => shape.Fill = color?.Value);

    [RelayCommand]
    private void SetStroke(ColorChoice? color) => Apply<ShapeElement>("ss", shape =>
    {
        shape.Stroke = color?.Value;
        // An outline without width would not show, so it gets a thin one.
        if (color?.Value is not null && shape.StrokeWidth <= 0) shape.StrokeWidth = 0.5;
    });

    public double StrokeWidth
    {
        get => PrimaryShape?.StrokeWidth ?? 0;
        set
        {
            if (!HasElement || Math.Abs(value - StrokeWidth) < 0.005) return;
            Apply<ShapeElement>("sw", shape => shape.StrokeWidth = Math.Clamp(Math.Round(value, 2), 0, 20));
        }
    }

    public double ShapeCorner
    {
        get => PrimaryShape?.CornerRadius ?? 0;
        set
        {
            if (!HasElement || Math.Abs(value - ShapeCorner) < 0.005) return;
            Apply<ShapeElement>("sc", shape =>
            {
                shape.CornerRadius = Math.Clamp(Math.Round(value, 1), 0, 100);
                // Rounding the corners is what makes a rectangle a rounded rectangle.
                if (shape.Shape == ShapeKind.Rectangle && shape.CornerRadius > 0) shape.Shape = ShapeKind.RoundedRectangle;
            });
        }
    }

    private void RebuildLayers()
    {
        Layers.Clear();
        // Notified right after clearing, so HasLayers reads false even when there is no page to
        // list.
        OnPropertyChanged(nameof(HasLayers));
        var page = CurrentPage;
        if (page is null) return;
        // The panel lists the stack with the foreground first, the way the eye reads.
        for (var index = page.Elements.Count - 1; index >= 0; index--) Layers.Add(new LayerItem(page.Elements[index], this));
        OnPropertyChanged(nameof(HasLayers));
    }

    internal void ToggleVisible(LayerItem layer)
    {
        var page = CurrentPage;
        if (page is null) return;
        ChangeDocument(() => layer.Element.Visible = !layer.Element.Visible, page);
        // A hidden element leaves the selection.
        if (!layer.Element.Visible) _selection.Remove(layer.Element.Id);
        layer.Refresh();
        RefreshElementState();
    }

    internal void ToggleLock(LayerItem layer)
    {
        var page = CurrentPage;
        if (page is null) return;
        ChangeDocument(() => layer.Element.Locked = !layer.Element.Locked, page);
        layer.Refresh();
        RefreshElementState();
    }

    /// <summary>Locks or unlocks everything the canvas selection covers. If every selected
    /// element is already locked the command unlocks; otherwise it locks them all.</summary>
    [RelayCommand]
    private void ToggleLockSelection()
    {
        if (CurrentPage is not { } page || SelectedElements is not { Count: > 0 } elements) return;
        // Unlocks only when every selected element is locked. A single unlocked one makes the
        // command lock them all.
        var locked = !elements.All(element => element.Locked);
        ChangeDocument(() => { foreach (var element in elements) element.Locked = locked; }, page);
        RebuildLayers();
        RefreshElementState();
    }

    internal void RenameLayer(LayerItem layer, string name)
    {
        var page = CurrentPage;
        if (page is null) return;
        // Blank names clear the label to null, so the layer falls back on its derived name. Other
        // names are trimmed and cut to 60 characters.
        name = string.IsNullOrWhiteSpace(name) ? null : name.Trim()[..Math.Min(name.Trim().Length, 60)];
        if (name == layer.Element.Label) return;
        ChangeDocument(() => layer.Element.Label = name, page);
        layer.Refresh();
    }

    internal void SelectLayer(LayerItem layer, bool toggle)
    {
        // The open editor is committed before the selection moves away from it.
        CommitTextEditing();
        if (toggle)
        {
            // Remove returns false when the layer was not selected, so the toggle adds it instead.
            if (!_selection.Remove(layer.Element.Id)) _selection.Add(layer.Element.Id);
        }
        else
        {
            _selection.Clear();
            _selection.Add(layer.Element.Id);
        }
        SelectionChanged();
    }

    /// <summary>Moves a layer by its index in the panel list, where the first row is the
    /// foreground one (the inverse of the element list, whose end is the foreground).</summary>
    public void MoveLayer(LayerItem layer, int listIndex)
    {
        if (CurrentPage is not { } page) return;
        // The panel's first row is the last element. With 5 elements, row 0 maps to index 4 and
        // row 4 maps to index 0. Out-of-range rows are clamped to the ends.
        var index = page.Elements.Count - 1 - Math.Clamp(listIndex, 0, page.Elements.Count - 1);
        ChangeDocument(() => PortfolioEditing.MoveLayer(page, layer.Element.Id, index), page);
        RebuildLayers();
    }

    internal string LayerName(PageElement element) => element switch
    {
        { Label: { Length: > 0 } label } => label,
        TextElement { Text: { Length: > 0 } text } => text.ReplaceLineEndings(" ") switch
        {
            { Length: > 40 } flat => flat[..40] + "…",
            var flat => flat,
        },
        TextElement => Text.EditorLayerText,
        ImageElement image => image.Source is { Kind: ImageSourceKind.Resource } or { ResourceId: not null }
            ? Text.EditorLayerDecoration
            : Text.EditorLayerPhoto,
        ShapeElement { Shape: ShapeKind.Line } => Text.EditorShapeLine,
        ShapeElement { Shape: ShapeKind.Ellipse } => Text.EditorShapeEllipse,
        _ => Text.EditorShapeRectangle,
    };

    /// <summary>Asks where an export goes. Null where that cannot be asked.</summary>
    public Func<string, string, Task<string?>>? PickPdfPath { get; set; }

    /// <summary>Shows the print dialog and returns the print job with the choice made. Null where
    /// there is no print dialog to show.</summary>
    internal Func<int, int, (WindowsPrintJob Job, PrintChoice Choice)?>? ShowPrintDialog { get; set; }

    private static string? ResourcePath(string id) =>
        PortfolioContent.Library.Resources.TryGetValue(id, out var resource) ? resource.Path : null;

    /// <summary>The editor, the preview, or the presentation.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEditMode), nameof(IsPreviewMode), nameof(IsPresenting), nameof(IsViewing))]
    public partial EditorMode Mode { get; private set; }

    public bool IsEditMode => Mode == EditorMode.Edit;
    public bool IsPreviewMode => Mode == EditorMode.Preview;
    public bool IsPresenting => Mode == EditorMode.Present;
    public bool IsViewing => Mode != EditorMode.Edit;

    /// <summary>The page on screen in the preview and in a presentation.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ViewPage), nameof(ViewPageText), nameof(CanViewPrevious), nameof(CanViewNext))]
    public partial int ViewIndex { get; private set; }

    /// <summary>How the preview fits the page: whole, or to its width.
    /// A presentation always shows the page whole.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ViewZoomText))]
    public partial PreviewFit ViewFit { get; private set; }

    /// <summary>The preview's zoom, in percent.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ViewZoomText))]
    public partial double ViewZoom { get; private set; }

    /// <summary>
    /// The index is clamped because it can point past the end once pages are removed.
    /// </summary>
    public PortfolioPageItem? ViewPage => Pages.Count > 0 ? Pages[Math.Clamp(ViewIndex, 0, Pages.Count - 1)] : null;

    public string ViewPageText => Pages.Count > 0
        ? string.Format(Text.Culture, Text.PortfolioPageFormat, ViewIndex + 1, Pages.Count)
        : "";

    public bool CanViewPrevious => ViewIndex > 0;
    /// <summary>
    /// With no pages, Count - 1 is -1, so this reads false.
    /// </summary>
    public bool CanViewNext => ViewIndex < Pages.Count - 1;

    public string ViewZoomText => ViewFit switch
    {
        PreviewFit.Page => Text.PortfolioFit,
        PreviewFit.Width => Text.PreviewFitWidth,
        _ => string.Format(Text.Culture, "{0:0} %", ViewZoom),
    };

    [RelayCommand]
    private Task OpenPreviewAsync() => EnterAsync(EditorMode.Preview);

    [RelayCommand]
    private Task PresentAsync() => EnterAsync(EditorMode.Present);

    private Task EnterAsync(EditorMode mode)
    {
        CommitTextEditing();
        // Open on the page being worked on, not always the first one.
        if (Mode == EditorMode.Edit) ViewIndex = SelectedPage is { } page ? page.Number - 1 : 0;
        if (mode == EditorMode.Present) ViewFit = PreviewFit.Page;
        // A running save still has its explanation to show; otherwise the previous export's
        // outcome belongs to a document that has since been edited.
        if (!IsBusy)
        {
            OutputMessage = null;
            OutputWarning = null;
        }
        Mode = mode;
        return FlushAsync();
    }

    [RelayCommand]
    private void CloseView()
    {
        if (Mode == EditorMode.Edit) return;
        var pageIndex = ViewIndex;
        // A presentation entered from the preview falls back on the preview; one entered on its
        // own returns to the editor.
        Mode = Mode == EditorMode.Present && _presentFromPreview ? EditorMode.Preview : EditorMode.Edit;
        _presentFromPreview = false;
        // Back in the editor, the page last viewed becomes the selected page when it still exists.
        if (Mode == EditorMode.Edit && pageIndex >= 0 && pageIndex < Pages.Count && SelectedPage != Pages[pageIndex]) SelectedPage = Pages[pageIndex];
    }

    [RelayCommand]
    private void PresentFromPreview()
    {
        // The preview is only remembered as the way back when the presentation starts from it.
        _presentFromPreview = Mode == EditorMode.Preview;
        ViewFit = PreviewFit.Page;
        Mode = EditorMode.Present;
    }

    [RelayCommand]
    private void ViewPrevious() => ShowPage(ViewIndex - 1);

    [RelayCommand]
    private void ViewNext() => ShowPage(ViewIndex + 1);

    [RelayCommand]
    private void ViewFirst() => ShowPage(0);

    [RelayCommand]
    private void ViewLast() => ShowPage(Pages.Count - 1);

    [RelayCommand]
    private void ShowViewPage(PortfolioPageItem? item)
    {
        if (item is not null) ShowPage(item.Number - 1);
    }

    /// <summary>Moves the preview and the presentation to the page asked for, kept within
    /// the document's pages.</summary>
    public void ShowPage(int index)
    {
        // With no pages, the index stays as it is.
        if (Pages.Count == 0) return;
        ViewIndex = Math.Clamp(index, 0, Pages.Count - 1);
    }

    [RelayCommand] private void ViewFitPage() => ViewFit = PreviewFit.Page;
}
