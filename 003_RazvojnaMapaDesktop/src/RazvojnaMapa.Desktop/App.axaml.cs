/*
 * Builds the main window and its view models once Avalonia has started, but only when the host
 * supplied services and a classic desktop lifetime; otherwise only the base step runs. One
 * workspace manager from the services feeds the workspace view model. The update coordinator, the
 * Windows-only online and support view models and face detection are then handed to the main
 * window's view model. Background work starts when the window opens, and everything created here
 * is disposed when the desktop lifetime exits. A folder-picker callback lets the workspace ask the
 * user for a folder, starting near the open store's folder.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using RazvojnaMapa.Application.Updates;
using RazvojnaMapa.Application.Storage;
using RazvojnaMapa.Desktop.Localization;
using RazvojnaMapa.Desktop.ViewModels;
using RazvojnaMapa.Infrastructure.Vision;
using RazvojnaMapa.Infrastructure.Workspaces;
using Avalonia.Platform.Storage;
using RazvojnaMapa.Desktop.ViewModels.Pages;
using RazvojnaMapa.Desktop.ViewModels.Workspace;
using RazvojnaMapa.Desktop.Online;
using RazvojnaMapa.Desktop.Startup;
using RazvojnaMapa.Desktop.Support;
using RazvojnaMapa.Desktop.Views;

namespace RazvojnaMapa.Desktop;

public sealed class App : Avalonia.Application
{
    internal AppServices? Services { get; init; }
    internal SingleInstanceGuard? Instance { get; init; }

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (Services is not null &&
            ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var workspaces = Services.CreateWorkspaceManager();
            // Declared before the workspace view model so the picker lambda can capture it. It
            // stays null until the window is built below, and PickFolderAsync returns null for a
            // null owner, so an earlier pick request yields nothing.
            MainWindow? window = null;
            var workspace = new WorkspaceViewModel(workspaces,
                () => PickFolderAsync(window, workspaces,
                    (window?.DataContext as MainWindowViewModel)?.Workspace.Store?.Folder));
            var coordinator = new UpdateCoordinator(Services.Updater, new DesktopApplicationShutdown(desktop, workspace));
            var updates = new UpdateViewModel(coordinator);
            var info = new ApplicationInfo(Services.Version.ToString(), coordinator.Environment.Channel);
            if (Services.Profile is { } profile)
                ObsoleteJournal.Remove(profile.SettingsDirectory);
            // Online access exists only on Windows, and an instance scope of exactly "Dev" is
            // passed as a flag; on other systems both online and support stay null.
            var online = OperatingSystem.IsWindows()
                ? OnlineAccessViewModel.ForWindows(
                    Services.Profile?.SettingsDirectory, Services.InstanceScope == "Dev", workspace)
                : null;
            if (OperatingSystem.IsWindows() && online is not null)
                online.ConfigureVersion(info.Version);
            var support = OperatingSystem.IsWindows() ? online?.CreateSupport() : null;
            var faces = new FaceDetectionViewModel(workspace, new LocalPhotoDetector([LocalPhotoDetector.BundledDirectory]));
            window = new MainWindow
            {
                DataContext = new MainWindowViewModel(info, updates, workspace)
                {
                    Online = online,
                    Support = support,
                    Faces = faces
                },
            };
            var discovery = new DesktopUpdateDiscovery(window, coordinator);
            window.Activated += (_, _) => window.RefreshMotionPreference();
            // Discovery, online and support start before the workspace load is awaited. The two
            // StartAsync calls are not awaited, so they run alongside the load rather than ahead
            // of it.
            window.Opened += async (_, _) =>
            {
                discovery.Start();
                if (OperatingSystem.IsWindows() && online is not null)
                    online.StartAsync();
                if (OperatingSystem.IsWindows() && support is not null)
                    support.StartAsync();
                await workspace.LoadAsync();
            };
            desktop.MainWindow = window;
            // Disposal runs from the last created helpers back to the workspace manager that the
            // workspace view model was built on.
            desktop.Exit += (_, _) =>
            {
                discovery.Dispose();
                if (OperatingSystem.IsWindows())
                {
                    support?.Dispose();
                    online?.Dispose();
                }
                updates.Dispose();
                coordinator.Dispose();
                workspace.Dispose();
                workspaces?.Dispose();
            };
            // The activation callback may fire outside the UI thread, so it is posted to the
            // dispatcher before the window is touched.
            Instance?.ListenForActivation(() => Avalonia.Threading.Dispatcher.UIThread.Post(() => Activate(window)));
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Returns the local path of the single folder the user picks. It returns null when there is no
    /// owner, the dialog is cancelled or the folder has no local path. The start location is the
    /// manager's suggestion for the current folder, computed on the thread pool, falling back to
    /// Documents when there is none or it cannot be opened.
    /// </summary>
    private static async Task<string?> PickFolderAsync(Window? owner, WorkspaceManager? manager, string? current)
    {
        if (owner is null) return null;
        var initial = manager is null ? null
            : await Task.Run(() => manager.FindPickerStart(current));
        var start = (initial is null ? null
            : await owner.StorageProvider.TryGetFolderFromPathAsync(initial)) ??
              await owner.StorageProvider.TryGetWellKnownFolderAsync(WellKnownFolder.Documents);
        // Only when the settings page is current does its browse-failed flag get cleared before
        // the dialog and set if the picker throws.
        var settings = (owner.DataContext as MainWindowViewModel)?.CurrentPage as SettingsPageViewModel;
        try
        {
            settings?.SetBrowseFailed(false);
            var folders = await owner.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                SuggestedStartLocation = start,
                AllowMultiple = false,
                Title = LocalizationService.Current.WsPickFolderTitle,
            });
            try
            {
                return folders.Count > 0
                    ? folders[0].TryGetLocalPath()
                    : null;
            }
            finally
            {
                // Every returned folder handle is disposed, including the first one after its path
                // has been read.
                foreach (var folder in folders) folder.Dispose();
            }
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            // The picker could not hand back a usable folder (e.g. a typed path that does not exist): nothing is chosen.
            settings?.SetBrowseFailed(true);
            return null;
        }
        finally
        {
            // The suggested start folder is released whether the pick succeeded, was cancelled or
            // failed.
            start?.Dispose();
        }
    }

    private static void Activate(Window window)
    {
        // A minimized window is restored before activation so that it comes back into view.
        if (window.WindowState == WindowState.Minimized)
            window.WindowState = WindowState.Normal;
        window.Activate();
    }
}
