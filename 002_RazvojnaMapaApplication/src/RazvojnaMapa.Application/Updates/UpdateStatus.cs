/*
 * Enumerates update workflow states, from NotSupported through downloading and restart preparation
 * to Failed.
 */
namespace RazvojnaMapa.Application.Updates;

public enum UpdateStatus
{
    NotSupported,
    Idle,
    Checking,
    UpToDate,
    UpdateAvailable,
    Downloading,
    ReadyToInstall,
    PreparingRestart,
    Failed,
}
