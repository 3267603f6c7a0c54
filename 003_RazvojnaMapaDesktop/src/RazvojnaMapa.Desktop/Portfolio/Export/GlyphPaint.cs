using SkiaSharp;

namespace RazvojnaMapa.Desktop.Portfolio.Export;

/// <summary>
/// A shaped text run: glyph ids and their positions for PDF output, together with the
/// source characters used for the ToUnicode mapping.
/// </summary>
internal sealed record GlyphPaint(FontFace Face, float Size, bool Embolden, bool Oblique,
    ushort[] Glyphs, SKPoint[] Positions, SKColor Color, SKMatrix Transform, string Characters);
