/*
 * Seven outcomes of opening a database, three of them concerning migration.
 */
namespace RazvojnaMapa.Infrastructure.Workspaces;

internal enum DatabaseOpenState
{
    Created,
    Ready,
    Migrated,
    Incompatible,
    Damaged,
    MigrationFailed,
    MigrationSuspended,
}
