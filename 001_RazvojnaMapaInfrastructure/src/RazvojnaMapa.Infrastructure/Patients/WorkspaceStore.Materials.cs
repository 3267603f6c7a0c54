using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using SkiaSharp;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Data.Sqlite;
using RazvojnaMapa.Application.Documentation;
using RazvojnaMapa.Application.Portfolios;

namespace RazvojnaMapa.Infrastructure.Workspaces;

public sealed partial class WorkspaceStore : IMaterialLibrary, IIncomingCaptureStore, IFaceRegions, IPortfolioStore, IDisposable
{
    private const long MaxCaptureBytes = 128L * 1024 * 1024;
    private const long MaxDesktopFileBytes = 1024L * 1024 * 1024;
    private const int MaxPortraitBytes = 8 * 1024 * 1024;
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

    private ManagedMedia Media => new(Folder);

    public IMaterialLibrary Materials => this;

    public Task SubmitAsync(IncomingCapture capture, CancellationToken cancellationToken = default) => SaveCaptureAsync(capture, cancellationToken);

    public Task<bool> SubmitAuthenticatedAsync(AuthenticatedCapture package, CancellationToken cancellationToken = default) =>
        SaveCaptureAsync(package.Capture, cancellationToken, package);

    public Task<Guid> GetWorkspaceIdAsync() => Run(context => context.Workspace.Select(row => row.WorkspaceId).Single());

    public Task<bool> HasImportedNoteAsync(Guid batch) => Run(context =>
        context.Submissions.Any(row => row.Batch == batch && row.Source == CaptureSource.Import && row.Text != string.Empty));

    public Task<IReadOnlyDictionary<Guid, string>> GetImportedPackagesAsync(Guid installation, IReadOnlyCollection<Guid> packages) => Run<IReadOnlyDictionary<Guid, string>>(context =>
        context.ImportedCaptures.AsNoTracking()
            .Where(row => row.InstallationId == installation && packages.Contains(row.PackageId))
            .ToDictionary(row => row.PackageId, row => row.Digest));

    private Task<bool> SaveCaptureAsync(IncomingCapture capture, CancellationToken token, AuthenticatedCapture? package = null) => Run(context =>
    {
        token.ThrowIfCancellationRequested();
        if (package is not null)
        {
            if (package.InstallationId == Guid.Empty || capture.Id == Guid.Empty || capture.Source != CaptureSource.Import ||
                package.Packages.Count is 0 or > 50 || package.Packages.Select(item => item.Id).Distinct().Count() != package.Packages.Count ||
                package.Packages.Any(item => item.Id == Guid.Empty || item.Digest.Length != 64 || !item.Digest.All(char.IsAsciiHexDigitLower)))
                throw new InvalidDataException("Invalid authenticated import identity.");
            var ids = package.Packages.Select(item => item.Id).ToList();
            var imported = context.ImportedCaptures.Where(row => row.InstallationId == package.InstallationId && ids.Contains(row.PackageId)).ToList();
            if (imported.Any(row => package.Packages.Single(item => item.Id == row.PackageId).Digest != row.Digest))
                throw new InvalidDataException("Conflicting authenticated import.");
            if (imported.Count == ids.Count) return false;
            if (imported.Count != 0) throw new InvalidDataException("Partially imported package set.");
        }
        if (capture.Id == Guid.Empty || !Enum.IsDefined(capture.Source) ||
            capture.Text.Length > 32768 || capture.Files.Count > MaxCaptureFiles ||
            capture.Sender?.Length > 200 || capture.Context?.Length > 400 ||
            string.IsNullOrWhiteSpace(capture.Text) && capture.Files.Count == 0) throw new ArgumentException("Invalid capture.");
        if (package is null && context.Submissions.Any(row => row.Id == capture.Id)) return false;
        DateTimeOffset now = _time.GetUtcNow(); long received = now.ToUnixTimeMilliseconds();
        SubmissionRow submission = new()
        {
            Id = package is null ? capture.Id : Guid.NewGuid(), Batch = package is null ? null : capture.Id,
            Source = capture.Source, CapturedAt = capture.CapturedAt.ToUnixTimeMilliseconds(), ReceivedAt = received,
            Text = capture.Text, Sender = Blank(capture.Sender), Context = Blank(capture.Context)
        };
        var materials = new List<MaterialRow>();
        if (!string.IsNullOrWhiteSpace(capture.Text))
            materials.Add(NewMaterial(MaterialKind.Note, capture.Source, capture.CapturedAt, now, capture.Text, null, submission.Id));
        long total = MaxCaptureBytes;
        try
        {
            foreach (CaptureFile incoming in capture.Files)
            {
                (MaterialRow material, long written) = ImportFile(incoming, total, capture.Source, incoming.CapturedAt ?? capture.CapturedAt, now, token);
                material.SubmissionId = submission.Id; total -= written;
                materials.Add(material);
            }
            token.ThrowIfCancellationRequested();
            context.Submissions.Add(submission); context.Materials.AddRange(materials);
            if (capture.Children is { Count: > 0 } wanted)
            {
                var childIds = wanted.Distinct().Take(50).ToList();
                var existing = context.Children.AsNoTracking()
                    .Where(row => childIds.Contains(row.Id)).Select(row => row.Id).ToList();
                foreach (Guid child in existing) foreach (MaterialRow material in materials)
                    context.MaterialChildren.Add(new MaterialChildRow { MaterialId = material.Id, ChildId = child });
            }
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
                    MaterialRow row = ImportFile(file, MaxDesktopFileBytes, CaptureSource.Manual, file.CapturedAt ?? now, now, cancellationToken).Material;
                    context.Materials.Add(row); context.SaveChanges(); return row.Id;
                }
                finally { TryCleanFiles(context); }
            }).ConfigureAwait(false));
        }
        return result;
    }

    public Task<Guid> AddNoteAsync(string text)
    {
        ValidateNote(text);
        return Run(context =>
        {
            DateTimeOffset now = _time.GetUtcNow(); MaterialRow row = NewMaterial(MaterialKind.Note, CaptureSource.Manual, now, now, text);
            context.Materials.Add(row); context.SaveChanges(); return row.Id;
        });
    }

    public Task UpdateNoteAsync(Guid id, string text)
    {
        ValidateNote(text);
        return Run(context =>
        {
            MaterialRow row = context.Materials.SingleOrDefault(item => item.Id == id && item.Kind == MaterialKind.Note) ??
                throw new InvalidOperationException("Note unavailable.");
            row.Text = text; row.SearchKey = SearchKey(row.Text, row.FileName); context.SaveChanges(); return true;
        });
    }

    public Task SetDateAsync(IReadOnlyCollection<Guid> ids, DateOnly value) => Run(context =>
        context.Materials.Where(row => ids.Contains(row.Id)).ExecuteUpdate(set => set.SetProperty(row => row.Date, value)));

    public Task<MaterialResult> QueryAsync(MaterialQuery query)
    {
        ArgumentNullException.ThrowIfNull(query);
        return Run<MaterialResult>(context =>
        {
            ExpireNew(context);
            string key = SearchKey(query.Search);
            IQueryable<MaterialRow> filtered = context.Materials.AsNoTracking();
            if (query.OnlyTag is { } tag) filtered = filtered.Where(row => Enumerable.Any(row.Tags, link => link.TagId == tag));
            if (query is { From: { } start, To: { } end }) filtered = filtered.Where(row => row.Date >= start && row.Date <= end);
            if (key.Length != 0) filtered = filtered.Where(row => ((IList<string>)row.SearchKey.Split(' ')).Contains(key));
            if (query.NewOnly) filtered = filtered.Where(row => row.NewSince != null);
            if (query.Source is { } source) filtered = filtered.Where(row => row.Source == source);
            if (query.OnlyWithChild is { } child) filtered = filtered.Where(row => Enumerable.Any(row.Children, link => link.ChildId == child));
            filtered = query.NewestFirst
                ? filtered.OrderByDescending(row => row.Date).ThenByDescending(row => row.Kind).ThenByDescending(row => row.CreatedAt).ThenByDescending(row => row.Id)
                : filtered.OrderBy(row => row.Date).ThenBy(row => row.Kind).ThenBy(row => row.CreatedAt).ThenBy(row => row.Id);
            int total = filtered.Count(), offset = Math.Clamp(query.Offset, 0, Math.Max(0, total - 1));
            List<MaterialRow> rows = filtered.Skip(offset).Take(query.Limit).Include(row => row.Tags).Include(row => row.Children).ToList();
            return new(rows.Select(row => Summary(row, _time.GetUtcNow(), row.Tags.Select(link => link.TagId), row.Children.Select(link => link.ChildId))).ToList(),
                offset, total, Counts(context));
        });
    }

    public Task<MaterialCounts> GetCountsAsync() => Run(context => { ExpireNew(context); return Counts(context); });

    public Task<MaterialDetails?> GetAsync(Guid id)
    {
        return Run(context =>
        {
            ExpireNew(context);
            MaterialRow? row = context.Materials.AsNoTracking().Include(item => item.Children).Include(item => item.Tags)
                .AsSplitQuery().SingleOrDefault(item => item.Id == id);
            if (row is null) return null;
            Guid? owner = row.SubmissionId;
            SubmissionRow? submission = owner is { } batch ? context.Submissions.AsNoTracking().SingleOrDefault(item => item.Id == batch) : null;
            return new MaterialDetails(row.Id, row.Kind, row.Text, row.FileName, row.Size, row.Date,
                row.CapturedAt is { } captured ? DateTimeOffset.FromUnixTimeMilliseconds(captured) : null,
                DateTimeOffset.FromUnixTimeMilliseconds(row.CreatedAt), row.Source, row.NewSince != null,
                row.Children.Select(link => link.ChildId).ToList(), row.Tags.Select(link => link.TagId).ToList(), row.SubmissionId,
                submission?.Text, submission?.Sender, submission?.Context, submission?.Group ?? false);
        });
    }

    public Task<IReadOnlyList<MaterialTag>> GetTagsAsync() => Run(context => (IReadOnlyList<MaterialTag>)context.Tags.AsNoTracking()
        .OrderBy(row => row.Name).Select(row => new MaterialTag(row.Id, row.Name, null)).ToList());

    public Task<MaterialTag> CreateTagAsync(string name)
    {
        var (normalized, key) = ValidateTagName(name);
        return Run(context =>
        {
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
            if (context.Tags.Any(tag => tag.NameKey == key && tag.Id != id))
                throw new TagNameException("A tag with this name already exists.");
            row.Name = normalized; row.NameKey = key; context.SaveChanges(); return true;
        });
    }

    public Task DeleteTagAsync(Guid id) => Run(context => context.Tags.Where(tag => tag.Id == id).ExecuteDelete());

    public Task AddTagsAsync(IReadOnlyCollection<Guid> materials, IReadOnlyCollection<Guid> tags, IReadOnlyCollection<Guid> children) => Run(context =>
    {
        var materialIds = materials.Distinct().ToList();
        var existing = tags.Distinct().ToList();
        foreach (MaterialRow material in context.Materials.Where(row => materialIds.Contains(row.Id)))
        {
            var linked = material.Tags.Select(link => link.TagId).ToHashSet();
            var linkedChildren = material.Children.Select(link => link.ChildId).ToHashSet();
            foreach (Guid id in existing.Where(linked.Add)) context.MaterialTags.Add(new MaterialTagRow { MaterialId = material.Id, TagId = id });
            foreach (Guid id in children.Where(linkedChildren.Add)) context.MaterialChildren.Add(new MaterialChildRow { MaterialId = material.Id, ChildId = id });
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

    public Task MarkSeenAsync(IReadOnlyCollection<Guid> ids) => Run(context => context.Materials
        .Where(row => ids.Contains(row.Id) && row.NewSince != null).ExecuteUpdate(set => set.SetProperty(row => row.NewSince, (long?)null)));

    public Task DeleteAsync(IReadOnlyCollection<Guid> ids) => Run(context =>
    {
        var list = ids.Distinct().ToList();
        try { return context.Materials.Where(row => list.Contains(row.Id)).ExecuteDelete(); }
        finally { TryCleanFiles(context); }
    });

    public Task ExportAsync(Guid id, Func<Stream> openDestination) => Run(context =>
    {
        MaterialRow row = context.Materials.AsNoTracking().SingleOrDefault(item => item.Id == id && item.Hash != null) ??
            throw new IOException("Managed material unavailable.");
        using FileStream source = Media.OpenVerified(row.Hash!, row.Size);
        using Stream destination = openDestination();
        source.CopyTo(destination); return true;
    });

    public Task<Stream?> TryOpenImageAsync(Guid id, CancellationToken token) => Run<Stream?>(context =>
    {
        MaterialRow? row = context.Materials.AsNoTracking().SingleOrDefault(item => item.Id == id && item.Kind == MaterialKind.Image && item.Hash != null);
        return row is null ? null : Media.OpenVerified(row.Hash!, row.Size);
    });
}
