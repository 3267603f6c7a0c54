/*
 * Each class holds its inputs as fields set by the caller and does its work against a
 * WorkspaceDbContext that is passed in. The tasks are toggling keep-new, listing photos that still
 * need face analysis for a revision, saving an analysis while carrying reviewed faces over, and
 * counting faces. Pending(context, revision) is shared by the listing and the counting. The
 * store's TimeProvider supplies every timestamp.
 */
using Microsoft.EntityFrameworkCore;
using RazvojnaMapa.Application.Documentation;

namespace RazvojnaMapa.Infrastructure.Workspaces;

// The operations that the keep-new and face methods hand to Run(...), each with its arguments.
public sealed partial class WorkspaceStore
{
    private sealed class KeepNewUpdate
    {
        public bool Keep;
        public WorkspaceStore Store = null!;

        /// <summary>
        /// ExecuteUpdate runs as its own bulk statement immediately, before and apart from the
        /// SaveChanges that stores the new flag.
        /// </summary>
        public bool Apply(WorkspaceDbContext context)
        {
            var workspace = context.Workspace.Single();
            // Only a change from on to off restamps materials; turning the flag on, or setting off
            // when it is already off, changes no NewSince.
            if (!Keep && workspace.KeepNewUntilCleared)
            {
                var now = Store._time.GetUtcNow().ToUnixTimeMilliseconds();
                context.Materials.Where(item => item.NewSince != null)
                    .ExecuteUpdate(set => set.SetProperty(item => item.NewSince, now));
            }
            workspace.KeepNewUntilCleared = Keep;
            context.SaveChanges();
            return true;
        }
    }

    private sealed class FaceWorkQuery
    {
        public string revision = "";
        public DateTimeOffset? importedSince;
        public List<Guid>? MaterialIds;

        /// <summary>
        /// The optional filters narrow Pending. The result is ordered by newest Date, then newest
        /// CreatedAt, with Id as a tie-breaker so the order is stable. Hash! assumes every pending
        /// row has a hash.
        /// </summary>
        public IReadOnlyList<FaceWorkItem> QueryWorkItems(WorkspaceDbContext context)
        {
            var rows = Pending(context, revision);
            if (MaterialIds != null)
            {
                var list = MaterialIds;
                // An empty MaterialIds list matches nothing, while a null list applies no filter.
                rows = rows.Where(row => list.Contains(row.Id));
            }
            if (importedSince is { } since)
            {
                // The comparison is inclusive and uses CreatedAt's Unix milliseconds.
                var start = since.ToUnixTimeMilliseconds();
                rows = rows.Where(row => row.CreatedAt >= start);
            }
            return rows.OrderByDescending(row => row.Date).ThenByDescending(row => row.CreatedAt).ThenBy(row => row.Id)
                .Select(row => new FaceWorkItem(row.Id, row.Hash!)).ToList();
        }
    }

    private sealed class FaceAnalysisSaver
    {
        public FaceWorkItem Item = null!;
        public string revision = "";
        public WorkspaceStore Store = null!;
        public PhotoDetectionResult result = null!;
        public FaceAnalysisState state;

        /// <summary>
        /// Returns false when the material is no longer a photo with the analysed hash (deleted or
        /// replaced), so a stale result is dropped.
        /// </summary>
        public bool Save(WorkspaceDbContext context)
        {
            if (!context.Materials.Any(row => row.Id == Item.MaterialId && row.Kind == MaterialKind.Photo && row.Hash == Item.Hash))
            {
                return false;
            }
            using var transaction = context.Database.BeginTransaction();
            var analysis = context.FaceAnalyses.SingleOrDefault(row => row.MaterialId == Item.MaterialId);
            // Faces already reviewed (assigned to a child or ignored) are read untracked before
            // the delete, so their decisions can be matched to the new boxes.
            var old = context.Faces.AsNoTracking()
                .Where(row => row.MaterialId == Item.MaterialId && (row.ChildId != null || row.Ignored)).ToList();
            // An Unavailable result never overwrites an analysis in another state. Returning here
            // disposes the transaction uncommitted and leaves the stored faces untouched.
            if (state == FaceAnalysisState.Unavailable && analysis is { State: not FaceAnalysisState.Unavailable })
            {
                return true;
            }
            // ExecuteDelete runs at once inside the transaction and removes every face of the
            // material, including unreviewed ones.
            context.Faces.Where(row => row.MaterialId == Item.MaterialId).ExecuteDelete();
            if (analysis == null)
            {
                analysis = new FaceAnalysisRow { MaterialId = Item.MaterialId };
                context.FaceAnalyses.Add(analysis);
            }
            analysis.SourceHash = Item.Hash;
            analysis.Revision = revision;
            analysis.State = state;
            analysis.AnalyzedAt = Store._time.GetUtcNow().ToUnixTimeMilliseconds();
            analysis.FaceCount = result.Faces.Count;
            analysis.PersonCount = result.Persons.Count;
            analysis.Composition = PhotoCompositionRules.Derive(state, result.Faces.Count, result.Persons.Count);
            // Ordinals follow the detector's order: 0, 1, 2 and so on.
            var ordinal = 0;
            foreach (var box in result.Faces)
            {
                var row = new FaceRow
                {
                    Id = Guid.NewGuid(),
                    MaterialId = Item.MaterialId,
                    Ordinal = ordinal++,
                    X = box.X,
                    Y = box.Y,
                    Width = box.Width,
                    Height = box.Height,
                    Confidence = box.Confidence
                };
                // Each box takes the reviewed face with the largest overlap at or above the
                // threshold. Removing that face stops it from being reused: if old face A overlaps
                // box 1 by 0.8 and box 2 by 0.6, both above the threshold, box 1 takes A and box 2
                // gets nothing from it.
                var restored = old.Select(old => (old, Overlap: Overlap(old, box))).Where(pair => pair.Overlap >= ReviewCarryOverOverlap).OrderByDescending(pair => pair.Overlap).Select(pair => pair.old).FirstOrDefault();
                if (restored != null)
                {
                    row.ChildId = restored.ChildId;
                    row.Ignored = restored.Ignored;
                    old.Remove(restored);
                }
                context.Faces.Add(row);
            }
            // The delete and the new rows commit together; without Commit, disposing the
            // transaction rolls both back.
            context.SaveChanges();
            transaction.Commit();
            return true;
        }
    }

    private sealed class FaceCountsQuery
    {
        public string revision = "";

        /// <summary>
        /// Counts photos with a stored file and pending photos. It also counts unreviewed faces and
        /// the distinct photos that hold them. Outdated counts pending photos that already have an
        /// analysis in state Faces, NoFaces or Failed.
        /// </summary>
        public FaceCounts Compute(WorkspaceDbContext context)
        {
            var photos = context.Materials.Count(row => row.Kind == MaterialKind.Photo && row.Hash != null);
            var pending = Pending(context, revision).Count();
            // This query is executed twice: once for the face count and once for the distinct
            // materials.
            var faces = context.Faces.Where(row => row.ChildId == null && !row.Ignored);
            var outdated = Pending(context, revision).Count(row =>
                            context.FaceAnalyses.Any(analysis => analysis.MaterialId == row.Id &&
                                (analysis.State == FaceAnalysisState.Faces || analysis.State == FaceAnalysisState.NoFaces || analysis.State == FaceAnalysisState.Failed)));
            return new FaceCounts(photos, pending, faces.Count(), faces.Select(row => row.MaterialId).Distinct().Count()) { Outdated = outdated };
        }
    }

    private sealed class CompiledQueries
    {
        /// <summary>
        /// The compiled delegate is static, so EF translates the query once and reuses it on every
        /// call through Instance.
        /// </summary>
        public static readonly CompiledQueries Instance = new();

        // The photos with faces that still wait for a decision, newest first.
        private static readonly Func<WorkspaceDbContext, IEnumerable<Guid>> MaterialIdsWithFaces = EF.CompileQuery(
            (WorkspaceDbContext context) => context.Materials.AsNoTracking()
                .Where(row => context.Faces.Any(face => face.MaterialId == row.Id && face.ChildId == null && !face.Ignored))
                .OrderByDescending(row => row.Date).ThenByDescending(row => row.CreatedAt).ThenBy(row => row.Id)
                .Select(row => row.Id));

        /// <summary>
        /// ToList runs the query right away and returns a finished list.
        /// </summary>
        public IReadOnlyList<Guid> ListMaterialIdsWithFaces(WorkspaceDbContext context) => MaterialIdsWithFaces(context).ToList();
    }
}
