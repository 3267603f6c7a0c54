/*
 * Lists six alignment modes: three horizontal, then three vertical.
 */
namespace RazvojnaMapa.Application.Portfolios;

public enum AlignMode
{
    Left,
    CenterH,
    Right,
    Top,
    CenterV,
    Bottom,
}
