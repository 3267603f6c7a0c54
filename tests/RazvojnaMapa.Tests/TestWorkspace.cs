using RazvojnaMapa.Application.Storage;
using RazvojnaMapa.Application.Workspaces;
using RazvojnaMapa.Desktop.ViewModels.Workspace;
using RazvojnaMapa.Infrastructure.Workspaces;

namespace RazvojnaMapa.Tests;

// The program's own workspace joins in a temporary folder: a profile, a WorkspaceManager and the
// WorkspaceViewModel on top; CreateAsync makes the workspace as the setup form makes it.
internal sealed class TestWorkspace : IDisposable
{
    public TestWorkspace(string name, Func<DateOnly>? today = null)
    {
        // Each instance gets its own uniquely named temporary folder, so tests never share a
        // profile or a workspace.
        Root = Directory.CreateTempSubdirectory($"razvojnamapa-{name}-").FullName;
        Manager = new WorkspaceManager(
            UserDataPaths.Resolve(Path.Combine(Root, "LocalAppData"), isInstalledBuild: false, [AppContext.BaseDirectory]),
            Path.Combine(Root, "Documents"), "1.0.0", [AppContext.BaseDirectory]);
        Workspace = new WorkspaceViewModel(Manager, () => Task.FromResult<string?>(null), today);
    }

    public string Root { get; }

    public WorkspaceManager Manager { get; }

    public WorkspaceViewModel Workspace { get; }

    /// <summary>
    /// Null until the view model has a workspace open, as after OpenAsync; the ! only silences the
    /// compiler.
    /// </summary>
    public WorkspaceStore Store => Workspace.Store!;

    public async Task<WorkspaceOpenResult> CreateAsync(string yearLabel = "2025/2026")
    {
        // Only the label varies; the year always runs from 1 September 2025 to 31 August 2026.
        var year = new PedagogicalYearDetails(yearLabel, new(2025, 9, 1), new(2026, 8, 31));
        return await Manager.CreateAsync(Path.Combine(Root, "Documents", "2025-2026"),
            new WorkspaceSetup("Dječji vrtić Sunce", "Leptirići", year));
    }

    // Created, closed, then opened by the WorkspaceViewModel as the program opens the remembered workspace.
    public async Task OpenAsync(string yearLabel = "2025/2026")
    {
        (await CreateAsync(yearLabel)).Store!.Dispose();
        // The store returned by CreateAsync is disposed just above, so here the view model opens
        // the workspace afresh.
        await Workspace.LoadAsync();
    }

    public void Dispose()
    {
        Workspace.Dispose();
        Manager.Dispose();
        // The view model and manager go first, so nothing under Root is still open when the folder
        // is deleted.
        Directory.Delete(Root, recursive: true);
    }
}
