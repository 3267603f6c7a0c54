/*
 * Scrolls the settings page to a section that the view model asks for. The view subscribes to the
 * model's SectionRequested event only while it is attached to a top-level window and its
 * DataContext is a SettingsPageViewModel, and it re-checks this on attach, detach and DataContext
 * changes. The request sits in PendingSection and is retried on every layout pass until the target
 * card has real size. Two Windows-only handlers copy the upload link and open the print page for
 * the upload QR.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using RazvojnaMapa.Desktop.ViewModels.Pages;

namespace RazvojnaMapa.Desktop.Views.Pages;

public partial class SettingsPageView : UserControl
{
    /// <summary>
    /// The subscribed model is kept so the handler can be removed from the same instance it was
    /// added to.
    /// </summary>
    private SettingsPageViewModel? _model;

    public SettingsPageView()
    {
        InitializeComponent();
        AttachedToVisualTree += (_, _) => ObserveSectionRequests();
        DetachedFromVisualTree += (_, _) => ObserveSectionRequests(detached: true);
        // This retries a pending request after each layout pass and returns at once when none is
        // pending.
        LayoutUpdated += (_, _) => ShowRequestedSection();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        ObserveSectionRequests();
    }

    private void ObserveSectionRequests(bool detached = false)
    {
        // Unsubscribing first keeps repeated calls from adding the handler twice and detaches it
        // from a replaced model.
        if (_model is not null) _model.SectionRequested -= OnSectionRequested;
        // GetTopLevel is null while the view is not in a window, so the handler is attached only
        // while the view is attached and bound to the right model type.
        _model = !detached && TopLevel.GetTopLevel(this) is not null
            ? DataContext as SettingsPageViewModel
            : null;
        if (_model is not null) _model.SectionRequested += OnSectionRequested;
    }

    private void OnSectionRequested(object? _, EventArgs __) => ShowRequestedSection();

    /// <summary>Scrolls only after the requested card has real geometry and keeps keyboard focus near it.</summary>
    private void ShowRequestedSection()
    {
        if (_model?.PendingSection is not { } section) return;
        if (section is SettingsSection.Top)
        {
            // Top needs no geometry, so it is cleared and handled at once by resetting the offset
            // to zero.
            _model.PendingSection = null;
            SettingsScroll.Offset = default;
            return;
        }

        var target = section is SettingsSection.Updates ? UpdatesCard : OnlineCard;
        // PendingSection stays set here, so a later layout pass tries again once the card is
        // arranged and the viewport has height.
        if (!target.IsArrangeValid || target.Bounds.Height <= 0
            || SettingsScroll.Viewport.Height <= 0) return;

        // It is cleared before scrolling, so the layout pass caused by the scroll finds nothing
        // pending.
        _model.PendingSection = null;
        if (section is SettingsSection.MobileUpload) OnlineToggle.Focus();
        // Only the card's top part, at most one viewport high, is requested. For example, a
        // 900-high card in a 600-high viewport asks for 0 to 600, so its top edge comes into view.
        target.BringIntoView(new Avalonia.Rect(
            0, 0, target.Bounds.Width, Math.Min(target.Bounds.Height, SettingsScroll.Viewport.Height)));
    }

    /// <summary>Shares the QR's exact upload URL.</summary>
    private async void CopyUploadLink(object? sender, RoutedEventArgs args)
    {
        // Nothing happens unless it runs on Windows, the sender's DataContext has a non-null
        // UploadUrl and a clipboard is available.
        if (OperatingSystem.IsWindows()
            && sender is Control { DataContext: Online.OnlineAccessViewModel
                { UploadUrl: { } url } model }
            && TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard)
        {
            await clipboard.SetTextAsync(url);
            model.ShowCopied();
        }
    }

    /// <summary>Opens the generated print page for the upload QR.</summary>
    private async void PrintUploadQr(object? sender, RoutedEventArgs args)
    {
        if (OperatingSystem.IsWindows()
            && sender is Control { DataContext: Online.OnlineAccessViewModel model } control
            && TopLevel.GetTopLevel(this) is { } top)
        {
            // Only file, permission and invalid-operation errors are swallowed. An exception
            // escaping an async void handler would reach the UI dispatcher unhandled.
            try
            {
                if (model.WritePrintPage() is { } path)
                    await top.Launcher.LaunchFileInfoAsync(new FileInfo(path));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException) { }
        }
    }
}
