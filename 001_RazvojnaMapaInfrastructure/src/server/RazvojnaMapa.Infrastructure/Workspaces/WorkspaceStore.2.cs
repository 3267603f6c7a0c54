using Microsoft.EntityFrameworkCore;
using RazvojnaMapa.Application.Documentation;
using RazvojnaMapa.Application.Portfolios;

namespace RazvojnaMapa.Infrastructure.Workspaces;

public sealed partial class WorkspaceStore : IMaterialLibrary, IIncomingCaptureStore, IFaceRegions, IPortfolioStore,
    IDisposable
{
    public Task<DateTimeOffset?> SetAutomaticFacesAsync(bool enabled) => Run(context =>
    {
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
        if (manual is { } value && (!Enum.IsDefined(value) || value == PhotoComposition.Unanalysed))
        {
            throw new ArgumentException("Invalid photo composition.");
        }

        var list = materials.Distinct().ToList();
        return Run(context =>
        {
            if (list.Count == 0)
            {
                return true;
            }

            var now = _time.GetUtcNow().ToUnixTimeMilliseconds();
            var rows = context.Materials.Where(row => list.Contains(row.Id)).ToList();
            var existing = context.FaceAnalyses.Where(row => list.Contains(row.MaterialId))
                .ToDictionary(row => row.MaterialId);
            foreach (var material in rows)
            {
                if (existing.TryGetValue(material.Id, out var row))
                {
                    row.Composition = manual ?? PhotoComposition.Unanalysed;
                    row.CompositionOverride = manual;
                    row.Score = manual is null ? row.Score : 1;
                    row.Automatic = manual is null;
                    UpdateOrigin(material, row.Composition, row.FaceCount, row.PersonCount, row.AnalysedAt,
                        row.CompositionOverride);
                }
                else
                {
                    var added = new FaceAnalysisRow
                    {
                        MaterialId = material.Id,
                        Composition = manual ?? PhotoComposition.Unanalysed,
                        CompositionOverride = manual,
                        Score = manual is null ? 0 : 1,
                        Automatic = manual is null,
                        AnalysedAt = now,
                    };
                    context.FaceAnalyses.Add(added);
                    UpdateOrigin(material, added.Composition, added.FaceCount, added.PersonCount, added.AnalysedAt,
                        added.CompositionOverride);
                }
                material.UpdatedAt = now;
            }

            context.SaveChanges();
            return true;
        });
    }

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
            row => (row.Composition, row.PersonCount, row.CompositionOverride is not null));

    private static IQueryable<MaterialRow> WithComposition(
        WorkspaceDbContext context,
        IQueryable<MaterialRow> rows,
        IReadOnlyCollection<PhotoComposition> wanted)
    {
        var list = wanted.Distinct().ToList();
        var unanalysed = list.Contains(PhotoComposition.Unanalysed);
        return rows.Where(row => row.Kind == MaterialKind.Photo &&
            (context.FaceAnalyses.Any(analysis => analysis.MaterialId == row.Id &&
                list.Contains(analysis.CompositionOverride ?? analysis.Composition)) ||
             unanalysed && !context.FaceAnalyses.Any(analysis => analysis.MaterialId == row.Id)));
    }

    public IPortfolioStore Portfolios => this;
    public Task<IReadOnlyList<PortfolioSummary>> GetPortfoliosAsync(Guid? childId) =>
        Run<IReadOnlyList<PortfolioSummary>>(context =>
    {
        return context.Portfolios.AsNoTracking()
            .Where(row => childId == null || row.OwnerChildId == childId)
            .OrderByDescending(row => row.RightsAccepted).ThenByDescending(row => row.CreatedAt)
            .Select(row => new PortfolioSummary(row.Id, row.OwnerChildId, row.Name,
                row.CreatedAt, row.RightsAccepted))
            .ToList();
    });

    public Task<PortfolioDocument?> GetPortfolioAsync(Guid id) => Run(context =>
    {
        var content = context.Portfolios.AsNoTracking().Where(row => row.Id == id)
            .Select(row => row.Content).SingleOrDefault();
        return content is null ? null : PortfolioJson.Deserialize(content);
    });
    public Task SavePortfolioAsync(PortfolioDocument document) => SavePortfolioAsync(document, null);
    public Task<string> ImportDocumentMediaAsync(Guid portfolioId, string path, CancellationToken token)
    {
        return Run(context =>
        {
            var staged = Media.Import(new CaptureFile(
                Path.GetFileName(path), MaterialKind.Photo, () => File.OpenRead(path)),
                MaxDocumentMediaBytes, token);
            var hash = staged.Item1;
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
            var now = _time.GetUtcNow().ToUnixTimeMilliseconds();
            var content = PortfolioJson.Serialize(document);
            var row = context.Portfolios.SingleOrDefault(item => item.Id == document.Id);
            var owner = context.Children.Where(child => child.Id == document.OwnerChildId)
                .Select(child => child.Active).SingleOrDefault();
            if (!owner)
            {
                throw new InvalidOperationException("Portfolio owner does not exist.");
            }
            if (row is null)
            {
                context.Portfolios.Add(new PortfolioRow
                {
                    Id = document.Id,
                    OwnerChildId = document.OwnerChildId,
                    Name = document.Name,
                    Content = content,
                    CreatedAt = now,
                    RightsAccepted = document.RightsBasis is not null,
                });
            }
            else
            {
                row.OwnerChildId = document.OwnerChildId;
                row.Name = document.Name;
                row.Content = content;
                row.RightsAccepted = document.RightsBasis is not null;
                if (retainedMedia is not null)
                {
                    var retained = retainedMedia.ToHashSet(StringComparer.OrdinalIgnoreCase);
                    context.PortfolioMedia.Where(image =>
                            image.PortfolioId == document.Id && !retained.Contains(image.Hash))
                        .ExecuteDelete();
                }
            }

            context.SaveChanges();
            return true;
        });
    }

    public Task DeletePortfolioAsync(Guid id) => Run(context =>
    {
        try
        {
            return context.Portfolios.Where(row => row.Id == id).ExecuteDelete();
        }
        finally
        {
            TryCleanFiles(context);
        }
    });

    public Task<Stream?> OpenMediaAsync(string hash, CancellationToken token)
    {
        return Run(context =>
        {
            if (token.IsCancellationRequested)
            {
                return null;
            }

            try
            {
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
        var ids = materials.Distinct().ToList();
        return context.Materials.AsNoTracking()
            .Where(row => row.Kind == MaterialKind.Photo && ids.Contains(row.Id))
            .Select(row => new MediaInfo(row.Id, row.Hash, row.OriginalName))
            .ToList();
    });

    public Task<ImageSource?> GetPortraitSourceAsync(Guid childId) => Run(context =>
    {
        var hash = context.Portraits.AsNoTracking().Where(row => row.ChildId == childId)
            .Select(row => row.Hash).SingleOrDefault();
        if (hash is null)
        {
            return null;
        }

        var (width, height) = PixelSize(hash);
        return new ImageSource(ImageSourceKind.Media, hash, MediaWidth: width, MediaHeight: height);
    });
}
