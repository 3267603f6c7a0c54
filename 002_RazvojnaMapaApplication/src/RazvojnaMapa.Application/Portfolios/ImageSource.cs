using System;

namespace RazvojnaMapa.Application.Portfolios;

/// A page image source: a file by Hash, a material by MaterialId, or a resource by ResourceId,
/// with its pixel size.
public sealed record ImageSource(
    ImageSourceKind Kind,
    string? Hash = null,
    Guid? MaterialId = null,
    string? ResourceId = null,
    int PixelWidth = 0,
    int PixelHeight = 0);

/// A normalized crop rectangle: fractions of the source size; Full is the whole image.
public sealed record CropRect(double X, double Y, double Width, double Height)
{
    /// <summary>
    /// Positional record properties are init-only, so this one instance can be shared as the
    /// default crop of every image element.
    /// </summary>
    public static readonly CropRect Full = new(0, 0, 1, 1);
}

/// Image frame: border Color, border Width and CornerRadius.
public sealed record ImageFrame(string? Color, double Width, double CornerRadius);
