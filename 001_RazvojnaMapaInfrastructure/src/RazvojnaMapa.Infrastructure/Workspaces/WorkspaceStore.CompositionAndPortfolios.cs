/*
 * Stores photo face-composition choices and portfolio documents for a workspace through
 * WorkspaceDbContext, with each public method doing its work inside Run. A photo's effective
 * composition is its manual override when one is set and its detected value otherwise, and the
 * private helpers build lookups and query filters on that rule. A portfolio is saved as serialized
 * JSON, with summary columns copied out for listing and PortfolioMediaRow links naming every media
 * hash it references. Media bytes are read and written through Media, and deleting a portfolio is
 * followed by TryCleanFiles.
 */
using Microsoft.EntityFrameworkCore;
using RazvojnaMapa.Application.Documentation;
using RazvojnaMapa.Application.Portfolios;

namespace RazvojnaMapa.Infrastructure.Workspaces;

public sealed partial class WorkspaceStore : IMaterialLibrary, IIncomingCaptureStore, IFaceRegions, IPortfolioStore,
    IDisposable
{
    /// <summary>
    /// Enabling keeps an existing AutomaticFacesSince, so enabling twice does not move the start
    /// time; disabling clears it. The stored millisecond value is returned as a DateTimeOffset, or
    /// null when disabled.
    /// </summary>
    public Task<DateTimeOffset?> SetAutomaticFacesAsync(bool enabled) => Run(context =>
    {
        // Single() requires exactly one workspace row and throws otherwise.
        var singleton = context.Workspace.Single();
        if (enabled && singleton.AutomaticFacesSince is null)
        {
            singleton.AutomaticFacesSince = _time.GetUtcNow().ToUnixTimeMilliseconds();
        }
        else if (!enabled)
        {
            singleton.AutomaticFacesSince = null;
        }

        context.SaveChanges();
        return singleton.AutomaticFacesSince is { } since
            ? (DateTimeOffset?)DateTimeOffset.FromUnixTimeMilliseconds(since)
            : null;
    });
    public Task SetCompositionAsync(IReadOnlyCollection<Guid> materials, PhotoComposition? manual)
    {
        ArgumentNullException.ThrowIfNull(materials);
        // A null manual value clears overrides; undefined enum values and NotAnalyzed are rejected
        // before any database work.
        if (manual is { } value && (!Enum.IsDefined(value) || value == PhotoComposition.NotAnalyzed))
        {
            throw new ArgumentException("Invalid photo composition.");
        }

        var list = materials.Distinct().ToList();
        return Run(context =>
        {
            // Only photo materials with a stored hash take part; other ids are skipped without
            // error.
            var photos = context.Materials.Where(row => list.Contains(row.Id) && row.Kind == MaterialKind.Photo && row.Hash != null)
                .Select(row => new { row.Id, row.Hash }).ToList();
            var analyses = context.FaceAnalyses.Where(row => list.Contains(row.MaterialId)).ToDictionary(row => row.MaterialId);
            foreach (var photo in photos)
            {
                // An existing analysis has its override set or cleared, while a new analysis row
                // is created only when there is a value to store, seeded with the photo hash.
                // Clearing an unanalysed photo therefore adds nothing.
                if (analyses.TryGetValue(photo.Id, out var row))
                {
                    row.CompositionOverride = manual;
                }
                else if (manual.HasValue)
                {
                    context.FaceAnalyses.Add(new FaceAnalysisRow { MaterialId = photo.Id, SourceHash = photo.Hash!, CompositionOverride = manual });
                }
            }
            context.SaveChanges();
            return true;
        });
    }

    /// <summary>
    /// Counts non-ignored faces per material, and Pending counts those with no ChildId yet. Three
    /// faces with one ignored and one assigned give (2, 1).
    /// </summary>
    private static Dictionary<Guid, (int Faces, int Pending)> FaceTotals(WorkspaceDbContext context) =>
        context.Faces.AsNoTracking().Where(row => !row.Ignored)
            .GroupBy(row => row.MaterialId)
            .Select(group => new
            {
                group.Key,
                Faces = group.Count(),
                Pending = group.Count(row => row.ChildId == null),
            })
            .ToDictionary(item => item.Key, item => (item.Faces, item.Pending));
    /// <summary>
    /// Maps each analysed material to its effective composition, its person count and whether a
    /// manual override decided the result.
    /// </summary>
    private static Dictionary<Guid, (PhotoComposition Composition, int PersonCount, bool ManualOverride)>
        Compositions(WorkspaceDbContext context) =>
        context.FaceAnalyses.AsNoTracking().Select(row => new
        {
            row.MaterialId,
            row.Composition,
            row.CompositionOverride,
            row.FaceCount,
            row.PersonCount,
        }).ToList().ToDictionary(
            row => row.MaterialId,
            row => (row.CompositionOverride ?? row.Composition, row.PersonCount, row.CompositionOverride is not null));

    /// <summary>
    /// Keeps only photos whose effective composition is in wanted. Including NotAnalyzed also keeps
    /// photos with no analysis row at all, and non-photo rows are always excluded.
    /// </summary>
    private static IQueryable<MaterialRow> WithComposition(
        WorkspaceDbContext context,
        IQueryable<MaterialRow> rows,
        IReadOnlyCollection<PhotoComposition> wanted)
    {
        var list = wanted.Distinct().ToList();
        var unanalysed = list.Contains(PhotoComposition.NotAnalyzed);
        return rows.Where(row => row.Kind == MaterialKind.Photo &&
            (context.FaceAnalyses.Any(analysis => analysis.MaterialId == row.Id &&
                list.Contains(analysis.CompositionOverride ?? analysis.Composition)) ||
             unanalysed && !context.FaceAnalyses.Any(analysis => analysis.MaterialId == row.Id)));
    }

    public IPortfolioStore Portfolios => this;
    /// <summary>
    /// A null childId lists every portfolio.
    /// </summary>
    public Task<IReadOnlyList<PortfolioSummary>> GetPortfoliosAsync(Guid? childId = null) =>
        Run<IReadOnlyList<PortfolioSummary>>(context =>
    {
        // AsEnumerable moves the ordering into memory. ThenBy on Id keeps the order stable when
        // modified times tie.
        return context.Portfolios.AsNoTracking()
            .Where(row => childId == null || row.ChildId == childId)
            .Select(row => new PortfolioSummary(row.Id, row.ChildId, row.Title, row.TemplateId,
                row.PageCount, row.IsDemonstration, row.CreatedUtc, row.ModifiedUtc))
            .AsEnumerable()
            .OrderByDescending(row => row.Modified)
            .ThenBy(row => row.Id)
            .ToList();
    });

    public Task<PortfolioDocument?> GetPortfolioAsync(Guid id) => Run(context =>
    {
        var content = context.Portfolios.AsNoTracking().Where(row => row.Id == id)
            .Select(row => row.Content).SingleOrDefault();
        // An unknown id yields null rather than an exception.
        return content is null ? null : PortfolioJson.Deserialize(content);
    });
    /// <summary>
    /// With no retained list, only the hashes the document itself references stay linked.
    /// </summary>
    public Task SavePortfolioAsync(PortfolioDocument document) => SavePortfolioAsync(document, null);
    public Task<string> ImportDocumentMediaAsync(Guid portfolioId, string path, CancellationToken token = default)
    {
        return Run(context =>
        {
            // Copies the file into media storage, limited to MaxDocumentMediaBytes, and returns
            // its content hash.
            var (hash, _) = Media.Import(new CaptureFile(
                Path.GetFileName(path), MaterialKind.Photo, () => File.OpenRead(path)),
                MaxDocumentMediaBytes, token);
            // The link is added only for an existing portfolio that is not already linked to this
            // hash. The hash is returned in every case.
            if (context.Portfolios.Any(row => row.Id == portfolioId) &&
                !context.PortfolioMedia.Any(row => row.PortfolioId == portfolioId && row.Hash == hash))
            {
                context.PortfolioMedia.Add(new PortfolioMediaRow { PortfolioId = portfolioId, Hash = hash });
                context.SaveChanges();
            }

            return hash;
        });
    }
    public Task SavePortfolioAsync(PortfolioDocument document, IReadOnlyCollection<string>? retainedMedia)
    {
        return Run(context =>
        {
            ArgumentNullException.ThrowIfNull(document);
            var json = PortfolioJson.Serialize(document);
            if (json.Length > MaxPortfolioCharacters)
            {
                throw new InvalidOperationException("Portfolio document too large.");
            }

            // Deserializing the freshly serialized JSON checks that it reads back before anything
            // is written, and any exception aborts the save with no changes.
            PortfolioJson.Deserialize(json);
            var childId = document.Subject?.ChildId;
            // A subject child must exist in this workspace; a document without a subject is saved
            // with no child.
            if (childId is { } child &&
                !context.Children.Any(row => row.Id == child))
            {
                throw new InvalidOperationException("The child does not belong to this workspace.");
            }

            // Wraps the row update and the media-link changes so they commit together.
            using var transaction = context.Database.BeginTransaction();
            var row = context.Portfolios.Include(item => item.Media)
                .SingleOrDefault(item => item.Id == document.Id);
            if (row == null)
            {
                // CreatedUtc is set only on insert, so later saves keep the original creation
                // time.
                row = new PortfolioRow { Id = document.Id, CreatedUtc = document.Created };
                context.Portfolios.Add(row);
            }

            row.ChildId = childId;
            // Title is cut to 200 characters for the column, while the full title stays in
            // Content.
            row.Title = document.Title.Length > 200 ? document.Title[..200] : document.Title;
            row.TemplateId = document.Template?.Id;
            row.PageCount = document.Pages.Count;
            row.IsDemonstration = document.IsDemonstration;
            row.Schema = document.Schema;
            row.ModifiedUtc = document.Modified;
            row.Content = json;
            // Retained hashes are accepted only as 64 lowercase hex characters, and any others are
            // dropped silently.
            var hashes = document.MediaHashes().ToHashSet(StringComparer.Ordinal);
            if (retainedMedia != null)
            {
                foreach (var hash in retainedMedia.Where(hash =>
                    hash.Length == 64 && hash.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f')))
                {
                    hashes.Add(hash);
                }
            }

            // Syncs links to the hash set. Existing {a, b} with wanted {b, c} removes a and adds
            // c.
            row.Media.RemoveAll(media => !hashes.Contains(media.Hash));
            foreach (var hash in hashes.Where(hash =>
                         row.Media.All(media => media.Hash != hash)))
            {
                row.Media.Add(new PortfolioMediaRow { PortfolioId = row.Id, Hash = hash });
            }

            context.SaveChanges();
            // If anything throws before this point, disposing the uncommitted transaction discards
            // the changes.
            transaction.Commit();
            return true;
        });
    }

    public Task DeletePortfolioAsync(Guid id) => Run(context =>
    {
        try
        {
            // ExecuteDelete runs directly in the database and returns the number of rows removed.
            // The finally block runs TryCleanFiles even when the delete throws.
            return context.Portfolios.Where(row => row.Id == id).ExecuteDelete();
        }
        finally
        {
            TryCleanFiles(context);
        }
    });

    public Task<Stream?> OpenMediaAsync(string hash, CancellationToken token = default)
    {
        return Run<Stream?>(context =>
        {
            // A cancelled token yields null instead of an exception.
            if (token.IsCancellationRequested)
            {
                return null;
            }

            try
            {
                // A missing file or directory yields null, and other I/O errors propagate.
                return Media.Open(hash);
            }
            catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
            {
                return null;
            }
        });
    }

    public Task<IReadOnlyList<MediaInfo>> GetPhotoMediaAsync(IReadOnlyCollection<Guid> materials) =>
        Run<IReadOnlyList<MediaInfo>>(context =>
    {
        // Returns one entry per distinct qualifying photo, each with pixel dimensions from
        // PixelSize. Ids that are not hashed photos are left out.
        var ids = materials.Distinct().ToList();
        var rows = context.Materials.AsNoTracking()
            .Where(row => ids.Contains(row.Id) && row.Kind == MaterialKind.Photo && row.Hash != null)
            .Select(row => new { row.Id, row.Hash })
            .ToList();
        var result = new List<MediaInfo>();
        foreach (var row in rows)
        {
            var (width, height) = PixelSize(row.Hash!);
            result.Add(new MediaInfo(row.Id, row.Hash!, width, height));
        }

        return result;
    });

    public Task<ImageSource?> GetPortraitSourceAsync(Guid childId) => Run(context =>
    {
        // SingleOrDefault throws if a child has more than one portrait row. A child without a
        // portrait yields null.
        var hash = context.Portraits.AsNoTracking().Where(row => row.ChildId == childId)
            .Select(row => row.Hash).SingleOrDefault();
        if (hash is null)
        {
            return null;
        }

        var (width, height) = PixelSize(hash);
        return new ImageSource(ImageSourceKind.Media, hash, PixelWidth: width, PixelHeight: height);
    });
}
