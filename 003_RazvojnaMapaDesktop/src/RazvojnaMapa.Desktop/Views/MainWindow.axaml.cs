/*
 * Connects the main window's controls to the shell view model and handles several pieces of window
 * behaviour. It opens and closes the header transfer popup on hover or keyboard focus, using two
 * timers. It handles Escape and lets a navigation item that is already current be activated again.
 * It guards window closing behind pending child changes and an unfinished import, and it opens the
 * support and update windows. It also turns indicator pulsing on or off from a system setting and
 * fits the window onto its screen after opening.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;
using Avalonia.VisualTree;
using RazvojnaMapa.Desktop.Navigation;
using RazvojnaMapa.Desktop.Support;
using RazvojnaMapa.Desktop.ViewModels;
using RazvojnaMapa.Desktop.ViewModels.Pages;
using RazvojnaMapa.Desktop.Views.Controls;
using System.Runtime.InteropServices;

namespace RazvojnaMapa.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Win32 SystemParametersInfoW, used here only to read one setting into value; a nonzero return
    /// means the call succeeded.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int SystemParametersInfo(uint action, uint parameter, out int value,
        uint flags);

    /// <summary>
    /// Delay before the transfer popup opens; a pointer that leaves the header sooner stops this
    /// timer, so nothing opens.
    /// </summary>
    private readonly DispatcherTimer _transferHover = new() { Interval = TimeSpan.FromMilliseconds(450) };
    /// <summary>
    /// Grace period after leaving the header or popup, long enough for the pointer to move into the
    /// popup content, whose PointerEntered stops this timer before it fires.
    /// </summary>
    private readonly DispatcherTimer _transferLeave = new() { Interval = TimeSpan.FromMilliseconds(150) };
    /// <summary>
    /// True only while the header holds focus gained by Tab or arrow keys; it keeps the popup
    /// wanted without a pointer and stops pointer exits from cancelling a pending open.
    /// </summary>
    private bool _transferKeyboardFocus;
    /// <summary>
    /// Set after pending child changes are committed, so the Close() issued from OnClosing passes
    /// the first check instead of looping.
    /// </summary>
    private bool _closingChecked;
    /// <summary>
    /// Set after the user confirms closing with an unfinished import, so the repeated Close() goes
    /// through.
    /// </summary>
    private bool _importChecked;
    /// <summary>
    /// Navigation item that was selected when the pointer went down, captured in the tunnel phase
    /// before the list changes the selection.
    /// </summary>
    private NavigationEntry? _selectionBeforePress;

    public MainWindow()
    {
        InitializeComponent();
        // Pulsing depends on visibility, so it is re-evaluated whenever the indicator is shown or
        // hidden.
        UpdateIndicator.PropertyChanged += (_, args) =>
        {
            if (args.Property == IsVisibleProperty) RefreshMotionPreference();
        };
        Opened += (_, _) => FitToWorkingArea();
        TransferActivity.PropertyChanged += (_, args) =>
        {
            if (args.Property == IsVisibleProperty) RefreshMotionPreference();
        };
        HeaderSync.PointerEntered += (_, _) => StartTransferHover();
        HeaderSync.PointerExited += (_, _) => ScheduleTransferClose();
        TransferPopupContent.PointerEntered += (_, _) => _transferLeave.Stop();
        TransferPopupContent.PointerExited += (_, _) => ScheduleTransferClose();
        // Focus gained from a pointer click leaves the flag false, so in that case only hovering
        // decides whether the popup opens.
        HeaderSync.GotFocus += (_, args) =>
        {
            _transferKeyboardFocus = args.NavigationMethod is NavigationMethod.Tab or NavigationMethod.Directional;
            if (_transferKeyboardFocus) StartTransferHover();
        };
        HeaderSync.LostFocus += (_, _) =>
        {
            _transferKeyboardFocus = false;
            ScheduleTransferClose();
        };
        // The timer fires only once: it stops itself, then opens the popup only if the header is
        // still visible and still hovered or keyboard-focused.
        _transferHover.Tick += (_, _) =>
        {
            _transferHover.Stop();
            if (HeaderSync.IsEffectivelyVisible &&
                (HeaderSync.IsPointerOver || _transferKeyboardFocus)) TransferPopup.IsOpen = true;
        };
        _transferLeave.Tick += (_, _) =>
        {
            _transferLeave.Stop();
            // The popup closes only when neither the header nor its content is under the pointer
            // and the header has no keyboard focus.
            if (!HeaderSync.IsPointerOver && !TransferPopupContent.IsPointerOver && !_transferKeyboardFocus)
                CloseTransferPopup();
        };

        // Tunnel routing lets the window see Escape before focused children do; an open prompt
        // takes priority over the popup, and the key stays unhandled when neither is present.
        AddHandler(KeyDownEvent, (_, args) =>
        {
            if (args.Key != Key.Escape) return;
            if (DataContext is MainWindowViewModel { Prompt: { } prompt })
            {
                prompt.Dismiss();
                args.Handled = true;
            }
            else if (TransferPopup.IsOpen)
            {
                CloseTransferPopup();
                args.Handled = true;
            }
        }, RoutingStrategies.Tunnel);
        NavigationList.AddHandler(PointerPressedEvent, (_, _) =>
            _selectionBeforePress = (DataContext as MainWindowViewModel)?.SelectedNavigationItem,
                RoutingStrategies.Tunnel);
        // These handlers are registered with handledEventsToo, so they still run when list items
        // mark the events as handled.
        NavigationList.AddHandler(PointerReleasedEvent, NavigationReleased,
            RoutingStrategies.Bubble, true);
        NavigationList.AddHandler(KeyDownEvent, NavigationKeyDown,
            RoutingStrategies.Bubble, true);
        Deactivated += (_, _) => CloseTransferPopup();
        Closed += (_, _) => CloseTransferPopup();
        Closing += OnClosing;
    }
    /// <summary>
    /// Cancel is set before the first await so the close is stopped. Close() is called again later,
    /// which raises Closing with the flag already set. If the commit fails, the flag is reset and
    /// the pending child is shown, so the window stays open.
    /// </summary>
    private async void OnClosing(object? sender, WindowClosingEventArgs args)
    {
        if (DataContext is not MainWindowViewModel shell) return;
        if (!_closingChecked && shell.HasPendingChildChanges)
        {
            args.Cancel = true;
            _closingChecked = true;
            if (await shell.CommitPendingChildChangesAsync()) Close();
            else
            {
                _closingChecked = false;
                shell.ShowPendingChild();
            }
            return;
        }
        // Declining the import prompt leaves _importChecked false, so the next close attempt asks
        // again.
        if (_importChecked || !shell.HasUnfinishedImport) return;
        args.Cancel = true;
        if (!await shell.ConfirmCloseWithImportAsync()) return;
        _importChecked = true;
        Close();
    }

    /// <summary>
    /// Only a left click on the entry that was already selected before the press, and is the
    /// current destination, reactivates it; for example, clicking B while A is current does nothing
    /// here.
    /// </summary>
    private void NavigationReleased(object? sender, PointerReleasedEventArgs args)
    {
        if (args.InitialPressMouseButton != MouseButton.Left ||
            DataContext is not MainWindowViewModel shell ||
                (args.Source as Visual)?.FindAncestorOfType<ListBoxItem>(true)?.DataContext
                    is not NavigationEntry entry ||
                entry != _selectionBeforePress || entry.Destination != shell.CurrentDestination) return;
        shell.ActivateModuleAsync(entry.Destination);
    }

    /// <summary>
    /// Enter or Space activate the selected entry whether or not it changed, and mark the key as
    /// handled.
    /// </summary>
    private void NavigationKeyDown(object? sender, KeyEventArgs args)
    {
        if (args.Key is not (Key.Enter or Key.Space) ||
            DataContext is not MainWindowViewModel shell ||
                shell.SelectedNavigationItem is not { } entry) return;
        shell.ActivateModuleAsync(entry.Destination);
        args.Handled = true;
    }

    private void StartTransferHover()
    {
        // Cancels any pending close; a pending open is started only while the popup is closed.
        _transferLeave.Stop();
        if (!TransferPopup.IsOpen) _transferHover.Start();
    }

    private void ScheduleTransferClose()
    {
        if (!_transferKeyboardFocus) _transferHover.Stop();
        if (TransferPopup.IsOpen) _transferLeave.Start();
    }

    /// <summary>
    /// Stops both timers so that no pending tick reopens the popup after this.
    /// </summary>
    private void CloseTransferPopup()
    {
        _transferHover.Stop();
        _transferLeave.Stop();
        TransferPopup.IsOpen = false;
    }

    private void OpenSupport(object? sender, RoutedEventArgs args) => OpenSupportWindow();

    /// <summary>
    /// Returns null without a shell or support model, off Windows, or when support is unavailable.
    /// Otherwise it captures this window along with version, culture, location and diagnostic
    /// reference. ShowDialog is not awaited, so the window is returned while it is still open.
    /// </summary>
    internal SupportWindow? OpenSupportWindow()
    {
        if (DataContext is not MainWindowViewModel shell || shell.Support is not { } support) return null;
        if (!OperatingSystem.IsWindows() || !support.IsAvailable) return null;
        CloseTransferPopup();
        (var module, var section) = shell.SupportLocation;
        var context = SupportContext.Create(shell.ApplicationVersion,
            shell.Text.Culture.Name, module, section, shell.Online?.DiagnosticReference);
        support.Begin(SupportScreenshot.Capture(this), context);
        var window = new SupportWindow { DataContext = support };
        AttachSupportWindow(support, window);
        window.ShowDialog(this);
        return window;
    }

    /// <summary>
    /// Closes the window when IsAvailable turns false. On close it unsubscribes and calls End,
    /// matching the Begin made in OpenSupportWindow.
    /// </summary>
    private static void AttachSupportWindow(SupportViewModel support, SupportWindow window)
    {
        void OnSupportPropertyChanged(object? sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName == "IsAvailable" && OperatingSystem.IsWindows() && !support.IsAvailable)
            {
                window.Close();
            }
        }

        support.PropertyChanged += OnSupportPropertyChanged;
        window.Closed += (_, _) =>
        {
            support.PropertyChanged -= OnSupportPropertyChanged;
            if (OperatingSystem.IsWindows())
            {
                support.End();
            }
        };
    }

    private void OpenUpdateControls(object? sender, RoutedEventArgs args)
    {
        if (DataContext is not MainWindowViewModel shell) return;
        // A ready workspace shows updates in its settings section; otherwise a standalone 500-wide
        // modal hosts UpdatePanel.
        if (shell.Workspace.IsReady)
        {
            shell.OpenSettingsSection(SettingsSection.Updates);
            return;
        }

        var window = new Window
        {
            Title = shell.Text.UpdatesSectionTitle,
            Width = 500,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new Border
            {
                Padding = new Thickness(24),
                Child = new UpdatePanel { DataContext = shell.Updates }
            }
        };
        window.ShowDialog(this);
    }

    internal void RefreshMotionPreference()
    {
        // animate stays false off Windows, when the call fails, or when the returned value is
        // zero.
        bool animate = OperatingSystem.IsWindows() && SystemParametersInfo(
            0x1042, 0, out var enabled, 0) != 0 && enabled != 0;
        UpdateIndicator.Classes.Set("pulse", UpdateIndicator.IsVisible && animate);
        TransferActivity.Classes.Set("pulse", TransferActivity.IsVisible && animate);
    }

    /// <summary>
    /// Shrinks the window to the working area less a 32-DIP margin, never below MinWidth/MinHeight,
    /// and centers it. For example, a 1280x720-pixel area at scaling 1.25 is 1024x576 DIPs, so a
    /// 1200x800 window becomes 992x544 and sits 20 pixels in on each axis.
    /// </summary>
    private void FitToWorkingArea()
    {
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        if (screen is null) return;
        var available = screen.WorkingArea.Size.ToSize(screen.Scaling);
        var width = Math.Max(MinWidth, Math.Min(Width, available.Width - 32));
        var height = Math.Max(MinHeight, Math.Min(Height, available.Height - 32));
        // If neither dimension shrank, the window's size and position are left as they are.
        if (width >= Width && height >= Height) return;
        Width = width;
        Height = height;
        // Position uses physical pixels, so the DIP size is multiplied by scaling before
        // centering.
        Position = new PixelPoint(
            screen.WorkingArea.X + (int)((screen.WorkingArea.Width - width * screen.Scaling) / 2),
            screen.WorkingArea.Y + (int)((screen.WorkingArea.Height - height * screen.Scaling) / 2));
    }
}
