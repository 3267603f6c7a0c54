/*
 * Holds the string identifier for the portfolio document type.
 */
namespace RazvojnaMapa.Application.Portfolios;

public static class DocumentTypes
{
    public const string Portfolio = "portfolio";
}
