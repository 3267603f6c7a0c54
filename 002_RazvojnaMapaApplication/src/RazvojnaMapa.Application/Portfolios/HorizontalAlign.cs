/*
 * Enumerates horizontal alignment choices: left, center and right.
 */
namespace RazvojnaMapa.Application.Portfolios;

public enum HorizontalAlign
{
    Left,
    Center,
    Right,
}
