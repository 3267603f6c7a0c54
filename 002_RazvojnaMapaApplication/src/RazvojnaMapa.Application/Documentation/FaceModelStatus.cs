/*
 * Enumerates face model statuses, with Unknown as the default enum value.
 */
namespace RazvojnaMapa.Application.Documentation;

public enum FaceModelStatus
{
    Unknown,
    Available,
    Missing,
    Invalid,
    Incompatible,
}
