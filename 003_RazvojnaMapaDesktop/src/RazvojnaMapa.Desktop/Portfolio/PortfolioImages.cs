/*
 * Caches decoded portrait bitmaps by source key and width bucket, and evicts the least recently
 * used ones once their estimated pixel bytes pass the limit. Get resolves a key, returns a cached
 * bitmap that is wide enough or a smaller ghost, and starts at most one load per key and bucket.
 * LoadAsync limits how many decodes run at once, then posts its result to the UI thread, which
 * updates the caches and raises Loaded so callers can ask again. A source that fails to resolve,
 * open or decode is kept as missing and gets no further loads.
 */
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using RazvojnaMapa.Application.Portfolios;
using System.IO;
using System.Linq;
using System.Threading;

namespace RazvojnaMapa.Desktop.Portfolio;

// decode portret: 64-2048 bucketi, max 96 MB kjerša, 2 paralelna dekoderja, zbijanje po hash-u, manjkajoči placeholder
internal sealed class PortfolioImages : IDisposable
{
    /// <summary>
    /// Must stay ascending, because the bucket lookups take the first size that is large enough.
    /// </summary>
    private static readonly int[] Buckets = [64, 128, 256, 512, 1024, 2048];
    /// <summary>
    /// 96 × 1024 × 1024 bytes.
    /// </summary>
    internal const long MaxBytes = 100663296;
    private readonly Func<string, CancellationToken, Task<Stream>> _openMedia;
    private sealed record Entry((string Src, int Width) Id, Bitmap Bitmap, long Bytes);
    /// <summary>
    /// Maps each id to its node in _order, so a hit can be moved to the front without searching the
    /// list.
    /// </summary>
    private readonly Dictionary<(string Src, int Width), LinkedListNode<Entry>> _cache = [];
    /// <summary>
    /// The most recently used entry is first and the eviction candidate is last.
    /// </summary>
    private readonly LinkedList<Entry> _order = [];
    private readonly HashSet<(string, int)> _loading = [];
    private readonly HashSet<string> _missing = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _decoders = new(2, 2);
    private long _bytes;

    public PortfolioImages(Func<string, CancellationToken, Task<Stream>> openMedia) => _openMedia = openMedia;

    public event EventHandler? Loaded;
    public void Dispose() => _decoders.Dispose();

    public long CachedBytes => _bytes;
    public int CachedCount => _cache.Count;
    /// <summary>
    /// Counts bitmaps added to the cache, not attempts that failed or were cancelled.
    /// </summary>
    public int Decodes { get; private set; }
    public int Pending => _loading.Count;

    // vrne najboljši že pripravljen bucket (ghost pri menjavi bucketa), naloži preko tokena listu
    public Bitmap? Get(ImageSource source, DocumentTheme theme, double pixelWidth, CancellationToken token)
    {
        var src = Key(source, theme);
        if (src is null || _missing.Contains(src)) return null;
        // A pixelWidth of 300 picks 512, and 3000 falls back to 2048.
        var width = Buckets.FirstOrDefault(size => size >= pixelWidth, Buckets[^1]);
        // A source only 200 pixels wide caps the bucket at 256, so the image is not decoded larger
        // than its own bucket.
        if (source.PixelWidth > 0) width = Math.Min(width, Buckets.FirstOrDefault(size => size >= source.PixelWidth, Buckets[^1]));
        Bitmap? ghost = null;
        // ghost: pripravljeni bucket vsaj ciljne širine se vrne takoj, sicer največji manjši med nalaganjem
        foreach (var size in Buckets.Reverse())
        {
            if (!_cache.TryGetValue((src, size), out var node)) continue;
            Touch(node);
            if (size >= width) return node.Value.Bitmap;
            ghost ??= node.Value.Bitmap;
        }
        // Add returns false while a load is already running, so repeated requests start no second
        // load; the task is not awaited.
        if (_loading.Add((src, width))) LoadAsync(source, theme, src, width, token);
        return ghost;
    }

    // placeholder: vira ni mogoče razrešiti ali manjka
    public bool IsMissing(ImageSource source, DocumentTheme theme) => Key(source, theme) is not { } src || _missing.Contains(src);

    // resource src se razreši po temi, medij po hash-u
    private static string? Key(ImageSource source, DocumentTheme theme) => source.Kind == ImageSourceKind.Resource
        ? TemplateLibrary.ResolveResource(source.ResourceId, theme) is { } rid ? "r:" + rid : null
        : source.Hash is { } hash ? "m:" + hash : null;

    private async Task LoadAsync(ImageSource source, DocumentTheme theme, string key, int width, CancellationToken token)
    {
        Bitmap? bitmap = null;
        var missing = false;
        try
        {
            // If cancelled while waiting, the exception is thrown before the inner try, so Release
            // does not run for a slot that was never taken.
            await _decoders.WaitAsync(token).ConfigureAwait(false);
            try
            {
                token.ThrowIfCancellationRequested();
                Stream? stream;
                if (key.StartsWith("r:", StringComparison.Ordinal))
                    stream = PortfolioContent.Library.Resources.TryGetValue(key[2..], out var res) ? File.OpenRead(res.Path) : null;
                else stream = await _openMedia(source.Hash!, token).ConfigureAwait(false);
                if (stream is null) missing = true;
                else
                {
                    using (stream)
                        bitmap = await Task.Run(() => PortraitBitmap.Decode(stream, width), token).ConfigureAwait(false);
                    // A decoder result of null counts as missing.
                    missing = bitmap is null;
                }
            }
            finally { _decoders.Release(); }
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException) { missing = true; }
        // After cancellation, bitmap and missing both stay unset, so only the loading mark is
        // cleared and a later Get can try again.
        Dispatcher.UIThread.Post(() =>
        {
            _loading.Remove((key, width));
            if (missing) _missing.Add(key);
            if (bitmap is not null) Add((key, width), bitmap);
            if (bitmap is not null || missing) Loaded?.Invoke(this, EventArgs.Empty);
        });
    }

    private void Add((string, int) id, Bitmap bitmap)
    {
        Decodes++;
        // Estimates 4 bytes per pixel: 512×768 gives 1,572,864 bytes.
        var bytes = (long)bitmap.PixelSize.Width * bitmap.PixelSize.Height * 4;
        // Replacing an id first subtracts the old entry's size so _bytes matches what is cached.
        if (_cache.Remove(id, out var old)) { _order.Remove(old); _bytes -= old.Value.Bytes; }
        _cache[id] = _order.AddFirst(new Entry(id, bitmap, bytes));
        _bytes += bytes;
        // Stops at the new entry, so a single bitmap larger than the limit still stays cached.
        while (_bytes > MaxBytes && _order.Last is { } node && node.Value.Id != id)
        {
            _order.RemoveLast();
            _cache.Remove(node.Value.Id);
            _bytes -= node.Value.Bytes;
        }
    }

    private void Touch(LinkedListNode<Entry> node)
    {
        // Moves the node to the front so it becomes the last to be evicted.
        if (!ReferenceEquals(node, _order.First)) { _order.Remove(node); _order.AddFirst(node); }
    }
}
