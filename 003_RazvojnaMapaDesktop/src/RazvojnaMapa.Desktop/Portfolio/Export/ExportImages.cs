using System.Diagnostics;
using RazvojnaMapa.Application.Portfolios;
using SkiaSharp;
namespace RazvojnaMapa.Desktop.Portfolio.Export;

/// <summary>
/// One decoded, orientation-normalised raster at a print width. A pass-through
/// image is still backed by its encoded JPEG bytes.
/// </summary>
internal sealed record ExportImage(SKImage Image, bool PassThrough);

/// <summary>
/// Decodes every distinct image source once, keyed by content hash or
/// bundled-resource path, at the width it is printed at. Measure and Arrange
/// run separately, so a two-pass layout would decode a source twice without
/// this cache.
/// </summary>
internal sealed class ExportImages : IDisposable
{
   private readonly Func<string, CancellationToken, Task<Stream?>> _openMedia;
   private readonly Func<string, string?> _resourcePath;
   private readonly int _jpegQuality;
   private readonly Dictionary<string, Header> _headers = new(StringComparer.Ordinal);

   // Most recently used first, evicted from the end by bytes.
   private readonly LinkedList<(string Key, int Width, ExportImage Image, long Bytes)> _cache = new();

   /// <summary>
   /// 96 MiB, that is 100,663,296 bytes.
   /// </summary>
   internal const long MaxCacheBytes = 96L << 20;
   /// <summary>
   /// At 4 bytes per pixel this caps a full decode near 256,000,000 bytes.
   /// </summary>
   private const long MaxPixels = 64_000_000;
   /// <summary>
   /// Checked only when the stream can report its length.
   /// </summary>
   private const int MaxEncodedBytes = 128 << 20;

   private long _bytes;

   public ExportImages(
      Func<string, CancellationToken, Task<Stream?>> openMedia,
      Func<string, string?> resourcePath,
      int jpegQuality = 0)
   {
      _openMedia = openMedia;
      _resourcePath = resourcePath;
      _jpegQuality = jpegQuality;
   }

   /// <summary>Diagnostics: full codec decodes vs pass-throughs this render.</summary>
   public int Decodes { get; private set; }

   public int PassThroughs { get; private set; }

   public TimeSpan DecodeTime { get; private set; }

   /// <summary>Highest resident cache bytes this render reached.</summary>
   public long PeakCacheBytes { get; private set; }

   /// <summary>Pixel size and status from the header alone, for measuring.</summary>
   public (int Width, int Height, ImageProblem Problem) Size(ImageSource source, DocumentTheme theme, CancellationToken token)
   {
      var key = Key(source, theme);
      if (key is null) return (0, 0, ImageProblem.Missing);

      var header = ReadHeader(key, source, token);
      return header is null ? (0, 0, ImageProblem.Missing) : (header.Width, header.Height, header.Problem);
   }

   public ExportImage? Get(ImageSource source, DocumentTheme theme, int width, CancellationToken token)
   {
      var key = Key(source, theme);
      var header = key is null ? null : ReadHeader(key, source, token);
      if (key is null || header is null || header.Problem != ImageProblem.None) return null;

      // Never wider than the source, and never below 1. A request of 0 becomes 1.
      width = Math.Clamp(width, 1, header.Width);

      lock (_cache)
         for (var entry = _cache.First; entry is not null; entry = entry.Next)
         {
            // Reuse a cached render that covers the request without being
            // much larger than it, rather than decoding the source again.
            if (entry.Value.Key == key && entry.Value.Width >= width &&
                entry.Value.Width <= width * 1.5 + 8)
            {
               _cache.Remove(entry);
               _cache.AddFirst(entry);
               return entry.Value.Image;
            }
         }

      // Cancellation is checked only on a cache miss, so a cached hit still returns.
      token.ThrowIfCancellationRequested();
      var stopwatch = Stopwatch.StartNew();
      // Decoding runs outside the lock, so two callers may decode the same source at once and both
      // results are cached.
      using var data = Read(key, source, token);
      if (data is null) return null;

      // A decoding failure is an unrenderable image, not an export abort: the
      // callers treat null as a broken image.
      ExportImage? decoded;
      try
      {
         decoded = Decode(data, header, width);
      }
      catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or IOException)
      {
         decoded = null;
      }

      DecodeTime += stopwatch.Elapsed;
      if (decoded is null)
      {
         // Remember the failure so the source is not decoded again.
         lock (_headers) _headers[key] = header with { Problem = ImageProblem.Unreadable };
         return null;
      }

      // A pass-through JPEG is charged by its encoded size, a decoded bitmap
      // by its pixels.
      var bytes = decoded.PassThrough
         ? Math.Max(1L, decoded.Image.EncodedData?.Size ?? data.Size)
         : (long)decoded.Image.Width * decoded.Image.Height * 4;

      lock (_cache)
      {
         _cache.AddFirst((key, decoded.Image.Width, decoded, bytes));
         _bytes += bytes;
         PeakCacheBytes = Math.Max(PeakCacheBytes, _bytes);
         // The newest entry always stays, even when it alone exceeds the limit. An evicted image
         // is disposed here, including one returned earlier.
         while (_bytes > MaxCacheBytes && _cache.Count > 1)
         {
            var evicted = _cache.Last!.Value;
            _cache.RemoveLast();
            _bytes -= evicted.Bytes;
            evicted.Image.Image.Dispose();
         }
      }

      return decoded;
   }

   private ExportImage? Decode(SKData data, Header header, int width)
   {
      // The file already fits the page, is a JPEG and needs no rotation:
      // pass it through untouched.
      if (header.Format == SKEncodedImageFormat.Jpeg && header.Origin == SKEncodedOrigin.TopLeft &&
          header.Width <= width * 1.25)
      {
         var unchanged = SKImage.FromEncodedData(data);
         if (unchanged is not null)
         {
            PassThroughs++;
            return new ExportImage(unchanged, true);
         }
      }

      using var codec = SKCodec.Create(data);
      if (codec is null) return null;

      var info = codec.Info;
      var swapped = Swapped(header.Origin);
      // Scale is capped at 1. The codec returns its nearest supported size, which need not match
      // the target, so the size is checked again below.
      var scale = Math.Min(1f, (float)width / header.Width);
      var scaled = codec.GetScaledDimensions(scale);
      var opaque = info.AlphaType == SKAlphaType.Opaque;

      // The codec scales while decoding, into RGBA.
      using var decoded =
         new SKBitmap(new SKImageInfo(scaled.Width, scaled.Height, SKColorType.Rgba8888, opaque ? SKAlphaType.Opaque : SKAlphaType.Premul));
      var result = codec.GetPixels(decoded.Info, decoded.GetPixels());
      // A truncated file is still accepted, with whatever part of it decoded.
      if (result is not (SKCodecResult.Success or SKCodecResult.IncompleteInput)) return null;

      // The decoded bitmap is already the size the page wants and needs no
      // rotation: it becomes the image without drawing.
      var targetWidth = Math.Max(1, width);
      // Header dimensions are already upright. For example, 3000×2000 at width 600 gives height
      // 400.
      var targetHeight = Math.Max(1, (int)Math.Round((double)header.Height * targetWidth / header.Width));
      if (header.Origin == SKEncodedOrigin.TopLeft && decoded.Width == targetWidth && decoded.Height == targetHeight)
      {
         Decodes++;
         return Compact(SKImage.FromBitmap(decoded) ??
            throw new InvalidOperationException("Image copy failed."), opaque);
      }

      using var surface = SKSurface.Create(
         new SKImageInfo(targetWidth, targetHeight, SKColorType.Rgba8888, opaque ? SKAlphaType.Opaque : SKAlphaType.Premul))
         ?? throw new InvalidOperationException("No raster surface.");
      var canvas = surface.Canvas;
      canvas.Clear(SKColors.Transparent);

      var decodedWidth = decoded.Width;
      var decodedHeight = decoded.Height;
      // For a quarter-turn origin, the decoded height runs along the target width.
      canvas.Scale((float)targetWidth / (swapped ? decodedHeight : decodedWidth),
         (float)targetHeight / (swapped ? decodedWidth : decodedHeight));
      // Concatenated after the scale, so the orientation matrix works in decoded pixel units.
      canvas.Concat(Orientation(header.Origin, decodedWidth, decodedHeight));

      using var source = SKImage.FromBitmap(decoded);
      canvas.DrawImage(source, 0, 0, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));

      Decodes++;
      return Compact(surface.Snapshot(), opaque);
   }

   /// <summary>
   /// Re-encodes an opaque image as JPEG at the export quality, when one is
   /// set. When the image cannot be re-encoded, a raster copy stays.
   /// </summary>
   private ExportImage Compact(SKImage image, bool opaque)
   {
      // A quality of 0 or below turns re-encoding off. An image with alpha is never turned into a
      // JPEG.
      if (_jpegQuality <= 0 || !opaque) return new ExportImage(image, false);

      using (image)
      using (var encoded = image.Encode(SKEncodedImageFormat.Jpeg, _jpegQuality))
      {
         var small = encoded is null ? null : SKImage.FromEncodedData(encoded);
         return small is null
            ? new ExportImage(SKImage.FromBitmap(SKBitmap.FromImage(image))!, false)
            : new ExportImage(small, true);
      }
   }

   private ExportImages.Header ReadHeader(string key, ImageSource source, CancellationToken token)
   {
      lock (_headers) if (_headers.TryGetValue(key, out var cached)) return cached;

      // Stays Missing when no bytes could be read.
      var header = new Header(0, 0, SKEncodedOrigin.TopLeft, SKEncodedImageFormat.Png, ImageProblem.Missing);
      using (var data = Read(key, source, token))
      {
         // Reject a decompression bomb before decoding: a tiny file can declare
         // any dimensions, demanding a multi-gigabyte allocation.
         if (data is not null)
            using (var codec = SKCodec.Create(data))
            {
               if (codec is null || codec.Info.Width <= 0 || codec.Info.Height <= 0
                  || (long)codec.Info.Width * codec.Info.Height > MaxPixels)
                  header = new Header(0, 0, SKEncodedOrigin.TopLeft, SKEncodedImageFormat.Png, ImageProblem.Unreadable);
               else
               {
                  var swapped = Swapped(codec.EncodedOrigin);
                  // Width and height are stored upright, so they are swapped for quarter-turn
                  // origins.
                  header = new Header(
                     swapped ? codec.Info.Height : codec.Info.Width,
                     swapped ? codec.Info.Width : codec.Info.Height,
                     codec.EncodedOrigin,
                     codec.EncodedFormat,
                     ImageProblem.None);
               }
            }
      }

      lock (_headers) _headers[key] = header;
      return header;
   }

   /// <summary>
   /// The encoded bytes of a bundled resource file or of the vault blob, or
   /// null when missing, too large or unreadable.
   /// </summary>
   private SKData? Read(string key, ImageSource source, CancellationToken token)
   {
      try
      {
         Stream? opened = null;
         if (key.StartsWith("r:", StringComparison.Ordinal))
         {
            var path = _resourcePath(key[2..]);
            opened = path is not null && File.Exists(path) ? File.OpenRead(path) : null;
         }
         else
         {
            // Blocks on the asynchronous open.
            opened = _openMedia(source.Hash, token).GetAwaiter().GetResult();
         }

         using var _ = opened;
         if (opened is null) return null;

         if (opened.CanSeek && opened.Length > MaxEncodedBytes) return null;
         return SKData.Create(opened);
      }
      // OperationCanceledException is not a subclass of
      // InvalidOperationException and reaches the export's handler.
      catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
      {
         return null;
      }
   }

   internal static string? Key(ImageSource source, DocumentTheme theme)
   {
      if (source.Kind == ImageSourceKind.Resource)
      {
         var path = TemplateLibrary.ResolveResource(source.ResourceId, theme);
         return path is null ? null : "r:" + path;
      }

      // Only a full vault hash identifies an image.
      return source.Hash is { Length: 64 } hash ? "m:" + hash : null;
   }

   private static bool Swapped(SKEncodedOrigin origin) => origin is
      SKEncodedOrigin.LeftTop or SKEncodedOrigin.RightTop or SKEncodedOrigin.RightBottom or SKEncodedOrigin.LeftBottom;

   /// <summary>
   /// These map decoded pixels to upright ones. w and h are the decoded dimensions, before any
   /// swap.
   /// </summary>
   private static SKMatrix Orientation(SKEncodedOrigin origin, float w, float h) => origin switch
   {
      SKEncodedOrigin.TopRight => new(-1, 0, w, 0, 1, 0, 0, 0, 1),
      SKEncodedOrigin.BottomRight => new(-1, 0, w, 0, -1, h, 0, 0, 1),
      SKEncodedOrigin.BottomLeft => new(1, 0, 0, 0, -1, h, 0, 0, 1),
      SKEncodedOrigin.LeftTop => new(0, 1, 0, 1, 0, 0, 0, 0, 1),
      SKEncodedOrigin.RightTop => new(0, -1, h, 1, 0, 0, 0, 0, 1),
      SKEncodedOrigin.RightBottom => new(0, -1, h, -1, 0, w, 0, 0, 1),
      SKEncodedOrigin.LeftBottom => new(0, 1, 0, -1, 0, w, 0, 0, 1),
      _ => SKMatrix.Identity,
   };

   public void Dispose()
   {
      lock (_cache)
      {
         foreach (var entry in _cache) entry.Image.Image.Dispose();
         _cache.Clear();
         _bytes = 0;
      }
   }

   private sealed record Header(int Width, int Height, SKEncodedOrigin Origin, SKEncodedImageFormat Format, ImageProblem Problem);
}
