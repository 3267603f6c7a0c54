/*
 * Classifies update failures, from network and feed problems to disk space and shutdown
 * preparation.
 */
namespace RazvojnaMapa.Application.Updates;

public enum UpdateErrorKind
{
    Unknown,
    Network,
    SecureConnection,
    InvalidFeed,
    InvalidPackage,
    InsufficientDiskSpace,
    AccessDenied,
    UpdateInProgress,
    NotSupported,
    ShutdownPreparation,
}
