/*
 * Enumerates educational group kinds: nursery and kindergarten groups by age, mixed groups, and a
 * Custom option.
 */
namespace RazvojnaMapa.Application.Workspaces;

public enum EducationalGroupKind
{
    YoungerNursery,
    OlderNursery,
    YoungerKindergarten,
    MiddleKindergarten,
    OlderKindergarten,
    Preschool,
    MixedNursery,
    MixedKindergarten,
    Custom,
}
