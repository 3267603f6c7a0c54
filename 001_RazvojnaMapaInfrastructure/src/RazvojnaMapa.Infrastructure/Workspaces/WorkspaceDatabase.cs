/*
 * Opens a workspace's SQLite database, creating the folder and schema when needed. It reports
 * Created, Ready or Damaged.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace RazvojnaMapa.Infrastructure.Workspaces;

internal sealed record DatabaseOpenResult(DatabaseOpenState State, string? BackupFile = null);

/// <summary>Opens a workspace database, creating its tables when the file is new.</summary>
internal static class WorkspaceDatabase
{
    /// <summary>
    /// These are SQLite's result codes for a corrupt file and for a file that is not a database.
    /// Only these map to Damaged; every other error propagates.
    /// </summary>
    private const int SqliteCorrupt = 11;
    private const int SqliteNotADatabase = 26;

    public static DatabaseOpenResult Open(string databaseFile, string backupDirectory, TimeProvider time, bool retryMigration)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(databaseFile)!);
        try
        {
            using var context = new WorkspaceDbContext(WorkspaceDbContext.CreateOptions(databaseFile));
            // EnsureCreated returns true only when it created the schema, so an existing database
            // is reported as Ready.
            return new(context.Database.EnsureCreated() ? DatabaseOpenState.Created : DatabaseOpenState.Ready);
        }
        catch (SqliteException e) when (e.SqliteErrorCode is SqliteCorrupt or SqliteNotADatabase)
        {
            return new(DatabaseOpenState.Damaged);
        }
    }
}
