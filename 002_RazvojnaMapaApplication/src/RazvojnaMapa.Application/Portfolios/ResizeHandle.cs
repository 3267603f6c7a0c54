/*
 * Enumerates the eight resize handles, clockwise from the top-left corner.
 */
namespace RazvojnaMapa.Application.Portfolios;

public enum ResizeHandle
{
    TopLeft,
    Top,
    TopRight,
    Right,
    BottomRight,
    Bottom,
    BottomLeft,
    Left,
}
