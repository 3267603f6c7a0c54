/*
 * Declares the asynchronous contract for face work on materials. It covers fetching work items,
 * saving detection results, reading and assigning faces, counts, a review queue, composition and
 * the automatic-faces setting. Work fetching, result saving and counting each take a revision
 * string.
 */
namespace RazvojnaMapa.Application.Documentation;

public interface IFaceRegions
{
    /// <summary>
    /// Both filters are optional and default to null.
    /// </summary>
    Task<IReadOnlyList<FaceWorkItem>> GetFaceWorkAsync(
        string revision,
        IReadOnlyCollection<Guid>? materials = null,
        DateTimeOffset? importedSince = null);
    /// <summary>
    /// Reports its outcome as a bool rather than throwing or returning nothing.
    /// </summary>
    Task<bool> SaveFaceAnalysisAsync(FaceWorkItem item, string revision, PhotoDetectionResult result);
    Task<FaceAnalysis> GetFacesAsync(Guid material);
    Task AssignFaceAsync(Guid material, Guid face, Guid? child, bool ignored);
    Task<FaceCounts> GetFaceCountsAsync(string revision);
    Task<IReadOnlyList<Guid>> GetFaceReviewQueueAsync();
    Task<DateTimeOffset?> GetAutomaticFacesSinceAsync();
    /// <summary>
    /// Returns a nullable timestamp, the same type GetAutomaticFacesSinceAsync reads back.
    /// </summary>
    Task<DateTimeOffset?> SetAutomaticFacesAsync(bool enabled);
    Task SetCompositionAsync(IReadOnlyCollection<Guid> materials, PhotoComposition? manual);
}
