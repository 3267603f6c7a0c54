/*
 * Offers blocking versions of the material query, the tag list and tagging, each opening its own
 * WorkspaceDbContext from _connectionString and disposing it when the method returns. The query
 * applies the same filters in the same order as the task-based query and returns the matching rows
 * together with the counts. Tagging checks that every tag and child id exists, then adds only the
 * missing material links in one SaveChanges.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using RazvojnaMapa.Application.Children;
using RazvojnaMapa.Application.Documentation;

// The materials collection: a searchable catalogue of everything the user
// brought into this workspace, each with the children and tags they gave it.
// Library reads rows instead of walking files.
namespace RazvojnaMapa.Infrastructure.Workspaces;

public sealed partial class WorkspaceStore
{
    /// <summary>The rows and the counts come back in ONE result, read from
    /// the same database context.</summary>
    public MaterialResult Materials(MaterialQuery query)
    {
        // This context is used directly, not through Run, and lives only for this call.
        using var context = new WorkspaceDbContext(_connectionString);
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
        // At most eight distinct normalised words are used, and a row must contain every one of
        // them in its SearchKey; "ana park" adds two substring conditions.
        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            // Every word must match: a phrase, or a person and an event
            // together, narrows rather than guessing what the join meant.
            foreach (var word in UnicodeText.Key(query.Search).Split(' ', StringSplitOptions.RemoveEmptyEntries).Distinct().Take(8))
                rows = rows.Where(row => row.SearchKey.Contains(word));
        }
        if (query.Compositions.Count > 0) rows = WithComposition(context, rows, query.Compositions);
        var children = query.Children.Distinct().ToList();
        var tags = query.Tags.Distinct().ToList();
        // Under TagMatch.All every listed child and tag must be present; otherwise one match among
        // them is enough.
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
        // Ordering by date, then creation time, then id keeps rows with equal dates in a
        // repeatable order.
        var page = rows
            .OrderByDescending(row => row.Date).ThenByDescending(row => row.CreatedAt).ThenBy(row => row.Id)
            .Select(row => new { row.Id, row.Kind, row.FileName, row.Size, row.Date, row.CreatedAt, row.NewSince, Preview = row.Text == null ? null : row.Text.Substring(0, PreviewLength) })
            .ToList();
        // Links for the whole table are loaded into lookups, and a material without links reads as
        // an empty list.
        var childLinks = context.MaterialChildren.AsNoTracking().ToLookup(row => row.MaterialId, row => row.ChildId);
        var tagLinks = context.MaterialTags.AsNoTracking().ToLookup(row => row.MaterialId, row => row.TagId);
        // The face assessments are a single grouping pass, attached per row.
        var faces = FaceTotals(context);
        var compositions = Compositions(context);
        // Materials with no face or composition entry receive the tuple defaults from
        // GetValueOrDefault.
        return new MaterialResult(
            page.Select(row => new MaterialSummary(row.Id, row.Kind, row.FileName, row.Size, row.Preview ?? "", row.Date, DateTimeOffset.FromUnixTimeMilliseconds(row.CreatedAt), row.NewSince is not null, childLinks[row.Id].ToList(), tagLinks[row.Id].ToList())
            {
                Faces = faces.GetValueOrDefault(row.Id).Assessed,
                PendingFaces = faces.GetValueOrDefault(row.Id).Pending,
                Composition = compositions.GetValueOrDefault(row.Id).Composition,
                People = compositions.GetValueOrDefault(row.Id).People,
                CompositionIsManual = compositions.GetValueOrDefault(row.Id).IsManual
            }).ToList(),
            Counts(context));
    }

    public IReadOnlyList<MaterialTag> Tags()
    {
        using var context = new WorkspaceDbContext(_connectionString);
        var counts = context.MaterialTags.GroupBy(row => row.TagId).ToDictionary(group => group.Key, group => group.Count());
        // Tags are listed by Position, with Name breaking ties, and unused tags report a count of
        // 0.
        return context.Tags.AsNoTracking()
            .OrderBy(row => row.Position).ThenBy(row => row.Name)
            .AsEnumerable()
            .Select(row => new MaterialTag(row.Id, row.Name, counts.GetValueOrDefault(row.Id)))
            .ToList();
    }

    public void Tag(IReadOnlyCollection<Guid> materials, IReadOnlyCollection<Guid> tags, IReadOnlyCollection<Guid> children)
    {
        using var context = new WorkspaceDbContext(_connectionString);
        var materialIds = materials.Distinct().ToList();
        var tagIds = tags.Distinct().ToList();
        var childIds = children.Distinct().ToList();
        // Tags and children must already be registered — an id that doesn't
        // name a registered one is no tag, and a foreign key must not be the
        // thing that mentions that.
        if (context.Tags.Count(tag => tagIds.Contains(tag.Id)) != tagIds.Count) throw new ArgumentException("Unknown tag.");
        if (context.Children.Count(child => childIds.Contains(child.Id)) != childIds.Count) throw new ArgumentException("Unknown child.");
        // Material ids with no row are left out, so they receive no links and raise no error.
        var existing = context.Materials.Where(row => materialIds.Contains(row.Id)).Select(row => row.Id).ToList();
        // Existing pairs are read first so that a repeated call adds no duplicate link rows.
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
        // All new tag and child links are written together in this single SaveChanges.
        context.SaveChanges();
    }
}
