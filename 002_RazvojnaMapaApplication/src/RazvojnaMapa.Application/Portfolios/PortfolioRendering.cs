/*
 * Geometry helpers for drawing pages, with element bounds in millimetres. They decide which
 * elements are drawn, clamp opacity and corner radii, inset frame strokes, fit cropped images into
 * boxes, and work out how many source pixels an image needs at a given dpi.
 */
namespace RazvojnaMapa.Application.Portfolios;

public static class PortfolioRendering
{
    /// <summary>
    /// A point is 1/72 inch, so 1 pt = 25.4/72 ≈ 0.353 mm.
    /// </summary>
    public const double PointToMillimetre = 25.4 / 72;
    public const double MillimetreToPoint = 72 / 25.4;
    public const double MillimetresPerInch = 25.4;

    public static IEnumerable<PageElement> Drawn(DocumentPage page) => page.Elements.Where(IsDrawn);
    /// <summary>
    /// Hidden elements, negative sizes and non-finite geometry are skipped; zero-size elements
    /// still count as drawn.
    /// </summary>
    public static bool IsDrawn(PageElement element) => element.Visible && element.Width >= 0 && element.Height >= 0
        && double.IsFinite(element.X) && double.IsFinite(element.Y) && double.IsFinite(element.Width) && double.IsFinite(element.Height) && double.IsFinite(element.Rotation);
    public static Box Bounds(PageElement element) => new(element.X, element.Y, element.Width, element.Height);
    public static double Opacity(PageElement element) => double.IsFinite(element.Opacity) ? Math.Clamp(element.Opacity, 0, 1) : 1;
    /// <summary>
    /// A non-finite radius becomes 0, and the radius is capped at half the shorter side. Example: a
    /// 10×4 box with radius 5 gives 2.
    /// </summary>
    public static double Radius(double radius, Box bounds) => Math.Clamp(double.IsFinite(radius) ? radius : 0, 0, Math.Max(0, Math.Min(bounds.Width, bounds.Height) / 2));
    public static double ImageRadius(ImageElement image, Box bounds) => Radius(image.Frame?.CornerRadius ?? image.CornerRadius, bounds);
    public static (Box Bounds, double Radius) FrameStroke(ImageFrame frame, Box bounds, double radius)
    {
        // A stroke is centred on its path, so insetting by half the stroke width keeps it inside
        // the bounds. Example: width 2 on (0,0,50,30) with radius 5 gives (1,1,48,28) and radius
        // 4.
        var inset = frame.Width / 2;
        return (new(bounds.X + inset, bounds.Y + inset, Math.Max(0, bounds.Width - frame.Width), Math.Max(0, bounds.Height - frame.Width)), Math.Max(0, radius - inset));
    }
    public static double ShapeRadius(ShapeElement shape, Box bounds) => shape.Shape == ShapeKind.RoundedRectangle ? Radius(shape.CornerRadius, bounds) : 0;

    /// <summary>
    /// The crop is given in fractions of the image. Returns the source rectangle in pixels and the
    /// destination in bound units.
    /// </summary>
    public static (Box Source, Box Destination) FitImage(double pixelWidth, double pixelHeight, CropRect crop, ImageFit fit, Box bounds)
    {
        crop = Normalize(crop);
        var source = new Box(crop.X * pixelWidth, crop.Y * pixelHeight, crop.Width * pixelWidth, crop.Height * pixelHeight);
        // Degenerate sizes skip fitting and map the whole source onto the bounds.
        if (source.Width <= 0 || source.Height <= 0 || bounds.Width <= 0 || bounds.Height <= 0) return (source, bounds);
        var sourceRatio = source.Width / source.Height;
        var destinationRatio = bounds.Width / bounds.Height;
        if (fit == ImageFit.Cover)
        {
            // Cover trims the source to the destination ratio, centred. Example: a 400×200 source
            // into a square keeps width 200 starting at x = 100.
            if (sourceRatio > destinationRatio)
            {
                var width = source.Height * destinationRatio;
                return (new(source.X + (source.Width - width) / 2, source.Y, width, source.Height), bounds);
            }
            var height = source.Width / destinationRatio;
            return (new(source.X, source.Y + (source.Height - height) / 2, source.Width, height), bounds);
        }
        // Otherwise the whole source is letterboxed and centred. Example: ratio 2 into 100×100
        // draws 100×50 at y + 25.
        var destination = sourceRatio > destinationRatio
            ? new Box(bounds.X, bounds.Y + (bounds.Height - bounds.Width / sourceRatio) / 2, bounds.Width, bounds.Width / sourceRatio)
            : new Box(bounds.X + (bounds.Width - bounds.Height * sourceRatio) / 2, bounds.Y, bounds.Height * sourceRatio, bounds.Height);
        return (source, destination);
    }

    public static CropRect Normalize(CropRect crop)
    {
        // Non-finite or non-positive crops fall back to the full image.
        if (crop is null || !double.IsFinite(crop.X) || !double.IsFinite(crop.Y) || !double.IsFinite(crop.Width) || !double.IsFinite(crop.Height) || crop.Width <= 0 || crop.Height <= 0)
            return CropRect.Full;
        if (crop == CropRect.Full) return crop;
        var x = Math.Clamp(crop.X, 0, .999);
        var y = Math.Clamp(crop.Y, 0, .999);
        // The origin is kept below 1 and the size is clamped to at least 0.001 and to the space
        // left, so the crop stays inside the image.
        return new(x, y, Math.Clamp(crop.Width, .001, 1 - x), Math.Clamp(crop.Height, .001, 1 - y));
    }

    public static int RequiredWidth(double pixelWidth, double pixelHeight, CropRect crop, ImageFit fit, Box bounds, double dpi)
    {
        if (pixelWidth <= 0 || pixelHeight <= 0) return 0;
        var (source, destination) = FitImage(pixelWidth, pixelHeight, crop, fit, bounds);
        // Degenerate fits keep the full width.
        if (source.Width <= 0 || destination.Width <= 0) return (int)pixelWidth;
        // Pixels per source pixel at the target dpi. Example: 50.8 mm at 300 dpi is 600 px; a 1200
        // px source span gives a scale of 0.5, so a 3000 px image needs 1500.
        var scale = destination.Width / MillimetresPerInch * dpi / source.Width;
        // Never more than the original width and never below 16 px, unless the image is narrower
        // than that.
        return (int)Math.Clamp(Math.Ceiling(pixelWidth * scale), Math.Min(16, pixelWidth), pixelWidth);
    }
}
