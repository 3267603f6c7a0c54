/*
 * Stores and reads the workspace's materials (notes and imported files) with their submissions,
 * tags and child links, in the database the store's context opens. Every public operation hands a
 * delegate to Run, which supplies the database context, and most return a Task. Incoming captures
 * go through SaveCaptureAsync, which validates them, imports each file against a byte budget
 * shared by the whole capture, and writes all rows with one SaveChanges. Authenticated imports
 * also record each package's digest per installation, so a repeated delivery is recognised and a
 * changed one is refused. Queries stack filters onto one LINQ expression and then attach link,
 * face and composition data from whole-table lookups.
 */
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using SkiaSharp;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Data.Sqlite;
using RazvojnaMapa.Application.Children;
using RazvojnaMapa.Application.Documentation;
using RazvojnaMapa.Application.Portfolios;

namespace RazvojnaMapa.Infrastructure.Workspaces;

public sealed partial class WorkspaceStore : IMaterialLibrary, IIncomingCaptureStore, IFaceRegions, IPortfolioStore, IDisposable
{
    /// <summary>
    /// Byte budget for all files of one capture together, 128 MiB, which SaveCaptureAsync draws
    /// down file by file.
    /// </summary>
    private const long MaxCaptureBytes = 128L * 1024 * 1024;
    /// <summary>
    /// Per-file limit of 1 GiB for files added from the desktop through AddFilesAsync, where each
    /// file gets the full limit.
    /// </summary>
    private const long MaxDesktopFileBytes = 1024L * 1024 * 1024;
    private const int MaxPortraitBytes = 8 * 1024 * 1024;
    /// <summary>
    /// Upper bound on files in one capture; a capture with 21 files fails validation as a whole.
    /// </summary>
    private const int MaxCaptureFiles = 20;
    private const int PreviewLength = 280;
    internal const int MaxFacesPerPhoto = 256;
    internal const float ReviewCarryOverOverlap = 0.5f;
    internal const int MaxPortfolioCharacters = 16 * 1024 * 1024;
    internal const long MaxDocumentMediaBytes = 32L * 1024 * 1024;

    private readonly string _databaseFile;
    private readonly TimeProvider _time;
    private readonly WorkspaceLock _lease;
    private volatile bool _suspended;
    private bool _disposed;

    /// <summary>
    /// Builds a new ManagedMedia over Folder on every access, so callers hold no shared instance.
    /// </summary>
    private ManagedMedia Media => new(Folder);

    /// <summary>
    /// Exposes this same store through its IMaterialLibrary interface.
    /// </summary>
    public IMaterialLibrary Materials => this;

    public Task SubmitAsync(IncomingCapture capture, CancellationToken cancellationToken = default) => SaveCaptureAsync(capture, cancellationToken);

    public Task<bool> SubmitAuthenticatedAsync(AuthenticatedCapture package, CancellationToken cancellationToken = default) =>
        SaveCaptureAsync(package.Capture, cancellationToken, package);

    /// <summary>
    /// Single throws unless the workspace table holds exactly one row.
    /// </summary>
    public Task<Guid> GetWorkspaceIdAsync() => Run(context => context.Workspace.Select(row => row.WorkspaceId).Single());

    /// <summary>
    /// True only for an imported submission in that batch with non-empty text; whitespace-only text
    /// still counts, because only string.Empty is excluded.
    /// </summary>
    public Task<bool> HasImportedNoteAsync(Guid batch) => Run(context =>
        context.Submissions.Any(row => row.Batch == batch && row.Source == CaptureSource.Import && row.Text != string.Empty));

    /// <summary>
    /// Returns the recorded digest for each requested package already imported from that
    /// installation; packages not yet imported are absent from the dictionary.
    /// </summary>
    public Task<IReadOnlyDictionary<Guid, string>> GetImportedPackagesAsync(Guid installation, IReadOnlyCollection<Guid> packages) => Run<IReadOnlyDictionary<Guid, string>>(context =>
        context.ImportedCaptures.AsNoTracking()
            .Where(row => row.InstallationId == installation && packages.Contains(row.PackageId))
            .ToDictionary(row => row.PackageId, row => row.Digest));

    /// <summary>
    /// Returns false when the capture was already stored, true when it was saved now, and throws on
    /// invalid or conflicting input.
    /// </summary>
    private Task<bool> SaveCaptureAsync(IncomingCapture capture, CancellationToken token, AuthenticatedCapture? package = null) => Run(context =>
    {
        token.ThrowIfCancellationRequested();
        if (package is not null)
        {
            // An authenticated package needs non-empty installation and capture ids, the Import
            // source, 1 to 50 packages with distinct non-empty ids, and digests of exactly 64
            // lowercase hex characters.
            if (package.InstallationId == Guid.Empty || capture.Id == Guid.Empty || capture.Source != CaptureSource.Import ||
                package.Packages.Count is 0 or > 50 || package.Packages.Select(item => item.Id).Distinct().Count() != package.Packages.Count ||
                package.Packages.Any(item => item.Id == Guid.Empty || item.Digest.Length != 64 || !item.Digest.All(char.IsAsciiHexDigitLower)))
                throw new InvalidDataException("Invalid authenticated import identity.");
            var ids = package.Packages.Select(item => item.Id).ToList();
            var imported = context.ImportedCaptures.Where(row => row.InstallationId == package.InstallationId && ids.Contains(row.PackageId)).ToList();
            // A package id already recorded with a different digest is a conflict rather than a
            // duplicate.
            if (imported.Any(row => package.Packages.Single(item => item.Id == row.PackageId).Digest != row.Digest))
                throw new InvalidDataException("Conflicting authenticated import.");
            // Every package already recorded with matching digests means the whole delivery was
            // stored before, so nothing is written and false is returned; a mix of recorded and
            // new packages is refused.
            if (imported.Count == ids.Count) return false;
            if (imported.Count != 0) throw new InvalidDataException("Partially imported package set.");
        }
        // Rejects a capture with an empty id, an undefined source, too much text, too many files,
        // an overlong sender or context, or neither text nor files.
        if (capture.Id == Guid.Empty || !Enum.IsDefined(capture.Source) ||
            capture.Text.Length > MaterialRules.MaxText || capture.Files.Count > MaxCaptureFiles ||
            capture.Sender?.Length > 200 || capture.Context?.Length > 400 ||
            string.IsNullOrWhiteSpace(capture.Text) && capture.Files.Count == 0) throw new ArgumentException("Invalid capture.");
        // Plain captures are idempotent by their own id; authenticated ones skip this check
        // because their duplicates were already settled by package digests.
        if (package is null && context.Submissions.Any(row => row.Id == capture.Id)) return false;
        DateTimeOffset now = _time.GetUtcNow(); long received = now.ToUnixTimeMilliseconds();
        // An authenticated submission gets a fresh id and keeps the capture id as its Batch, so
        // every package set of one capture shares that batch; a plain submission uses the capture
        // id directly and has no batch.
        SubmissionRow submission = new()
        {
            Id = package is null ? capture.Id : Guid.NewGuid(), Batch = package is null ? null : capture.Id,
            Source = capture.Source, CapturedAt = capture.CapturedAt.ToUnixTimeMilliseconds(), ReceivedAt = received,
            Text = capture.Text, Sender = Blank(capture.Sender), Context = Blank(capture.Context)
        };
        var materials = new List<MaterialRow>();
        // Non-blank text becomes a note material of its own, alongside the file materials.
        if (!string.IsNullOrWhiteSpace(capture.Text))
            materials.Add(NewMaterial(MaterialKind.Note, capture.Source, capture.CapturedAt, now, capture.Text, null, submission.Id));
        // Each imported file is given what remains of the 128 MiB budget. For example, after a 100
        // MiB file the next file is given 28 MiB.
        long remaining = MaxCaptureBytes;
        try
        {
            foreach (CaptureFile incoming in capture.Files)
            {
                (MaterialRow material, long written) = ImportFile(incoming, remaining, capture.Source, incoming.CapturedAt ?? capture.CapturedAt, now, token);
                material.SubmissionId = submission.Id; remaining -= written;
                materials.Add(material);
            }
            // Cancellation is checked once more before anything is added to the context, so a
            // cancelled capture writes no rows.
            token.ThrowIfCancellationRequested();
            context.Submissions.Add(submission); context.Materials.AddRange(materials);
            if (capture.Children is { Count: > 0 } wanted)
            {
                // Children are deduplicated and capped at 50, and ids not found in the Children
                // table are dropped silently instead of failing the capture.
                var childIds = wanted.Distinct().Take(50).ToList();
                var existing = context.Children.AsNoTracking()
                    .Where(row => childIds.Contains(row.Id)).Select(row => row.Id).ToList();
                // Each existing child is linked to every material of the capture, the note
                // included.
                foreach (Guid child in existing) foreach (MaterialRow material in materials)
                    context.MaterialChildren.Add(new MaterialChildRow { MaterialId = material.Id, ChildId = child });
            }
            // Digests are recorded in the same SaveChanges as the materials, so a later delivery
            // of these packages is recognised only if this capture was stored.
            if (package is not null)
                foreach (ImportedPackage item in package.Packages)
                    context.ImportedCaptures.Add(new ImportedCaptureRow
                    {
                        InstallationId = package.InstallationId, PackageId = item.Id, Digest = item.Digest
                    });
            context.SaveChanges();
            return true;
        }
        finally { TryCleanFiles(context); }
    });

    /// <summary>
    /// Each file is imported and saved in its own Run call, so files stored before a failure or
    /// cancellation stay stored. The returned ids follow the input order.
    /// </summary>
    public async Task<IReadOnlyList<Guid>> AddFilesAsync(IReadOnlyList<CaptureFile> files, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(files);
        var result = new List<Guid>(files.Count);
        foreach (CaptureFile file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            result.Add(await Run(context =>
            {
                try
                {
                    DateTimeOffset now = _time.GetUtcNow();
                    // A file without its own capture time is dated to the moment of import.
                    MaterialRow row = ImportFile(file, MaxDesktopFileBytes, CaptureSource.Desktop, file.CapturedAt ?? now, now, cancellationToken).Row;
                    context.Materials.Add(row); context.SaveChanges(); return row.Id;
                }
                finally { TryCleanFiles(context); }
            }).ConfigureAwait(false));
        }
        return result;
    }

    /// <summary>
    /// ValidateNote runs before Run, so invalid text throws directly from this call instead of
    /// through the returned task.
    /// </summary>
    public Task<Guid> AddNoteAsync(string text)
    {
        ValidateNote(text);
        return Run(context =>
        {
            DateTimeOffset now = _time.GetUtcNow(); MaterialRow row = NewMaterial(MaterialKind.Note, CaptureSource.Desktop, now, now, text, null, null);
            context.Materials.Add(row); context.SaveChanges(); return row.Id;
        });
    }

    public Task UpdateNoteAsync(Guid id, string text)
    {
        ValidateNote(text);
        return Run(context =>
        {
            // Only notes may be edited this way; a file material with the same id is reported as
            // unavailable.
            MaterialRow row = context.Materials.SingleOrDefault(item => item.Id == id && item.Kind == MaterialKind.Note) ??
                throw new InvalidOperationException("Note unavailable.");
            // The search key is rebuilt from the new text and the file name, so searches see the
            // edit.
            row.Text = text; row.SearchKey = SearchKey(row.Text, row.FileName); context.SaveChanges(); return true;
        });
    }

    /// <summary>
    /// ExecuteUpdate writes straight to the database without loading rows; ids that match nothing
    /// are ignored.
    /// </summary>
    public Task SetDateAsync(IReadOnlyCollection<Guid> ids, DateOnly value) => Run(context =>
        context.Materials.Where(row => ids.Contains(row.Id)).ExecuteUpdate(set => set.SetProperty(row => row.Date, value)));

    /// <summary>
    /// Filters combine with AND, except that under a non-All match the child and tag lists together
    /// form a single OR condition.
    /// </summary>
    public Task<MaterialResult> QueryAsync(MaterialQuery query)
    {
        ArgumentNullException.ThrowIfNull(query);
        return Run<MaterialResult>(context =>
        {
            // ExpireNew runs before the NewOnly filter reads NewSince.
            ExpireNew(context);
            var rows = context.Materials.AsNoTracking();
            if (query.NewOnly) rows = rows.Where(row => row.NewSince != null);
            if (query.UntaggedOnly) rows = rows.Where(row => !row.Children.Any() && !row.Tags.Any());
            if (query.Kinds.Count > 0)
            {
                var kinds = query.Kinds.Distinct().ToList();
                rows = rows.Where(row => kinds.Contains(row.Kind));
            }
            if (query.From is { } from) rows = rows.Where(row => row.Date >= from);
            if (query.To is { } to) rows = rows.Where(row => row.Date <= to);
            // The search is normalised with UnicodeText.Key and split on spaces, and at most eight
            // distinct words are used, each as a substring test on SearchKey. For example, "ana
            // park" needs both "ana" and "park" somewhere in the key.
            if (!string.IsNullOrWhiteSpace(query.Search))
            {
                // Every word must match: a phrase, or a person and an event
                // together, narrows rather than guessing what the join meant.
                foreach (var word in UnicodeText.Key(query.Search).Split(' ', StringSplitOptions.RemoveEmptyEntries).Distinct().Take(8))
                    rows = rows.Where(row => row.SearchKey!.Contains(word));
            }
            if (query.Compositions.Count > 0) rows = WithComposition(context, rows, query.Compositions);
            var children = query.Children.Distinct().ToList();
            var tags = query.Tags.Distinct().ToList();
            // With TagMatch.All each child and tag adds its own condition, so a material must
            // carry all of them; otherwise carrying any one listed child or tag is enough.
            if (query.Match is TagMatch.All)
            {
                foreach (var child in children) rows = rows.Where(row => row.Children.Any(link => link.ChildId == child));
                foreach (var tag in tags) rows = rows.Where(row => row.Tags.Any(link => link.TagId == tag));
            }
            else if (children.Count + tags.Count > 0)
            {
                rows = rows.Where(row => row.Children.Any(link => children.Contains(link.ChildId))
                    || row.Tags.Any(link => tags.Contains(link.TagId)));
            }
            // Newest date first, then newest creation time, with the id as a final tie-break so
            // rows with equal dates keep a stable order.
            var page = rows
                .OrderByDescending(row => row.Date).ThenByDescending(row => row.CreatedAt).ThenBy(row => row.Id)
                .Select(row => new { row.Id, row.Kind, row.FileName, row.Size, row.Date, row.CreatedAt, row.NewSince, Preview = row.Text == null ? null : row.Text.Substring(0, PreviewLength) })
                .ToList();
            // Child and tag links are loaded for the whole table into lookups; a material without
            // links gets an empty list rather than a missing key.
            var childLinks = context.MaterialChildren.AsNoTracking().ToLookup(row => row.MaterialId, row => row.ChildId);
            var tagLinks = context.MaterialTags.AsNoTracking().ToLookup(row => row.MaterialId, row => row.TagId);
            // The face assessments are a single grouping pass, attached per row.
            var faces = FaceTotals(context);
            var compositions = Compositions(context);
            // GetValueOrDefault yields the default tuple for materials with no face or composition
            // entry, so those fields fall back to zero, null or false.
            return new MaterialResult(
                page.Select(row => new MaterialSummary(row.Id, row.Kind, row.FileName ?? "", row.Size, row.Preview ?? "", row.Date, DateTimeOffset.FromUnixTimeMilliseconds(row.CreatedAt), row.NewSince is not null, childLinks[row.Id].ToList(), tagLinks[row.Id].ToList())
                {
                    Faces = faces.GetValueOrDefault(row.Id).Faces,
                    PendingFaces = faces.GetValueOrDefault(row.Id).Pending,
                    Composition = compositions.GetValueOrDefault(row.Id).Composition,
                    People = compositions.GetValueOrDefault(row.Id).PersonCount,
                    CompositionIsManual = compositions.GetValueOrDefault(row.Id).ManualOverride
                }).ToList(),
                Counts(context));
        });
    }

    public Task<MaterialCounts> GetCountsAsync() => Run(context => { ExpireNew(context); return Counts(context); });

    public Task<MaterialDetails?> GetAsync(Guid id)
    {
        return Run(context =>
        {
            ExpireNew(context);
            // AsSplitQuery loads children and tags in separate queries instead of one join that
            // would multiply rows for each child-tag pair.
            MaterialRow? row = context.Materials.AsNoTracking().Include(item => item.Children).Include(item => item.Tags)
                .AsSplitQuery().SingleOrDefault(item => item.Id == id);
            if (row is null) return null;
            // A material without a submission, such as a desktop note, gets null submission fields
            // and Group false.
            SubmissionRow? submission = row.SubmissionId is { } submissionId ? context.Submissions.AsNoTracking().SingleOrDefault(item => item.Id == submissionId) : null;
            return new MaterialDetails(row.Id, row.Kind, row.Text, row.FileName, row.Size, row.Date,
                row.CapturedAt is { } captured ? DateTimeOffset.FromUnixTimeMilliseconds(captured) : null,
                DateTimeOffset.FromUnixTimeMilliseconds(row.CreatedAt), row.Source, row.NewSince != null,
                row.Children.Select(link => link.ChildId).ToList(), row.Tags.Select(link => link.TagId).ToList(), row.SubmissionId,
                submission?.Text, submission?.Sender, submission?.Context, submission?.Group ?? false);
        });
    }

    public Task<IReadOnlyList<MaterialTag>> GetTagsAsync() => Run<IReadOnlyList<MaterialTag>>(context =>
    {
        // Usage counts come from one grouped query over the link table; a tag with no links gets 0
        // from GetValueOrDefault.
        var counts = context.MaterialTags.GroupBy(row => row.TagId).ToDictionary(group => group.Key, group => group.Count());
        return context.Tags.AsNoTracking()
            .OrderBy(row => row.Name)
            .AsEnumerable()
            .Select(row => new MaterialTag(row.Id, row.Name, counts.GetValueOrDefault(row.Id)))
            .ToList();
    });

    public Task<MaterialTag> CreateTagAsync(string name)
    {
        var (normalized, key) = ValidateTagName(name);
        return Run(context =>
        {
            // Creating a tag whose normalised key already exists returns the existing tag with its
            // current usage count instead of adding a duplicate.
            TagRow? existing = context.Tags.AsNoTracking().SingleOrDefault(row => row.NameKey == key);
            if (existing is not null)
                return new MaterialTag(existing.Id, existing.Name, context.MaterialTags.Count(link => link.TagId == existing.Id));
            TagRow row = new() { Id = Guid.NewGuid(), Name = normalized, NameKey = key, CreatedAt = _time.GetUtcNow().ToUnixTimeMilliseconds() };
            context.Tags.Add(row); context.SaveChanges(); return new MaterialTag(row.Id, row.Name, 0);
        });
    }

    public Task RenameTagAsync(Guid id, string name)
    {
        var (normalized, key) = ValidateTagName(name);
        return Run(context =>
        {
            TagRow row = context.Tags.SingleOrDefault(tag => tag.Id == id) ?? throw new InvalidOperationException("Tag unavailable.");
            // The duplicate check leaves out the tag itself, so a rename that keeps the same key
            // succeeds.
            if (context.Tags.Any(tag => tag.NameKey == key && tag.Id != id))
                throw new TagNameException("A tag with this name already exists.");
            row.Name = normalized; row.NameKey = key; context.SaveChanges(); return true;
        });
    }

    /// <summary>
    /// Deletes by id without loading; an unknown id deletes nothing and does not throw.
    /// </summary>
    public Task DeleteTagAsync(Guid id) => Run(context => context.Tags.Where(tag => tag.Id == id).ExecuteDelete());

    public Task AddTagsAsync(IReadOnlyCollection<Guid> materials, IReadOnlyCollection<Guid> tags, IReadOnlyCollection<Guid> children) => Run(context =>
    {
        var materialIds = materials.Distinct().ToList();
        var tagIds = tags.Distinct().ToList();
        var childIds = children.Distinct().ToList();
        // Tags and children must already be registered — an id that doesn't
        // name a registered one is no tag, and a foreign key must not be the
        // thing that mentions that.
        if (context.Tags.Count(tag => tagIds.Contains(tag.Id)) != tagIds.Count) throw new ArgumentException("Unknown tag.");
        if (context.Children.Count(child => childIds.Contains(child.Id)) != childIds.Count) throw new ArgumentException("Unknown child.");
        // Unknown material ids are skipped silently, unlike unknown tags and children.
        var existing = context.Materials.Where(row => materialIds.Contains(row.Id)).Select(row => row.Id).ToList();
        // Pairs that already exist are loaded first, so only missing links are added and repeating
        // the call adds nothing. For example, two materials and two tags with one pair present add
        // three rows.
        var haveTags = context.MaterialTags
            .Where(link => existing.Contains(link.MaterialId) && tagIds.Contains(link.TagId))
            .Select(link => new { link.MaterialId, link.TagId }).ToList().Select(link => (link.MaterialId, link.TagId)).ToHashSet();
        var haveChildren = context.MaterialChildren
            .Where(link => existing.Contains(link.MaterialId) && childIds.Contains(link.ChildId))
            .Select(link => new { link.MaterialId, link.ChildId }).ToList().Select(link => (link.MaterialId, link.ChildId)).ToHashSet();
        foreach (var material in existing)
        {
            foreach (var tag in tagIds.Where(tag => !haveTags.Contains((material, tag))))
                context.MaterialTags.Add(new MaterialTagRow { MaterialId = material, TagId = tag });
            foreach (var child in childIds.Where(child => !haveChildren.Contains((material, child))))
                context.MaterialChildren.Add(new MaterialChildRow { MaterialId = material, ChildId = child });
        }
        context.SaveChanges(); return true;
    });

    public Task RemoveTagsAsync(IReadOnlyCollection<Guid> materials, IReadOnlyCollection<Guid> tags, IReadOnlyCollection<Guid> children) => Run(context =>
    {
        var materialIds = materials.Distinct().ToList();
        var tagIds = tags.Distinct().ToList();
        var childIds = children.Distinct().ToList();
        using IDbContextTransaction transaction = context.Database.BeginTransaction();
        context.MaterialTags.Where(link => materialIds.Contains(link.MaterialId) && tagIds.Contains(link.TagId)).ExecuteDelete();
        context.MaterialChildren.Where(link => materialIds.Contains(link.MaterialId) && childIds.Contains(link.ChildId)).ExecuteDelete();
        // Keep the destructive removals atomic: a crash cannot restore a
        // tag while discarding an already observed child assignment.
        transaction.Commit();
        return true;
    });

    public Task MarkSeenAsync(IReadOnlyCollection<Guid>? ids) => Run(context =>
    {
        var query = context.Materials.Where(row => row.NewSince != null);
        // A null list marks every new material as seen; an empty list matches no rows and changes
        // nothing.
        if (ids != null)
        {
            var list = ids.Distinct().ToList();
            query = query.Where(row => list.Contains(row.Id));
        }
        return query.ExecuteUpdate(set => set.SetProperty(row => row.NewSince, (long?)null));
    });

    public Task DeleteAsync(IReadOnlyCollection<Guid> ids) => Run(context =>
    {
        var list = ids.Distinct().ToList();
        // Returns the number of deleted rows, and TryCleanFiles runs afterwards even if the delete
        // throws.
        try { return context.Materials.Where(row => list.Contains(row.Id)).ExecuteDelete(); }
        finally { TryCleanFiles(context); }
    });

    public Task ExportAsync(Guid id, Func<Stream> openDestination) => Run(context =>
    {
        // Only materials with a managed file, shown by a stored hash, can be exported; notes
        // without a file fail with an IOException.
        MaterialRow row = context.Materials.AsNoTracking().SingleOrDefault(item => item.Id == id && item.Hash != null) ??
            throw new IOException("Managed material unavailable.");
        using FileStream source = Media.OpenVerified(row.Hash!, row.Size);
        using Stream destination = openDestination();
        source.CopyTo(destination); return true;
    });

    public Task<Stream?> TryOpenImageAsync(Guid id, CancellationToken token) => Run<Stream?>(context =>
    {
        // Returns null for a missing id, a non-photo or a material without a file; a returned
        // stream belongs to the caller to dispose.
        MaterialRow? row = context.Materials.AsNoTracking().SingleOrDefault(item => item.Id == id && item.Kind == MaterialKind.Photo && item.Hash != null);
        return row is null ? null : Media.OpenVerified(row.Hash!, row.Size);
    });
}
