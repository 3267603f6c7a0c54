/*
 * Rasterizes a captured page onto a white bitmap at a given DPI, either whole or as a horizontal
 * strip. Size converts page dimensions to pixels, and Render moves the canvas up by the strip
 * offset, scales page units to pixels and hands the drawing to SkiaPageRenderer.
 */
using RazvojnaMapa.Application.Portfolios;
using SkiaSharp;

namespace RazvojnaMapa.Desktop.Portfolio.Export;

internal static class PageRaster
{
    /// <summary>
    /// Each side is rounded to the nearest pixel and is never less than 1.
    /// </summary>
    public static (int Width, int Height) Size(DocumentPage page, double dpi) =>
        (Math.Max(1, (int)Math.Round(page.Width / PortfolioRendering.MillimetresPerInch * dpi)), Math.Max(1, (int)Math.Round(page.Height / PortfolioRendering.MillimetresPerInch * dpi)));

    public static SKBitmap Render(CapturedPage page, ExportImages images, double dpi, RenderProblems problems, CancellationToken token, int top = 0, int? height = null)
    {
        var (width, totalHeight) = Size(page.Page, dpi);
        // A page 1000 pixels tall with top 900 and height 300 gives a strip of 100.
        var bitmapHeight = Math.Clamp(height ?? totalHeight, 1, Math.Max(1, totalHeight - top));
        var bitmap = new SKBitmap(new SKImageInfo(width, bitmapHeight, SKColorType.Bgra8888, SKAlphaType.Premul));
        try
        {
            using var canvas = new SKCanvas(bitmap);
            canvas.Clear(SKColors.White);
            canvas.Translate(0, -top);
            canvas.Scale((float)(dpi / PortfolioRendering.MillimetresPerInch));
            SkiaPageRenderer.Draw(canvas, page, images, dpi, problems, token);
            canvas.Flush();
            return bitmap;
        }
        catch
        {
            // On any failure, cancellation included, the bitmap is released here, so the caller
            // owns it only when Render returns.
            bitmap.Dispose();
            throw;
        }
    }
}
