namespace RazvojnaMapa.Desktop.Portfolio.Export;

/// <summary>Outcome of a finished export.</summary>
internal sealed record PdfExportResult(string Path, int Pages, long Bytes, TimeSpan Duration,
    RenderProblems Problems, ExportStatistics Statistics);

/// <summary>
/// Diagnostics for one export, returned in PdfExportResult next to the render problems.
/// </summary>
internal sealed record ExportStatistics(int Decodes, int PassThroughs, TimeSpan DecodeTime,
    long PeakImageCacheBytes, TimeSpan FirstPage, IReadOnlyList<string> Fonts);

/// <summary>Meaningful export failure; the temporary output has already been removed.</summary>
internal sealed class PdfExportException(string message, Exception? inner = null) : Exception(message, inner);
