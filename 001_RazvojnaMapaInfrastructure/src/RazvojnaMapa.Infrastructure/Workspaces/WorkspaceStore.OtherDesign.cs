/*
 * Stores face-analysis results and new-photo markers for workspace photos, with each method
 * running its queries inside a _db.Query callback on the EF Core context. PendingFacePhotosAsync
 * hands out work items that pair a photo id with its hash, and detector output comes back through
 * ReplaceFaceRegionsAsync. That method writes only if the hash still matches, replaces the photo's
 * face rows, and moves child assignments or ignore flags onto new boxes that overlap the old ones.
 * Manual composition overrides can be set per photo, and unsetting them also requeues analysis.
 */
using Microsoft.EntityFrameworkCore;
using RazvojnaMapa.Application.AssistedLabels;
using RazvojnaMapa.Application.Chapters;
using RazvojnaMapa.Application.Documentation;
using RazvojnaMapa.Application.Events;
using RazvojnaMapa.Application.Portfolios;

namespace RazvojnaMapa.Infrastructure.Workspaces;

public sealed partial class WorkspaceStore : IMaterialLibrary, IIncomingCaptureStore, IFaceRegions, IPortfolioStore, IDisposable
{
    public async Task<FaceCounts> GetNewFaceCountAsync(CancellationToken cancellationToken)
    {
        // The model id is read once, before the query, so the pending and outdated counts both use
        // the same revision.
        var revision = Embedder.ModelId;
        return await _db.Query(context =>
        {
            var photos = context.Materials.Count(row => row.Kind == MaterialKind.Photo && row.Hash != null);
            var pending = Pending(context, revision).Count();
            var faces = context.Faces.Where(row => row.ChildId == null && !row.Ignored);
            // Outdated counts photos that are still pending but already have an analysis row in
            // the Complete, NoHuman or Failed state.
            var outdated = Pending(context, revision).Count(row =>
                            context.FaceAnalyses.Any(analysis => analysis.MaterialId == row.Id &&
                                (analysis.State == FaceAnalysisState.Complete || analysis.State == FaceAnalysisState.NoHuman || analysis.State == FaceAnalysisState.Failed)));
            // The last count is the number of distinct photos that hold at least one unassigned,
            // non-ignored face.
            return new FaceCounts(photos, pending, faces.Count(), faces.Select(row => row.MaterialId).Distinct().Count()) { Outdated = outdated };
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A null ids clears the marker on every photo, while an empty collection matches no rows.
    /// ExecuteUpdate runs in the database at once and bypasses the change tracker.
    /// </summary>
    public async Task MarkNewPhotosSeenAsync(IReadOnlyCollection<Guid>? ids, CancellationToken cancellationToken)
    {
        await _db.Query(context =>
        {
            var query = context.Materials.Where(row => row.NewSince != null);
            if (ids != null)
            {
                var list = ids.Distinct().ToList();
                query = query.Where(row => list.Contains(row.Id));
            }
            return query.ExecuteUpdate(set => set.SetProperty(row => row.NewSince, (long?)null));
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null if the request is cancelled before or after the lookup, or if no photo with
    /// this id exists. A photo row without a hash throws IOException instead.
    /// </summary>
    public async Task<Stream?> OpenNewPhotoAsync(Guid id, CancellationToken cancellationToken)
    {
        return await _db.Query(context =>
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return null;
            }
            var item = context.Materials.AsNoTracking()
                .Where(item => item.Id == id && item.Kind == MaterialKind.Photo)
                .Select(item => new { item.Hash, item.Size })
                .SingleOrDefault();
            if (item == null || cancellationToken.IsCancellationRequested)
            {
                return null;
            }
            if (item.Hash == null)
            {
                throw new IOException("Managed image identifier is missing.");
            }
            return Media.OpenImage(item.Hash, item.Size);
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Turning the flag off while it is on restamps every photo that is still marked new with the
    /// current Unix time in milliseconds. Other combinations only store the flag. The restamp runs
    /// immediately and is not in a transaction with the flag save. The result is always true.
    /// </summary>
    public async Task<bool> SetNewPhotosSeenUntilClearedAsync(bool keep, CancellationToken cancellationToken)
    {
        return await _db.Query(context =>
        {
            var workspace = context.Workspace.Single();
            if (!keep && workspace.KeepNewUntilCleared)
            {
                var now = _time.GetUtcNow().ToUnixTimeMilliseconds();
                context.Materials.Where(item => item.NewSince != null)
                    .ExecuteUpdate(set => set.SetProperty(item => item.NewSince, now));
            }
            workspace.KeepNewUntilCleared = keep;
            context.SaveChanges();
            return true;
        }, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<FaceWorkItem>> PendingFacePhotosAsync(IReadOnlyCollection<Guid>? ids, DateTimeOffset? importedSince, CancellationToken cancellationToken)
    {
        var revision = Embedder.ModelId;
        // Ids are de-duplicated outside the query so the Contains filter gets a plain list.
        var list = ids?.Distinct().ToList();
        return await _db.Query(context =>
        {
            var rows = Pending(context, revision);
            if (list != null)
            {
                rows = rows.Where(row => list.Contains(row.Id));
            }
            if (importedSince is { } since)
            {
                // The cutoff is inclusive and compares Unix milliseconds, so 1970-01-01T00:00:01Z
                // becomes 1000 and keeps rows with CreatedAt 1000 or greater.
                var start = since.ToUnixTimeMilliseconds();
                rows = rows.Where(row => row.CreatedAt >= start);
            }
            // Newest Date comes first, then newest CreatedAt, with Id ascending as a stable
            // tie-break.
            return rows.OrderByDescending(row => row.Date).ThenByDescending(row => row.CreatedAt).ThenBy(row => row.Id)
                .Select(row => new FaceWorkItem(row.Id, row.Hash!)).ToList();
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns false without writing if the material is gone, is not a photo, or now has a
    /// different hash than the work item.
    /// </summary>
    public async Task<bool> ReplaceFaceRegionsAsync(FaceWorkItem item, FaceAnalysisState state, PhotoDetectionResult result, string revision, CancellationToken cancellationToken)
    {
        return await _db.Query(context =>
        {
            if (!context.Materials.Any(row => row.Id == item.MaterialId && row.Kind == MaterialKind.Photo && row.Hash == item.Hash))
            {
                return false;
            }
            using var transaction = context.Database.BeginTransaction();
            var analysis = context.FaceAnalyses.SingleOrDefault(row => row.MaterialId == item.MaterialId);
            // The assigned or ignored faces are read untracked before the bulk delete, so they
            // survive only in memory as candidates to restore.
            var old = context.Faces.AsNoTracking()
                .Where(row => row.MaterialId == item.MaterialId && (row.ChildId != null || row.Ignored)).ToList();
            // A Cancelled result never overwrites an existing analysis in another state. It
            // returns true and leaves the transaction uncommitted. With no analysis row yet, the
            // cancellation is recorded.
            if (state == FaceAnalysisState.Cancelled && analysis is { State: not FaceAnalysisState.Cancelled })
            {
                return true;
            }
            context.Faces.Where(row => row.MaterialId == item.MaterialId).ExecuteDelete();
            if (analysis == null)
            {
                analysis = new FaceAnalysisRow { MaterialId = item.MaterialId };
                context.FaceAnalyses.Add(analysis);
            }
            analysis.SourceHash = item.Hash;
            analysis.Revision = revision;
            analysis.State = state;
            analysis.AnalyzedAt = _time.GetUtcNow().ToUnixTimeMilliseconds();
            analysis.FaceCount = result.Faces.Count;
            analysis.PersonCount = result.Persons.Count;
            analysis.Composition = PhotoCompositionRules.Derive(state, result.Faces.Count, result.Persons.Count);
            // Ordinals follow the detector's box order, starting at 0.
            var ordinal = 0;
            foreach (var box in result.Faces)
            {
                var row = new FaceRow
                {
                    Id = Guid.NewGuid(),
                    MaterialId = item.MaterialId,
                    Ordinal = ordinal++,
                    X = box.X,
                    Y = box.Y,
                    Width = box.Width,
                    Height = box.Height,
                    Confidence = box.Confidence
                };
                // The best old face with an overlap of at least .5 is chosen, then removed so it
                // transfers only once. Boxes claim faces in order: if an old face overlaps box A
                // at .7 and box B at .9, A comes first and takes it.
                var restored = old.Select(old => (old, Overlap: Overlap(old, box))).Where(pair => pair.Overlap >= .5f).OrderByDescending(pair => pair.Overlap).Select(pair => pair.old).FirstOrDefault();
                if (restored != null)
                {
                    row.ChildId = restored.ChildId;
                    row.Ignored = restored.Ignored;
                    old.Remove(restored);
                }
                context.Faces.Add(row);
            }
            context.SaveChanges();
            transaction.Commit();
            return true;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Records the result under the current Embedder.ModelId.
    /// </summary>
    public async Task<bool> ReplaceFaceRegionsAsync(FaceWorkItem item, FaceAnalysisState state, PhotoDetectionResult result, CancellationToken cancellationToken)
        => await ReplaceFaceRegionsAsync(item, state, result, Embedder.ModelId, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Only ids of photos with a hash are touched. An existing analysis row takes the override, and
    /// a null override clears it. With no row, a non-null override creates one that holds only the
    /// id, hash and override. The result is always true.
    /// </summary>
    public async Task<bool> SetManualCompositionAsync(IReadOnlyCollection<Guid> ids, PhotoComposition? manual, CancellationToken cancellationToken)
    {
        var list = ids.Distinct().ToList();
        return await _db.Query(context =>
        {
            var photos = context.Materials.Where(row => list.Contains(row.Id) && row.Kind == MaterialKind.Photo && row.Hash != null)
                .Select(row => new { row.Id, row.Hash }).ToList();
            var analyses = context.FaceAnalyses.Where(row => list.Contains(row.MaterialId)).ToDictionary(row => row.MaterialId);
            foreach (var photo in photos)
            {
                if (analyses.TryGetValue(photo.Id, out var row))
                {
                    row.CompositionOverride = manual;
                }
                else if (manual.HasValue)
                {
                    context.FaceAnalyses.Add(new FaceAnalysisRow { MaterialId = photo.Id, SourceHash = photo.Hash, CompositionOverride = manual });
                }
            }
            context.SaveChanges();
            return true;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the distinct overrides held before clearing. The queued composition is added to that
    /// result when it was already among them, or when some id had no analysis row.
    /// </summary>
    public async Task<IReadOnlyList<PhotoComposition>> UnsetManualCompositionsAsync(IReadOnlyCollection<Guid> ids, CancellationToken cancellationToken)
    {
        return await _db.Query(context =>
        {
            // An empty id list returns at once with no database work.
            var list = ids.Distinct().ToList();
            if (list.Count == 0)
            {
                return [];
            }
            // The previous overrides and the count of missing analysis rows are read before the
            // transaction begins.
            var previous = context.FaceAnalyses.Where(row => list.Contains(row.MaterialId) && row.CompositionOverride != null)
                .Select(row => row.CompositionOverride!.Value).Distinct().ToList();
            // Ids with no material at all also count as unanalysed here, since only analysis rows
            // are counted.
            var unanalysed = context.FaceAnalyses.Count(row => list.Contains(row.MaterialId)) != list.Count;
            // This is the composition for a queued photo with zero faces and zero persons, and the
            // requeued rows take this value.
            var composition = PhotoCompositionRules.Derive(FaceAnalysisState.Queued, 0, 0);
            using var transaction = context.Database.BeginTransaction();
            context.FaceAnalyses.Where(row => list.Contains(row.MaterialId))
                .ExecuteUpdate(set => set.SetProperty(row => row.CompositionOverride, (PhotoComposition?)null));
            // Assigned and ignored faces are kept, so a later ReplaceFaceRegionsAsync can carry
            // them onto new boxes by overlap.
            context.Faces.Where(row => list.Contains(row.MaterialId) && row.ChildId == null && !row.Ignored)
                .ExecuteDelete();
            // Cancelled analyses keep their state. Every other analysis is reset to Queued under
            // the current model revision, and its error and analysis time are cleared.
            context.FaceAnalyses.Where(row => list.Contains(row.MaterialId) && row.State != FaceAnalysisState.Cancelled)
                .ExecuteUpdate(set => set.SetProperty(row => row.State, FaceAnalysisState.Queued)
                    .SetProperty(row => row.Composition, composition)
                    .SetProperty(row => row.ErrorMessage, (string?)null)
                    .SetProperty(row => row.AnalyzedAt, (long?)null)
                    .SetProperty(row => row.Revision, Embedder.ModelId));
            context.SaveChanges();
            if (previous.Contains(composition) || unanalysed)
            {
                previous.Add(composition);
            }
            transaction.Commit();
            return previous;
        }, cancellationToken).ConfigureAwait(false);
    }
}
