/*
 * Detects faces and persons in photographs with two ONNX Runtime sessions, built from model files
 * that are checked by size and SHA-256 before use. PrepareAsync, DetectAsync and Dispose all hold
 * a one-permit semaphore, so model loading, decoding, inference, the timing counters and each
 * session's reusable input buffer are only touched by one call at a time. Load returns the cached
 * Status once it is no longer Unknown. Detect decodes each stream once into an upright bitmap, and
 * each session letterboxes that bitmap into its own planar float tensor, runs, and decodes the
 * outputs into boxes.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using RazvojnaMapa.Application.Documentation;
using SkiaSharp;

namespace RazvojnaMapa.Infrastructure.Vision;

/// <summary>Local face and person detection.</summary>
/// <remarks>
/// The sessions are created once and reused for every photo of a report, and
/// all work is serialized on a single worker.
/// </remarks>
public sealed partial class LocalPhotoDetector : IPhotoDetector, IDisposable
{
    // Guards against decompression bombs: a small file can declare enormous
    // dimensions.
    internal const long MaxPixels = 64_000_000;
    /// <summary>
    /// Caps either side on its own, so a long, thin image is rejected even when its pixel count is
    /// under MaxPixels.
    /// </summary>
    internal const int MaxEdge = 16_000;
    /// <summary>
    /// Sets the lowest long side a dynamic face input is scaled to, and the decode size used by
    /// Prepare.
    /// </summary>
    internal const int AnalysisEdge = 640;
    internal const int DefaultFaceEdge = 1280;
    private readonly IReadOnlyList<string> _directories;
    private readonly ModelSession _face;
    private readonly ModelSession _person;
    /// <summary>
    /// Has one permit, which serializes Load, Detect and Dispose.
    /// </summary>
    private readonly SemaphoreSlim _worker = new(1, 1);
    /// <summary>
    /// Read and written only while the worker is held.
    /// </summary>
    private bool _disposed;

    public LocalPhotoDetector(IReadOnlyList<string> directories)
        : this(directories, VisionModel.FaceDetector, VisionModel.PersonDetector) { }

    internal LocalPhotoDetector(
        IReadOnlyList<string> directories,
        VisionModel face,
        VisionModel person,
        int faceEdge = DefaultFaceEdge)
    {
        ArgumentNullException.ThrowIfNull(directories);
        _directories = directories;
        _face = new ModelSession(face);
        _person = new ModelSession(person);
        // For a dynamic face model the edge is rounded down to a multiple of 32 and clamped to
        // [640, 2560]. For example, 1300 becomes 1280, and 500 becomes 480 and then 640. A fixed
        // model keeps its own edge.
        FaceEdge = face.Dynamic
            ? Math.Clamp(faceEdge / 32 * 32, AnalysisEdge, 2560)
            : face.Edge;
        // The face edge appears in Revision only when the face model is dynamic.
        string faceInput = face.Dynamic
            ? string.Create(CultureInfo.InvariantCulture, $":e{FaceEdge}")
            : string.Empty;
        // Invariant culture keeps the two-decimal thresholds the same under any locale, so
        // Revision changes only when a version, decoder, threshold or face edge changes.
        Revision = string.Create(
            CultureInfo.InvariantCulture,
            $"{face.Version}:{face.Decoder}:{DetectorOutput.ScoreThreshold:0.00}{faceInput}|"
            + $"{person.Version}:{person.Decoder}|nms{DetectorOutput.OverlapThreshold:0.00}:d007");
    }

    // The long side of the bitmap given to the face detector.
    internal int FaceEdge { get; }

    public static string BundledDirectory => Path.Combine(AppContext.BaseDirectory, "Models");

    /// <inheritdoc/>
    public string Revision { get; }

    /// <inheritdoc/>
    public FaceModelStatus Status { get; private set; }

    internal string? RuntimeSource { get; private set; }

    internal double LoadMilliseconds { get; private set; }

    /// <summary>
    /// Summed over photographs, and added to only when decoding produced a bitmap.
    /// </summary>
    internal double DecodeMilliseconds { get; private set; }

    internal double FaceMilliseconds { get; private set; }

    internal double PersonMilliseconds { get; private set; }

    /// <summary>
    /// Counts photographs on which both sessions completed.
    /// </summary>
    internal int Photographs { get; private set; }

    /// <inheritdoc/>
    public async Task<FaceModelStatus> PrepareAsync(CancellationToken cancellationToken)
    {
        // If cancelled while waiting, no permit was taken, so the finally block that releases it
        // is never reached.
        await _worker.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Loading reads, hashes and builds sessions synchronously, so it runs on the thread
            // pool.
            return await Task.Run(Load, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _worker.Release();
        }
    }

    /// <inheritdoc/>
    public async Task<PhotoDetectionResult> DetectAsync(Stream image, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(image);
        await _worker.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Load runs here as well, so detection works without an earlier PrepareAsync. Once
            // Status is cached, it returns at once.
            return await Task.Run(() =>
            {
                // Any status but Available throws, Missing included.
                if (Load() != FaceModelStatus.Available)
                    throw new InvalidOperationException("The detection models are unavailable.");
                return Detect(image, cancellationToken);
            }, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _worker.Release();
        }
    }

    private FaceModelStatus Load()
    {
        // A cached failure is not retried, so replacing a model file only takes effect in a new
        // instance.
        if (Status != FaceModelStatus.Unknown)
            return Status;
        long start = Stopwatch.GetTimestamp();
        RuntimeSource = VisualCppRuntime.Ensure(AppContext.BaseDirectory);
        FaceModelStatus face = _face.Load(_directories);
        FaceModelStatus person = _person.Load(_directories);
        LoadMilliseconds = Stopwatch.GetElapsedTime(start).TotalMilliseconds;
        // Either session may be absent; analysis needs both.
        return Status = Rank(face) >= Rank(person) ? face : person;
    }

    // A corrupt file is more telling of an interrupted download than an absent
    // one, which is the normal, expected first state.
    internal static int Rank(FaceModelStatus status) => status switch
    {
        FaceModelStatus.Incompatible => 3,
        FaceModelStatus.Invalid => 2,
        FaceModelStatus.Missing => 1,
        _ => 0
    };

    /// <summary>
    /// Decodes the photograph once and runs the face and then the person
    /// session on the same bitmap.
    /// </summary>
    private PhotoDetectionResult Detect(Stream image, CancellationToken token)
    {
        long start = Stopwatch.GetTimestamp();
        SKBitmap? bitmap;
        // Decodes to the larger of the two edges, so with FaceEdge 1280 the bitmap's long side is
        // at most 1280 pixels.
        try { bitmap = DecodeOriented(image, Math.Max(FaceEdge, AnalysisEdge)); }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or IOException or InvalidDataException)
        {
            bitmap = null;
        }
        // Unreadable, zero-sized or oversized images also yield null and become Failed rather than
        // throwing.
        if (bitmap is null)
            return new PhotoDetectionResult(FaceAnalysisState.Failed, Array.Empty<DetectionBox>());
        using (bitmap)
        {
            DecodeMilliseconds += Stopwatch.GetElapsedTime(start).TotalMilliseconds;
            // Checked once between decoding and inference.
            token.ThrowIfCancellationRequested();
            try
            {
                start = Stopwatch.GetTimestamp();
                // FaceEdge becomes the maxEdge for sizing a dynamic face input.
                IReadOnlyList<DetectionBox> face = _face.Detect(bitmap, FaceEdge, token);
                FaceMilliseconds += Stopwatch.GetElapsedTime(start).TotalMilliseconds;
                start = Stopwatch.GetTimestamp();
                // A maxEdge of 0 is ignored by a fixed-size model. For a dynamic one, it would
                // clamp the long side to AnalysisEdge.
                IReadOnlyList<DetectionBox> people = _person.Detect(bitmap, 0, token);
                PersonMilliseconds += Stopwatch.GetElapsedTime(start).TotalMilliseconds;
                Photographs++;
                // The state depends only on the face count, and persons are attached in every
                // case.
                return new PhotoDetectionResult(
                    face.Count == 0 ? FaceAnalysisState.NoFaces : FaceAnalysisState.Faces,
                    face)
                { Persons = people };
            }
            catch (Microsoft.ML.OnnxRuntime.OnnxRuntimeException) when (token.IsCancellationRequested)
            {
                // RunOptions.Terminate makes inference fail with an OnnxRuntimeException. When the
                // token is set, that exception is turned back into cancellation, which only works
                // because this clause precedes the general one.
                throw new OperationCanceledException(token);
            }
            catch (Exception exception) when (exception is Microsoft.ML.OnnxRuntime.OnnxRuntimeException or InvalidDataException)
            {
                return new PhotoDetectionResult(FaceAnalysisState.Failed, Array.Empty<DetectionBox>());
            }
        }
    }

    /// <summary>
    /// Decodes with the codec's own subsampling toward <paramref name="maxEdge"/>:
    /// a large JPEG is reduced in its frequency domain rather than decoded in
    /// full and rescaled. Photographs with an encoded orientation are rendered
    /// upright.
    /// </summary>
    internal static SKBitmap? DecodeOriented(Stream stream, int maxEdge)
    {
        using SKCodec? codec = SKCodec.Create(new SKManagedStream(stream, disposeManagedStream: false));
        // Rejects before any pixel is decoded. For example, 10000×7000 is 70 million pixels, which
        // is over MaxPixels.
        if (codec is null || codec.Info.Width <= 0 || codec.Info.Height <= 0
            || (long)codec.Info.Width * codec.Info.Height > MaxPixels
            || Math.Max(codec.Info.Width, codec.Info.Height) > MaxEdge)
        {
            return null;
        }
        SKEncodedOrigin origin = codec.EncodedOrigin;
        // These four origins are quarter turns, so the upright image swaps width and height.
        bool rotated = origin is SKEncodedOrigin.LeftTop or SKEncodedOrigin.RightTop
            or SKEncodedOrigin.RightBottom or SKEncodedOrigin.LeftBottom;
        // For a 4000×3000 photo and a maxEdge of 1280, the scale is 0.32. The codec answers with
        // the nearest size it supports, which may still exceed 1280.
        float scale = Math.Min(1f, maxEdge / (float)Math.Max(codec.Info.Width, codec.Info.Height));
        SKSizeI scaled = codec.GetScaledDimensions(scale);
        using SKBitmap raw = SKBitmap.Decode(codec, new SKImageInfo(scaled.Width, scaled.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
        if (raw is null)
            return null;
        float rawWidth = raw.Width, rawHeight = raw.Height;
        // A second fit catches what the codec left too large. For example, a 2000×1500 decode with
        // maxEdge 1280 gets fit 0.64 and becomes 1280×960, or 960×1280 when rotated.
        float fit = Math.Min(1f, maxEdge / (float)Math.Max(rawWidth, rawHeight));
        int targetWidth = Math.Max(1, (int)Math.Round((rotated ? rawHeight : rawWidth) * fit));
        int targetHeight = Math.Max(1, (int)Math.Round((rotated ? rawWidth : rawHeight) * fit));
        // Opaque and cleared to black, so any area the image does not cover stays black.
        var bitmap = new SKBitmap(targetWidth, targetHeight, SKColorType.Bgra8888, SKAlphaType.Opaque);
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(SKColors.Black);
        // Scale comes before Concat, so points are first oriented in raw coordinates and then
        // scaled to the target size.
        canvas.Scale(targetWidth / (rotated ? rawHeight : rawWidth), targetHeight / (rotated ? rawWidth : rawHeight));
        SKMatrix orientation = Orientation(origin, rawWidth, rawHeight);
        canvas.Concat(ref orientation);
        using SKImage image = SKImage.FromBitmap(raw);
        canvas.DrawImage(image, 0, 0, new SKSamplingOptions(SKFilterMode.Linear));
        // The caller owns the returned bitmap and must dispose it.
        return bitmap;
    }

    internal static (int Width, int Height) InputSize(
        int bitmapWidth,
        int bitmapHeight,
        VisionModel model,
        int maxEdge)
    {
        // Rounds up to a multiple of 32, never below 32.
        static int Round(double value) => Math.Max(32, (int)Math.Ceiling(value / 32.0) * 32);
        if (!model.Dynamic)
            return (model.Edge, model.Edge);
        // For example, a 1000×750 bitmap with maxEdge 1280 keeps a scale of 1 and becomes
        // 1024×768. A 400×300 bitmap is enlarged to a long side of 640 and becomes 640×480.
        int edge = Math.Max(bitmapWidth, bitmapHeight);
        double scale = (double)
            Math.Clamp(edge, AnalysisEdge, Math.Max(AnalysisEdge, maxEdge))
            / edge;
        return (Round(bitmapWidth * scale), Round(bitmapHeight * scale));
    }

    /// <summary>Letterboxes the bitmap into a model-sized planar float tensor.</summary>
    /// <remarks>
    /// The face detector takes BGR planes of raw 0-255 values; the person detector
    /// takes RGB planes scaled to [-1,1]. A buffer, when large enough, is reused
    /// so a report does not allocate a pixel array per photograph.
    /// </remarks>
    internal static (DenseTensor<float> Tensor, ImageLetterbox Content) Letterbox(
        SKBitmap bitmap, VisionModel model)
        => Letterbox(bitmap,
            model.Edge,
            model.Edge,
            model.Face,
            null);

    internal static (DenseTensor<float> Tensor, ImageLetterbox Content) Letterbox(
        SKBitmap bitmap, int width, int height, bool face, float[]? buffer = null)
    {
        // Uses a uniform scale so the image fits without distortion. A 1280×960 bitmap in 640×640
        // gets a scale of 0.5 and content of 640×320 at y=160.
        float scale = Math.Min(width / (float)bitmap.Width, height / (float)bitmap.Height);
        var content = new ImageLetterbox(
            (width - bitmap.Width * scale) / 2,
            (height - bitmap.Height * scale) / 2,
            bitmap.Width * scale,
            bitmap.Height * scale);
        using var letterboxed = new SKBitmap(width, height, SKColorType.Bgra8888, SKAlphaType.Opaque);
        using (var canvas = new SKCanvas(letterboxed))
        {
            canvas.Clear(SKColors.Black);
            using var image = SKImage.FromBitmap(bitmap);
            canvas.DrawImage(
                image,
                new SKRect(content.X, content.Y, content.X + content.Width, content.Y + content.Height),
                new SKSamplingOptions(SKFilterMode.Linear));
        }
        int capacity = 3 * width * height;
        // A reused buffer is sliced to exactly the capacity, so the tensor shape matches even when
        // the buffer is larger. The tensor then shares that memory until the next call.
        DenseTensor<float> tensor = buffer is null || buffer.Length < capacity
            ? new DenseTensor<float>([1, 3, height, width])
            : new DenseTensor<float>(buffer.AsMemory(0, capacity), [1, 3, height, width]);
        Span<float> data = tensor.Buffer.Span;
        // On little-endian hardware, BGRA bytes read as one uint give SKColor's ARGB layout.
        ReadOnlySpan<SKColor> pixels = MemoryMarshal.Cast<byte, SKColor>(letterboxed.GetPixelSpan());
        // Rows may be padded, so pixels are indexed by the row stride rather than by width.
        int rowPixels = letterboxed.RowBytes / sizeof(uint);
        int plane = width * height;
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                SKColor p = pixels[y * rowPixels + x];
                int i = y * width + x;
                // Person values map 0 to -1, 127.5 to 0 and 255 to 1, while face values stay raw.
                data[i] = face ? p.Blue : p.Red / 127.5f - 1f;
                data[plane + i] = face ? p.Green : p.Green / 127.5f - 1f;
                data[2 * plane + i] = face ? p.Red : p.Blue / 127.5f - 1f;
            }
        }
        return (tensor, content);
    }

    /// <summary>Decodes and prepares the photograph for the detector.</summary>
    internal static (DenseTensor<float> Tensor, ImageLetterbox Content)? Prepare(
        Stream stream, VisionModel model)
    {
        using SKBitmap? bitmap = DecodeOriented(stream, AnalysisEdge);
        // Uses no shared buffer, so each call allocates its own tensor.
        return bitmap is null ? null : Letterbox(bitmap, model.Edge, model.Edge, model.Face);
    }

    /// <summary>The matrix that renders a photograph in its upright orientation.</summary>
    internal static SKMatrix Orientation(SKEncodedOrigin origin, float w, float h) => origin switch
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

    /// <summary>Releases both sessions.</summary>
    public void Dispose()
    {
        // Waits for a running detection; a request that acquires the worker
        // afterwards ends with an ObjectDisposedException.
        _worker.Wait();
        try
        {
            // Set before the sessions are released, so a caller queued on the worker sees it and
            // throws.
            _disposed = true;
            _face.Dispose();
            _person.Dispose();
        }
        finally
        {
            // Released so that waiting callers wake and fail on the disposed check.
            _worker.Release();
        }
    }

    private sealed partial class ModelSession : IDisposable
    {
        private VisionModel _model;
        /// <summary>
        /// Null until a verified, compatible model loads, and again after Dispose.
        /// </summary>
        private InferenceSession? _session;
        /// <summary>
        /// Grows and never shrinks, because a dynamic face input size varies per photograph.
        /// </summary>
        private float[]? _input;

        public ModelSession(VisionModel model)
        {
            _model = model;
        }

        // Tries every configured directory; the first verified model wins,
        // otherwise the most telling failure is reported.
        public FaceModelStatus Load(IReadOnlyList<string> directories)
        {
            // Starts at Missing, so an empty or all-blank directory list reports Missing.
            FaceModelStatus best = FaceModelStatus.Missing;
            foreach (string directory in directories.Where(directory => !string.IsNullOrWhiteSpace(directory)))
            {
                FaceModelStatus status = LoadFrom(Path.Combine(directory, _model.File));
                if (status == FaceModelStatus.Available)
                    return status;
                // On a tie, the earlier directory's status is kept.
                if (Rank(status) > Rank(best))
                    best = status;
            }
            return best;
        }

        private FaceModelStatus LoadFrom(string path)
        {
            try
            {
                using FileStream stream = File.OpenRead(path);
                // The size is checked before the file is read or hashed.
                if (stream.Length != _model.FileSize)
                    return FaceModelStatus.Invalid;
                byte[] weights = new byte[_model.FileSize];
                // The same hashed bytes are handed to the session, so what was verified is what
                // runs.
                stream.ReadExactly(weights);
                // The comparison is ordinal against lowercase hex, so the expected hash must be
                // lowercase too.
                if (!Convert.ToHexStringLower(SHA256.HashData(weights)).Equals(_model.Hash, StringComparison.Ordinal))
                    return FaceModelStatus.Invalid;
                OrtEnv.Instance().DisableTelemetryEvents();
                // One thread per session, with one of the two sessions running at a time.
                using var options = new SessionOptions { IntraOpNumThreads = 1, InterOpNumThreads = 1 };
                var session = new InferenceSession(weights, options);
                // A dynamic model must declare symbolic height and width as -1.
                int[] dimensions = _model.Dynamic ? [1, 3, -1, -1] : [1, 3, _model.Edge, _model.Edge];
                // Expects 12 outputs for the face model and 2 for the person model. A dynamic face
                // model must also expose every named output.
                bool compatible = session.InputMetadata.Count == 1
                    && session.OutputMetadata.Count == (_model.Face ? 12 : 2)
                    && session.InputMetadata.Values.Single().ElementType == typeof(float)
                    && session.InputMetadata.Values.Single().Dimensions.AsSpan().SequenceEqual(dimensions)
                    && (!(_model.Face && _model.Dynamic)
                        || DetectorOutput.YuNetOutputs.All(session.OutputMetadata.ContainsKey));
                if (!compatible)
                {
                    // A rejected session is released here, since it is never stored.
                    session.Dispose();
                    return FaceModelStatus.Incompatible;
                }
                _session = session;
                return FaceModelStatus.Available;
            }
            catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
            {
                // Absent files or directories are Missing. Other I/O or access errors are Invalid,
                // and runtime or native library failures are Incompatible.
                return FaceModelStatus.Missing;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return FaceModelStatus.Invalid;
            }
            catch (Exception exception) when (exception is OnnxRuntimeException or TypeInitializationException
                or DllNotFoundException or BadImageFormatException or EntryPointNotFoundException)
            {
                return FaceModelStatus.Incompatible;
            }
        }

        /// <summary>Letterboxes the bitmap into the model's input, runs the session and
        /// decodes its outputs into normalized boxes of the bitmap.</summary>
        public IReadOnlyList<DetectionBox> Detect(SKBitmap bitmap, int edge, CancellationToken token)
        {
            InferenceSession session = _session ?? throw new InvalidOperationException("The model is not loaded.");
            // The input size is recomputed per bitmap, so a dynamic model gets a different shape
            // for each photograph.
            var (width, height) = InputSize(bitmap.Width, bitmap.Height, _model, edge);
            if (_input is null || _input.Length < 3 * width * height)
                _input = new float[3 * width * height];
            var (tensor, content) = Letterbox(bitmap, width, height, _model.Face, _input);
            token.ThrowIfCancellationRequested();
            // The YuNet decoder reads its outputs by stride; the person decoder by size.
            string[] outputs = _model.Face && DetectorOutput.YuNetOutputs.All(session.OutputMetadata.ContainsKey)
                ? DetectorOutput.YuNetOutputs
                : [.. session.OutputMetadata.Keys];
            // Cancellation sets Terminate, which stops a Run in progress. The registration is
            // disposed after Run returns.
            using var options = new RunOptions();
            using CancellationTokenRegistration registration = token.Register(() => options.Terminate = true);
            using IDisposableReadOnlyCollection<DisposableNamedOnnxValue> results = session.Run(
                [NamedOnnxValue.CreateFromTensor(session.InputMetadata.Keys.Single(), tensor)], outputs, options);
            // Tensors come back in the order of the requested output names, which the decoders
            // rely on.
            Tensor<float>[] tensors = [.. results.Select(result => result.AsTensor<float>())];
            // The content rectangle lets the decoders map boxes from letterbox space back to the
            // bitmap.
            return _model.Face
                ? DetectorOutput.Faces(tensors, content, width, height)
                : DetectorOutput.Persons(tensors, content);
        }

        public void Dispose()
        {
            // Safe to call repeatedly, since the fields are cleared.
            _session?.Dispose();
            _session = null;
            _input = null;
        }
    }
}
