/*
 * Declares a disposable face detector that exposes its revision and model status, prepares its
 * model, and runs detection on an image stream.
 */
namespace RazvojnaMapa.Application.Documentation;

public interface IPhotoDetector : IDisposable
{
    string Revision { get; }
    FaceModelStatus Status { get; }
    Task<FaceModelStatus> PrepareAsync(CancellationToken cancellationToken);
    Task<PhotoDetectionResult> DetectAsync(Stream image, CancellationToken cancellationToken);
}
