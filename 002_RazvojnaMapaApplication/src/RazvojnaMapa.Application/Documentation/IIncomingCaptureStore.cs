/*
 * Declares a single asynchronous entry point for submitting an incoming capture, with optional
 * cancellation.
 */
namespace RazvojnaMapa.Application.Documentation;

public interface IIncomingCaptureStore
{
    Task SubmitAsync(IncomingCapture capture, CancellationToken cancellationToken = default);
}
