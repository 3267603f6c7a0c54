using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using RazvojnaMapa.Application.Storage;
using RazvojnaMapa.Application.Workspaces;

namespace RazvojnaMapa.Infrastructure.Workspaces;

internal static class WorkspaceTemp
{
    /// <summary>
    /// Clean removes only entries that start with this prefix, so anything else placed in Temp
    /// survives a clean.
    /// </summary>
    public const string Prefix = "wellevel-tmp-";

    /// <summary>
    /// Creates Temp when it is missing. The name is the prefix plus 32 hex digits (Guid "N" format
    /// has no hyphens) plus the extension, so two calls never collide.
    /// </summary>
    public static string NewPath(string folder, string extension = "")
    {
        var directory = WorkspaceLayout.TempDirectory(folder);
        Directory.CreateDirectory(directory);
        return Path.Combine(directory, Prefix + Guid.NewGuid().ToString("N") + extension);
    }

    public static void Clean(string folder)
    {
        var directory = new DirectoryInfo(WorkspaceLayout.TempDirectory(folder));
        // A missing Temp is created, and then there is nothing to clean.
        if (!directory.Exists) { directory.Create(); return; }
        // When Temp itself is a link, nothing is deleted, so the directory it points at is never
        // emptied.
        if (IsLink(directory)) return;
        foreach (var entry in directory.EnumerateFileSystemInfos(Prefix + "*"))
        {
            // A failure on one entry is swallowed so the remaining entries are still deleted; a
            // locked file stays until a later clean.
            try { DeleteWithoutFollowingLinks(entry); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    // Never act on a redirected entry: neither its reparse point nor, for a junctioned directory, the
    // data it points at. A junction therefore cannot cancel the deletion of the rest of Temp.
    private static void DeleteWithoutFollowingLinks(FileSystemInfo entry)
    {
        if (entry is DirectoryInfo directory && !IsLink(directory))
        {
            foreach (var child in directory.EnumerateFileSystemInfos()) DeleteWithoutFollowingLinks(child);
            directory.Delete();
            return;
        }
        // Read-only is cleared first because Delete on a read-only file fails.
        entry.Attributes &= ~FileAttributes.ReadOnly;
        entry.Delete();
    }

    // A file symlink created with File.CreateSymbolicLink is a regular file with a SymbolicLink reparse
    // tag, not a directory link: ReparsePoint catches it just like a junction or a directory symlink.
    private static bool IsLink(FileSystemInfo entry) =>
        entry.LinkTarget is not null || entry.Attributes.HasFlag(FileAttributes.ReparsePoint);
}

internal static class WorkspaceLayout
{
    /// <summary>
    /// Entry names this code creates itself. Create compares them ignoring case and does not count
    /// them as foreign content.
    /// </summary>
    public static readonly string[] OwnEntries = ["Database", "Backups", "Temp"];
    public static string DatabaseFile(string folder) => System.IO.Path.Combine(folder, "Database", "wellevel.db");
    public static string BackupDirectory(string folder) => System.IO.Path.Combine(folder, "Backups");
    public static string TempDirectory(string folder) => System.IO.Path.Combine(folder, "Temp");
}

public sealed record WorkspaceOpenResult(
    WorkspaceOpenStatus Status,
    WorkspaceStore? Store = null,
    string? Folder = null,
    string? BackupFile = null)
{
    public bool IsOpen => Store is not null;
}

/// <summary>The workspace lifecycle: one folder at a time, exactly one lock and one connection per open
/// workspace. Open and create produce a fully usable <see cref="WorkspaceStore"/>; every other outcome is
/// a status the UI renders as an <see cref="WorkspaceFolderState"/>. Switching folders lives higher up,
/// with the reminder session it closes.</summary>
public sealed class WorkspaceManager : IDisposable
{
    private readonly UserDataPaths _profile;
    private readonly string _defaultParent;
    private readonly string _applicationVersion;
    private readonly IReadOnlyList<string> _protected;
    private readonly TimeProvider _time;
    /// <summary>
    /// Serialises open and create, so only one folder operation runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>The Wellevel parent for the chosen installation: the installed product keeps its own folder and the
    /// development build keeps a separate one, so one build can never pick the other's workspaces.</summary>
    public static string DefaultParent(bool installed) =>
        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify),
            installed ? "Wellevel" : "Wellevel Dev");

    /// <summary>One workspace folder per pedagogical year: both built-in groups of a year share a folder,
    /// and the year's label is what the folder is named after.</summary>
    public string SuggestFolder(PedagogicalYearDetails year)
    {
        ArgumentNullException.ThrowIfNull(year);
        var invalid = Path.GetInvalidFileNameChars();
        // Characters that are invalid in a file name, and '/', become '-'; leading and trailing
        // spaces and dots are trimmed. For example "A/B" becomes "A-B".
        var name = new string((MasterDataRules.Normalize(year.Label) ?? "Wellevel").Select(c => invalid.Contains(c) || c == '/' ? '-' : c).ToArray()).Trim(' ', '.');
        var folder = Path.Combine(_defaultParent, string.IsNullOrEmpty(name) ? "Wellevel" : name);
        var number = 2;
        // An existing empty folder is reused. A non-empty one moves on to "name (2)", then "name
        // (3)", and so on.
        while (Directory.Exists(folder) && Directory.EnumerateFileSystemEntries(folder).Any())
        {
            folder = Path.Combine(_defaultParent, $"{name} ({number})");
            number++;
        }
        return folder;
    }

    /// <summary>The folder Browse opens in: the remembered one when it still exists, then one of its
    /// parents up the tree, then the Wellevel parent itself — the first that exists. Null when none does.</summary>
    public string? FindPickerStart(string? current)
    {
        var registry = WorkspaceRegistryData.Load(_profile.SettingsDirectory);
        // Order of preference: the given folder, the registry's current folder, then the recent
        // list. An unreadable registry leaves only the given folder.
        var candidates = new[] { current, registry?.Current }.Concat(registry?.Recent ?? Array.Empty<string>());
        foreach (var candidate in candidates)
            if (!string.IsNullOrWhiteSpace(candidate) && Directory.Exists(candidate)) return candidate;
        // The walk up the tree runs only when no candidate exists as it is.
        foreach (var candidate in candidates)
        {
            var nearest = NearestDirectory(candidate);
            if (nearest is not null) return nearest;
        }
        return Directory.Exists(_defaultParent) ? _defaultParent : null;
    }

    // Walk up the tree to the nearest folder that still exists. DirectoryInfo.Exists is false on any I/O
    // error instead of throwing, and the walk ends after a handful of steps, at the filesystem root.
    private static string? NearestDirectory(string? path)
    {
        // Relative paths are not walked, because their parents would depend on the working
        // directory.
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path)) return null;
        try
        {
            for (var directory = new DirectoryInfo(path); directory is not null; directory = directory.Parent)
                if (directory.Exists) return directory.FullName;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
        return null;
    }

    public WorkspaceManager(UserDataPaths profile, string defaultParent, string applicationVersion,
        IEnumerable<string> protectedDirectories, TimeProvider? time = null)
    {
        _profile = profile ?? throw new ArgumentNullException(nameof(profile));
        _defaultParent = defaultParent;
        _applicationVersion = applicationVersion;
        // Blank entries are dropped, and the profile root is always protected on top of the given
        // directories.
        var paths = new List<string>(protectedDirectories.Where(d => !string.IsNullOrWhiteSpace(d)))
        {
            profile.RootDirectory,
        };
        _protected = [.. paths];
        _time = time ?? TimeProvider.System;
    }

    public async Task<WorkspaceOpenResult> OpenCurrentAsync()
    {
        var registry = WorkspaceRegistryData.Load(_profile.SettingsDirectory);
        // An unreadable registry is reported as such, not treated as having no workspace.
        if (registry is null) return new(WorkspaceOpenStatus.RegistryUnreadable);
        return registry.Current is null
            ? new(WorkspaceOpenStatus.NoWorkspace)
            : await OpenAsync(registry.Current, remember: false, retryMigration: false).ConfigureAwait(false);
    }

    /// <summary>
    /// An explicit open records the folder as current once it succeeds.
    /// </summary>
    public Task<WorkspaceOpenResult> OpenAsync(string folder, bool retryMigration = false) => OpenAsync(folder, remember: true, retryMigration);

    public async Task<WorkspaceOpenResult> CreateAsync(string folder, WorkspaceSetup setup, WorkspaceYearTransfer? transfer = null)
    {
        ArgumentNullException.ThrowIfNull(setup);
        var validation = MasterDataRules.ValidateSetup(setup);
        // Invalid setup throws before the gate is taken; it is never returned as a status.
        if (!validation.IsValid) throw new MasterDataValidationException(validation);
        await _gate.WaitAsync().ConfigureAwait(false);
        // The full path is used so the protected-location checks and the registry see one absolute
        // spelling. Task.Run keeps the blocking file and database work off the caller's thread.
        try { return await Task.Run(() => Create(Path.GetFullPath(folder), setup, transfer)).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    private async Task<WorkspaceOpenResult> OpenAsync(string folder, bool remember, bool retryMigration)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try { return await Task.Run(() => Open(Path.GetFullPath(folder), remember, retryMigration)).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    private WorkspaceOpenResult Open(string folder, bool remember, bool retryMigration)
    {
        // The finally block releases the lock unless ownership has passed to the store, which sets
        // this to null.
        WorkspaceLock? acquired = null;
        try
        {
            if (IsProtected(folder)) return new(WorkspaceOpenStatus.ProtectedLocation, Folder: folder);
            if (!Directory.Exists(folder)) return new(WorkspaceOpenStatus.Missing, Folder: folder);
            var (markerState, marker) = JsonFiles.ReadMarker(folder);
            switch (markerState)
            {
                case MarkerReadState.Unreadable:
                case MarkerReadState.Missing:
                    return new(WorkspaceOpenStatus.NotAWorkspace, Folder: folder);
                case MarkerReadState.NewerFormat:
                    return new(WorkspaceOpenStatus.NewerVersion, Folder: folder);
            }

            // The lock is taken only after the marker shows the folder is a workspace of a
            // readable format.
            acquired = WorkspaceLock.TryAcquire(folder);
            if (acquired is null) return new(WorkspaceOpenStatus.InUse, Folder: folder);
            var database = WorkspaceDatabase.Open(WorkspaceLayout.DatabaseFile(folder), WorkspaceLayout.BackupDirectory(folder), _time, retryMigration);
            switch (database.State)
            {
                case DatabaseOpenState.Incompatible: return new(WorkspaceOpenStatus.NewerVersion, Folder: folder);
                case DatabaseOpenState.Damaged: return new(WorkspaceOpenStatus.Damaged, Folder: folder, BackupFile: database.BackupFile);
                case DatabaseOpenState.MigrationFailed: return new(WorkspaceOpenStatus.MigrationFailed, Folder: folder, BackupFile: database.BackupFile);
                case DatabaseOpenState.MigrationSuspended: return new(WorkspaceOpenStatus.MigrationSuspended, Folder: folder, BackupFile: database.BackupFile);
            }

            // The marker and the Workspace row must agree: an imported or stale database is damage, not an open.
            using (var checker = new WorkspaceDbContext(WorkspaceDbContext.CreateOptions(WorkspaceLayout.DatabaseFile(folder))))
            {
                var row = checker.Workspace.AsNoTracking().SingleOrDefault();
                if (row is null || row.WorkspaceId != marker!.WorkspaceId) return new(WorkspaceOpenStatus.Damaged, Folder: folder);
            }
            // Temp is cleaned only after the folder is validated and while the lock is held.
            WorkspaceTemp.Clean(folder);
            if (remember) (WorkspaceRegistryData.Load(_profile.SettingsDirectory) ?? WorkspaceRegistryData.Empty).WithCurrent(folder).Save(_profile.SettingsDirectory);
            var outcome = database.State == DatabaseOpenState.Migrated ? WorkspaceOpenStatus.Migrated : WorkspaceOpenStatus.Opened;
            var store = new WorkspaceStore(folder, _time, acquired);
            store.PrepareMaterials();
            // From here the store owns the lock; clearing the local keeps finally from releasing
            // it.
            acquired = null;
            return new(outcome, store, folder, database.BackupFile);
        }
        catch (UnauthorizedAccessException) { return new(WorkspaceOpenStatus.AccessDenied, Folder: folder); }
        catch (IOException) { return new(WorkspaceOpenStatus.AccessDenied, Folder: folder); }
        finally { acquired?.Dispose(); }
    }

    private WorkspaceOpenResult Create(string folder, WorkspaceSetup setup, WorkspaceYearTransfer? transfer)
    {
        WorkspaceLock? acquired = null;
        try
        {
            // Refuses a destination that is inside the transfer source or contains it, and one
            // whose Database path runs through a redirected directory.
            if (IsProtected(folder) || transfer is not null &&
                (UserDataPaths.IsSameOrInside(folder, transfer.Source.Folder) ||
                 UserDataPaths.IsSameOrInside(transfer.Source.Folder, folder) ||
                 HasRedirectedDirectory(Path.Combine(folder, "Database"))))
                return new(WorkspaceOpenStatus.ProtectedLocation, Folder: folder);
            // Null when there is no transfer. A resumed creation must then also find no request.
            var fingerprint = transfer?.Fingerprint(setup);
            var requestPath = Path.Combine(folder, "Database", "transition-request");
            // The request is read before the lock to refuse a foreign folder early, and read again
            // once the lock is held, since another process may write it in between.
            var pending = ReadCreationRequest(requestPath);
            // A crash can leave a completed request behind an uncommitted marker. The folder may be empty
            // or contain files already owned by Wellevel; only a different destination is a foreign folder.
            if (pending is not null && pending != fingerprint) return new(WorkspaceOpenStatus.FolderNotEmpty, Folder: folder);
            if (Directory.Exists(folder))
            {
                // A half-made workspace is this operation's to resume or to refuse later; a finished one opens instead.
                if (File.Exists(Path.Combine(folder, "workspace.json"))) return new(WorkspaceOpenStatus.AlreadyAWorkspace, Folder: folder);
                // Anything other than Database, Backups or Temp makes the folder foreign. While a
                // request is pending, marker staging files are also allowed, and so is Media when
                // portraits are copied.
                if (Directory.EnumerateFileSystemEntries(folder).Any(entry => !WorkspaceLayout.OwnEntries.Contains(Path.GetFileName(entry), StringComparer.OrdinalIgnoreCase)
                    && (pending is null || !IsMarkerStagingFile(entry) && (transfer?.CopyPortraits != true || !string.Equals(Path.GetFileName(entry), "Media", StringComparison.OrdinalIgnoreCase)))))
                    return new(WorkspaceOpenStatus.FolderNotEmpty, Folder: folder);
            }
            Directory.CreateDirectory(folder);
            acquired = WorkspaceLock.TryAcquire(folder);
            if (acquired is null) return new(WorkspaceOpenStatus.InUse, Folder: folder);
            var request = ReadCreationRequest(requestPath);
            if (request is not null && request != fingerprint) return new(WorkspaceOpenStatus.FolderNotEmpty, Folder: folder);
            // The request is written before any database work, so a retry after a crash recognises
            // the leftovers as its own.
            if (fingerprint is not null && request is null) JsonFiles.WriteAtomic(requestPath, fingerprint);

            var databasePath = WorkspaceLayout.DatabaseFile(folder);
            // Created, Ready and Migrated continue. Incompatible maps to NewerVersion and every
            // other state to Damaged.
            var opened = WorkspaceDatabase.Open(databasePath, WorkspaceLayout.BackupDirectory(folder), _time, retryMigration: false);
            if (opened.State is not (DatabaseOpenState.Created or DatabaseOpenState.Ready or DatabaseOpenState.Migrated))
                return new(opened.State == DatabaseOpenState.Incompatible ? WorkspaceOpenStatus.NewerVersion : WorkspaceOpenStatus.Damaged, Folder: folder);

            Guid identity;
            using (var context = new WorkspaceDbContext(WorkspaceDbContext.CreateOptions(databasePath)))
            {
                // An existing row means an earlier attempt got this far. It is resumed only when
                // it was made for the same request, with both null counting as the same.
                var existing = context.Workspace.SingleOrDefault();
                if (existing is null)
                {
                    var now = _time.GetUtcNow();
                    existing = new WorkspaceRow
                    {
                        WorkspaceId = Guid.NewGuid(),
                        KindergartenName = MasterDataRules.Normalize(setup.KindergartenName)!,
                        GroupName = MasterDataRules.Normalize(setup.GroupName)!,
                        YearLabel = MasterDataRules.Normalize(setup.Year.Label)!,
                        YearStart = setup.Year.Start,
                        YearEnd = setup.Year.End,
                        CreatedUtc = now,
                        UpdatedUtc = now,
                    };
                    existing.CreationRequest = fingerprint;
                    WorkspaceStore.ApplyGroupType(existing, setup.GroupType);
                    transfer?.Populate(context, existing, folder, now);
                    context.Workspace.Add(existing);
                    context.SaveChanges();
                }
                // A row left by a different request marks the folder as foreign, not as resumable.
                if (existing.CreationRequest != fingerprint) return new(WorkspaceOpenStatus.FolderNotEmpty, Folder: folder);
                identity = existing.WorkspaceId;
            }

            // Temp must exist before the marker makes the folder a workspace.
            Directory.CreateDirectory(WorkspaceLayout.TempDirectory(folder));
            // The marker commits last: a crash before this line leaves a folder the next attempt resumes.
            JsonFiles.WriteAtomic(Path.Combine(folder, "workspace.json"),
                new WorkspaceMarker(WorkspaceMarker.CurrentFormat, identity, WorkspaceMarker.ApplicationName, _applicationVersion, _time.GetUtcNow()));
            (WorkspaceRegistryData.Load(_profile.SettingsDirectory) ?? WorkspaceRegistryData.Empty).WithCurrent(folder).Save(_profile.SettingsDirectory);
            var store = new WorkspaceStore(folder, _time, acquired);
            acquired = null;
            return new(WorkspaceOpenStatus.Created, store, folder);
        }
        catch (UnauthorizedAccessException) { return new(WorkspaceOpenStatus.AccessDenied, Folder: folder); }
        catch (Exception ex) when (ex is IOException or Microsoft.EntityFrameworkCore.DbUpdateException or SqliteException or JsonException) { return new(WorkspaceOpenStatus.AccessDenied, Folder: folder); }
        finally { acquired?.Dispose(); }
    }

    private static string? ReadCreationRequest(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists) return null;
        // Any length other than 66 bytes, or a reparse point, throws IOException, which Create
        // reports as AccessDenied.
        if (info.Length != 66 || (info.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Invalid transition request.");
        return JsonSerializer.Deserialize<string>(File.ReadAllText(path));
    }

    private static bool IsMarkerStagingFile(string path)
    {
        var name = Path.GetFileName(path);
        // "workspace.json." is 15 characters and ".tmp" is 4, so the middle must be exactly a
        // 32-hex-digit Guid.
        return name.StartsWith("workspace.json.", StringComparison.Ordinal) &&
            name.EndsWith(".tmp", StringComparison.Ordinal) &&
            Guid.TryParseExact(name[15..^4], "N", out _);
    }

    private static bool HasRedirectedDirectory(string path)
    {
        // Checks the path and every existing ancestor up to the root; any reparse point on the way
        // counts.
        for (var directory = new DirectoryInfo(path); directory is not null; directory = directory.Parent)
            if (directory.Exists && (directory.Attributes & FileAttributes.ReparsePoint) != 0) return true;
        return false;
    }

    public void Dispose() => _gate.Dispose();

    // Anything nested in these directories is installation or another profile's data, no matter how it is
    // spelled. Folder containment is decided by canonical path, never by marker presence or pattern match.
    private bool IsProtected(string folder) => _protected.Any(directory => UserDataPaths.IsSameOrInside(folder, directory) || UserDataPaths.IsSameOrInside(directory, folder));
}
