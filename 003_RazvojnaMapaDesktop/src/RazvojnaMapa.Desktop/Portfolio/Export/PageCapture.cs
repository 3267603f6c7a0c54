/*
 * Records the text on a portfolio page as glyph and line paint data. Capture goes through the
 * page's drawn elements and hands each non-empty text element, and each picture's fallback text,
 * to Record. Record runs the view's own drawing code into a DrawingGroup, then Walk flattens that
 * tree into GlyphPaint and LinePaint lists, carrying the transform and opacity down to each item.
 * Typefaces are mapped through ExportFonts, and the glyph indices each run uses are reported to
 * it. One case-insensitive set is shared by every Record call for the page and collects the
 * requested families that no drawn text used.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using RazvojnaMapa.Application.Portfolios;
using SkiaSharp;

namespace RazvojnaMapa.Desktop.Portfolio.Export;

internal sealed record TextPaint(IReadOnlyList<GlyphPaint> Glyphs, IReadOnlyList<LinePaint> Lines)
{
    /// <summary>
    /// Joins the characters of every recorded glyph run in the order they were drawn.
    /// </summary>
    public string Text => string.Concat(Glyphs.Select(glyph => glyph.Characters));
}

internal sealed record CapturedPage(
    int Index,
    DocumentPage Page,
    DocumentTheme Theme,
    IReadOnlyDictionary<Guid, TextPaint> Texts,
    IReadOnlyDictionary<Guid, TextPaint> Fallbacks,
    IReadOnlyCollection<string> FontSubstitutions);

internal static class PageCapture
{
    public static CapturedPage Capture(int index, DocumentPage page, DocumentTheme theme, ExportFonts fonts)
    {
        var paintedText = new Dictionary<Guid, TextPaint>();
        var paintedFallbacks = new Dictionary<Guid, TextPaint>();
        // Ignoring case means a family name is reported once, however it is capitalised.
        var substitutions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var element in PortfolioRendering.Drawn(page))
        {
            var bounds = new Rect(element.X, element.Y, element.Width, element.Height);
            switch (element)
            {
                // Null or empty text is skipped, so that element id has no entry in Texts.
                case TextElement text when !string.IsNullOrEmpty(text.Text):
                    var family = StyleResolver.Resolve(text, page, theme).FontFamily;
                    // Assigning through the indexer means a repeated id replaces the earlier entry
                    // instead of throwing.
                    paintedText[text.Id] = Record(context => PortfolioText.Draw(context, text, bounds, page, theme), fonts, family, substitutions);
                    break;
                // Only a picture with fallback text records glyphs here.
                case ImageElement image when image.Fallback is { Length: > 0 }:
                    // Fallback text is checked against the fixed "Segoe UI" family, not against a
                    // family resolved from the theme.
                    paintedFallbacks[image.Id] = Record(context => PortfolioText.DrawFallback(context, image, bounds, page, theme), fonts, "Segoe UI", substitutions);
                    break;
            }
        }

        return new CapturedPage(index, page, theme, paintedText, paintedFallbacks, substitutions);
    }

    // A record-mode context captures the exact glyphs, offsets and positions the view draws,
    // so placement never has to be re-derived from the layout model.
    public static TextPaint Record(Action<DrawingContext> draw, ExportFonts fonts, string? requestedFamily = null,
                                   ISet<string>? substitutions = null)
    {
        var group = new DrawingGroup();
        // Disposing the context ends the recording, so the walk must run only after this block
        // closes.
        using (var context = group.Open())
        {
            draw(context);
        }

        var glyphs = new List<GlyphPaint>();
        var lines = new List<LinePaint>();
        var use = new FamilyUse();
        // The walk starts from the identity transform and full opacity, and one FamilyUse gathers
        // results from every run.
        Walk(group, SKMatrix.Identity, 1, glyphs, lines, fonts, requestedFamily, use);
        // The requested family counts as substituted when only other typefaces drew the text.
        if (requestedFamily is not null && substitutions is not null && use.Other && !use.Requested)
            substitutions.Add(requestedFamily);
        return new TextPaint(glyphs, lines);
    }

    private static void Walk(Drawing drawing, SKMatrix transform, double opacity, List<GlyphPaint> glyphs,
                             List<LinePaint> lines, ExportFonts fonts, string? requestedFamily, FamilyUse use)
    {
        switch (drawing)
        {
            case DrawingGroup group:
                // The group's own matrix is applied first and the parent's after it, so points map
                // from inner to outer coordinates.
                var nested = group.Transform is { } matrix ? ToSkia(matrix.Value).PostConcat(transform) : transform;
                foreach (var child in group.Children)
                    Walk(child, nested, opacity * group.Opacity, glyphs, lines, fonts, requestedFamily, use);

                break;
            case GlyphRunDrawing { GlyphRun: { } run } glyphRun:
                var typeface = fonts.Get(run.GlyphTypeface);
                // Runs whose typeface ExportFonts cannot map, or that have no glyphs, are dropped
                // and do not affect substitution tracking.
                if (typeface is null || run.GlyphInfos.Count is 0)
                    break;

                // Spaces, no-break spaces and line breaks say nothing about the font, so a run
                // made only of them never counts as a substitution.
                if (requestedFamily is not null && run.Characters.Span.ContainsAnyExcept(' ', '\u00A0', '\n'))
                {
                    // A single matching run sets Requested, and text drawn in both fonts sets both
                    // flags, so it is not reported as substituted.
                    if (Same(run.GlyphTypeface, requestedFamily)) use.Requested = true;
                    else use.Other = true;
                }

                var count = run.GlyphInfos.Count;
                var indices = new ushort[count];
                var positions = new SKPoint[count];
                // The pen starts at the baseline origin and moves by each advance, while offsets
                // shift only their own glyph. With origin 10 and advances 5 and 6, the pens are at
                // 10, 15 and 21.
                var advance = run.BaselineOrigin.X;
                for (var i = 0; i < count; i++)
                {
                    var info = run.GlyphInfos[i];
                    indices[i] = info.GlyphIndex;
                    positions[i] = new SKPoint(
                        (float)(advance + info.GlyphOffset.X),
                        (float)(run.BaselineOrigin.Y + info.GlyphOffset.Y));
                    advance += info.GlyphAdvance;
                }

                var simulated = run.GlyphTypeface.FontSimulations;
                // Each run reports its glyph indices to the export typeface.
                typeface.Use(indices);
                // Positions stay in run coordinates, and the accumulated transform is stored
                // beside them rather than applied.
                glyphs.Add(new GlyphPaint(typeface, (float)run.FontRenderingEmSize,
                    simulated.HasFlag(FontSimulations.Bold), simulated.HasFlag(FontSimulations.Oblique),
                    indices, positions, Color(glyphRun.Foreground, opacity), transform,
                    run.Characters.ToString()));
                break;
            // Only pens with positive thickness record anything. This case comes before the
            // general geometry case so straight lines keep their exact endpoints.
            case GeometryDrawing { Geometry: LineGeometry line, Pen: { Thickness: > 0 } pen}:
                lines.Add(new LinePaint(
                    new SKPoint((float)line.StartPoint.X, (float)line.StartPoint.Y),
                    new SKPoint((float)line.EndPoint.X, (float)line.EndPoint.Y),
                    (float)pen.Thickness, Color(pen.Brush, opacity), transform));
                break;
            case GeometryDrawing { Geometry: { } geometry, Pen: { Thickness: > 0 } pen }:
                // A geometry that is nearly flat compared with its stroke is drawn as a horizontal line.
                if (geometry.Bounds.Height < pen.Thickness * 0.01 + 1e-6)
                {
                    // The shape becomes a line along the top edge of its bounds. With a thickness
                    // of 2 the limit is about 0.02, so a height of 0.01 qualifies. Fills and
                    // taller shapes are ignored.
                    var bounds = geometry.Bounds;
                    lines.Add(new LinePaint(
                        new SKPoint((float)bounds.Left, (float)bounds.Y),
                        new SKPoint((float)bounds.Right, (float)bounds.Y),
                        (float)pen.Thickness, Color(pen.Brush, opacity), transform));
                }

                break;
        }
    }

    /// <summary>
    /// Matches the family name, the typographic family name or any localized family name, all
    /// without regard to case.
    /// </summary>
    private static bool Same(GlyphTypeface typeface, string family) =>
        string.Equals(typeface.FamilyName, family, StringComparison.OrdinalIgnoreCase)
        || string.Equals(typeface.TypographicFamilyName, family, StringComparison.OrdinalIgnoreCase)
        || typeface.FamilyNames.Values.Any(name => string.Equals(name, family, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// This is a class so that the flags set deep in the recursion reach Record through one shared
    /// reference.
    /// </summary>
    private sealed class FamilyUse
    {
        public bool Requested { get; set; }
        public bool Other { get; set; }
    }

    /// <summary>
    /// Brushes that are not solid fall back to black. Alpha is A times the clamped product of brush
    /// opacity and inherited opacity, so 255 at 0.5 gives 127.5, which rounds to 128.
    /// </summary>
    private static SKColor Color(IBrush brush, double opacity) => brush is not ISolidColorBrush solid
        ? SKColors.Black
        : new SKColor(solid.Color.R, solid.Color.G, solid.Color.B,
                      (byte)Math.Round(solid.Color.A * Math.Clamp(solid.Opacity * opacity, 0, 1)));

    /// <summary>
    /// M11, M21 and M31 become scaleX, skewX and transX, and M12, M22 and M32 become skewY, scaleY
    /// and transY. The perspective row is fixed to identity.
    /// </summary>
    internal static SKMatrix ToSkia(Matrix m) => new((float)m.M11, (float)m.M21, (float)m.M31, (float)m.M12, (float)m.M22, (float)m.M32, 0, 0, 1);
}
