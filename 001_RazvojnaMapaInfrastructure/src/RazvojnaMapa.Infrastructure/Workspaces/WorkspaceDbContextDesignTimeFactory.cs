using System.IO;
using Microsoft.EntityFrameworkCore.Design;

namespace RazvojnaMapa.Infrastructure.Workspaces;

/// <summary>
/// Supports <c>dotnet ef migrations add</c> without running the desktop app.
/// </summary>
internal sealed class WorkspaceDbContextDesignTimeFactory : IDesignTimeDbContextFactory<WorkspaceDbContext>
{
    public WorkspaceDbContext CreateDbContext(string[] args)
    {
        // A fixed path under the temp folder keeps design-time tooling away from any real
        // workspace database.
        string designTimePath = Path.Combine(Path.GetTempPath(), "Wellevel.DesignTime", "design-time.db");

        return new WorkspaceDbContext(WorkspaceDbContext.CreateOptions(designTimePath));
    }
}
