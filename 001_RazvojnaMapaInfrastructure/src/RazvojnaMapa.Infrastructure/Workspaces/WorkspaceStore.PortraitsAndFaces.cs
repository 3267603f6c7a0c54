/*
 * Stores child portraits, keeps material search keys and "new" marks current, validates imported
 * files, notes and tag names, and records face-detection results and face-to-child assignments in
 * the SQLite workspace. Most public methods hand a lambda or a query object's method to Run, which
 * supplies the WorkspaceDbContext. Imported content is referenced by the hash that Media.Import
 * returns. TryCleanFiles collects every hash still referenced by materials, portraits and
 * portfolio media and passes that set to Media.Clean, so it runs after saves that may drop
 * references. A photo counts as pending face work until an analysis exists for the current
 * revision and the photo's current hash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using RazvojnaMapa.Application.Documentation;
using RazvojnaMapa.Application.Portfolios;
using RazvojnaMapa.Application.Children;

namespace RazvojnaMapa.Infrastructure.Workspaces;

/// <summary>SQLite metadata adapter. Searchable text is normalised before it reaches
/// storage. Imports are copied into content-addressed storage, so user-controlled paths
/// cannot escape the library, and files stay while any record still points at them.</summary>
public sealed partial class WorkspaceStore : IMaterialLibrary, IIncomingCaptureStore, IFaceRegions, IPortfolioStore,
    System.IDisposable
{
    /// <summary>
    /// Reads the flag from the single workspace row without tracking; Single throws if that table
    /// has zero rows or more than one.
    /// </summary>
    public Task<bool> GetKeepNewAsync()
        => Run(context => context.Workspace.AsNoTracking().Single().KeepNewUntilCleared);

    public Task SetKeepNewAsync(bool keep)
        => Run<bool>(new KeepNewUpdate { Keep = keep, Store = this }.Apply);

    /// <summary>
    /// A null file removes the child's portrait, and a photo replaces it.
    /// </summary>
    public Task SetPortraitAsync(System.Guid childId, CaptureFile? file) => Run(context =>
    {
        // Both checks run before anything is imported, so a rejected call writes no file.
        if (!context.Children.Any(child => child.Id == childId) ||
            file is not null && file.Kind != MaterialKind.Photo)
        {   // Portraits must be photographs of a known child.
            throw new ArgumentException("Invalid portrait target.");
        }
        // If SaveChanges fails, the cleanup also deletes the newly imported file, because no row
        // references it.
        try
        {   // The cleanup afterwards discards a displaced original.
            // Find looks up by primary key, so there is at most one portrait row per child.
            var row = context.Portraits.Find(childId);
            if (file is not null)
            {
                // The portrait size cap is applied during import; only the hash is kept, and the
                // size is discarded.
                var (hash, _) = Media.Import(file, MaxPortraitBytes, System.Threading.CancellationToken.None);
                if (row is null)
                {
                    context.Portraits.Add(new PortraitRow { ChildId = childId, Hash = hash });
                }
                else
                {
                    row.Hash = hash;
                }
            }
            else if (row is not null)
            {
                // Only the reference is removed; the file itself goes once TryCleanFiles finds
                // that nothing else holds its hash.
                context.Remove(row);
            }
            // Saving before cleanup matters: the cleanup reads references from the database, so an
            // unsaved new hash would look unused.
            context.SaveChanges();
        }
        finally { TryCleanFiles(context); }
        return true;
    });

    public Task<byte[]?> GetPortraitAsync(System.Guid childId) => Run(context =>
    {
        string? hash = context.Portraits.Find(childId)?.Hash;
        if (hash is null)
        {
            return null;
        }
        using var stream = Media.Open(hash);
        // Repeats the import cap before allocating, which keeps the int cast below in range; an
        // empty file is also rejected.
        if (stream.Length is <= 0 or > MaxPortraitBytes)
        {
            throw new IOException("Invalid portrait size.");
        }
        var content = new byte[(int)stream.Length];
        // ReadExactly throws if the stream yields fewer bytes than Length reported.
        stream.ReadExactly(content);
        // The stored hash must be lowercase hex SHA-256 for this comparison to pass.
        if (Convert.ToHexStringLower(SHA256.HashData(content)) != hash)
        {   // The stored name must match the content; otherwise other media would be shown under it.
            throw new IOException("Managed portrait differs from its identifier.");
        }
        return content;
    });

    /// <summary>
    /// Opens its own context on the database file instead of going through Run, backfills search
    /// keys for rows that have none, then refreshes new marks and removes unreferenced files.
    /// </summary>
    internal void PrepareMaterials()
    {
        using var context = new WorkspaceDbContext(WorkspaceDbContext.CreateOptions(_databaseFile));
        // ToList materialises the rows before they are modified.
        foreach (var item in context.Materials.Where(item => item.SearchKey == null).ToList())
        {
            item.SearchKey = SearchKey(item.Text, item.FileName);
        }
        context.SaveChanges();
        ExpireNew(context); TryCleanFiles(context);
    }

    /// <summary>Stamps materials waiting for their first mark as new now and, unless new marks
    /// are kept until cleared, clears the marks set before the start of the local day.</summary>
    private void ExpireNew(WorkspaceDbContext context)
    {
        long now = _time.GetUtcNow().ToUnixTimeMilliseconds();
        // -1 marks rows waiting for their first mark. ExecuteUpdate runs directly in the database,
        // bypassing the change tracker, so no SaveChanges is needed.
        context.Materials.Where(row => row.NewSince == -1).ExecuteUpdate(set => set.SetProperty(row => row.NewSince, now));
        bool retain = context.Workspace.AsNoTracking().Select(row => row.KeepNewUntilCleared).Single();
        if (retain)
        {
            return;
        }
        long start = StartOfToday();
        // Rows marked before today's local midnight are cleared; marks set today and unmarked rows
        // stay as they are.
        context.Materials.Where(row => row.NewSince != null && row.NewSince < start)
            .ExecuteUpdate(set => set.SetProperty(row => row.NewSince, (long?)null));
    }

    /// <summary>
    /// Returns the UTC instant of today's local midnight in Unix milliseconds. Example: in a zone
    /// two hours ahead of UTC, local midnight is 22:00 UTC on the previous day.
    /// </summary>
    private long StartOfToday()
    {
        var zone = _time.LocalTimeZone;
        // Unspecified kind makes ConvertTimeToUtc read the value in the given zone; a Local-kind
        // value is rejected when that zone is not the machine's own.
        var local = DateTime.SpecifyKind(_time.GetLocalNow().Date, DateTimeKind.Unspecified);
        if (zone.IsInvalidTime(local))
        {   // Midnight skipped by a clock change: use the first valid hour.
            local = local.AddHours(1);
        }
        var offset = System.TimeZoneInfo.ConvertTimeToUtc(local, zone);
        // The converted value is already UTC, so it is wrapped with a zero offset.
        return new System.DateTimeOffset(offset, System.TimeSpan.Zero).ToUnixTimeMilliseconds();
    }

    /// <summary>
    /// Returns the total number of materials and the number that carry a new mark.
    /// </summary>
    private static MaterialCounts Counts(WorkspaceDbContext context)
        => new(context.Materials.Count(), context.Materials.Count(row => row.NewSince != null));

    /// <summary>
    /// New materials start marked as new at creation time, while Date is the local calendar date of
    /// capture.
    /// </summary>
    private MaterialRow NewMaterial(MaterialKind kind, CaptureSource source, System.DateTimeOffset captured,
        System.DateTimeOffset now, string? text, string? fileName, System.Guid? submission) => new()
        {
            Id = System.Guid.NewGuid(), SubmissionId = submission, Kind = kind, Text = text, FileName = fileName,
            CapturedAt = captured.ToUnixTimeMilliseconds(), CreatedAt = now.ToUnixTimeMilliseconds(), Date = LocalDate(captured),
            NewSince = now.ToUnixTimeMilliseconds(), SearchKey = SearchKey(text, fileName), Source = source,
        };

    /// <summary>
    /// The row is returned without being added to the context; the caller does that.
    /// </summary>
    private (MaterialRow Row, long Size) ImportFile(CaptureFile file, long limit,
        CaptureSource source, System.DateTimeOffset captured, System.DateTimeOffset now,
        System.Threading.CancellationToken token)
    {
        // The client may send a device path; never let it choose a filesystem location.
        string name = Path.GetFileName(file.Name.Replace('\\', '/'));
        // Example: "C:\photos\a.jpg" becomes "C:/photos/a.jpg", and GetFileName yields "a.jpg".
        // Notes carry no file, so the Note kind is refused.
        if (!System.Enum.IsDefined(file.Kind) || file.Kind == MaterialKind.Note || string.IsNullOrWhiteSpace(name)
            || name.Length > 255 || name == "." || name == ".." || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            throw new ArgumentException("Invalid material file.");
        }
        var (hash, size) = Media.Import(file, limit, token);   // Enforces the size limit.
        // The row has no text or submission; Hash and Size are filled in afterwards.
        var row = NewMaterial(file.Kind, source, captured, now, null, name, null);
        row.Hash = hash;
        row.Size = size;
        return (row, size);
    }

    /// <summary>
    /// Converts the instant into the local zone first, so the date matches the user's calendar day.
    /// </summary>
    private System.DateOnly LocalDate(System.DateTimeOffset instant) => System.DateOnly.FromDateTime(
        System.TimeZoneInfo.ConvertTime(instant, _time.LocalTimeZone).DateTime);

    /// <summary>
    /// The space keeps the last word of the text from merging with the file name; a null part
    /// becomes empty.
    /// </summary>
    internal static string? SearchKey(string? text, string? fileName)
        => UnicodeText.Key((text ?? "") + " " + (fileName ?? ""));

    /// <summary>
    /// Whitespace-only input becomes null, and any other input is trimmed.
    /// </summary>
    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Null input throws ArgumentNullException; blank, overlong or malformed text throws
    /// ArgumentException.
    /// </summary>
    private static void ValidateNote(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (string.IsNullOrWhiteSpace(text) || text.Length > MaterialRules.MaxText || !UnicodeText.IsWellFormed(text))
        {
            throw new ArgumentException("Invalid note.");
        }
    }

    /// <summary>
    /// Example: "  Outdoor\tplay " becomes "Outdoor play", because a null separator splits on any
    /// whitespace.
    /// </summary>
    private static (string Name, string Key) ValidateTagName(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        // Collapse control and other whitespace so the same conceptual label cannot be
        // stored twice with invisible layout differences.
        var normalized = string.Join(' ', name.Split((char[]?)null, System.StringSplitOptions.RemoveEmptyEntries));
        // The length limit applies after collapsing; control characters that are not whitespace
        // still fail the check.
        if (normalized.Length is 0 or > MaterialRules.MaxTagName || !UnicodeText.IsWellFormed(normalized) || normalized.Any(char.IsControl))
        {
            throw new TagNameException("Invalid tag name.");
        }
        // Reserved names are compared by key rather than by raw text.
        var key = UnicodeText.Key(normalized);
        if (MaterialRules.ReservedTagKeys.Contains(key))
        {
            throw new TagNameException("Reserved tag name.");
        }
        return (normalized, key);
    }

    private void TryCleanFiles(WorkspaceDbContext context)
    {
        try
        {
            // Notes have no hash and are skipped; ordinal comparison matches hashes exactly.
            var used = context.Materials.Where(row => row.Hash != null).Select(row => row.Hash!)
                .Concat(context.Portraits.Select(row => row.Hash))
                .Concat(context.PortfolioMedia.Select(row => row.Hash)).ToHashSet(System.StringComparer.Ordinal);
            Media.Clean(used);
        }
        catch (System.Exception e) when (e is IOException or System.UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException)
        {   // Does not alter the already committed or concurrent state.
        }
    }
}

public sealed partial class WorkspaceStore : IFaceRegions
{
    public IFaceRegions FaceRegions => this;

    public Task<IReadOnlyList<FaceWorkItem>> GetFaceWorkAsync(string revision, IReadOnlyCollection<System.Guid>? materials = null,
        System.DateTimeOffset? importedSince = null)
    {
        // An empty or null revision throws.
        System.ArgumentException.ThrowIfNullOrEmpty(revision);
        // Duplicate ids are dropped, and null means no material filter.
        var list = materials is null ? null : System.Linq.Enumerable.ToList(System.Linq.Enumerable.Distinct(materials));
        var query = new FaceWorkQuery { revision = revision, importedSince = importedSince, MaterialIds = list };
        return Run<IReadOnlyList<FaceWorkItem>>(query.QueryWorkItems);
    }

    /// <summary>
    /// An analysis in the Unavailable state does not count, so such photos stay pending and are
    /// retried.
    /// </summary>
    private static IQueryable<MaterialRow> Pending(WorkspaceDbContext context, string revision) =>
        context.Materials.AsNoTracking().Where(row => row.Kind == MaterialKind.Photo && row.Hash != null && !context.FaceAnalyses.Any(analysis =>
            analysis.MaterialId == row.Id && analysis.Revision == revision && analysis.SourceHash == row.Hash && analysis.State != FaceAnalysisState.Unavailable));

    public Task<bool> SaveFaceAnalysisAsync(FaceWorkItem item, string revision, PhotoDetectionResult result)
    {
        ArgumentNullException.ThrowIfNull(item); ArgumentNullException.ThrowIfNull(result);
        System.ArgumentException.ThrowIfNullOrEmpty(revision);
        // Every box must be valid and each list is capped; boxes are only allowed in the Faces
        // state, and NotAnalyzed cannot be saved.
        if (revision.Length > 100 || !System.Enum.IsDefined(result.State)
            || result.State == FaceAnalysisState.NotAnalyzed
            || result.Faces.Count > MaxFacesPerPhoto || result.Faces.Any(face => !Valid(face))
            || result.Persons.Count > MaxFacesPerPhoto || result.Persons.Any(person => !Valid(person))
            || result.State != FaceAnalysisState.Faces && result.Faces.Count > 0)
        {
            throw new ArgumentException("Invalid face analysis.");
        }
        // A Faces result with no boxes is stored as NoFaces.
        var state = result.State == FaceAnalysisState.Faces && result.Faces.Count == 0
            ? FaceAnalysisState.NoFaces : result.State;
        var saver = new FaceAnalysisSaver { Item = item, revision = revision, Store = this, result = result, state = state };
        return Run<bool>(saver.Save);
    }

    /// <summary>
    /// Coordinates are fractions of the image; the 1.0001 bound absorbs float rounding. Example: X
    /// 0.5 with Width 0.50005 sums to 1.00005 and passes.
    /// </summary>
    private static bool Valid(DetectionBox box) => float.IsFinite(box.X) && float.IsFinite(box.Y)
        && float.IsFinite(box.Width) && float.IsFinite(box.Height) && float.IsFinite(box.Confidence)
        && box.X >= 0 && box.Y >= 0 && box.Width > 0 && box.Height > 0
        && box.X + box.Width <= 1.0001f && box.Y + box.Height <= 1.0001f && box.Confidence is >= 0 and <= 1;

    /// <summary>
    /// Intersection over union. Example: two 0.2×0.2 boxes offset by 0.1 horizontally give
    /// intersection 0.02 and union 0.06, so the result is about 0.333.
    /// </summary>
    private static float Overlap(FaceRow a, DetectionBox b)
    {
        float width = System.Math.Max(0, System.Math.Min(a.X + a.Width, b.X + b.Width) - System.Math.Max(a.X, b.X));
        float height = System.Math.Max(0, System.Math.Min(a.Y + a.Height, b.Y + b.Height) - System.Math.Max(a.Y, b.Y));
        float intersection = width * height;
        float union = a.Width * a.Height + b.Width * b.Height - intersection;
        // Guards against division by zero for degenerate boxes.
        return union <= 0 ? 0 : intersection / union;
    }

    public Task<FaceAnalysis> GetFacesAsync(System.Guid material) => Run(context =>
    {
        // SingleOrDefault throws if a material has more than one analysis row.
        var analysis = context.FaceAnalyses.AsNoTracking().SingleOrDefault(row => row.MaterialId == material);
        if (analysis is null)
        {
            // With no analysis row, the result is NotAnalyzed with no faces.
            return new FaceAnalysis(material, FaceAnalysisState.NotAnalyzed, []);
        }
        // Ordinal keeps faces in their stored order.
        var rows = context.Faces.AsNoTracking().Where(row => row.MaterialId == material)
            .OrderBy(row => row.Ordinal).ToList();
        var faces = rows.Select(row => new FaceRegion(row.Id, row.X, row.Y, row.Width, row.Height,
                row.Confidence, row.ChildId, row.Ignored)).ToList();
        return new FaceAnalysis(material, analysis.State, faces)
        { FaceCount = analysis.FaceCount, PersonCount = analysis.PersonCount, Automatic = analysis.Composition, Manual = analysis.CompositionOverride };
    });

    public Task AssignFaceAsync(System.Guid material, System.Guid face, System.Guid? child, bool ignored) => Run(context =>
    {
        if (child is not null && ignored)
        {
            throw new ArgumentException("A face is either associated or ignored.");
        }
        // The transaction commits the displacement, the link and the assignment together.
        using var transaction = context.Database.BeginTransaction();
        // The face must belong to the given material; otherwise the call throws.
        var row = context.Faces.SingleOrDefault(item => item.Id == face && item.MaterialId == material)
            ?? throw new System.InvalidOperationException("Face unavailable.");
        if (child is not null)
        {
            if (!context.Children.Any(item => item.Id == child))
            {
                throw new ArgumentException("Unknown child.");
            }
            foreach (var displaced in context.Faces.Where(item => item.MaterialId == material && item.Id != face && item.ChildId == child))
            {   // A child is linked to at most one face of a material.
                displaced.ChildId = null;
            }
            // A material-child link is added if missing; clearing an assignment here never removes
            // a link.
            if (!context.MaterialChildren.Any(link => link.MaterialId == material && link.ChildId == child))
            {
                context.MaterialChildren.Add(new MaterialChildRow { MaterialId = material, ChildId = child.Value });
            }
        }
        // Passing a null child and false clears both the association and the ignore flag.
        row.ChildId = child; row.Ignored = ignored;
        context.SaveChanges(); transaction.Commit();
        return true;
    });

    public Task<FaceCounts> GetFaceCountsAsync(string revision)
    {
        System.ArgumentException.ThrowIfNullOrEmpty(revision);
        return Run<FaceCounts>(new FaceCountsQuery { revision = revision }.Compute);
    }

    public Task<IReadOnlyList<System.Guid>> GetFaceReviewQueueAsync()
        => Run<IReadOnlyList<System.Guid>>(CompiledQueries.Instance.ListMaterialIdsWithFaces);

    public Task<System.DateTimeOffset?> GetAutomaticFacesSinceAsync() => Run(context =>
    {
        var value = context.Workspace.AsNoTracking().Select(row => row.AutomaticFacesSince).Single();
        // Null means no value is set; otherwise the stored Unix milliseconds become a UTC
        // DateTimeOffset.
        return value is null ? (System.DateTimeOffset?)null : System.DateTimeOffset.FromUnixTimeMilliseconds(value.Value);
    });
}
