/*
 * Enumerates vertical alignment choices: top, middle and bottom.
 */
namespace RazvojnaMapa.Application.Portfolios;

public enum VerticalAlign
{
    Top,
    Middle,
    Bottom,
}
