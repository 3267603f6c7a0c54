/*
 * Lists the states of a photo's face analysis, from not yet analyzed to failed.
 */
namespace RazvojnaMapa.Application.Documentation;

public enum FaceAnalysisState
{
    NotAnalyzed,
    Faces,
    NoFaces,
    Unavailable,
    Failed,
}
