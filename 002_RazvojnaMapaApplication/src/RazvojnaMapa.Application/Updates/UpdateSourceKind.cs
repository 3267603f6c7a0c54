/*
 * Enumerates update source kinds, with NotConfigured as the default value.
 */
namespace RazvojnaMapa.Application.Updates;

public enum UpdateSourceKind
{
    NotConfigured,
    Https,
    LocalDirectory,
    Invalid,
}
