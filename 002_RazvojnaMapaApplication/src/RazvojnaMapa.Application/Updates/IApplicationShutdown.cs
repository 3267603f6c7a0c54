/*
 * Declares asynchronous shutdown preparation, resuming after a failed shutdown, and requesting
 * shutdown.
 */
namespace RazvojnaMapa.Application.Updates;

public interface IApplicationShutdown
{
    Task PrepareForShutdownAsync(CancellationToken cancellationToken);
    void ResumeAfterFailedShutdown();
    void RequestShutdown();
}
