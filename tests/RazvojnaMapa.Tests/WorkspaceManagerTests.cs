/*
 * Tests creating a workspace folder, reopening it and refusing an ordinary folder. Every manager
 * built by NewManager points at the same temporary root, both for its profile and its Documents
 * parent, so what one manager writes is visible to the next. The first test chains create,
 * dispose, reopen and open-current in that order. Dispose removes the whole root after each test.
 */
using RazvojnaMapa.Application.Storage;
using RazvojnaMapa.Application.Workspaces;
using RazvojnaMapa.Infrastructure.Workspaces;

namespace RazvojnaMapa.Tests;

public sealed class WorkspaceManagerTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own empty root.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("razvojnamapa-tests-").FullName;

    // As the program joins them: a profile of its own and a parent folder for the workspaces.
    private WorkspaceManager NewManager() => new(
        UserDataPaths.Resolve(Path.Combine(_root, "LocalAppData"), isInstalledBuild: false, [AppContext.BaseDirectory]),
        Path.Combine(_root, "Documents"),
        "1.0.0",
        [AppContext.BaseDirectory]);

    [Fact]
    public async Task CreatedWorkspaceReopensWithItsMasterData()
    {
        var folder = Path.Combine(_root, "Documents", "2025-2026");
        var year = new PedagogicalYearDetails("2025/2026", new DateOnly(2025, 9, 1), new DateOnly(2026, 8, 31));
        // The first manager and its store are disposed before a second manager opens the folder,
        // so the reopen must read what was written to disk.
        using (var manager = NewManager())
        {
            var created = await manager.CreateAsync(folder, new WorkspaceSetup("Dječji vrtić Sunce", "Leptirići", year));
            Assert.Equal(WorkspaceOpenStatus.Created, created.Status);
            created.Store!.Dispose();
        }

        using (var manager = NewManager())
        {
            var reopened = await manager.OpenAsync(folder);
            Assert.Equal(WorkspaceOpenStatus.Opened, reopened.Status);
            var master = await reopened.Store!.GetMasterDataAsync();
            reopened.Store.Dispose();
            Assert.Equal("Dječji vrtić Sunce", master.Kindergarten.Name);
            Assert.Equal("Leptirići", master.GroupName);
            Assert.Equal(year, master.Year);

            // OpenCurrentAsync is given no folder, so it has to find the one just opened through
            // the profile both managers share.
            var current = await manager.OpenCurrentAsync();
            Assert.Equal(WorkspaceOpenStatus.Opened, current.Status);
            Assert.Equal(folder, current.Folder);
            Assert.Equal(master.WorkspaceId, (await current.Store!.GetMasterDataAsync()).WorkspaceId);
            current.Store.Dispose();
        }
    }

    [Fact]
    public async Task FolderWithoutMarkerIsNotAWorkspace()
    {
        // The folder exists and holds a file but no workspace marker, so content alone does not
        // make it a workspace.
        var folder = Directory.CreateDirectory(Path.Combine(_root, "Documents", "Photos")).FullName;
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "not a workspace");
        using var manager = NewManager();

        var result = await manager.OpenAsync(folder);

        Assert.Equal(WorkspaceOpenStatus.NotAWorkspace, result.Status);
        Assert.False(result.IsOpen);
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);
}
