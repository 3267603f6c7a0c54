/*
 * Enumerates whether updates are supported, or the reason they are not.
 */
namespace RazvojnaMapa.Application.Updates;

public enum UpdateAvailability
{
    Supported,
    NotInstalled,
    SourceNotConfigured,
    SourceInvalid,
}
