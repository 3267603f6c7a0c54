/*
 * Exports selected portfolio pages to a PDF file and returns size, timing and image and font
 * statistics. ExportAsync checks the page selection synchronously, then runs Run on the thread
 * pool. Run marshals each page capture to the UI thread. It builds font subsets only after every
 * page is captured, then draws the pages through a Skia PDF document into a uniquely named
 * temporary file. Any failure deletes that file. IO, access, invalid-operation and argument
 * failures are rethrown as PdfExportException with the original as the inner exception.
 */
using Avalonia.Threading;
using RazvojnaMapa.Application.Portfolios;
using SkiaSharp;
using System.Diagnostics;
using System.IO;

namespace RazvojnaMapa.Desktop.Portfolio.Export;

/// <summary>
/// Writes a portfolio snapshot to PDF off the UI thread. Each page is captured on the UI thread,
/// font subsets are built once every page has been captured, and the pages are then drawn with Skia
/// into one document. The output is written to a temporary file beside the target, which replaces
/// the target only when the export completes and is removed on failure or cancellation.
/// </summary>
internal sealed class PortfolioPdfExporter
{
    /// <summary>
    /// Given a relative asset path and the export token, returns a readable stream; ExportImages
    /// uses it for every image the pages reference.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<Stream>> _openMedia;
    private readonly Func<string, string> _resourcePath;

    /// <param name="openMedia">Opens an imported/portfolio asset by its relative path.</param>
    /// <param name="resourcePath">Resolves built-in presentation resources (backgrounds).</param>
    public PortfolioPdfExporter(Func<string, CancellationToken, Task<Stream>> openMedia,
        Func<string, string> resourcePath)
    {
        _openMedia = openMedia;
        _resourcePath = resourcePath;
    }

    public Task<PdfExportResult> ExportAsync(PdfExportRequest request, IProgress<ExportProgress>? progress,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Every index must be within the document's page list, and an empty selection is rejected,
        // so Run never has to recheck indices before indexing Document.Pages.
        if (request.Pages.Count == 0 || request.Pages.Any(index => index < 0 || index >= request.Document.Pages.Count))
            throw new ArgumentException("Invalid page selection.", nameof(request));
        // If the token is already cancelled, Task.Run returns a cancelled task without ever
        // starting Run.
        return Task.Run(() => Run(request, progress, token), token);
    }

    private async Task<PdfExportResult> Run(PdfExportRequest request, IProgress<ExportProgress>? progress,
        CancellationToken token)
    {
        var watch = Stopwatch.StartNew();
        var folder = Path.GetDirectoryName(Path.GetFullPath(request.OutputPath))
            ?? throw new PdfExportException("Invalid output path.");
        // For an output of "Report.pdf" this gives something like
        // ".Report.pdf.1a2b3c4d.wellevel-export.tmp" in the same folder, so the final File.Move is
        // a rename within one directory.
        var temporary = Path.Combine(folder,
            $".{Path.GetFileName(request.OutputPath)}.{Guid.NewGuid().ToString("N")[..8]}{TemporarySuffix}");
        var profile = ExportQualityProfile.For(request.Quality);
        var problems = new RenderProblems();
        var firstPage = TimeSpan.Zero;
        // Both caches outlive the try block, so the statistics read from them at the end come from
        // the same instances the pages used.
        using var fonts = new ExportFonts();
        using var images = new ExportImages(_openMedia, _resourcePath, profile.JpegQuality);
        {
            try
            {
                // CreateNew fails instead of overwriting if a file with the temporary name already
                // exists.
                await using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None, 65536))
                {
                    // The wrapper does not own the FileStream, which is closed by the enclosing
                    // await using after the PDF has been flushed.
                    using var stream = new SKManagedWStream(file, false);
                    var now = DateTime.Now;
                    var meta = new SKDocumentPdfMetadata
                    {
                        Title = request.Document.Title,
                        Creator = "Wellevel",
                        Producer = request.Producer,
                        Creation = now,
                        Modified = now,
                        RasterDpi = PageBoxDpi,
                        EncodingQuality = profile.JpegQuality,
                        PdfA = false
                    };
                    using (var document = SKDocument.CreatePdf(stream, meta)
                        ?? throw new PdfExportException("PDF backend unavailable."))
                    {
                        var done = 0;
                        progress?.Report(new ExportProgress(0, request.Pages.Count));
                        try
                        {
                            // Capture runs on the UI thread.
                            var captured = new List<CapturedPage>(request.Pages.Count);
                            foreach (var index in request.Pages)
                            {
                                token.ThrowIfCancellationRequested();
                                var page = await Capture(index, request.Document.Pages[index],
                                    request.Document.Theme, fonts).ConfigureAwait(false);
                                problems.Fonts(page.FontSubstitutions);
                                captured.Add(page);
                            }
                            // Font subsets are built once every page has been captured.
                            fonts.CreateSubsets();
                            foreach (var capturedPage in captured)
                            {
                                token.ThrowIfCancellationRequested();
                                var page = capturedPage.Page;
                                var canvas = document.BeginPage((float)(page.Width * PortfolioRendering.MillimetreToPoint),
                                    (float)(page.Height * PortfolioRendering.MillimetreToPoint));
                                // Pages are sized in points but drawn in millimetres, so the
                                // renderer works in the page's own units.
                                canvas.Scale((float)PortfolioRendering.MillimetreToPoint);
                                SkiaPageRenderer.Draw(canvas, capturedPage, images, profile.Dpi, problems, token);
                                document.EndPage();
                                done++;
                                // The first-page time is measured from the start of Run, so it
                                // includes capturing every page and building the font subsets.
                                if (done == 1) firstPage = watch.Elapsed;
                                progress?.Report(new ExportProgress(done, request.Pages.Count));
                            }
                            // A cancellation after the last page still aborts the document rather
                            // than closing a complete file.
                            token.ThrowIfCancellationRequested();
                        }
                        catch
                        {
                            // Abort discards the partial document instead of finishing it, and the
                            // exception then reaches the outer handlers that delete the temporary
                            // file.
                            document.Abort();
                            throw;
                        }
                        // Closing the document writes the PDF trailer; the following flushes push
                        // it through the Skia wrapper, the FileStream buffer and the OS cache to
                        // disk before the file is measured.
                        document.Close();
                        stream.Flush();
                        await file.FlushAsync(CancellationToken.None).ConfigureAwait(false);
                        file.Flush(true);
                    }
                }
                // A cancellation after the file is written but before the move still discards the
                // output.
                token.ThrowIfCancellationRequested();

                var length = new FileInfo(temporary).Length;
                // A file under 64 bytes is treated as having no usable PDF content.
                if (length < 64)
                    throw new PdfExportException("Empty PDF output.");
                // The target is replaced only here, so an existing file survives any earlier
                // failure.
                File.Move(temporary, request.OutputPath, overwrite: true);
                return new PdfExportResult(request.OutputPath, request.Pages.Count, length, watch.Elapsed,
                    problems, new ExportStatistics(images.Decodes, images.PassThroughs, images.DecodeTime,
                        images.PeakCacheBytes, firstPage, fonts.Families));
            }
            catch (OperationCanceledException)
            {
                TryDelete(temporary);
                throw;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                or InvalidOperationException or ArgumentException)
            {
                // PdfExportException raised inside the try, such as the empty-output check, does
                // not match this filter; it falls through to the final catch and is rethrown
                // unchanged.
                TryDelete(temporary);
                throw new PdfExportException(
                    exception is IOException or UnauthorizedAccessException
                        ? "The file could not be written."
                        : "The document could not be exported.", exception);
            }
            catch
            {
                TryDelete(temporary);
                throw;
            }
        }
    }

    private static Task<CapturedPage> Capture(int index, DocumentPage page, DocumentTheme theme, ExportFonts fonts)
    {
        // Run executes on a pool thread, so capture is normally marshalled; the direct call covers
        // a caller already on the UI thread.
        if (!Dispatcher.UIThread.CheckAccess())
            return Dispatcher.UIThread.InvokeAsync(() => PageCapture.Capture(index, page, theme, fonts)).GetTask();
        return Task.FromResult(PageCapture.Capture(index, page, theme, fonts));
    }

    private static void TryDelete(string path)
    {
        // Cleanup failures are swallowed so they cannot replace the exception that caused the
        // cleanup.
        try { File.Delete(path); }
        catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { }
    }

    internal const string TemporarySuffix = ".wellevel-export.tmp";
    /// <summary>
    /// 254 dots per inch is exactly 10 dots per millimetre, Skia's resolution for any content it
    /// has to rasterise.
    /// </summary>
    internal const float PageBoxDpi = 254f;
}
