namespace RazvojnaMapa.Application.Documentation;

/// <summary>
/// One detected face region with the detector's confidence.
/// </summary>
public sealed record DetectionBox(
    float X,
    float Y,
    float Width,
    float Height,
    float Confidence);
