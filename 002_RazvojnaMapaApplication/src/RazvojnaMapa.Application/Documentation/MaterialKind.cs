/*
 * Enumerates the kinds of stored material, from notes to documents.
 */
namespace RazvojnaMapa.Application.Documentation;

public enum MaterialKind
{
    Note,
    Photo,
    Video,
    Audio,
    Document,
}
