/*
 * Handles portfolios for the workspace store. It lists portfolio summaries, saves a portfolio
 * document as a database row holding its JSON and the set of media hashes it references, and looks
 * up the hash and pixel size of photo materials. Each operation passes WorkspaceDbContext.Create
 * and a lambda to InitializationGate.Use, and the database work happens inside that lambda.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using RazvojnaMapa.Application.Documentation;
using RazvojnaMapa.Application.Portfolios;

namespace RazvojnaMapa.Infrastructure.Workspaces;

public sealed partial class WorkspaceStore :
    IMaterialLibrary,
    IIncomingCaptureStore,
    IFaceRegions,
    IPortfolioStore,
    IDisposable
{
    public IReadOnlyList<PortfolioSummary> ListPortfolios(Guid? childId = null)
    {
        return InitializationGate.Use(WorkspaceDbContext.Create, context =>
            context.Portfolios.AsNoTracking()
                .Where(row => childId == null || row.ChildId == childId)
                .Select(row => new PortfolioSummary(row.Id, row.ChildId, row.Title, row.TemplateId,
                    row.PageCount, row.IsDemonstration, row.CreatedUtc, row.ModifiedUtc))
                .AsEnumerable()
                .OrderByDescending(row => row.ModifiedUtc)
                .ThenBy(row => row.Id)
                .ToList());
    }

    public bool SavePortfolio(PortfolioDocument document, IReadOnlyCollection<string>? retainedMedia = null)
    {
        return InitializationGate.Use(WorkspaceDbContext.Create, context =>
        {
            ArgumentNullException.ThrowIfNull(document);
            var json = PortfolioJson.Serialize(document);
            if (json.Length > MaxPortfolioCharacters)
            {
                throw new InvalidOperationException("Portfolio document too large.");
            }

            // The parsed result is discarded, so this call matters only for any exception it
            // raises before the database is touched.
            PortfolioJson.Deserialize(json);
            var childId = document.Subject?.ChildId;
            // A portfolio without a child is saved unattached. One naming a child must reference a
            // child row in this workspace.
            if (childId is { } child &&
                !context.Children.Any(row => row.Id == child))
            {
                throw new InvalidOperationException("The child does not belong to this workspace.");
            }

            // The transaction keeps the portfolio row and its media rows from being committed
            // separately.
            using var transaction = context.Database.BeginTransaction();
            var row = context.Portfolios.Include(item => item.Media)
                .SingleOrDefault(item => item.Id == document.Id);
            if (row == null)
            {
                // CreatedUtc is set only when the row is first created, so later saves keep the
                // original value.
                row = new PortfolioRow { Id = document.Id, CreatedUtc = document.Created };
                context.Portfolios.Add(row);
            }

            row.ChildId = childId;
            row.Title = document.Title.Length > 200 ? document.Title[..200] : document.Title;
            row.TemplateId = document.Template?.Id;
            row.PageCount = document.Pages.Count;
            row.IsDemonstration = document.IsDemonstration;
            row.Schema = document.Schema;
            row.ModifiedUtc = document.Modified;
            row.Content = json;
            var hashes = document.MediaHashes().ToHashSet(StringComparer.Ordinal);
            if (retainedMedia != null)
            {
                // Extra hashes are kept only if they are exactly 64 characters of 0-9 or uppercase
                // A-F. Lowercase or malformed values are silently dropped.
                foreach (var hash in retainedMedia.Where(hash =>
                    hash.Length == 64 && hash.All(character => character is >= '0' and <= '9' or >= 'A' and <= 'F')))
                {
                    hashes.Add(hash);
                }
            }

            // Brings the stored media rows in line with the hash set. For example, stored {H1, H2}
            // with set {H2, H3} removes H1 and adds H3.
            row.Media.RemoveAll(media => !hashes.Contains(media.Hash));
            foreach (var hash in hashes.Where(hash =>
                         row.Media.All(media => media.Hash != hash)))
            {
                row.Media.Add(new PortfolioMediaRow { PortfolioId = row.Id, Hash = hash });
            }

            context.SaveChanges();
            transaction.Commit();
            return true;
        });
    }

    public IReadOnlyList<MediaInfo> PortfolioMedia(IReadOnlyCollection<Guid> materials)
    {
        return InitializationGate.Use(WorkspaceDbContext.Create, context =>
        {
            // Only photo materials that have a hash are returned. Unknown or non-photo ids are
            // skipped, so the result can be shorter than the input.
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
    }
}
