/*
 * Enumerates export quality levels, ordered from High to Small.
 */
namespace RazvojnaMapa.Application.Portfolios;

public enum ExportQuality
{
    High,
    Standard,
    Small,
}
