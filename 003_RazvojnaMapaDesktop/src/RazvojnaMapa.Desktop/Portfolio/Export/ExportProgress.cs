namespace RazvojnaMapa.Desktop.Portfolio.Export;

/// <summary>Progress snapshot reported as pages are committed.</summary>
internal readonly record struct ExportProgress(int Done, int Total);
