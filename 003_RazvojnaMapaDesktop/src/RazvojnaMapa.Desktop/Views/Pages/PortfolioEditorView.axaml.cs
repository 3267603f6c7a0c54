/*
 * Code-behind for the portfolio editor: it follows one editor view model and keeps the stage, the
 * preview and presentation page, and the page-list column sized from page millimetres and zoom. It
 * lays a TextBox over the text element being edited, matching its position, font, colour and
 * rotation. Keys are routed by state: export panel first, then preview or presentation, then
 * ordinary editing. Palette items and page thumbnails are dragged through a press–move–release
 * sequence whose fields are set on press, promoted to a drag after a movement threshold, and
 * cleared on release. Every handler does nothing while no editor is followed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System.ComponentModel;
using RazvojnaMapa.Application.Portfolios;
using RazvojnaMapa.Desktop.Portfolio;
using RazvojnaMapa.Desktop.Portfolio.Export;
using RazvojnaMapa.Desktop.ViewModels.Pages;

namespace RazvojnaMapa.Desktop.Views.Pages;

public partial class PortfolioEditorView : UserControl
{
    /// <summary>
    /// Turns a resolved font size in points into millimetres, so the page scale can turn it into
    /// pixels.
    /// </summary>
    private const double PointToMillimetre = PortfolioRendering.PointToMillimetre;

    /// <summary>Screen pixels per millimetre at 100 %.</summary>
    private const double PixelsPerMillimetre = 96 / PortfolioRendering.MillimetresPerInch;

    /// <summary>The space around the page on the stage and in the preview.</summary>
    private const double StageMargin = 32;

    /// <summary>The page list's width when none was remembered, and the least it is dragged to.</summary>
    private const double DefaultPagesWidth = 180, MinimumPagesWidth = 120;

    /// <summary>
    /// The editor whose PropertyChanged is currently subscribed; only Watch replaces it.
    /// </summary>
    private PortfolioEditorViewModel? _editor;
    /// <summary>
    /// Palette drag: the pressed item, whether it has moved far enough to count as a drag, and the
    /// press point in this view's coordinates.
    /// </summary>
    private object? _dragItem;
    private bool _dragging;
    private Point _dragStart;
    /// <summary>
    /// Page-reorder drag, with the same pattern as the palette drag but measured in the thumbnail
    /// list's coordinates.
    /// </summary>
    private PortfolioPageItem? _pageDrag;
    private Point _pageDragStart;
    private bool _pageDragging;

    public PortfolioEditorView()
    {
        // Must come first, because ToolPanel and Thumbnails are the controls it creates.
        InitializeComponent();
        // Tunnelling, so a drag starts even on the buttons that place a picture with a click.
        ToolPanel.AddHandler(PointerPressedEvent, DragPressed, RoutingStrategies.Tunnel);
        ToolPanel.AddHandler(PointerMovedEvent, DragMoved, RoutingStrategies.Tunnel);
        ToolPanel.AddHandler(PointerReleasedEvent, DragReleased, RoutingStrategies.Tunnel);
        // The page list also tunnels, so these handlers see the press before the list items handle
        // it.
        Thumbnails.AddHandler(PointerPressedEvent, PagePressed, RoutingStrategies.Tunnel);
        Thumbnails.AddHandler(PointerMovedEvent, PageMoved, RoutingStrategies.Tunnel);
        Thumbnails.AddHandler(PointerReleasedEvent, PageReleased, RoutingStrategies.Tunnel);
    }

    /// <summary>Follows an editor: its page size, its text editing, and the dialogs it asks the view for.</summary>
    private void Watch(PortfolioEditorViewModel? editor)
    {
        // The old editor is unhooked and the new one hooked only when the editor changes, so
        // calling Watch again with the same editor never subscribes twice.
        if (!ReferenceEquals(_editor, editor))
        {
            if (_editor is not null) _editor.PropertyChanged -= EditorChanged;
            _editor = editor;
            if (editor is not null) editor.PropertyChanged += EditorChanged;
            Interaction.Editor = editor;
        }
        if (editor is null) return;

        // The dialog callbacks are given on every call; the print dialog is only offered where
        // WindowsPrintJob.IsSupported.
        editor.PickPdfPath = PickPdfPath;
        if (WindowsPrintJob.IsSupported)
            editor.ShowPrintDialog = ShowPrintDialog;
        // Brings the column, the stage, the view and the text overlay in line with this editor's
        // current state.
        ApplyPagesWidth();
        SizePreview();
        SizeView();
        PlaceTextEditor();
    }

    private void EditorChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Each property is mapped to the layout step that depends on it; any other property is
        // ignored.
        switch (e.PropertyName)
        {
            case nameof(PortfolioEditorViewModel.EditingText):
                PlaceTextEditor();
                break;
            case nameof(PortfolioEditorViewModel.PagesCollapsed):
                ApplyPagesWidth();
                break;
            case nameof(PortfolioEditorViewModel.Mode):
                SizeView();
                // The keys step the pages of a preview and end it, so the view keeps the focus.
                Dispatcher.UIThread.Post(() => (_editor?.IsViewing == true ? (InputElement)this : Interaction).Focus(),
                    DispatcherPriority.Loaded);
                break;
            case nameof(PortfolioEditorViewModel.ViewFit) or nameof(PortfolioEditorViewModel.ViewZoom)
                or nameof(PortfolioEditorViewModel.ViewIndex):
                SizeView();
                break;
            case nameof(PortfolioEditorViewModel.CurrentPage) or nameof(PortfolioEditorViewModel.Zoom)
                or nameof(PortfolioEditorViewModel.FitToPage):
                SizePreview();
                break;
        }
    }

    private async Task<string?> PickPdfPath(string suggestedName, string? folder)
    {
        // Returns null when there is no storage provider, when the picker is cancelled, or when
        // the chosen file has no local path.
        if (TopLevel.GetTopLevel(this)?.StorageProvider is not { } provider)
            return null;
        var file = await provider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            SuggestedFileName = suggestedName,
            DefaultExtension = "pdf",
            ShowOverwritePrompt = true,
            SuggestedStartLocation = folder is { Length: > 0 } && Directory.Exists(folder)
                ? await provider.TryGetFolderFromPathAsync(folder)
                : null,
            FileTypeChoices = [new FilePickerFileType("PDF") { Patterns = ["*.pdf"] }]
        });
        return file?.TryGetLocalPath();
    }

    private (WindowsPrintJob Job, PrintChoice Choice)? ShowPrintDialog(int pageCount, int currentPage)
    {
        // The window's native handle is passed as the owner, or IntPtr.Zero when no window or
        // handle is available.
        var owner = TopLevel.GetTopLevel(this)?.TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
        return WindowsPrintJob.Show(owner, pageCount, currentPage);
    }

    /// <summary>Sizes the page on the stage: fitted to the space, or at the editor's zoom.</summary>
    private void SizePreview()
    {
        // Pages with a zero or negative size are skipped, which keeps the divisions below from
        // dividing by zero.
        if (_editor?.CurrentPage is not { Width: > 0, Height: > 0 } page)
            return;
        var space = Stage.Bounds.Size;
        // FitZoom is only recomputed when the stage is larger than both margins; otherwise the
        // previous value is kept. For example, with 600×400 px left after the margins and a page
        // of 300×400 px at 100%, the ratios are 2 and 1, so FitZoom is 100, clamped to 10–400.
        if (space.Width > StageMargin * 2 && space.Height > StageMargin * 2)
        {
            _editor.FitZoom = Math.Clamp(100 * Math.Min(
                (space.Width - StageMargin * 2) / (page.Width * PixelsPerMillimetre),
                (space.Height - StageMargin * 2) / (page.Height * PixelsPerMillimetre)), 10, 400);
        }
        // Pixels per millimetre at the chosen zoom; the preview is rounded to whole pixels.
        var scale = PixelsPerMillimetre * (_editor.FitToPage ? _editor.FitZoom : _editor.Zoom) / 100;
        Preview.Width = Math.Round(page.Width * scale);
        Preview.Height = Math.Round(page.Height * scale);
        // The overlay is placed from Preview.Width, so it has to follow every resize.
        if (_editor.IsEditingText)
            PlaceTextEditor();
    }

    /// <summary>Sizes the page of the preview and the presentation: whole, to its width, or at a zoom.</summary>
    private void SizeView()
    {
        if (_editor?.ViewPage?.Page is not { Width: > 0, Height: > 0 } page)
            return;
        // A presentation uses the whole scroller without the stage margin.
        var margin = _editor.IsPresenting ? 0 : StageMargin;
        var space = ViewScroller.Bounds.Size;
        if (space.Width > margin * 2 && space.Height > margin * 2)
        {
            var width = 100 * (space.Width - margin * 2) / (page.Width * PixelsPerMillimetre);
            var height = 100 * (space.Height - margin * 2) / (page.Height * PixelsPerMillimetre);
            // Width fit applies only outside a presentation, which always shows the whole page;
            // the result is floored at 5% with no upper cap.
            _editor.ViewFitZoom = Math.Max(5, _editor.ViewFit == PreviewFit.Width && !_editor.IsPresenting
                ? width : Math.Min(width, height));
        }
        // An explicit ViewZoom is used only in Zoom fit outside a presentation; otherwise the fit
        // zoom just computed is used.
        var zoom = _editor.ViewFit == PreviewFit.Zoom && !_editor.IsPresenting ? _editor.ViewZoom : _editor.ViewFitZoom;
        Shown.Width = Math.Round(page.Width * PixelsPerMillimetre * zoom / 100);
        Shown.Height = Math.Round(page.Height * PixelsPerMillimetre * zoom / 100);
    }

    /// <summary>The page list's width: the one last dragged to, or none while it is collapsed.</summary>
    private void ApplyPagesWidth()
    {
        // Column 0 holds the page list; when it is collapsed, Auto width with no minimum lets it
        // shrink to its content.
        var column = EditorGrid.ColumnDefinitions[0];
        var collapsed = _editor?.PagesCollapsed == true;
        column.MinWidth = collapsed ? 0 : MinimumPagesWidth;
        column.Width = collapsed
            ? GridLength.Auto
            : new GridLength(EditorPreferences.Current.PagesWidth ?? DefaultPagesWidth);
    }

    private void RememberPagesWidth()
    {
        // An unset or non-finite width, as before layout, is not stored; the kept width is rounded
        // to whole pixels.
        var width = EditorGrid.ColumnDefinitions[0].ActualWidth;
        if (double.IsFinite(width) && width > 0)
            EditorPreferences.Update(values => values with { PagesWidth = Math.Round(width) });
    }

    private void PlaceTextEditor()
    {
        // With no text being edited, or no page, the hidden element is cleared so the page draws
        // it again.
        if (_editor?.EditingText is not { } text || _editor.CurrentPage is not { } page)
        {
            Preview.HiddenElement = null;
            return;
        }

        // The element is hidden in the preview so it is not drawn under the overlay.
        Preview.HiddenElement = text.Id;
        // Preview pixels per page millimetre; with a 420 px preview of a 210 mm page the scale is
        // 2, so an element at X = 30 sits 60 px from the left.
        var scale = Preview.Width / page.Width;
        // Before the preview is sized, the scale can be NaN or zero; placement is then skipped,
        // but the element stays hidden.
        if (!double.IsFinite(scale) || scale <= 0)
            return;

        var resolved = StyleResolver.Resolve(text, page, _editor.Document.Theme);
        var (alpha, red, green, blue) = ColorValue.Parse(resolved.Color);
        Canvas.SetLeft(TextEditor, text.X * scale);
        Canvas.SetTop(TextEditor, text.Y * scale);
        // Floors of 40 px width, 24 px height and 6 px font keep the overlay usable at small
        // zooms.
        TextEditor.Width = Math.Max(40, text.Width * scale);
        TextEditor.MinHeight = Math.Max(24, text.Height * scale);
        // Points become millimetres, then pixels; 12 pt at scale 2 gives 12 × PointToMillimetre ×
        // 2.
        TextEditor.FontSize = Math.Max(6, resolved.FontSize * PointToMillimetre * scale);
        TextEditor.FontFamily = new FontFamily(resolved.FontFamily);
        TextEditor.FontWeight = resolved.Bold ? FontWeight.Bold : FontWeight.Normal;
        TextEditor.FontStyle = resolved.Italic ? FontStyle.Italic : FontStyle.Normal;
        TextEditor.Foreground = new SolidColorBrush(
            Color.FromArgb(alpha, red, green, blue));
        TextEditor.TextAlignment = text.Align switch
        {
            HorizontalAlign.Center => Avalonia.Media.TextAlignment.Center,
            HorizontalAlign.Right => Avalonia.Media.TextAlignment.Right,
            _ => Avalonia.Media.TextAlignment.Left
        };
        // Rotates about its centre; a rotation of 0 removes the transform.
        TextEditor.RenderTransformOrigin = RelativePoint.Center;
        TextEditor.RenderTransform = text.Rotation == 0
            ? null
            : new RotateTransform(text.Rotation);
        // Asks FocusWhenReady to focus the overlay, and the callback then puts the caret after the
        // last character.
        FocusWhenReady.Request(TextEditor, () =>
        {
            TextEditor.CaretIndex = TextEditor.Text?.Length ?? 0;
        });
    }

    private void TextEditorKeyDown(object? sender, KeyEventArgs e)
    {
        if (_editor is null) return;
        // Escape cancels and Ctrl/Cmd+Enter commits; both return focus to the interaction layer so
        // page shortcuts work again, while plain Enter is left to the text box.
        if (e.Key == Key.Escape)
        {
            _editor.CancelTextEditing();
            Interaction.Focus();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter
                 && (e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0)
        {
            _editor.CommitTextEditing();
            Interaction.Focus();
            e.Handled = true;
        }
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (_editor is null || e.Handled) return;
        // Keys typed in any TextBox, or inside one, are left alone, so Delete or the arrows edit
        // the text rather than the elements.
        if (e.Source is Visual visual
            && (visual is TextBox
                || visual.FindAncestorOfType<TextBox>() is not null))
        {
            return;
        }
        // Control or Meta both count, so Command works on macOS.
        var ctrl = (e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0;
        var shift = (e.KeyModifiers & KeyModifiers.Shift) != 0;
        // Shift makes a nudge 10 instead of 1.
        var step = shift ? 10.0 : 1.0;

        if (_editor.IsExportOpen)
        {
            // While the export panel is open only Escape acts, and not while an export is running;
            // other keys do nothing and stay unhandled.
            if (e.Key == Key.Escape && !_editor.IsExporting)
            {
                _editor.CloseExportCommand.Execute(null);
                e.Handled = true;
            }
            return;
        }
        if (_editor.IsViewing)
        {
            switch (e.Key)
            {
                case Key.Left or Key.Up or Key.PageUp or Key.Back: _editor.ViewPreviousCommand.Execute(null); break;
                case Key.Right or Key.Down or Key.PageDown or Key.Space: _editor.ViewNextCommand.Execute(null); break;
                case Key.Home: _editor.ViewFirstCommand.Execute(null); break;
                case Key.End: _editor.ViewLastCommand.Execute(null); break;
                case Key.Escape: _editor.CloseViewCommand.Execute(null); break;
                case Key.Add or Key.OemPlus when ctrl:
                    _editor.ViewZoomInCommand.Execute(null);
                    break;
                case Key.Subtract or Key.OemMinus when ctrl:
                    _editor.ViewZoomOutCommand.Execute(null);
                    break;
                case Key.D0 or Key.NumPad0 when ctrl:
                    _editor.ViewFitPageCommand.Execute(null);
                    break;
                // Printing and F5 work here only in preview mode, not in a presentation.
                case Key.P when ctrl && _editor.IsPreviewMode:
                    _editor.PrintCommand.Execute(null);
                    break;
                case Key.F5 when _editor.IsPreviewMode:
                    _editor.PresentFromPreviewCommand.Execute(null);
                    break;
                // Unlisted keys leave Handled false and keep travelling.
                default:
                    return;
            }
            e.Handled = true;
            return;
        }

        switch (e.Key)
        {
            // Back and Delete remove the selection only when an element is selected.
            case Key.Delete or Key.Back when _editor.HasElement:
                _editor.DeleteElementsCommand.Execute(null);
                break;
            case Key.A when ctrl:
                _editor.SelectAllCommand.Execute(null);
                break;
            case Key.C when ctrl:
                _editor.CopyCommand.Execute(null);
                break;
            case Key.X when ctrl:
                _editor.CutCommand.Execute(null);
                break;
            case Key.V when ctrl:
                _editor.PasteCommand.Execute(null);
                break;
            case Key.D when ctrl:
                _editor.DuplicateElementsCommand.Execute(null);
                break;
            // This case must stay above the plain Ctrl+Z case, or Ctrl+Shift+Z would undo instead
            // of redo.
            case Key.Z when ctrl && shift:
                _editor.RedoCommand.Execute(null);
                break;
            case Key.Z when ctrl:
                _editor.UndoCommand.Execute(null);
                break;
            case Key.Y when ctrl:
                _editor.RedoCommand.Execute(null);
                break;
            case Key.OemPlus or Key.Add when ctrl:
                _editor.ZoomInCommand.Execute(null);
                break;
            case Key.OemMinus or Key.Subtract when ctrl:
                _editor.ZoomOutCommand.Execute(null);
                break;
            case Key.D0 or Key.NumPad0 when ctrl:
                _editor.FitCommand.Execute(null);
                break;
            case Key.Left when _editor.HasElement:
                _editor.Nudge(-step, 0);
                break;
            case Key.Right when _editor.HasElement:
                _editor.Nudge(step, 0);
                break;
            case Key.Up when _editor.HasElement:
                _editor.Nudge(0, -step);
                break;
            case Key.Down when _editor.HasElement:
                _editor.Nudge(0, step);
                break;
            case Key.F2 or Key.Enter when _editor.IsTextElement:
                _editor.BeginTextEdit();
                break;
            case Key.Escape when _editor.HasElement:
                _editor.ClearSelectionCommand.Execute(null);
                break;
            // Page numbers start at 1 and the list index at 0; from page 3, PageUp picks index 1
            // (page 2) and PageDown picks index 3 (page 4), the latter only when 3 is less than
            // the page count.
            case Key.PageUp when _editor.SelectedPage is { Number: > 1 } current:
                _editor.SelectedPage = _editor.Pages[current.Number - 2];
                break;
            case Key.PageDown when _editor.SelectedPage is { } current
                                   && current.Number < _editor.Pages.Count:
                _editor.SelectedPage = _editor.Pages[current.Number];
                break;
            case Key.P when ctrl:
                _editor.PrintCommand.Execute(null);
                break;
            // F5 presents whatever the modifiers.
            case Key.F5:
                _editor.PresentCommand.Execute(null);
                break;
            default: return;
        }
        e.Handled = true;
    }

    // Materijal i stockovi povlače se s palete. Resurs putuje kao payload, a
    // uvlačenje u dokument je svjesna komanda Canvas razine.
    private void DragPressed(object? sender, PointerPressedEventArgs e)
    {
        // Each press clears any previous drag; only a press whose source element carries a
        // material or a resource as its DataContext starts a candidate.
        _dragItem = null;
        _dragging = false;
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed
            || e.Source is not StyledElement source)
        {
            return;
        }

        object? item = source.DataContext;
        if (item is EditorMaterial or ResourceItem)
        {
            _dragItem = item;
            _dragStart = e.GetPosition(this);
        }
    }

    private void DragMoved(object? sender, PointerEventArgs e)
    {
        if (_dragItem is null) return;
        // If the button was released elsewhere, the candidate is dropped.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            _dragItem = null;
            return;
        }
        var position = e.GetPosition(this);
        // A drag needs at least 6 px of combined horizontal and vertical movement; 3 right and 2
        // down (5) still counts as a click. Once dragging, the threshold no longer applies.
        if (!_dragging
            && Math.Abs(position.X - _dragStart.X)
                + Math.Abs(position.Y - _dragStart.Y) < 6)
        {
            return;
        }

        _dragging = true;
        Cursor = new Cursor(StandardCursorType.DragCopy);
        // The drop marker gets the pointer position over the interaction layer for materials and
        // null for resources.
        Interaction.ShowDrop(_dragItem is EditorMaterial
            ? e.GetPosition(Interaction) : null);
    }

    private void DragReleased(object? sender, PointerReleasedEventArgs e)
    {
        // State is copied and then cleared first, so every release, including the early returns,
        // resets the cursor and the drop marker.
        var item = _dragItem;
        var dragging = _dragging;
        _dragItem = null;
        _dragging = false;
        Cursor = Cursor.Default;
        Interaction.ShowDrop(null);
        if (!dragging || item is null || _editor is null)
            return;

        var position = e.GetPosition(Interaction);
        // A release outside the interaction layer's bounds drops nothing.
        if (position.X < 0 || position.Y < 0
                           || position.X > Interaction.Bounds.Width
                           || position.Y > Interaction.Bounds.Height)
        {
            return;
        }
        // Layer coordinates are turned into page coordinates before the editor places the item.
        var (x, y) = Interaction.ToPage(position);
        _editor.Drop(item, x, y);
        e.Handled = true;
    }

    private void PagePressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left press on an element whose DataContext is a page item starts a candidate.
        _pageDrag = e.GetCurrentPoint(Thumbnails).Properties.IsLeftButtonPressed
            && e.Source is StyledElement { DataContext: PortfolioPageItem item }
            ? item : null;
        _pageDragStart = e.GetPosition(Thumbnails);
        _pageDragging = false;
    }

    private void PageMoved(object? sender, PointerEventArgs e)
    {
        if (_pageDrag is null) return;
        var position = e.GetPosition(Thumbnails);
        // Only vertical movement counts, with a 12 px threshold.
        if (!_pageDragging && Math.Abs(position.Y - _pageDragStart.Y) < 12)
            return;
        _pageDragging = true;
        Thumbnails.Cursor = new Cursor(StandardCursorType.SizeNorthSouth);
    }

    private void PageReleased(object? sender, PointerReleasedEventArgs e)
    {
        var item = _pageDrag;
        var dragging = _pageDragging;
        _pageDrag = null;
        _pageDragging = false;
        Thumbnails.Cursor = Cursor.Default;
        // A click without a drag does nothing here, so the list handles selection as usual.
        if (!dragging || item is null || _editor is null)
            return;

        // The target's number minus one is the zero-based index the page moves to; dropping on
        // itself or between items does nothing.
        var target = PageAt(e.GetPosition(Thumbnails));
        if (target is not null && !ReferenceEquals(target, item))
            _editor.MovePageAsync(item, target.Number - 1);
    }

    /// <summary>
    /// Translates the point into each list item's coordinates and returns the page of the first
    /// item that contains it, or null.
    /// </summary>
    private PortfolioPageItem? PageAt(Point point)
        => Thumbnails
            .GetVisualDescendants()
            .OfType<ListBoxItem>()
            .FirstOrDefault(item => Thumbnails.TranslatePoint(point, item) is { } local
                                    && new Rect(item.Bounds.Size).Contains(local))
            ?.DataContext as PortfolioPageItem;

    private void LayerTapped(object? sender, TappedEventArgs e)
    {
        // Taps on a button inside the row are ignored so the row's own buttons don't also select;
        // the second argument is true when Ctrl or Shift is held.
        if (_editor is not null
            && sender is StyledElement { DataContext: LayerItem layer }
            && (e.Source as Visual)?.FindAncestorOfType<Button>(true) is null)
        {
            _editor.SelectLayer(
                layer,
                (e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Shift)) != 0);
        }
    }

    private void LayerDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (sender is not Control { DataContext: LayerItem layer } control)
            return;
        // Starts renaming, then focuses the row's first TextBox and selects its text.
        layer.StartRenameCommand.Execute(null);
        var name = control.GetVisualDescendants().OfType<TextBox>().FirstOrDefault();
        if (name is not null)
            FocusWhenReady.Request(name, name.SelectAll);
    }

    private void LayerNameKeyDown(object? sender, KeyEventArgs e)
    {
        if (sender is not StyledElement { DataContext: LayerItem layer })
            return;
        // Enter commits; Escape ends renaming without committing; other keys stay unhandled.
        if (e.Key == Key.Enter)
            layer.CommitRenameCommand.Execute(null);
        else if (e.Key == Key.Escape)
            layer.IsRenaming = false;
        else
            return;
        e.Handled = true;
    }

    private void LayerNameLostFocus(object? sender, RoutedEventArgs e)
    {
        // Leaving the name box commits, so clicking away keeps the typed name.
        if (sender is StyledElement { DataContext: LayerItem layer })
            layer.CommitRenameCommand.Execute(null);
    }

    private void PageNameKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;
        // Enter ends the page-name edit by moving focus to the interaction layer.
        Interaction.Focus();
        e.Handled = true;
    }

    private async void ImportResource(object? sender, RoutedEventArgs e)
    {
        if (_editor is null
            || TopLevel.GetTopLevel(this)?.StorageProvider is not { } provider)
        {
            return;
        }
        var files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType("PNG, JPEG, WebP")
                {
                    Patterns = ["*.png", "*.jpg", "*.jpeg", "*.webp"]
                }
            ]
        });
        // Only one file can be picked, and it is imported only when it has a local path.
        if (files.Count > 0 && files[0].TryGetLocalPath() is { } path)
            await _editor.ImportResourceAsync(path);
    }
}
