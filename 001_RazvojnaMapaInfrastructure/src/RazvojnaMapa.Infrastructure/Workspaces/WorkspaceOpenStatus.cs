/*
 * Public result of opening or creating a workspace, covering success, folder, access, in-use and
 * migration outcomes.
 */
namespace RazvojnaMapa.Infrastructure.Workspaces;

public enum WorkspaceOpenStatus
{
    NoWorkspace,
    Opened,
    Created,
    Migrated,
    Missing,
    NotAWorkspace,
    NewerVersion,
    Damaged,
    RegistryUnreadable,
    AlreadyAWorkspace,
    FolderNotEmpty,
    ProtectedLocation,
    AccessDenied,
    InUse,
    MigrationFailed,
    MigrationSuspended,
}
