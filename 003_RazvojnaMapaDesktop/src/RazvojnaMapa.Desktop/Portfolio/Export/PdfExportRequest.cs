/*
 * Holds the inputs of a PDF export: document, page selection, quality, output path and producer.
 */
using RazvojnaMapa.Application.Portfolios;

namespace RazvojnaMapa.Desktop.Portfolio.Export;

internal sealed record PdfExportRequest(PortfolioDocument Document, IReadOnlyList<int> Pages, ExportQuality Quality, string OutputPath, string Producer);
