namespace RazvojnaMapa.Application.Documentation;

/// <summary>
/// One face region placed on a photo, optionally linked to a child.
/// </summary>
/// <param name="Ignored">
/// "Not a person" — a region nobody wants, which is neither pending nor
/// linked. A flag on the region instead of deletion.
/// </param>
public sealed record FaceRegion(
    Guid Id,
    float X,
    float Y,
    float Width,
    float Height,
    float Confidence,
    Guid? ChildId,
    bool Ignored)
{
    /// <summary>
    /// A region is pending only while it has no child and is not ignored. An ignored region never
    /// counts as pending, and a linked region stays non-pending whatever its Ignored flag says.
    /// </summary>
    public bool Pending => ChildId is null && !Ignored;
}

/// <summary>
/// Derives a photo's composition from the number of people found in it.
/// </summary>
public static class PhotoCompositionRules
{
    /// <summary>Number of people the composition is built from.</summary>
    public static int People(int faces, int persons) => Math.Max(Math.Max(faces, persons), 0);

    /// <remarks>
    /// Composition is defined only for photos whose analysis found faces or
    /// found none; any other state reads as not analysed.
    /// </remarks>
    public static PhotoComposition Derive(FaceAnalysisState state, int faces, int persons) =>
        state is FaceAnalysisState.Faces or FaceAnalysisState.NoFaces
            ? People(faces, persons) switch
            {
                0 => PhotoComposition.NoPeople,
                1 => PhotoComposition.Individual,
                2 => PhotoComposition.TwoPeople,
                _ => PhotoComposition.Group
            }
            : PhotoComposition.NotAnalyzed;
}
