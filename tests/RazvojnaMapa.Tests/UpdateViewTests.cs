/*
 * Tests the update interface layer. DesktopApplicationShutdown must suspend the open workspace
 * store around an install and resume it when the update cannot start, the status bar indicator
 * must open the settings page, and UpdateViewModel must show the right texts for each state and
 * error. ScriptedUpdater replaces Velopack with a scripted check, a download reporting fixed
 * progress and a hook run at apply time. Passing action => action() to UpdateViewModel runs its
 * updates inline, so its texts can be read straight after each change.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using RazvojnaMapa.Application.Updates;
using RazvojnaMapa.Application.Versioning;
using RazvojnaMapa.Application.Workspaces;
using RazvojnaMapa.Desktop.Startup;
using RazvojnaMapa.Desktop.ViewModels;
using RazvojnaMapa.Desktop.ViewModels.Pages;
using RazvojnaMapa.Desktop.ViewModels.Workspace;
using RazvojnaMapa.Desktop.Views;
using RazvojnaMapa.Infrastructure.Updates;
using RazvojnaMapa.Infrastructure.Workspaces;

namespace RazvojnaMapa.Tests;

public sealed class UpdateViewTests : IDisposable
{
    /// <summary>
    /// The name becomes part of the temporary folder's prefix.
    /// </summary>
    private readonly TestWorkspace _test = new("updates");

    // A workspace created in a temporary folder and opened as the program opens it at start.
    private async Task<WorkspaceViewModel> ReadyWorkspaceAsync()
    {
        await _test.OpenAsync();
        return _test.Workspace;
    }

    // desktop.Shutdown() is not reached: Avalonia's lifetime would shut down the dispatcher that the headless
    // tests share, and the lifetime interface cannot be implemented by a test. An update that cannot start stops just before it.
    [AvaloniaFact]
    public async Task InstallSuspendsTheWorkspaceStoreAndResumesItWhenTheUpdateCannotStart()
    {
        var workspace = await ReadyWorkspaceAsync();
        Exception? refused = null;
        // Applying runs when the coordinator applies the pending update. It first tries a store
        // read, keeping any exception, then throws UnauthorizedAccessException so the update
        // cannot start.
        var updater = new ScriptedUpdater
        {
            Found = new AppVersion(2, 0, 0),
            Applying = () =>
            {
                refused = Record.Exception(() => workspace.Store!.GetMasterDataAsync().GetAwaiter().GetResult());
                throw new UnauthorizedAccessException();
            },
        };
        using var lifetime = new ClassicDesktopStyleApplicationLifetime();
        using var coordinator = new UpdateCoordinator(updater, new DesktopApplicationShutdown(lifetime, workspace));
        await coordinator.CheckForUpdateAsync();

        await coordinator.InstallUpdateAsync();
        // Draining the UI dispatcher lets work queued there during the install finish before the
        // assertions.
        Dispatcher.UIThread.RunJobs();

        // The InvalidOperationException shows the store refused reads while suspended. The next
        // lines show the refusal mapped to AccessDenied and the workspace usable again afterwards.
        Assert.IsType<InvalidOperationException>(refused);
        Assert.Equal(UpdateErrorKind.AccessDenied, coordinator.State.ErrorKind);
        Assert.True(workspace.OpenFolderCommand.CanExecute(null));
        Assert.Equal("Leptirići", (await workspace.Store!.GetMasterDataAsync()).GroupName);
    }

    [AvaloniaFact]
    public async Task StatusBarIndicatorOfAFoundUpdateOpensSettingsUpdates()
    {
        var workspace = await ReadyWorkspaceAsync();
        using var coordinator = new UpdateCoordinator(new ScriptedUpdater { Found = new AppVersion(2, 0, 0) }, new UpdateTests.FakeShutdown());
        // The shell gets version 1.0.0 and the view model over this coordinator, so the indicator
        // follows the coordinator's state.
        var shell = new MainWindowViewModel(new("1.0.0", null), new UpdateViewModel(coordinator), workspace);
        var window = new MainWindow { DataContext = shell };
        window.Show();
        await coordinator.CheckForUpdateAsync();
        Dispatcher.UIThread.RunJobs();
        Assert.True(window.UpdateIndicator.IsEffectivelyVisible);
        Assert.Equal("Update 2.0.0 available", shell.Updates.UpdateIndicatorText);

        // Raising Click on the indicator acts as a user click, and UpdateLayout applies the
        // navigation before the current page is read.
        window.UpdateIndicator.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        window.UpdateLayout();

        var settings = Assert.IsType<SettingsPageViewModel>(shell.CurrentPage);
        Assert.Null(settings.PendingSection);
        window.Close();
    }

    [Fact]
    public async Task EachUpdateStateHasItsText()
    {
        // A fresh UpdateTests instance lends its feed folder and installed copy; disposing it
        // deletes its own temporary root.
        using var feed = new UpdateTests();
        // The three unsupported runs are not installed, no source at all, and a bare word as
        // source; each must give its own text.
        string Unsupported(string? source, bool installed) => new UpdateViewModel(new UpdateCoordinator(
            new VelopackApplicationUpdater(UpdateSource.Parse(source), new AppVersion(1, 0, 0),
                installed ? feed.InstalledCopy() : null), new UpdateTests.FakeShutdown()), action => action()).StatusText;
        Assert.Equal("Updates work only in the installed program.", Unsupported(feed.Feed, installed: false));
        Assert.Equal("No update source is configured.", Unsupported(null, installed: true));
        Assert.Equal("The update source is not valid.", Unsupported("feed", installed: true));

        var updater = new ScriptedUpdater();
        using var coordinator = new UpdateCoordinator(updater, new UpdateTests.FakeShutdown());
        using var view = new UpdateViewModel(coordinator, action => action());
        var seen = new List<string>();
        // The texts are captured at every state change, producing the sequence asserted below.
        coordinator.StateChanged += (_, _) => seen.Add($"{view.StatusText} | {view.ActionText}");
        Assert.Equal("Updates have not been checked yet. | Check for updates", $"{view.StatusText} | {view.ActionText}");

        // The first press checks and finds nothing; with Found set, the second press finds 2.0.0
        // and the third installs it.
        await view.ExecuteActionCommand.ExecuteAsync(null);
        updater.Found = new AppVersion(2, 0, 0);
        await view.ExecuteActionCommand.ExecuteAsync(null);
        await view.ExecuteActionCommand.ExecuteAsync(null);

        // The 0% entry comes from the coordinator, while 42% and 100% come from the scripted
        // download. Removing the space before % lets the test match whichever spacing the percent
        // format produces.
        Assert.Equal([
            "Checking for updates… | ", "You have the latest version. | Check for updates",
            "Checking for updates… | ", "Version 2.0.0 is available. | Install and restart",
            "Downloading… 0% | ", "Downloading… 42% | ", "Downloading… 100% | ",
            "Version 2.0.0 is ready to install. | Install and restart", "Preparing the update… | ",
        ], seen.Select(text => text.Replace(" %", "%")));

        // Every error kind must offer Try again and an error-styled text; the set's size equalling
        // the enum's length proves every kind has a distinct message.
        var failures = new HashSet<string>();
        foreach (var kind in Enum.GetValues<UpdateErrorKind>())
        {
            using var failing = new UpdateCoordinator(new ScriptedUpdater { Error = kind }, new UpdateTests.FakeShutdown());
            using var failed = new UpdateViewModel(failing, action => action());
            await failed.ExecuteActionCommand.ExecuteAsync(null);
            Assert.Equal("Try again", failed.ActionText);
            Assert.True(failed.IsError);
            Assert.StartsWith("Update failed: ", failed.StatusText);
            failures.Add(failed.StatusText);
        }

        Assert.Equal(Enum.GetValues<UpdateErrorKind>().Length, failures.Count);
    }

    public void Dispose() => _test.Dispose();

    // Stands for Velopack: a check finds Found or fails with Error; a download reports 42 and 100 percent.
    internal sealed class ScriptedUpdater : IApplicationUpdater
    {
        /// <summary>
        /// The download sets this value, and GetPendingUpdateVersion returns it afterwards.
        /// </summary>
        private AppVersion? _pending;

        public AppVersion? Found { get; set; }

        /// <summary>
        /// When set, a check fails with this kind, whatever Found holds.
        /// </summary>
        public UpdateErrorKind? Error { get; init; }

        public UpdateEnvironment Environment { get; } =
            new(UpdateAvailability.Supported, new AppVersion(1, 0, 0), "stable", null);

        /// <summary>
        /// A null Found means the check finds no update; otherwise a Release carrying that version
        /// is returned.
        /// </summary>
        public Task<AvailableUpdate?> CheckForUpdateAsync(CancellationToken cancellationToken) => Error is { } kind
            ? Task.FromException<AvailableUpdate?>(new UpdateException(kind, kind.ToString()))
            : Task.FromResult<AvailableUpdate?>(Found is null ? null : new Release(Found));

        public Task DownloadUpdateAsync(AvailableUpdate update, IProgress<int>? progress, CancellationToken cancellationToken)
        {
            progress?.Report(42);
            progress?.Report(100);
            _pending = update.Version;
            return Task.CompletedTask;
        }

        public AppVersion? GetPendingUpdateVersion() => _pending;

        public Action? Applying { get; init; }

        public void ApplyPendingUpdateOnExit() => Applying?.Invoke();

        /// <summary>
        /// The smallest AvailableUpdate the updater interface can return: it carries only the
        /// version.
        /// </summary>
        private sealed record Release(AppVersion Version) : AvailableUpdate(Version);
    }
}
