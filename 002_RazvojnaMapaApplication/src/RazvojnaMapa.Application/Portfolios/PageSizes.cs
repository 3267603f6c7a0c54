/*
 * Holds A4 page dimensions of 210 by 297, which are the standard millimetre size.
 */
namespace RazvojnaMapa.Application.Portfolios;

public static class PageSizes
{
    public const double A4Width = 210;
    public const double A4Height = 297;
}
