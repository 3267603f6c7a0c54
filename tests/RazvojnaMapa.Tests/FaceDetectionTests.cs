/*
 * Checks LocalPhotoDetector against the bundled Models directory and against a temporary one. With
 * the bundled models it expects exactly one face over a white square drawn on a dark synthetic
 * photo, and none on the plain photo. With an empty directory it expects Missing and a refused
 * DetectAsync, and with an altered copy of the model files it expects Invalid. Each test instance
 * gets its own temporary directory, which Dispose deletes.
 */
using RazvojnaMapa.Application.Documentation;
using RazvojnaMapa.Infrastructure.Vision;
using SkiaSharp;

namespace RazvojnaMapa.Tests;

// Runs the real LocalPhotoDetector on the stand-in models that the build copies into Models/.
public sealed class FaceDetectionTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("razvojnamapa-faces-").FullName;

    /// <summary>
    /// Draws a dark 640 by 480 image, optionally with a white square at x 400 to 520 and y 150 to
    /// 270, and returns it as PNG rewound to the start for the detector.
    /// </summary>
    private static MemoryStream Photo(bool square)
    {
        using var bitmap = new SKBitmap(640, 480);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(new SKColor(30, 30, 30));
            if (square)
                canvas.DrawRect(new SKRect(400, 150, 520, 270), new SKPaint { Color = SKColors.White });
        }
        var stream = new MemoryStream();
        bitmap.Encode(stream, SKEncodedImageFormat.Png, 100);
        stream.Position = 0;
        return stream;
    }

    [Fact]
    public async Task BrightSquareIsOneFaceWhereItIsAndPlainPhotoHasNone()
    {
        using var detector = new LocalPhotoDetector([LocalPhotoDetector.BundledDirectory]);
        Assert.Equal(FaceModelStatus.Available, await detector.PrepareAsync(CancellationToken.None));

        var found = await detector.DetectAsync(Photo(square: true), CancellationToken.None);
        Assert.Equal(FaceAnalysisState.Faces, found.State);
        var face = Assert.Single(found.Faces);
        // Face boxes are fractions of the image size, so the centre is compared with the square's
        // edges divided by 640 and 480, widened by 0.05. The square's own centre is 460/640 ≈ 0.72
        // across and 210/480 ≈ 0.44 down.
        float centreX = face.X + face.Width / 2, centreY = face.Y + face.Height / 2;
        Assert.InRange(centreX, 400f / 640 - 0.05f, 520f / 640 + 0.05f);
        Assert.InRange(centreY, 150f / 480 - 0.05f, 270f / 480 + 0.05f);

        var plain = await detector.DetectAsync(Photo(square: false), CancellationToken.None);
        Assert.Equal(FaceAnalysisState.NoFaces, plain.State);
        Assert.Empty(plain.Faces);
    }

    [Fact]
    public async Task MissingOrChangedModelIsReportedAndRefusesAnalysis()
    {
        using (var detector = new LocalPhotoDetector([_root]))
        {
            // An empty directory reports Missing, and detecting without a usable model throws
            // InvalidOperationException.
            Assert.Equal(FaceModelStatus.Missing, await detector.PrepareAsync(CancellationToken.None));
            await Assert.ThrowsAsync<InvalidOperationException>(() => detector.DetectAsync(Photo(true), CancellationToken.None));
        }

        // Copying every bundled file first makes the directory complete, so the altered model is
        // the only difference left.
        foreach (var file in Directory.GetFiles(LocalPhotoDetector.BundledDirectory))
            File.Copy(file, Path.Combine(_root, Path.GetFileName(file)));
        var changed = Path.Combine(_root, "face-detector.onnx");
        var bytes = File.ReadAllBytes(changed);
        // Inverting every bit of the model's last byte changes its contents, and PrepareAsync then
        // reports Invalid instead of Missing.
        bytes[^1] ^= 0xFF;
        File.WriteAllBytes(changed, bytes);
        using (var detector = new LocalPhotoDetector([_root]))
            Assert.Equal(FaceModelStatus.Invalid, await detector.PrepareAsync(CancellationToken.None));
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);
}
