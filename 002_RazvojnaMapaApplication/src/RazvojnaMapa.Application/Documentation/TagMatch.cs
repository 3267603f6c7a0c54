/*
 * Selects whether a tag filter requires all listed tags or any of them.
 */
namespace RazvojnaMapa.Application.Documentation;

public enum TagMatch
{
    All,
    Any,
}
