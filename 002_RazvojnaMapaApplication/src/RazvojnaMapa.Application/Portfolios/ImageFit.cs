/*
 * Enumerates how an image fills its frame: cover or contain.
 */
namespace RazvojnaMapa.Application.Portfolios;

public enum ImageFit
{
    Cover,
    Contain,
}
