/*
 * Enumerates drawable shape kinds: rectangle, rounded rectangle, ellipse and line.
 */
namespace RazvojnaMapa.Application.Portfolios;

public enum ShapeKind
{
    Rectangle,
    RoundedRectangle,
    Ellipse,
    Line,
}
