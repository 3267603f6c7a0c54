/*
 * Handles the editor's preview zoom, page stepping and PDF export dialog. OpenExport commits any
 * typing, resets the previous result and opens the dialog. ExportPdfAsync asks PickPdfPath for a
 * file and hands it to ExportToAsync, which snapshots the document and runs Exporter. Exporter's
 * progress reports feed OutputDone and OutputTotal, and the method then records the result path,
 * message and warning. ExportToAsync and CancelOutput share _outputCancel. Derived flags such as
 * RangeValid, CanStartExport and SelectedPagesText are recomputed and re-announced through
 * NotifyPropertyChangedFor whenever Scope, RangeText or the busy flags change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RazvojnaMapa.Application.Portfolios;
using RazvojnaMapa.Desktop.Portfolio;
using RazvojnaMapa.Desktop.Portfolio.Export;
using SkiaSharp;

namespace RazvojnaMapa.Desktop.ViewModels.Pages;

/// <summary>
/// The portfolio editor: page navigation, the preview zoom and the PDF export dialog.
/// </summary>
public sealed partial class PortfolioEditorViewModel : ViewModelBase
{
    [RelayCommand]
    void ViewFitWidth() => ViewFit = PreviewFit.Width;

    /// <summary>
    /// Steps from whatever zoom is on screen, including a fit zoom, so a fit at 80 percent becomes
    /// a fixed 100.
    /// </summary>
    [RelayCommand]
    void ViewZoomIn() => SetViewZoom(CurrentViewZoom * 1.25);

    /// <summary>
    /// Dividing by the same 1.25 undoes one zoom-in step exactly before rounding, so 100 becomes
    /// 80.
    /// </summary>
    [RelayCommand]
    void ViewZoomOut() => SetViewZoom(CurrentViewZoom / 1.25);

    /// <summary>The zoom the preview is showing right now, for the plus and minus.</summary>
    double CurrentViewZoom => ViewFit == PreviewFit.Zoom ? ViewZoom : ViewFitZoom;

    /// <summary>Sets a fixed preview zoom, rounded and kept between 25 and 400 percent.</summary>
    public void SetViewZoom(double value)
    {
        // Clamping happens before rounding, so 500 becomes 400 and 33.3 becomes 33.
        ViewZoom = System.Math.Round(System.Math.Clamp(value, 25, 400));
        // Switching to Zoom makes CurrentViewZoom read ViewZoom from now on instead of the fit
        // zoom.
        ViewFit = PreviewFit.Zoom;
    }

    public void SetEditorZoom(double value) => SetZoom(value);

    [ObservableProperty]
    public partial bool PagesCollapsed { get; set; }

    [RelayCommand]
    void TogglePages() => PagesCollapsed = !PagesCollapsed;

    [RelayCommand]
    void PreviousPage()
    {
        // Page Number is 1-based and Pages is 0-based, so for page 3 the previous page is
        // Pages[1].
        PortfolioPageItem? current = SelectedPage;
        if (current is not null && current.Number > 1)
            SelectedPage = Pages[current.Number - 2];
    }

    [RelayCommand]
    void NextPage()
    {
        // For page 3 of 5 the next page is Pages[3], which is page 4; the last page has no next.
        PortfolioPageItem? current = SelectedPage;
        if (current is not null && current.Number < Pages.Count)
            SelectedPage = Pages[current.Number];
    }

    [ObservableProperty]
    public partial bool IsExportOpen { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsScopeAll))]
    [NotifyPropertyChangedFor(nameof(IsScopeCurrent))]
    [NotifyPropertyChangedFor(nameof(IsScopeRange))]
    [NotifyPropertyChangedFor(nameof(RangeValid))]
    [NotifyPropertyChangedFor(nameof(CanStartExport))]
    [NotifyPropertyChangedFor(nameof(SelectedPagesText))]
    public partial ExportScope Scope { get; set; } = ExportScope.All;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RangeValid))]
    [NotifyPropertyChangedFor(nameof(CanStartExport))]
    [NotifyPropertyChangedFor(nameof(SelectedPagesText))]
    public partial string? RangeText { get; set; }

    /// <summary>
    /// These setters act only on true, so a radio button being unchecked never changes Scope; the
    /// newly checked one sets it.
    /// </summary>
    public bool IsScopeAll { get => Scope == ExportScope.All; set { if (value) Scope = ExportScope.All; } }
    public bool IsScopeCurrent { get => Scope == ExportScope.Current; set { if (value) Scope = ExportScope.Current; } }
    public bool IsScopeRange { get => Scope == ExportScope.Range; set { if (value) Scope = ExportScope.Range; } }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsQualityHigh))]
    [NotifyPropertyChangedFor(nameof(IsQualityStandard))]
    [NotifyPropertyChangedFor(nameof(IsQualitySmall))]
    public partial ExportQuality Quality { get; set; } = ExportQuality.High;

    public bool IsQualityHigh { get => Quality == ExportQuality.High; set { if (value) Quality = ExportQuality.High; } }
    public bool IsQualityStandard { get => Quality == ExportQuality.Standard; set { if (value) Quality = ExportQuality.Standard; } }
    public bool IsQualitySmall { get => Quality == ExportQuality.Small; set { if (value) Quality = ExportQuality.Small; } }

    /// <summary>
    /// Only the Range scope is checked here, by parsing RangeText against the current page count; a
    /// null parse means invalid.
    /// </summary>
    public bool RangeValid => Scope != ExportScope.Range || PageRange.Parse(RangeText, Document.Pages.Count) is not null;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanStartExport))]
    [NotifyPropertyChangedFor(nameof(IsBusy))]
    public partial bool IsExporting { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanStartExport))]
    [NotifyPropertyChangedFor(nameof(IsBusy))]
    public partial bool IsPrinting { get; private set; }

    public bool IsBusy => IsExporting || IsPrinting;

    /// <summary>
    /// This also stays false for an empty document, even when the scope is All.
    /// </summary>
    public bool CanStartExport => !IsBusy && RangeValid && Document.Pages.Count > 0;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProgressText))]
    [NotifyPropertyChangedFor(nameof(ProgressValue))]
    public partial int OutputDone { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProgressText))]
    [NotifyPropertyChangedFor(nameof(ProgressValue))]
    public partial int OutputTotal { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasExportResult))]
    public partial string? ExportResultPath { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasOutputMessage))]
    public partial string? OutputMessage { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasOutputWarning))]
    public partial string? OutputWarning { get; private set; }

    [ObservableProperty]
    public partial bool OutputFailed { get; private set; }

    public bool HasExportResult => ExportResultPath is not null;
    public bool HasOutputMessage => OutputMessage is not null;
    public bool HasOutputWarning => OutputWarning is not null;
    /// <summary>
    /// Gives a percentage for the bar; 3 of 12 gives 25, and a zero total gives 0 instead of
    /// dividing by zero.
    /// </summary>
    public double ProgressValue => OutputTotal == 0 ? 0 : 100.0 * OutputDone / OutputTotal;

    /// <summary>
    /// Shows the page being worked on rather than the count finished, so 3 done of 12 reads as page
    /// 4; Min keeps the finished state at 12 of 12.
    /// </summary>
    public string ProgressText =>
        string.Format(Text.Culture, Text.ExportProgressFormat,
            System.Math.Min(OutputDone + (OutputDone < OutputTotal ? 1 : 0), OutputTotal),
            OutputTotal);

    public string SelectedPagesText
    {
        get
        {
            // A null result from SelectedPages shows the invalid-range text instead of a page
            // list.
            IReadOnlyList<int>? pages = SelectedPages();
            return pages is null
                ? Text.ExportRangeInvalid
                : string.Format(Text.Culture, Text.ExportSelectedPagesFormat,
                    PageRange.Format(pages), pages.Count);
        }
    }

    /// <summary>The pages the current selection means, or null when it is not valid.</summary>
    public IReadOnlyList<int>? SelectedPages() => Scope switch
    {
        ExportScope.Current => SelectedPage is { } page ? new[] { page.Number - 1 } : null,
        ExportScope.Range => PageRange.Parse(RangeText, Document.Pages.Count),
        _ => Document.Pages.Count == 0 ? null : Enumerable.Range(0, Document.Pages.Count).ToArray(),
    };

    [RelayCommand]
    void OpenExport()
    {
        // Commits pending typing first, so the page count and the range check see the latest text.
        CommitTextEditing();
        // In Preview mode the Current scope is switched back to All.
        if (Mode == EditorMode.Preview && Scope == ExportScope.Current)
            Scope = ExportScope.All;
        // A result is cleared only when no job is running, so reopening the dialog mid-export
        // keeps its progress and messages.
        if (!IsBusy)
        {
            ExportResultPath = null;
            OutputMessage = null;
            OutputWarning = null;
            OutputFailed = false;
        }
        IsExportOpen = true;
    }

    [RelayCommand]
    void CloseExport()
    {
        // The dialog stays open during an export so progress and cancel stay reachable; printing
        // does not hold it open.
        if (!IsExporting)
            IsExportOpen = false;
    }

    public string SuggestedFileName =>
        ExportNames.Suggest(Document.Title, Document.Subject?.DisplayName, Text.ExportDefaultName, ".pdf");

    [RelayCommand]
    async Task ExportPdfAsync()
    {
        // Rechecks everything the button depends on, because the command can run without the
        // button.
        if (!CanStartExport || SelectedPages() is not { } pages || PickPdfPath is null) return;

        string? path = await PickPdfPath(SuggestedFileName, EditorPreferences.Current.ExportFolder);
        if (string.IsNullOrWhiteSpace(path)) return;
        // A missing extension is added, so "report" becomes "report.pdf"; "Report.PDF" is left
        // unchanged because the check ignores case.
        if (!path.EndsWith(".pdf", System.StringComparison.OrdinalIgnoreCase))
            path += ".pdf";

        await ExportToAsync(path, pages);
    }

    /// <summary>Writes the selection to a path already chosen.</summary>
    public async Task ExportToAsync(string path, IReadOnlyList<int> pages)
    {
        // Refuses to start while another export or print is running.
        if (IsBusy) return;

        // All output state is reset before any await, so the dialog shows a fresh run at once.
        IsExporting = true;
        ExportResultPath = null;
        OutputMessage = null;
        OutputWarning = null;
        OutputFailed = false;
        OutputDone = 0;
        OutputTotal = pages.Count;
        using CancellationTokenSource cancel = _outputCancel = new();

        try
        {
            // A null snapshot means there are no pages; the return still runs the finally block
            // and clears IsExporting.
            PortfolioDocument? snapshot = await SnapshotAsync();
            if (snapshot is null) return;

            // Progress<T> posts each report to the context it was created on, so these property
            // changes reach bindings from that context rather than from the exporter's thread.
            var progress = new Progress<ExportProgress>(value =>
            {
                OutputDone = value.Done;
                OutputTotal = value.Total;
            });
            PdfExportResult result = await Exporter.ExportAsync(new PdfExportRequest(snapshot, pages, Quality, path, Producer), progress, cancel.Token);
            // The folder is remembered only after a successful export, so cancels and failures
            // leave the preference alone.
            EditorPreferences.Update(values => values with
            {
                ExportFolder = System.IO.Path.GetDirectoryName(path)
            });
            ExportResultPath = result.Path;
            LastExport = result;
            OutputMessage = string.Format(Text.Culture, Text.ExportDoneFormat,
                result.Pages, System.IO.Path.GetFileName(result.Path), Size(result.Bytes));
            // Replaces any warning SnapshotAsync set with the one built from the result's
            // problems.
            OutputWarning = Warning(result.Problems);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is not a failure, so OutputFailed stays false.
            OutputMessage = Text.ExportCancelled;
        }
        catch (PdfExportException failure)
        {
            OutputFailed = true;
            // Write and permission errors wrapped by the exporter get their own message; other
            // failures get the general one.
            OutputMessage = failure.InnerException is System.IO.IOException or System.UnauthorizedAccessException
                ? Text.ExportFailedWrite : Text.ExportFailed;
        }
        finally
        {
            // Cleared here, before the using declaration disposes the source at the end of the
            // method, so CancelOutput does not reach a disposed source.
            _outputCancel = null;
            IsExporting = false;
        }
    }

    /// <summary>
    /// Holds the result of the most recent successful export; cancels and failures do not change
    /// it.
    /// </summary>
    internal PdfExportResult? LastExport { get; private set; }

    [RelayCommand]
    void CancelOutput() => _outputCancel?.Cancel();

    [RelayCommand]
    void OpenExportedFile()
    {
        string? path = ExportResultPath;
        // The file may have been moved or deleted since the export, so its existence is checked
        // first.
        if (path is not null && System.IO.File.Exists(path))
            OpenPath(path, false);
    }

    [RelayCommand]
    void OpenExportedFolder()
    {
        string? path = ExportResultPath;
        // Same check as above; true asks OpenPath for the containing folder rather than the file.
        if (path is not null && System.IO.File.Exists(path))
            OpenPath(path, true);
    }

    /// <summary>
    /// A copy of the document with any text still being typed committed first, so the export
    /// shows what is on screen without touching the document being edited.
    /// </summary>
    async Task<PortfolioDocument?> SnapshotAsync()
    {
        // Typing is committed and the pending save flushed before the copy, so the export matches
        // what is on screen.
        CommitTextEditing();
        await FlushAsync();
        // A failed save does not block the export; it only warns that the file on disk differs.
        if (SaveState == RazvojnaMapa.Desktop.ViewModels.Pages.SaveState.Failed)
            OutputWarning = Text.ExportUnsaved;
        return Document.Pages.Count == 0 ? null : PortfolioJson.Copy(Document);
    }
}
