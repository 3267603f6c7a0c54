using SkiaSharp;

namespace RazvojnaMapa.Desktop.Portfolio.Export;

/// <summary>
/// A straight line segment with thickness and color, together with the transform
/// that applies to it.
/// </summary>
internal sealed record LinePaint(SKPoint From, SKPoint To, float Thickness, SKColor Color, SKMatrix Transform);
