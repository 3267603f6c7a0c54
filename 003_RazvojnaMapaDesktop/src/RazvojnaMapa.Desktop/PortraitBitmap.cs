/*
 * Decodes image bytes or a seekable stream into an Avalonia bitmap no wider than a requested
 * width, honouring the image's encoded orientation. A SkiaSharp codec reads the header first and
 * rejects missing, empty or oversized images. Upright images are then re-read from the start by
 * Avalonia's DecodeToWidth. Rotated or mirrored ones go through DecodeOriented, which redraws the
 * decoded pixels through a transform. Argument, invalid-operation and IO errors during header
 * reading or upright decoding yield null instead of an exception.
 */
using Avalonia.Media.Imaging;
using SkiaSharp;

namespace RazvojnaMapa.Desktop;

internal static class PortraitBitmap
{
    public static Bitmap? Decode(byte[] bytes, int width)
    {
        using var stream = new MemoryStream(bytes, writable: false);
        return Decode(stream, width);
    }

    public static Bitmap? Decode(Stream stream, int width)
    {
        // The stream is read twice, once for the header and once for pixels, so a stream that
        // cannot rewind is refused.
        if (!stream.CanSeek) return null;
        int encodedWidth;
        try
        {
            // disposeManagedStream is false so the caller's stream stays open for the second read
            // below.
            using var codec = SKCodec.Create(new SKManagedStream(stream, disposeManagedStream: false));
            // The long cast avoids int overflow in the pixel count. An image of 10,000 by 7,000
            // (70 million pixels) is rejected, 8,000 by 8,000 (exactly 64 million) passes, and any
            // edge over 16,000 is rejected.
            if (codec is null || codec.Info.Width <= 0 || codec.Info.Height <= 0 ||
                (long)codec.Info.Width * codec.Info.Height > 64_000_000 ||
                Math.Max(codec.Info.Width, codec.Info.Height) > 16_000)
                return null;
            if (codec.EncodedOrigin != SKEncodedOrigin.TopLeft) return DecodeOriented(codec, width);
            encodedWidth = codec.Info.Width;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or IOException)
        {
            return null;
        }
        stream.Position = 0;
        try
        {
            // Math.Min prevents upscaling: asking for width 800 on a 600-pixel-wide image decodes
            // at 600.
            return Bitmap.DecodeToWidth(stream, Math.Min(width, encodedWidth), Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// The factor caps the longer edge at maxEdge and never exceeds 1: a 4000 by 3000 image with
    /// maxEdge 800 gives 0.2, and a smaller image keeps factor 1.
    /// </summary>
    private static Bitmap? DecodeOriented(SKCodec codec, int maxEdge)
    {
        var info = codec.Info;
        var factor = Math.Min(1f, maxEdge / (float)Math.Max(info.Width, info.Height));
        var scaled = codec.GetScaledDimensions(factor);
        using var source = SKBitmap.Decode(codec,
            new SKImageInfo(scaled.Width, scaled.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
        if (source is null) return null;
        var width = source.Width;
        var height = source.Height;
        var origin = codec.EncodedOrigin;
        bool quartered;
        // These four origins are quarter turns, which swap the axes, so the output takes its width
        // from the source height and its height from the source width.
        switch (origin)
        {
            case SKEncodedOrigin.LeftTop:
            case SKEncodedOrigin.RightTop:
            case SKEncodedOrigin.RightBottom:
            case SKEncodedOrigin.LeftBottom:
                quartered = true;
                break;
            default:
                quartered = false;
                break;
        }
        // Output size comes from the full header size times the factor, not from the decoded
        // bitmap. For example, 4000 by 3000 turned a quarter at 0.2 gives 600 by 800, and each
        // side is at least 1.
        var outputWidth = Math.Max(1, (int)Math.Round((quartered ? info.Height : info.Width) * factor));
        var outputHeight = Math.Max(1, (int)Math.Round((quartered ? info.Width : info.Height) * factor));
        using var target = new SKBitmap(outputWidth, outputHeight, SKColorType.Bgra8888, SKAlphaType.Premul);
        using (var canvas = new SKCanvas(target))
        {
            canvas.Clear(SKColors.Transparent);
            // The codec may decode at a size slightly different from the requested scale. This
            // scale stretches the decoded size, swapped for quarter turns, exactly onto the output
            // size.
            canvas.Scale((float)outputWidth / (quartered ? height : width),
                         (float)outputHeight / (quartered ? width : height));
            SKMatrix transform;
            // Each matrix maps the decoded bitmap upright in its own pixel space. Mirrors negate
            // one axis and shift by that side's length, and quarter turns swap x and y and shift
            // by the other side.
            switch (origin)
            {
                case SKEncodedOrigin.TopRight: transform = new SKMatrix(-1,0,width,0,1,0,0,0,1); break;
                case SKEncodedOrigin.BottomRight: transform = new SKMatrix(-1,0,width,0,-1,height,0,0,1); break;
                case SKEncodedOrigin.BottomLeft: transform = new SKMatrix(1,0,0,0,-1,height,0,0,1); break;
                case SKEncodedOrigin.LeftTop: transform = new SKMatrix(0,1,0,1,0,0,0,0,1); break;
                case SKEncodedOrigin.RightTop: transform = new SKMatrix(0,-1,height,1,0,0,0,0,1); break;
                case SKEncodedOrigin.RightBottom: transform = new SKMatrix(0,-1,height,-1,0,width,0,0,1); break;
                case SKEncodedOrigin.LeftBottom: transform = new SKMatrix(0,1,0,-1,0,width,0,0,1); break;
                default: transform = SKMatrix.Identity; break;
            }
            canvas.Concat(in transform);
            canvas.DrawBitmap(source, 0, 0);
        }
        return new Bitmap(Avalonia.Platform.PixelFormat.Bgra8888,
            Avalonia.Platform.AlphaFormat.Premul, target.GetPixels(),
            new Avalonia.PixelSize(outputWidth, outputHeight), new Avalonia.Vector(96, 96), target.RowBytes);
    }
}
