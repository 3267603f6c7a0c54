using RazvojnaMapa.Application.Documentation;

namespace RazvojnaMapa.Infrastructure.Workspaces;

// One analysis per photo (the revision of the detector and the hash it saw) and its face regions,
// in coordinates normalized to the photo.
internal sealed class FaceAnalysisRow
{
    public Guid MaterialId { get; set; }
    public string SourceHash { get; set; } = "";
    public string Revision { get; set; } = "";
    public FaceAnalysisState State { get; set; }
    public long? AnalyzedAt { get; set; }
    public int FaceCount { get; set; }
    public int PersonCount { get; set; }
    public PhotoComposition Composition { get; set; }
    public PhotoComposition? CompositionOverride { get; set; }

    public List<FaceRow> Faces { get; set; } = [];
}

internal sealed class FaceRow
{
    public Guid Id { get; set; }
    public Guid MaterialId { get; set; }
    public int Ordinal { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public float Width { get; set; }
    public float Height { get; set; }
    public float Confidence { get; set; }
    public Guid? ChildId { get; set; }
    public bool Ignored { get; set; }
}
