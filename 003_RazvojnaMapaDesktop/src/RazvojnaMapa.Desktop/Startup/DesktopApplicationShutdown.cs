using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using RazvojnaMapa.Application.Updates;
using RazvojnaMapa.Desktop.ViewModels.Workspace;

namespace RazvojnaMapa.Desktop.Startup;

/// <summary>
/// Ends the program for an update: the open workspace stops taking work and lets go of its
/// database before Velopack replaces the files, and Avalonia's lifetime then closes the program.
/// The update coordinator calls from any thread; the workspace is touched on the UI thread only.
/// </summary>
internal sealed class DesktopApplicationShutdown(
    IClassicDesktopStyleApplicationLifetime desktop,
    WorkspaceViewModel workspace) : IApplicationShutdown
{
    public async Task PrepareForShutdownAsync(CancellationToken cancellationToken)
    {
        var store = await Dispatcher.UIThread.InvokeAsync(workspace.BeginShutdown);
        if (store is null) return;
        try
        {
            await store.SuspendAsync(cancellationToken);
        }
        catch
        {
            await Dispatcher.UIThread.InvokeAsync(workspace.CancelShutdown);
            throw;
        }
    }

    public void ResumeAfterFailedShutdown() => Dispatcher.UIThread.Post(workspace.CancelShutdown);

    public void RequestShutdown() => Dispatcher.UIThread.Post(() => desktop.Shutdown());
}
