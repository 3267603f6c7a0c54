/*
 * Declares the update contract: checking for an update, downloading it with optional integer
 * progress, reading any pending version, and applying it on exit.
 */
namespace RazvojnaMapa.Application.Updates;

public interface IApplicationUpdater
{
    UpdateEnvironment Environment { get; }

    Task<AvailableUpdate?> CheckForUpdateAsync(CancellationToken cancellationToken);
    /// <summary>
    /// The progress reporter is optional and may be null.
    /// </summary>
    Task DownloadUpdateAsync(AvailableUpdate update, IProgress<int>? progress, CancellationToken cancellationToken);
    Versioning.AppVersion? GetPendingUpdateVersion();
    void ApplyPendingUpdateOnExit();
}
