/*
 * Code-behind for an Avalonia page that shows a list of children beside a detail form. It forwards
 * focus loss and Enter presses from the detail area to the form's commit, adjusts the list column
 * as the panel grid resizes, and sends button clicks to the page view model. Portrait picks and
 * removals for saved children share one guard that lets a single change run at a time and turns
 * expected file, access and database errors into a failed status on the form.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace RazvojnaMapa.Desktop.Views.Pages;

public partial class ChildrenPageView : UserControl {
    private const double NarrowWidth = 640;
    /// <summary>
    /// True while a portrait change runs; clicks arriving meanwhile are dropped rather than queued.
    /// </summary>
    private bool _portraitBusy;

    public ChildrenPageView() {
        InitializeComponent();
        // Commit the form when a text field in the detail area loses focus.
        // Only text-entry focus loss counts.
        DetailScroll.AddHandler(LostFocusEvent, (_, args) => {
            // The commit task is discarded, so its outcome is not observed here; a null form does
            // nothing.
            if (args.Source is TextBox) { _ = (DataContext as ViewModels.Pages.ChildrenPageViewModel)?.Form?.CommitAsync(); }
        }, RoutingStrategies.Bubble);
        // Enter closes a single-line field: TextBox consumes raw key presses
        // while typing, so this fires at the tunnel stage, before it.
        DetailScroll.AddHandler(KeyDownEvent, (_, args) => {
            if (args is { Key: Key.Enter, Source: TextBox }) { _ = (DataContext as ViewModels.Pages.ChildrenPageViewModel)?.Form?.CommitAsync(); }
        }, RoutingStrategies.Tunnel);
        // Layout follows the grid's actual width, not the window's.
        Panels.SizeChanged += (_, args) => ArrangePanels(args.NewSize.Width);
    }

    // Two panels share the width; below NarrowWidth the list narrows so the
    // form keeps enough room.
    private void ArrangePanels(double width) {
        var listColumn = Panels.ColumnDefinitions[0];
        // Between 640 and 760 neither rule fires, so the column keeps its last width: shrinking
        // from 800 to 700 leaves 260, growing from 600 to 700 leaves 200, and a width near one
        // threshold does not toggle it.
        if (width < NarrowWidth && listColumn.Width.Value > 200) { listColumn.Width = new GridLength(200); }
        if (width >= 760 && listColumn.Width.Value < 260) { listColumn.Width = new GridLength(260); }
    }

    private async void OpenChildMaterials(object? sender, RoutedEventArgs args) {
        // Only saved children; commit pending detail edits first.
        if (sender is Button { DataContext: ViewModels.Pages.ChildFormViewModel { IsNew: false } form } && DataContext is ViewModels.Pages.ChildrenPageViewModel model
               && await model.CommitPendingAsync()) {
            // Navigation runs only when CommitPendingAsync returned true; otherwise the user stays
            // on this page.
            await model.OpenChildMaterialsAsync(form.ChildId);
        }
    }

    private async void OpenChildPortfolios(object? sender, RoutedEventArgs args) {
        if (sender is Button { DataContext: ViewModels.Pages.ChildFormViewModel { IsNew: false } form } && DataContext is ViewModels.Pages.ChildrenPageViewModel model
               && await model.CommitPendingAsync()) {
            await model.OpenChildPortfoliosAsync(form.ChildId);
        }
    }

    private async void PickPortrait(object? sender, RoutedEventArgs args) {
        // Returns silently for a new child, a missing documentation store, or a control not
        // attached to a top-level window.
        if (sender is not Button { DataContext: ViewModels.Pages.ChildFormViewModel { IsNew: false } form }
            || DataContext is not ViewModels.Pages.ChildrenPageViewModel model
            || model.Documentation is not { } store
            || TopLevel.GetTopLevel(this) is not { } top) { return; }
        await ChangePortraitAsync(form, async () => {
            var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions {
                Title = model.Text.NotePortrait,
                FileTypeFilter = [new FilePickerFileType(model.Text.NotePortrait) {
                    Patterns = ["*.jpg", "*.jpeg", "*.png", "*.webp"],
                }],
            });
            // A cancelled picker yields an empty list, so file is null and the try returns at
            // once.
            var file = files.Count == 0 ? null : files[0];
            try {
                // The result is dropped if another child was selected while the picker was open,
                // since form still refers to the one clicked.
                if (file?.TryGetLocalPath() is not { } path || !ReferenceEquals(model.Form, form)) { return; }
                // Decode only to validate the bytes.
                var data = await Task.Run(() => {
                    using var stream = File.OpenRead(path);
                    // Empty files and files over 8 MiB (8,388,608 bytes) are rejected; the cap
                    // also keeps the int cast below in range.
                    if (stream.Length is <= 0 or > 8 * 1024 * 1024) {
                        throw new IOException("Invalid portrait size.");
                    }
                    var bytes = new byte[(int)stream.Length];
                    stream.ReadExactly(bytes);
                    // A null decode counts as an invalid image; both IOExceptions reach
                    // ChangePortraitAsync and show as a failed status.
                    using var probe = PortraitBitmap.Decode(bytes, 72) ?? throw new IOException("Invalid portrait image.");
                    return bytes;
                });
                await store.SetPortraitAsync(form.ChildId, new Application.Documentation.CaptureFile(
                    file.Name, Application.Documentation.MaterialKind.Photo, () => new MemoryStream(data, writable: false)));
                form.PortraitRemovalPending = false;
                form.SetPortraitStatus(true);
                await model.PortraitChangedAsync(form.ChildId);
            } finally {
                file?.Dispose();
            }
        });
    }

    private async void RemovePortrait(object? sender, RoutedEventArgs args) {
        // Removal runs only when the form has marked it pending.
        if (sender is not Button { DataContext: ViewModels.Pages.ChildFormViewModel { IsNew: false } form }
            || !form.PortraitRemovalPending
            || DataContext is not ViewModels.Pages.ChildrenPageViewModel model
            || model.Documentation is not { } store) { return; }
        // The pending marker clears once the removal commits, so a failed
        // attempt can be retried.
        await ChangePortraitAsync(form, async () => {
            await store.SetPortraitAsync(form.ChildId, null);
            form.PortraitRemovalPending = false;
            form.SetPortraitStatus(true);
            await model.PortraitChangedAsync(form.ChildId);
        });
    }

    private async Task ChangePortraitAsync(ViewModels.Pages.ChildFormViewModel form, Func<Task> action) {
        // A second call while one is running returns without running its action.
        if (_portraitBusy) { return; }
        _portraitBusy = true;
        try {
            await action();
        } catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException
            or InvalidOperationException or DbUpdateException or SqliteException) {
            // Exception types not listed in the filter are not caught here.
            form.SetPortraitStatus(false);
        } finally {
            // Reset in finally so an uncaught exception does not block later portrait changes.
            _portraitBusy = false;
        }
    }
}
