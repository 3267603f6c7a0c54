/*
 * Draws one captured portfolio page onto a SkiaSharp canvas: the background colour and optional
 * background image first, then each drawn element with its rotation and opacity, dispatched to
 * shape, image or text drawing. Text and image fallback text arrive already laid out in the
 * captured page, so this code only replays glyph runs and line segments. Images come from
 * ExportImages in two steps, an intrinsic size query and then a fetch at a width derived from fit,
 * crop and dpi, and failures are reported to RenderProblems. Matching Save and Restore pairs keep
 * each element's rotation, layer and clip from reaching the next element.
 */
using Avalonia.Media.TextFormatting;
using RazvojnaMapa.Application.Portfolios;
using SkiaSharp;
using System.Buffers;

namespace RazvojnaMapa.Desktop.Portfolio.Export;

internal static class SkiaPageRenderer
{
    public static void Draw(SKCanvas canvas, CapturedPage captured, ExportImages images, double dpi, RenderProblems problems, CancellationToken token)
    {
        var page = captured.Page;
        var theme = captured.Theme;
        var rect = new SKRect(0, 0, (float)page.Width, (float)page.Height);
        // Clips everything to the page size so overhanging elements are cut off; this outer Save
        // is matched by the last Restore in the method.
        canvas.Save();
        canvas.ClipRect(rect);
        using (var paint = Fill(ColorValue.Resolve(page.Background.Color, page, theme)))
            canvas.DrawRect(rect, paint);
        // The background image fills the full page box with Cover fit and the full crop; its
        // result is ignored, so a failed image only records a problem and the page keeps drawing.
        if (page.Background.Image is { } background)
            DrawPicture(canvas, background, new Application.Portfolios.Box(0, 0, page.Width, page.Height), ImageFit.Cover, CropRect.Full,
                theme, images, dpi, captured.Index, problems, token);

        foreach (var element in PortfolioRendering.Drawn(page))
        {
            // Cancellation is checked once per element, so it takes effect between elements, not
            // in the middle of one.
            token.ThrowIfCancellationRequested();
            var bounds = PortfolioRendering.Bounds(element);
            canvas.Save();
            // Rotation is about the bounds' centre and is applied before the opacity layer, so the
            // layer's content is rotated too.
            if (element.Rotation != 0)
                canvas.RotateDegrees((float)element.Rotation, (float)bounds.CenterX, (float)bounds.CenterY);
            var opacity = PortfolioRendering.Opacity(element);
            // Below full opacity the element is drawn into an offscreen layer whose alpha is
            // opacity times 255, rounded, e.g. 0.5 gives 128, so overlapping parts fade as one;
            // the extra Restore after the switch pops this layer only when it was pushed.
            if (opacity < 1)
            {
                using var paint = new SKPaint { Color = SKColors.White.WithAlpha((byte)Math.Round(opacity * 255)) };
                canvas.SaveLayer(paint);
            }
            try
            {
                switch (element)
                {
                    case ShapeElement shape:
                        DrawShape(canvas, shape, bounds, page, theme);
                        break;
                    case ImageElement image:
                        DrawImageElement(canvas, image, bounds, captured, images, dpi, problems, token);
                        break;
                    case TextElement:
                        // A text element with no captured layout is silently skipped.
                        if (captured.Texts.TryGetValue(element.Id, out var text)) DrawText(canvas, text);
                        break;
                }
            }
            catch (Exception caught) when (caught is ArgumentException or FormatException or InvalidOperationException)
            {
                problems.Invalid();
            }
            if (opacity < 1) canvas.Restore();
            canvas.Restore();
        }
        canvas.Restore();
    }

    private static SKPaint Fill(string literal) => new()
    {
        Color = ToColor(literal),
        Style = SKPaintStyle.Fill,
        IsAntialias = true
    };

    internal static SKColor ToColor(string literal)
    {
        // Parse yields alpha first while SKColor takes alpha last, hence the reordering.
        var (alpha, red, green, blue) = ColorValue.Parse(literal);
        return new SKColor(red, green, blue, alpha);
    }

    private static SKRect Rect(Application.Portfolios.Box box) => new((float)box.X, (float)box.Y, (float)box.Right, (float)box.Bottom);

    private static void DrawShape(SKCanvas canvas, ShapeElement shape, Application.Portfolios.Box bounds, DocumentPage page, DocumentTheme theme)
    {
        // Lines are never filled, and a missing fill colour means no fill paint.
        using var fill = shape.Fill is null || shape.Shape == ShapeKind.Line ? null : Fill(ColorValue.Resolve(shape.Fill, page, theme));
        // No stroke without a colour or with a width that is zero, negative or not finite.
        using var stroke = shape.Stroke is null || shape.StrokeWidth <= 0 || !double.IsFinite(shape.StrokeWidth) ? null : new SKPaint
        {
            Color = ToColor(ColorValue.Resolve(shape.Stroke, page, theme)),
            Style = SKPaintStyle.Stroke,
            StrokeWidth = (float)shape.StrokeWidth,
            StrokeCap = SKStrokeCap.Round,
            IsAntialias = true
        };
        // Dash values are multiples of the stroke width: [2, 1] at width 3 becomes [6, 3]; an
        // odd-length list is doubled, so [3] becomes [3, 3], giving Skia the even count of
        // intervals it needs.
        using var dashEffect = stroke is not null && shape.Dash is { Count: > 0 } dash && dash.All(value => value >= 0 && double.IsFinite(value)) && dash.Sum() > 0
            ? SKPathEffect.CreateDash([.. (dash.Count % 2 == 0 ? dash : [.. dash, .. dash]).Select(value => (float)(value * shape.StrokeWidth))], 0)
            : null;
        if (stroke is not null) stroke.PathEffect = dashEffect;
        var rect = Rect(bounds);
        switch (shape.Shape)
        {
            case ShapeKind.Ellipse:
                if (fill is not null) canvas.DrawOval(rect, fill);
                if (stroke is not null) canvas.DrawOval(rect, stroke);
                break;
            case ShapeKind.Line:
                // A line runs along the bounds' diagonal from top-left to bottom-right.
                if (stroke is not null) canvas.DrawLine(rect.Left, rect.Top, rect.Right, rect.Bottom, stroke);
                break;
            default:
                var radius = (float)PortfolioRendering.ShapeRadius(shape, bounds);
                if (fill is not null) canvas.DrawRoundRect(rect, radius, radius, fill);
                if (stroke is not null) canvas.DrawRoundRect(rect, radius, radius, stroke);
                break;
        }
    }

    private static void DrawImageElement(SKCanvas canvas, ImageElement image, Application.Portfolios.Box bounds,
        CapturedPage captured, ExportImages images, double dpi, RenderProblems problems, CancellationToken token)
    {
        var page = captured.Page;
        var theme = captured.Theme;
        var radius = (float)PortfolioRendering.ImageRadius(image, bounds);
        var rect = Rect(bounds);
        // The picture or its fallback is clipped to the rounded bounds; the frame is drawn after
        // Restore so its stroke is not clipped.
        canvas.Save();
        using (var clip = new SKRoundRect(rect, radius, radius)) canvas.ClipRoundRect(clip, antialias: true);
        // Without a source, or when the picture cannot be drawn, a captured fallback is drawn on
        // the soft theme colour; with no fallback the area stays empty.
        if (image.Source is not { } source || !DrawPicture(canvas, source, bounds, image.Fit, image.Crop, theme, images, dpi, captured.Index, problems, token))
            if (captured.Fallbacks.TryGetValue(image.Id, out var fallback))
            {
                using var paint = Fill(ColorValue.Resolve("@soft", page, theme));
                canvas.DrawRect(rect, paint);
                DrawText(canvas, fallback);
            }
        canvas.Restore();
        // A frame is drawn only for a positive, finite width, using the area and corner radius
        // FrameStroke derives from the bounds.
        if (image.Frame is { Width: > 0 } frame && double.IsFinite(frame.Width))
        {
            var (area, effective) = PortfolioRendering.FrameStroke(frame, bounds, radius);
            using var paint = new SKPaint { Color = ToColor(ColorValue.Resolve(frame.Color, page, theme)), Style = SKPaintStyle.Stroke, StrokeWidth = (float)frame.Width, IsAntialias = true };
            canvas.DrawRoundRect(Rect(area), (float)effective, (float)effective, paint);
        }
    }

    private static bool DrawPicture(SKCanvas canvas, ImageSource source, Application.Portfolios.Box bounds, ImageFit fit, CropRect crop,
        DocumentTheme theme, ExportImages images, double dpi, int pageIndex, RenderProblems problems, CancellationToken token)
    {
        // The size query comes first so RequiredWidth can ask for an image only as wide as the
        // bounds need at this dpi.
        var (intrinsicWidth, intrinsicHeight, status) = images.Size(source, theme, token);
        if (status != ImageProblem.None)
        {
            problems.Image(status, pageIndex);
            return false;
        }
        var requiredWidth = PortfolioRendering.RequiredWidth(intrinsicWidth, intrinsicHeight, crop, fit, bounds, dpi);
        var picture = images.Get(source, theme, requiredWidth, token);
        if (picture is null)
        {
            problems.Image(ImageProblem.Unreadable, pageIndex);
            return false;
        }
        // Fitting uses the fetched image's own pixel size, not the intrinsic size, so the source
        // rectangle is in the fetched image's pixels.
        var (area, target) = PortfolioRendering.FitImage(picture.Image.Width, picture.Image.Height, crop, fit, bounds);
        using var paint = new SKPaint { IsAntialias = true };
        canvas.DrawImage(picture.Image, Rect(area), Rect(target), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear), paint);
        return true;
    }

    private static void DrawText(SKCanvas canvas, TextPaint text)
    {
        foreach (var run in text.Glyphs)
        {
            // Hinting off with linear metrics and subpixel placement keeps glyphs at the
            // precomputed positions; an oblique run is faked with a -0.2 skew.
            using var font = new SKFont(run.Face.Current, run.Size)
            {
                Embolden = run.Embolden,
                SkewX = run.Oblique ? -0.2f : 0,
                Subpixel = true,
                LinearMetrics = true,
                Hinting = SKFontHinting.None,
                Edging = SKFontEdging.Antialias
            };
            using var builder = new SKTextBlobBuilder();
            // The run buffers hold as many glyphs as the run has, and the glyph ids and positions
            // are copied straight in; a null blob is skipped.
            var buffer = builder.AllocatePositionedRun(font, run.Glyphs.Length);
            run.Glyphs.CopyTo(buffer.Glyphs);
            run.Positions.CopyTo(buffer.Positions);
            using var blob = builder.Build();
            if (blob is null) continue;
            using var paint = new SKPaint { Color = run.Color, IsAntialias = true };
            canvas.Save();
            // Each run and each line has its own transform, wrapped in Save and Restore so it does
            // not carry over to the next.
            canvas.Concat(run.Transform);
            canvas.DrawText(blob, 0, 0, paint);
            canvas.Restore();
        }
        // Line segments are drawn after all glyph runs, so they sit on top of the text.
        foreach (var line in text.Lines)
        {
            using var paint = new SKPaint { Color = line.Color, StrokeWidth = line.Thickness, Style = SKPaintStyle.Stroke, IsAntialias = true };
            canvas.Save();
            canvas.Concat(line.Transform);
            canvas.DrawLine(line.From, line.To, paint);
            canvas.Restore();
        }
    }
}
