using Avalonia.Threading;
using RazvojnaMapa.Application.Portfolios;
using System.Collections.Generic;
using System.IO;

namespace RazvojnaMapa.Desktop.Portfolio.Export;

/// <summary>
/// Captures a portfolio snapshot's pages on the UI thread, then hands them to a print job on a
/// background thread. One font set and one <see cref="ExportImages"/> cache serve the whole job.
/// </summary>
internal static class PortfolioPrinting
{
    /// <summary>
    /// Prints <paramref name="snapshot"/>'s selected pages to a device. Cancellation is checked before
    /// each page is captured.
    /// </summary>
    public static Task<RenderProblems> PrintAsync(WindowsPrintJob job, PortfolioDocument snapshot,
        PrintChoice choice, bool fitToPaper, Func<string, CancellationToken, Task<Stream>> openMedia,
        Func<string, string> resourcePath, IProgress<ExportProgress>? progress, CancellationToken token,
        string? output = null)
        => Task.Run(async () =>
        {
            // Both caches are disposed only after job.Print returns or throws, so they outlive
            // every page that uses them.
            using var fonts = new ExportFonts();
            using var images = new ExportImages(openMedia, resourcePath, 0);
            var problems = new RenderProblems();
            var pages = new List<CapturedPage>();
            foreach (var index in choice.Pages)
            {
                token.ThrowIfCancellationRequested();
                var page = snapshot.Pages[index];
                // Capture must run on the UI thread. ConfigureAwait(false) returns the loop to the
                // pool thread, so the UI is only held for the capture itself.
                var captured = await Dispatcher.UIThread.InvokeAsync(() =>
                    PageCapture.Capture(index, page, snapshot.Theme, fonts)).GetTask().ConfigureAwait(false);
                // The set ignores case, so a typeface substituted on several pages is listed once.
                problems.Fonts(captured.FontSubstitutions);
                pages.Add(captured);
            }
            // Printing starts only after every selected page is captured, so a cancellation during
            // capture prints nothing.
            job.Print(snapshot.Title, pages, choice.Copies, fitToPaper, images, problems, progress, token, output);
            return problems;
        }, token);
}

/// <summary>
/// Render problems collected while pages are drawn. Every write is under <see cref="_gate"/>.
/// </summary>
internal sealed class RenderProblems
{
    private readonly System.Threading.Lock _gate = new();

    public int MissingImages { get; private set; }
    public int UnreadableImages { get; private set; }
    public int InvalidElements { get; private set; }
    /// <summary>Pages that could not show their image.</summary>
    public HashSet<int> MissingImagePages { get; } = new();
    /// <summary>Requested text typefaces that were substituted.</summary>
    public SortedSet<string> FontSubstitutions { get; } = new(StringComparer.OrdinalIgnoreCase);

    public void Image(ImageProblem problem, int page)
    {
        lock (_gate)
        {
            // Only Missing and Unreadable are counted. Any other value changes nothing, including
            // the page set.
            if (problem == ImageProblem.Missing) MissingImages++;
            else if (problem == ImageProblem.Unreadable) UnreadableImages++;
            else return;
            MissingImagePages.Add(page);
        }
    }

    public void Invalid()
    {
        lock (_gate) InvalidElements++;
    }

    public void Fonts(IEnumerable<string> families)
    {
        lock (_gate)
            foreach (var family in families)
                FontSubstitutions.Add(family);
    }

    public bool Any => MissingImages + UnreadableImages + InvalidElements + FontSubstitutions.Count > 0;
}
