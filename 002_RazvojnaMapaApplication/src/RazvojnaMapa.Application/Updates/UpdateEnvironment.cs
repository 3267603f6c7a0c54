/*
 * Immutable snapshot of update availability, running version, channel and installation folder.
 */
using RazvojnaMapa.Application.Versioning;

namespace RazvojnaMapa.Application.Updates;

public sealed record UpdateEnvironment(
    UpdateAvailability Availability,
    AppVersion CurrentVersion,
    string? Channel,
    string? InstallationDirectory);
