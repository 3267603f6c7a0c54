/*
 * Carries a print request: the list of pages to print and the number of copies.
 */
namespace RazvojnaMapa.Desktop.Portfolio.Export;

internal sealed record PrintChoice(IReadOnlyList<int> Pages, int Copies);
