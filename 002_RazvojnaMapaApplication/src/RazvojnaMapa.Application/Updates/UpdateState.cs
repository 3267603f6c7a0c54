/*
 * Immutable update status; the optional details stay null unless a caller sets them.
 */
using RazvojnaMapa.Application.Versioning;

namespace RazvojnaMapa.Application.Updates;

public sealed record UpdateState(
    UpdateStatus Status,
    AppVersion? AvailableVersion = null,
    int? DownloadProgress = null,
    UpdateErrorKind? ErrorKind = null,
    UpdateOperation? FailedOperation = null);
