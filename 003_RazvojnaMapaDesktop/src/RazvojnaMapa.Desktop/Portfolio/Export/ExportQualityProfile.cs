using RazvojnaMapa.Application.Portfolios;

namespace RazvojnaMapa.Desktop.Portfolio.Export;

/// <summary>
/// What a quality choice means for a PDF: the resolution pictures are kept at, and the JPEG
/// quality opaque pictures are stored with.
/// </summary>
internal sealed record ExportQualityProfile(double Dpi, int JpegQuality)
{
    public static ExportQualityProfile For(ExportQuality quality) => quality switch
    {
        ExportQuality.Small => new(150, 70),
        ExportQuality.Standard => new(200, 82),
        _ => new(300, 92),
    };
}
