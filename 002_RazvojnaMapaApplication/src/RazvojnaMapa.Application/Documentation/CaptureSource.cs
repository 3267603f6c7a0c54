/*
 * Enumerates the origins a captured material can be recorded as coming from.
 */
namespace RazvojnaMapa.Application.Documentation;

public enum CaptureSource
{
    Desktop,
    Educator,
    Guardian,
    Import,
}
