/*
 * Captures a window to a bitmap with marked controls blacked out, lets the user add and undo cover
 * rectangles, and produces a redacted PNG. Capture bakes the masks into Image. Covers are kept
 * separately and are only applied when Redact draws a scaled copy. Changed fires after every cover
 * change.
 */
using System.IO.Compression;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Controls;
using Avalonia.VisualTree;

namespace RazvojnaMapa.Desktop.Support;

public sealed class SupportScreenshot : IDisposable
{
    public const string MaskClass = "supportMask";
    private const int MaxWidth = 1600;
    private const int MaxBytes = 1024 * 1024;
    private readonly List<Rect> _covers = [];

    private SupportScreenshot(Bitmap image)
    {
        Image = image;
    }

    public Bitmap Image { get; }
    public PixelSize PixelSize => Image.PixelSize;
    public IReadOnlyList<Rect> Covers => _covers;
    public event EventHandler? Changed;

    public static SupportScreenshot? Capture(TopLevel window)
    {
        try
        {
            var scale = window.RenderScaling;
            // Bounds are in device-independent units, so a 1000-wide window at scaling 1.5 gives a
            // 1500-pixel-wide image.
            var size = new PixelSize(Math.Max(1, (int)Math.Ceiling(window.Bounds.Width * scale)),
                Math.Max(1, (int)Math.Ceiling(window.Bounds.Height * scale)));
            if (size.Width > 8192 || size.Height > 8192) return null;
            var image = new RenderTargetBitmap(size, new Avalonia.Vector(96 * scale, 96 * scale));
            image.Render(window);
            // Visible controls carrying the mask class are mapped into window coordinates.
            // Controls with no transform to the window are skipped.
            var masks = window.GetVisualDescendants().OfType<Control>()
                .Where(control => control.Classes.Contains(MaskClass) && control.IsEffectivelyVisible)
                .Select(control => control.TransformToVisual(window) is { } transform
                    ? new Rect(control.Bounds.Size).TransformToAABB(transform) : (Rect?)null)
                .OfType<Rect>().ToList();
            if (masks.Count > 0)
            {
                using var context = image.CreateDrawingContext(false);
                // Each mask is grown by 4 on every side so edges next to the control are also
                // hidden.
                foreach (var area in masks) context.FillRectangle(Brushes.Black, area.Inflate(4), 0);
            }
            return new SupportScreenshot(image);
        }
        catch (Exception exception) when (exception is InvalidOperationException or NotSupportedException or ArgumentException)
        {
            return null;
        }
    }

    internal static SupportScreenshot FromBitmap(Bitmap image) => new(image);

    /// <summary>
    /// Takes image pixel coordinates. Normalize handles areas dragged in any direction, and the
    /// result is clipped to the image. Areas under 2 pixels wide or high, and any beyond 64 covers,
    /// are ignored.
    /// </summary>
    public void Cover(Rect area)
    {
        var bounds = new Rect(0, 0, PixelSize.Width, PixelSize.Height);
        var clipped = area.Normalize().Intersect(bounds);
        if (clipped.Width < 2 || clipped.Height < 2 || _covers.Count >= 64) return;
        _covers.Add(clipped);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public bool Undo()
    {
        if (_covers.Count == 0) return false;
        _covers.RemoveAt(_covers.Count - 1);
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// Starts at a scale that keeps the width at most 1600, then shrinks by 0.8 up to six times
    /// until the PNG fits in 1 MiB. A 4000-wide image tries widths 1600, 1280, 1024 and so on.
    /// Covers are scaled the same way and grown by 1 pixel. If every attempt is too large, it
    /// throws.
    /// </summary>
    public byte[] Redact()
    {
        var scale = Math.Min(1, (double)MaxWidth / PixelSize.Width);
        for (var attempt = 0; attempt < 6; attempt++, scale *= .8)
        {
            var size = new PixelSize(Math.Max(1, (int)(PixelSize.Width * scale)), Math.Max(1, (int)(PixelSize.Height * scale)));
            using var scaled = new RenderTargetBitmap(size, new Avalonia.Vector(96, 96));
            using (var context = scaled.CreateDrawingContext(true))
            {
                context.DrawImage(Image, new Rect(Image.Size), new Rect(0, 0, size.Width, size.Height));
                foreach (var area in _covers)
                    context.FillRectangle(Brushes.Black, new Rect(area.X * scale, area.Y * scale,
                        area.Width * scale, area.Height * scale).Inflate(1), 0);
            }
            using var output = new MemoryStream();
            scaled.Save(output, new PngBitmapEncoderOptions { CompressionLevel = CompressionLevel.SmallestSize });
            if (output.Length <= MaxBytes) return output.ToArray();
        }
        throw new InvalidDataException("Support screenshot too large.");
    }

    public void Dispose() => Image.Dispose();
}
