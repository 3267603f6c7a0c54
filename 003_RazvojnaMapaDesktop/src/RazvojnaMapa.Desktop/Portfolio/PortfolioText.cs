using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.TextFormatting;
using RazvojnaMapa.Application.Portfolios;

namespace RazvojnaMapa.Desktop.Portfolio;

/// <summary>
/// Lays out and draws page text with Avalonia's TextLayout, in the page's own units (millimetres;
/// font sizes are points). The page control draws with it on screen, and the export records the
/// same drawing to take its glyph runs, so the PDF shows the lines the editor shows. Rotation and
/// opacity belong to the element and are applied by whoever draws it. A layout is not disposed
/// here: the glyph runs drawn from it live in its buffers, and a recorded drawing still reads them.
/// </summary>
internal static class PortfolioText
{
    /// <summary>The family, size (points) and padding (mm) of a missing picture's explanation.</summary>
    private const string FallbackFamily = "Segoe UI";
    private const double FallbackSize = 9, FallbackPadding = 2;

    /// <summary>Draws a text element into its bounds, aligned as the element says.</summary>
    public static void Draw(DrawingContext context, TextElement text, Rect bounds, DocumentPage page, DocumentTheme theme)
    {
        var style = StyleResolver.Resolve(text, page, theme);
        var size = style.FontSize * PortfolioRendering.PointToMillimetre;
        var layout = Layout(text.Text, style.FontFamily, size, style.Bold, style.Italic, style.Color,
            text.Underline == true, text.Align, text.Wrap, bounds.Width, size * text.LineHeight);
        layout.Draw(context, new Point(bounds.X, bounds.Y + Offset(text.VerticalAlign, bounds.Height, layout.Height)));
    }

    /// <summary>Draws the explanation a picture carries for when it cannot be shown, centred in its frame.</summary>
    public static void DrawFallback(DrawingContext context, ImageElement image, Rect bounds, DocumentPage page, DocumentTheme theme)
    {
        if (string.IsNullOrEmpty(image.Fallback)) return;
        var inner = bounds.Deflate(Math.Min(FallbackPadding, Math.Min(bounds.Width, bounds.Height) / 4));
        var size = FallbackSize * PortfolioRendering.PointToMillimetre;
        var layout = Layout(image.Fallback, FallbackFamily, size, false, false,
            ColorValue.Resolve("@muted", page, theme), false, HorizontalAlign.Center, true, inner.Width, double.NaN);
        layout.Draw(context, new Point(inner.X, inner.Y + Offset(VerticalAlign.Middle, inner.Height, layout.Height)));
    }

    private static TextLayout Layout(string text, string family, double size, bool bold, bool italic, string color,
        bool underline, HorizontalAlign align, bool wrap, double width, double lineHeight)
    {
        var (alpha, red, green, blue) = ColorValue.Parse(color);
        return new TextLayout(
            text,
            new Typeface(new FontFamily(family), italic ? FontStyle.Italic : FontStyle.Normal,
                bold ? FontWeight.Bold : FontWeight.Normal),
            size,
            new ImmutableSolidColorBrush(Color.FromArgb(alpha, red, green, blue)),
            align switch
            {
                HorizontalAlign.Center => TextAlignment.Center,
                HorizontalAlign.Right => TextAlignment.Right,
                _ => TextAlignment.Left
            },
            wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            textDecorations: underline ? TextDecorations.Underline : null,
            maxWidth: Math.Max(0, width),
            lineHeight: double.IsFinite(lineHeight) && lineHeight > 0 ? lineHeight : double.NaN);
    }

    private static double Offset(VerticalAlign align, double height, double used) => align switch
    {
        VerticalAlign.Middle => (height - used) / 2,
        VerticalAlign.Bottom => height - used,
        _ => 0
    };
}
