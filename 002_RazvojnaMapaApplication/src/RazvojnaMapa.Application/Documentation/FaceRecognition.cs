namespace RazvojnaMapa.Application.Documentation;

/// <summary>What is found in a photo: its analysis state and the detected face regions.</summary>
public sealed record FaceAnalysis(Guid MaterialId, FaceAnalysisState State, IReadOnlyList<FaceRegion> Faces)
{
    /// <summary>How many faces the photo contains.</summary>
    public int FaceCount { get; init; }

    /// <summary>How many people the photo contains.</summary>
    public int PersonCount { get; init; }

    /// <summary>The automatic composition signal. The manual answer (null = not answered) is in <see cref="Manual" />.</summary>
    public PhotoComposition Automatic { get; init; }

    /// <summary>The manual override — null until someone answers.</summary>
    public PhotoComposition? Manual { get; init; }

    /// <summary>The effective answer: manual if given, otherwise automatic.</summary>
    public PhotoComposition Composition => Manual ?? Automatic;
}

/// <summary>A photo waiting for face analysis, identified by its material and file hash.</summary>
public sealed record FaceWorkItem(Guid MaterialId, string Hash);

/// <summary>Counters of the face recognition work.</summary>
public sealed record FaceCounts(int Photos, int Unanalyzed, int PendingFaces, int PhotosToReview)
{
    /// <summary>How many photos are outdated.</summary>
    public int Outdated { get; init; }
}

/// <summary>What the detector returned for a photo: the state and the detected faces.</summary>
public sealed record PhotoDetectionResult(FaceAnalysisState State, IReadOnlyList<DetectionBox> Faces)
{
    /// <summary>The person boxes detected in the photo; empty when none were reported.</summary>
    public IReadOnlyList<DetectionBox> Persons { get; init; } = Array.Empty<DetectionBox>();
}
