using CommunityToolkit.Mvvm.Input;
using RazvojnaMapa.Application.Portfolios;
using RazvojnaMapa.Desktop.Portfolio;
using RazvojnaMapa.Desktop.Portfolio.Export;
using RazvojnaMapa.Infrastructure.Workspaces;

namespace RazvojnaMapa.Desktop.ViewModels.Pages;

public sealed partial class PortfolioEditorViewModel
{
    private PortfolioPdfExporter? _exporter;

    /// <summary>The pictures every page control draws from, read from the open workspace.</summary>
    internal static PortfolioImages? Images { get; private set; }

    /// <summary>Points the shared pictures at a workspace; kept while the workspace stays the same.</summary>
    public static void EnsureImages(WorkspaceStore store)
    {
        if (ReferenceEquals(ImagesStore, store) && Images is not null) return;
        // The previous cache is left to the collector rather than disposed: a decode of it may
        // still be finishing.
        ImagesStore = store;
        Images = new PortfolioImages((hash, token) => store.Portfolios.OpenMediaAsync(hash, token));
    }

    /// <summary>Writes PDFs from this workspace's media and the template library's resources.</summary>
    internal PortfolioPdfExporter Exporter => _exporter ??= new PortfolioPdfExporter(
        (hash, token) => _store.Portfolios.OpenMediaAsync(hash, token), id => ResourcePath(id)!);

    /// <summary>
    /// Prints through the system's print dialog: the dialog chooses the printer, the pages and
    /// the copies; the scale comes from the print setting. Only where the dialog exists.
    /// </summary>
    [RelayCommand]
    private async Task PrintAsync()
    {
        if (IsBusy || !CanPrint || Document.Pages.Count == 0) return;
        CommitTextEditing();
        var current = Mode == EditorMode.Edit ? (SelectedPage?.Number ?? 1) - 1 : ViewIndex;
        var dialog = ShowPrintDialog ?? ((count, page) => WindowsPrintJob.Show(IntPtr.Zero, count, page));
        if (dialog(Document.Pages.Count, current) is not { } chosen) return;

        using var job = chosen.Job;
        IsPrinting = true;
        ExportResultPath = null;
        OutputMessage = Text.PrintRunning;
        OutputWarning = null;
        OutputFailed = false;
        OutputDone = 0;
        OutputTotal = chosen.Choice.Pages.Count * chosen.Choice.Copies;
        using CancellationTokenSource cancel = _outputCancel = new();
        try
        {
            PortfolioDocument? snapshot = await SnapshotAsync();
            if (snapshot is null) return;
            var warning = OutputWarning;
            var progress = new Progress<ExportProgress>(value =>
            {
                OutputDone = value.Done;
                OutputTotal = value.Total;
            });
            RenderProblems problems = await PortfolioPrinting.PrintAsync(job, snapshot, chosen.Choice, PrintFitToPaper,
                (hash, token) => _store.Portfolios.OpenMediaAsync(hash, token), id => ResourcePath(id)!,
                progress, cancel.Token);
            OutputMessage = string.Format(Text.Culture, Text.PrintDoneFormat, chosen.Choice.Pages.Count, chosen.Choice.Copies);
            OutputWarning = string.Join(" ", new[] { warning, Warning(problems) }.OfType<string>());
            if (OutputWarning.Length == 0) OutputWarning = null;
        }
        catch (OperationCanceledException)
        {
            OutputMessage = Text.PrintCancelled;
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            OutputFailed = true;
            OutputMessage = Text.PrintFailed;
        }
        finally
        {
            _outputCancel = null;
            IsPrinting = false;
        }
    }
}
