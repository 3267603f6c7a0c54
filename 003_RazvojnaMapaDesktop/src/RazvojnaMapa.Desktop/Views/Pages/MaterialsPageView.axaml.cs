/*
 * Code-behind for a materials gallery page that connects keyboard, pointer, drag-and-drop and
 * container lifecycle events to a MaterialsPageViewModel and handles the concerns that belong only
 * to the view. MaterialGrid container events keep a map from realized containers to rows, so cards
 * are realized when rows appear and released when no shown row still uses them. Grid resizes,
 * horizontal viewport changes and the model's TileWidth all lead to UpdateColumns, which passes
 * the usable width to the model. Model property changes move focus for the detail overlay, the
 * composer and the delete confirmation, and put focus back afterwards. Files come in through a
 * picker or a drop, and go out as a temporary copy for opening or as a staged copy saved beside a
 * chosen destination.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using RazvojnaMapa.Desktop.ViewModels.Pages;
using RazvojnaMapa.Application.Documentation;
using RazvojnaMapa.Application.Storage;

namespace RazvojnaMapa.Desktop.Views.Pages;

public partial class MaterialsPageView : UserControl
{
    /// <summary>
    /// Gap between cards, passed to the model's FitColumns together with the grid width.
    /// </summary>
    private const double CardSpacing = 8d;

    /// <summary>
    /// Each realized grid container mapped to the row it currently shows; Track reads all of these
    /// rows to decide which cards are still visible.
    /// </summary>
    private readonly Dictionary<Control, MaterialCardRow> _realized = new();
    private MaterialsPageViewModel? _model;
    /// <summary>
    /// Element that had focus when the delete confirmation opened, kept so focus can go back to it
    /// when the confirmation closes.
    /// </summary>
    private IInputElement? _beforeConfirmation;

    public MaterialsPageView()
    {
        InitializeComponent();
        // Tunnel routing lets Escape cancel a pending delete before any child control or the
        // bubbling GalleryKeyDown sees the key.
        AddHandler(KeyDownEvent, (_, args) =>
        {
            // A null model also returns here, so _model is known to be non-null below.
            if (args.Key != Key.Escape || _model?.ConfirmDelete != true)
            {
                return;
            }
            _model.CancelDeleteCommand.Execute(null);
            args.Handled = true;
        }, RoutingStrategies.Tunnel);
        AddHandler(KeyDownEvent, GalleryKeyDown, RoutingStrategies.Bubble);
        MaterialGrid.ContainerPrepared += (_, args) => Prepare(args.Container, args.Index);
        // A recycled container that moves to another index goes through Prepare again, so the map
        // follows its new row.
        MaterialGrid.ContainerIndexChanged += (_, args) => Prepare(args.Container, args.NewIndex);
        MaterialGrid.ContainerClearing += (_, args) => Track(args.Container, null);
        MaterialGrid.SizeChanged += (_, _) => UpdateColumns();
        MaterialGrid.AddHandler(ScrollViewer.ScrollChangedEvent, (_, args) =>
        {
            // The viewport width can change without the grid's own size changing, so horizontal
            // viewport deltas also recompute columns.
            if (args.ViewportDelta.X != 0)
            {
                UpdateColumns();
            }
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // The detail layout is chosen again on every resize of the container.
        GalleryAndDetail.SizeChanged += (_, args) => ArrangeDetail(args.NewSize);
        DropZone.AddHandler(DragDrop.DropEvent, OnDrop);
        DropZone.AddHandler(DragDrop.DragOverEvent, OnDragOver);
        FaceBoxes.ContainerPrepared += (_, args) => PlaceFaceBox(args.Container);
        FaceBoxes.SizeChanged += (_, _) => PlaceFaceBoxes();
    }

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        // The drop is offered as a copy only when the payload carries files; anything else is
        // refused.
        e.DragEffects = e.DataTransfer.Contains(DataFormat.File)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
    }

    private async void OnDrop(object? sender, DragEventArgs e)
    {
        if (!e.DataTransfer.Contains(DataFormat.File)) return;
        if (e.DataTransfer.TryGetFiles() is not { } items) return;

        // Only items with a local path that File.Exists accepts are kept, so directories and
        // non-local items are dropped.
        var paths = items
            .Select(static item => item.TryGetLocalPath())
            .Where(static path => path is not null && File.Exists(path))
            .Cast<string>()
            .ToArray();

        // Each entry pairs the file name with a factory, so a file is opened only when the model
        // calls that factory.
        if (paths.Length > 0 && _model is not null)
            await _model.ImportFilesAsync(
                paths.Select(path => (Path.GetFileName(path), (Func<Stream>)(() => File.OpenRead(path)))).ToList());
    }

    private void BulkChildrenOpening(object? sender, EventArgs args) => _model?.PrepareBulkChildren();

    private void PlaceFaceBoxes()
    {
        // Box positions are fractions of the canvas size, so every realized box is placed again
        // when the canvas resizes.
        foreach (var container in FaceBoxes.GetRealizedContainers())
        {
            PlaceFaceBox(container);
        }
    }

    /// <summary>The regions are normalized to the photo; the frame holds the preview at its shown size.</summary>
    private void PlaceFaceBox(Control container)
    {
        if (container.DataContext is not FaceRegionViewModel face)
        {
            return;
        }
        var size = FaceBoxes.Bounds.Size;
        // Example: X = 0.25 and Width = 0.1 on a 400-wide frame give Left 100 and Width 40.
        Canvas.SetLeft(container, face.X * size.Width);
        Canvas.SetTop(container, face.Y * size.Height);
        container.Width = face.Width * size.Width;
        container.Height = face.Height * size.Height;
    }

    private void GalleryKeyDown(object? sender, KeyEventArgs args)
    {
        var model = _model;
        // Nothing is done while the confirmation is open or after a child has handled the key; the
        // tunnel handler owns Escape in that state.
        if (model is null || model.ConfirmDelete || args.Handled)
        {
            return;
        }
        // When a text box, date picker or combo box has focus, the keys it needs are left to it.
        var editing = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is
            TextBox or CalendarDatePicker or ComboBox;
        var modifier = args.KeyModifiers.HasFlag(KeyModifiers.Control);
        // The first matching case wins; a matched case falls through to mark the key handled,
        // while default and a refused face number return so the key keeps routing.
        switch (args.Key)
        {
            // Escape closes the detail even while editing and returns focus to the grid; selection
            // is cleared only when no detail is open.
            case Key.Escape when model.HasDetail:
                model.CloseDetailCommand.Execute(null);
                MaterialGrid.Focus();
                break;
            case Key.Escape when model.HasSelection && !editing:
                model.ClearSelectionCommand.Execute(null);
                break;
            case Key.A when modifier && !editing && !model.HasDetail:
                model.SelectAllCommand.Execute(null);
                break;
            case Key.Enter when !editing && !model.HasDetail:
                _ = model.OpenFocusedAsync();
                break;
            case Key.Left when !editing && model.HasDetail:
                _ = model.PreviousDetailCommand.ExecuteAsync(null);
                break;
            case Key.Right when !editing && model.HasDetail:
                _ = model.NextDetailCommand.ExecuteAsync(null);
                break;
            case >= Key.D1 and <= Key.D9 when !editing && !modifier && model.HasDetail:
                // The digit keys are consecutive, so Key.D3 minus Key.D0 selects face 3.
                if (!model.SelectFaceNumber((int)args.Key - (int)Key.D0))
                {
                    return;
                }
                break;
            case >= Key.NumPad1 and <= Key.NumPad9 when !editing && !modifier && model.HasDetail:
                // Same mapping for the numeric keypad: Key.NumPad3 minus Key.NumPad0 is 3.
                if (!model.SelectFaceNumber((int)args.Key - (int)Key.NumPad0))
                {
                    return;
                }
                break;
            case Key.I when !editing && !modifier && model.Detail?.HasSelectedFace == true:
                _ = model.IgnoreFaceCommand.ExecuteAsync(null);
                break;
            case Key.H when !editing && !modifier && model.Detail?.HasFaces == true:
                model.ShowFaceBoxes = !model.ShowFaceBoxes;
                break;
            default:
                return;
        }
        args.Handled = true;
    }

    private void TileTapped(object? sender, TappedEventArgs args)
    {
        if (_model is null || sender is not Border { DataContext: MaterialCard card } border)
        {
            return;
        }
        // A tap that lands in a checkbox inside the tile, or on the checkbox itself, is left to
        // the checkbox so the click is not applied twice.
        if (args.Source is Visual source && source.FindAncestorOfType<CheckBox>(true) is not null)
        {
            return;
        }
        var modifiers = args.KeyModifiers;
        _model.Click(card,
            modifiers.HasFlag(KeyModifiers.Control),
            modifiers.HasFlag(KeyModifiers.Shift));
        // Focusing the tapped tile lets its own key handler receive the following keys.
        border.Focus(NavigationMethod.Pointer);
    }

    private void TileDoubleTapped(object? sender, TappedEventArgs args)
    {
        if (_model is null || sender is not Border { DataContext: MaterialCard card })
        {
            return;
        }
        if (args.Source is Visual source && source.FindAncestorOfType<CheckBox>(true) is not null)
        {
            return;
        }
        _ = _model.OpenDetailCommand.ExecuteAsync(card);
    }

    private void TileKeyDown(object? sender, KeyEventArgs args)
    {
        if (_model is null || sender is not Border { DataContext: MaterialCard card })
        {
            return;
        }
        // Space acts as a Ctrl-click and passes Shift through, and Enter opens the card; marking
        // the key handled stops GalleryKeyDown from running OpenFocusedAsync for the same Enter.
        if (args.Key == Key.Space)
        {
            _model.Click(card, true, args.KeyModifiers.HasFlag(KeyModifiers.Shift));
            args.Handled = true;
        }
        else if (args.Key == Key.Enter)
        {
            _ = _model.OpenDetailCommand.ExecuteAsync(card);
            args.Handled = true;
        }
    }

    private void FaceFilterKeyDown(object? sender, KeyEventArgs args)
    {
        if (_model is null)
        {
            return;
        }
        if (args.Key == Key.Enter)
        {
            _ = _model.AssignFirstFilteredChildAsync();
            args.Handled = true;
        }
        else if (args.Key == Key.Escape
            && !string.IsNullOrEmpty(_model.Detail?.FaceChildFilter))
        {
            _model.Detail!.FaceChildFilter = "";
            DetailPanel.Focus();
            args.Handled = true;
        }
    }

    private void CloseTagEditor(object? sender, RoutedEventArgs args)
    {
        if (_model is not null)
        {
            _model.ShowTagEditor = false;
        }
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        if (_model is not null)
        {
            // The old model is unsubscribed before the new one is subscribed, so a replaced model
            // stops driving this view.
            _model.PropertyChanged -= ModelChanged;
        }
        _model = DataContext as MaterialsPageViewModel;
        if (_model is not null)
        {
            _model.PropertyChanged += ModelChanged;
        }
        // Columns are fitted again because the new model has not seen the current width.
        UpdateColumns();
        base.OnDataContextChanged(e);
    }

    private void ModelChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(MaterialsPageViewModel.TileWidth))
        {
            UpdateColumns();
        }
        else if (args.PropertyName == nameof(MaterialsPageViewModel.HasDetail)
            && _model?.HasDetail == true)
        {
            // We are still inside the change notification here, so Root.IsVisible is
            // still false. Focus the panel once Avalonia has arranged the overlay.
            Dispatcher.UIThread.Post(() => DetailPanel.Focus(), DispatcherPriority.Loaded);
        }
        else if (args.PropertyName == nameof(MaterialsPageViewModel.Composing)
            && _model?.Composing == true)
        {
            // Composer focus is requested through FocusWhenReady, with a callback that scrolls the
            // composer into view.
            FocusWhenReady.Request(Composer, () => Composer.BringIntoView(), 6);
        }
        else if (args.PropertyName == nameof(MaterialsPageViewModel.ConfirmDelete))
        {
            if (_model?.ConfirmDelete == true)
            {
                // The current focus is saved before it is moved to the cancel button.
                _beforeConfirmation = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement();
                Dispatcher.UIThread.Post(() =>
                {
                    // Checked again because the confirmation may close before the posted action
                    // runs.
                    if (_model?.ConfirmDelete == true)
                    {
                        CancelDeletion.Focus();
                    }
                }, DispatcherPriority.Loaded);
                return;
            }
            // The saved element is taken and cleared, so a later confirmation starts fresh; focus
            // returns only if the confirmation is still closed and the element is still visible.
            var previous = _beforeConfirmation;
            _beforeConfirmation = null;
            Dispatcher.UIThread.Post(() =>
            {
                if (_model?.ConfirmDelete == false
                    && previous is Control control
                    && control.IsEffectivelyVisible)
                {
                    control.Focus();
                }
            }, DispatcherPriority.Loaded);
        }
    }

    private void Prepare(Control container, int index)
    {
        // The row comes from the model's Rows when the index is in range, and otherwise from the
        // container's DataContext.
        var row = _model is not null && index >= 0 && index < _model.Rows.Count
            ? _model.Rows[index]
            : container.DataContext as MaterialCardRow;
        if (row is null)
        {
            return;
        }
        // When a container now shows a different row, the old row is untracked first so its cards
        // can be released before the new row is realized.
        if (_realized.TryGetValue(container, out var previous) && !ReferenceEquals(previous, row))
        {
            Track(container, null);
        }
        Track(container, row);
    }

    /// <summary>
    /// A row registers the container and realizes the row; null unregisters the container and
    /// releases only those of its cards that no remaining row still contains, so a card shared with
    /// another shown row stays realized.
    /// </summary>
    private void Track(Control container, MaterialCardRow? row)
    {
        if (row is not null)
        {
            _realized[container] = row;
            row.Realize();
            return;
        }
        if (_realized.Remove(container, out var previous))
        {
            var shown = _realized.Values.SelectMany(item => item.Cards).ToHashSet();
            foreach (var card in previous.Cards.Where(card => !shown.Contains(card)))
            {
                card.Release();
            }
        }
    }

    private void ArrangeDetail(Size size)
    {
        // Below 720 wide the side panel moves under the body: column 1 collapses and row 1 takes
        // 38% of the height, with a minimum of 130. Example: 600×500 gives 190, and 600×300 gives
        // 114, raised to 130.
        var stacked = size.Width < 720;
        DetailBody.ColumnDefinitions[1].Width =
            stacked ? new GridLength(0) : new GridLength(340);
        DetailBody.RowDefinitions[1].Height = stacked
            ? new GridLength(Math.Max(130, size.Height * 0.38))
            : GridLength.Auto;
        Grid.SetColumn(DetailSide, stacked ? 0 : 1);
        Grid.SetRow(DetailSide, stacked ? 1 : 0);
    }

    private void UpdateColumns()
    {
        // Nothing happens until a model is present and the grid has been laid out with a positive
        // width.
        if (_model is null || MaterialGrid.Bounds.Width <= 0)
        {
            return;
        }
        // The inner ScrollViewer's viewport width, the visible area, is preferred; the grid bounds
        // are the fallback.
        var viewport = MaterialGrid.GetVisualDescendants()
            .OfType<ScrollViewer>()
            .FirstOrDefault()?.Viewport.Width ?? 0;
        double width = viewport > 0 ? viewport : MaterialGrid.Bounds.Width;
        _model.FitColumns(width, CardSpacing);
    }

    private async void PickFiles(object? sender, RoutedEventArgs args)
    {
        var top = TopLevel.GetTopLevel(this);
        if (top is null || _model is null)
        {
            return;
        }
        IReadOnlyList<IStorageFile> picked;
        // Each supported extension becomes a picker pattern, so an extension ".x" becomes "*.x".
        var patterns = MaterialRules.SupportedExtensions.Select(extension => "*" + extension).ToList();
        try
        {
            picked = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = _model.Text.MaterialsAddFiles,
                AllowMultiple = true,
                FileTypeFilter =
                [
                    new FilePickerFileType(_model.Text.NavMaterials)
                    {
                        Patterns = patterns,
                    },
                ],
            });
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // The shell backend of the picker can fail at the moment of opening,
            // before returning anything.
            return;
        }
        var staged = new List<(string Name, Func<Stream> Source)>();
        foreach (var item in picked)
        {
            // Each picked item is disposed right after its path is read; the factory keeps only
            // the path string and opens the file later.
            using (item)
            {
                // Only a local path is imported. Other transports are not accepted.
                if (item.TryGetLocalPath() is { } path)
                {
                    staged.Add((item.Name, () => File.OpenRead(path)));
                }
            }
        }
        if (staged.Count > 0)
        {
            await _model.ImportFilesAsync(staged);
        }
    }

    /// <summary>
    /// Deletes copy folders created more than 12 hours ago; a folder that cannot be removed is
    /// skipped and the loop goes on with the rest.
    /// </summary>
    private static void CleanOldCopies(string root)
    {
        if (!Directory.Exists(root))
        {
            return;
        }
        foreach (var directory in Directory.EnumerateDirectories(root))
        {
            try
            {
                if (Directory.GetCreationTimeUtc(directory) < DateTime.UtcNow.AddHours(-12))
                {
                    Directory.Delete(directory, true);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }

    private async void OpenFile(object? sender, RoutedEventArgs args)
    {
        var top = TopLevel.GetTopLevel(this);
        var store = _model?.Store;
        var detail = _model?.Detail;
        if (top is null || store is null || detail is not { CanOpen: true, FileName: { } name })
        {
            return;
        }
        // The default application gets its own copy, so nothing it does reaches the workspace.
        var root = Path.Combine(Path.GetTempPath(), "RazvojnaMapa", "open");
        // Expired copies are pruned before a new one is written.
        CleanOldCopies(root);
        // Each open goes into a new GUID-named folder that keeps the file's own name, and
        // CreateNew never writes over an existing file.
        var path = Path.Combine(root, Guid.NewGuid().ToString("N"), Path.GetFileName(name));
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await store.ExportAsync(detail.Id, () => new FileStream(path, FileMode.CreateNew,
                FileAccess.Write, FileShare.None));
            await top.Launcher.LaunchFileInfoAsync(new FileInfo(path));
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // A copy that could not be written is not opened.
        }
    }

    private async void SaveCopy(object? sender, RoutedEventArgs args)
    {
        var top = TopLevel.GetTopLevel(this);
        var store = _model?.Store;
        var detail = _model?.Detail;
        if (top is null || store is null || detail is null || !detail.IsFile)
        {
            return;
        }
        try
        {
            var file = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = _model!.Text.MaterialsSaveCopy,
                SuggestedFileName = detail.FileName,
                ShowOverwritePrompt = true,
            });
            // A cancelled picker gives null, and a destination without a local path is skipped.
            using (file)
            {
                if (file?.TryGetLocalPath() is string destination)
                {
                    // IOExceptions thrown for a refused destination are caught by the handler
                    // below.
                    await SaveCopyAsync(store, detail.Id, _model.WorkspaceFolder, destination);
                }
            }
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // The shell backend can fail when the dialog is opened, and a refused
            // destination leaves no file behind.
        }
    }

    private static async Task SaveCopyAsync(IMaterialLibrary store, Guid id, string workspace,
        string destination)
    {
        // Relative segments are resolved before the destination is compared with the workspace.
        var path = Path.GetFullPath(destination);
        var parent = new DirectoryInfo(Path.GetDirectoryName(path)!);
        // A copy stored inside the open workspace would put editable streams into
        // the library tree. A link in an ancestor directory exposes the same
        // underlying directory through two text paths.
        if (UserDataPaths.IsSameOrInside(path, workspace))
        {
            throw new IOException("Destination is inside the open workspace.");
        }
        // Every ancestor up to the root is checked, not only the parent directory.
        for (var directory = parent; directory is not null; directory = directory.Parent)
        {
            if ((directory.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("Destination contains a link.");
            }
        }
        // The stage lives in the destination directory itself, so the move stays on
        // one filesystem.
        var stage = Path.Combine(parent.FullName, ".mraz-copy-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            await store.ExportAsync(id, () => new FileStream(stage, FileMode.CreateNew,
                FileAccess.Write, FileShare.None));
            // Writes the export to the stage first, then moves it over the destination with
            // overwrite, so a failed export never replaces an existing file.
            await Task.Run(() => File.Move(stage, path, true));
        }
        finally
        {
            // After a successful move the stage no longer exists, and File.Delete does not throw
            // for a missing file; after a failure it removes the partial stage.
            File.Delete(stage);
        }
    }
}
