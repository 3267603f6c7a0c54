/*
 * Base record for a found update, carrying only its version.
 */
using RazvojnaMapa.Application.Versioning;

namespace RazvojnaMapa.Application.Updates;

public abstract record AvailableUpdate(AppVersion Version);
