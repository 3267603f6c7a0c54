/*
 * Enumerates people-count categories for a photo, with NotAnalyzed as the default value.
 */
namespace RazvojnaMapa.Application.Documentation;

public enum PhotoComposition
{
    NotAnalyzed,
    NoPeople,
    Individual,
    TwoPeople,
    Group,
}
