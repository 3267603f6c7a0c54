/*
 * Drives face detection over the photos of the active workspace and exposes its progress and state
 * to the UI. LoadAsync reads face counts and the automatic-mode setting from the workspace store.
 * RunAsync is a single worker that repeatedly asks the store for pending work, opens each image,
 * runs the detector and saves the result. Pause, Resume and Stop steer that worker through the
 * shared `_resume` and `_run` fields. A workspace change stops the worker and reloads, and imports
 * can chain extra automatic passes after the current one.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;
using RazvojnaMapa.Application.Documentation;
using RazvojnaMapa.Desktop.ViewModels.Workspace;
using RazvojnaMapa.Infrastructure.Workspaces;
using System.Diagnostics;

namespace RazvojnaMapa.Desktop.ViewModels.Pages;

public sealed partial class FaceDetectionViewModel : ViewModelBase, IDisposable
{
    private readonly WorkspaceViewModel _workspace;
    private readonly IPhotoDetector? _detector;
    /// <summary>
    /// Cancellation source of the current run, or null when idle; Stop cancels it and RunAsync
    /// clears it in its finally block.
    /// </summary>
    private CancellationTokenSource? _run;
    /// <summary>
    /// Non-null only while paused; the worker awaits its task before each item, and Resume
    /// completes it.
    /// </summary>
    private TaskCompletionSource? _resume;
    /// <summary>
    /// Set when an import arrives during a run, so RunAsync starts one more automatic pass after it
    /// finishes.
    /// </summary>
    private bool _automaticPending;
    /// <summary>
    /// Null means automatic mode is off; otherwise it is the value the store returned and is passed
    /// to automatic runs as their `since` filter.
    /// </summary>
    private DateTimeOffset? _automaticSince;
    /// <summary>
    /// Each LoadAsync takes the next number, and a load that is no longer the latest discards what
    /// it read.
    /// </summary>
    private int _loadSequence;
    private bool _disposed;
    /// <summary>
    /// Task of the most recently started run, replaced on each start so callers can await the
    /// current worker.
    /// </summary>
    public Task Running { get; private set; } = Task.CompletedTask;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsModelUnavailable), nameof(ModelStatusText), nameof(CanStart), nameof(CanStartRemaining))]
    public partial FaceModelStatus ModelStatus { get; private set; }
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIdle), nameof(ShowPause), nameof(ShowResume), nameof(CanStart), nameof(CanStartRemaining))]
    public partial bool IsRunning { get; private set; }
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowPause), nameof(ShowResume), nameof(ProgressText))]
    public partial bool IsPaused { get; private set; }
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProgressText), nameof(ProgressPercent))]
    public partial int Processed { get; private set; }
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProgressText), nameof(ProgressPercent))]
    public partial int Total { get; private set; }
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UnanalyzedText), nameof(HasUnanalyzed),
        nameof(ReviewText), nameof(HasFacesToReview), nameof(CanStartRemaining))]
    public partial FaceCounts Counts { get; private set; } = new(0, 0, 0, 0);
    public bool IsIdle => !IsRunning;
    public bool CanStart => !IsRunning && !IsModelUnavailable;
    public bool CanStartRemaining => CanStart && HasUnanalyzed;
    public bool ShowPause => IsRunning && !IsPaused;
    public bool ShowResume => IsRunning && IsPaused;
    public bool IsModelUnavailable =>
        ModelStatus is FaceModelStatus.Missing or FaceModelStatus.Invalid or FaceModelStatus.Incompatible;
    public bool HasUnanalyzed => Counts.Unanalyzed > 0;
    public bool HasFacesToReview => Counts.PendingFaces > 0;
    /// <summary>
    /// For example, 3 processed of 12 gives 25; a zero Total gives 0 instead of dividing by zero.
    /// </summary>
    public double ProgressPercent => Total == 0 ? 0 : 100.0 * Processed / Total;
    public string ProgressText => string.Format(Text.Culture,
        IsPaused ? Text.FacesPausedFormat : Text.FacesProgressFormat, Processed, Total);
    public string UnanalyzedText
    {
        get
        {
            string unanalyzedText = string.Format(Text.Culture, Text.FacesUnanalyzedFormat,
                Counts.Unanalyzed, Counts.Photos);
            // The outdated count is appended only when there is at least one outdated photo.
            return Counts.Outdated > 0
                ? unanalyzedText + " " + string.Format(Text.Culture, Text.FacesOutdatedFormat, Counts.Outdated)
                : unanalyzedText;
        }
    }
    public string ReviewText => string.Format(Text.Culture, Text.FacesReviewFormat, Counts.PendingFaces);
    public string? ModelStatusText => ModelStatus switch
    {
        FaceModelStatus.Missing => Text.FacesModelMissing,
        FaceModelStatus.Invalid => Text.FacesModelInvalid,
        FaceModelStatus.Incompatible => Text.FacesModelIncompatible,
        _ => null
    };
    /// <summary>
    /// The getter reflects stored state, so a bound toggle changes only after the store confirms
    /// the new value.
    /// </summary>
    public bool Automatic
    {
        get => _automaticSince is not null;
        set
        {
            if (value == Automatic) return;
            _ = SetAutomaticAsync(value);
        }
    }
    private async Task SetAutomaticAsync(bool value)
    {
        var regions = Regions;
        if (regions is null) return;
        try
        {
            // The store's answer becomes the state, so Automatic reads true only if it returns a
            // timestamp.
            _automaticSince = await regions.SetAutomaticFacesAsync(value);
            OnPropertyChanged(nameof(Automatic));
        }
        catch (Exception ex) when (IsStorageFailure(ex))
        {
            // Raised even on failure so a bound control snaps back to the unchanged value.
            OnPropertyChanged(nameof(Automatic));
        }
    }
    public FaceDetectionViewModel(WorkspaceViewModel workspace, IPhotoDetector? detector)
    {
        _workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
        _detector = detector;
        // Unknown until PrepareAsync reports the real status, either in LoadAsync with checkModel
        // or at the start of a run.
        ModelStatus = detector is null ? FaceModelStatus.Missing : FaceModelStatus.Unknown;
        // Switching workspace stops the worker, drops any chained automatic pass and reloads the
        // counts for the new store.
        _workspace.WorkspaceChanged += (_, _) =>
        {
            Stop();
            _automaticPending = false;
            _ = LoadAsync();
        };
    }
    public event EventHandler? Analyzed;
    internal string Revision => _detector?.Revision ?? "unavailable";
    private IFaceRegions? Regions => _workspace.Store;
    public async Task LoadAsync(bool checkModel = false)
    {
        var sequence = ++_loadSequence;
        var regions = Regions;
        // Without a store, counts are zeroed and automatic mode reads as off.
        if (regions is null)
        {
            _automaticSince = null;
            Counts = new FaceCounts(0, 0, 0, 0);
            OnPropertyChanged(nameof(Automatic));
            return;
        }
        try
        {
            // The model is prepared here only once, while its status is still Unknown.
            if (checkModel && _detector is not null && ModelStatus is FaceModelStatus.Unknown)
                ModelStatus = await _detector.PrepareAsync(CancellationToken.None);
            var since = await regions.GetAutomaticFacesSinceAsync();
            var counts = await regions.GetFaceCountsAsync(Revision);
            // Drops the results if a newer load started or the workspace changed during the
            // awaits.
            if (sequence != _loadSequence || !ReferenceEquals(regions, Regions)) return;
            _automaticSince = since;
            Counts = counts;
            OnPropertyChanged(nameof(Automatic));
        }
        catch (Exception ex) when (IsStorageFailure(ex) || ex is ObjectDisposedException) { }
    }
    // A material entered the active workspace. Starts a scan only when the mode
    // is enabled; pending material is then drained by the same worker.
    public void NotifyImported()
    {
        if (!Automatic || _disposed) { return; }
        // The running worker checks this flag when it finishes and starts another pass.
        if (IsRunning) { _automaticPending = true; return; }
        Running = RunAsync(null, _automaticSince);
    }
    public Task AnalyzeAsync(IReadOnlyCollection<Guid> materials)
    {
        // An empty selection or a busy worker yields a completed task and queues nothing.
        if (IsRunning || materials.Count == 0) { return Task.CompletedTask; }
        return Running = RunAsync(materials, null);
    }
    [RelayCommand]
    private Task AnalyzeRemainingAsync()
    {
        if (IsRunning) return Task.CompletedTask;
        // Null scope and null since ask the store for all unanalyzed work.
        return Running = RunAsync(null, null);
    }
    [RelayCommand]
    private void Pause()
    {
        if (!IsRunning || IsPaused) return;
        // Asynchronous continuations keep Resume's TrySetResult from running the worker inline
        // inside the command handler.
        _resume = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        IsPaused = true;
    }
    [RelayCommand]
    private void Resume()
    {
        IsPaused = false;
        // Works when not paused too, which lets Stop call it to clear IsPaused and release a
        // paused worker.
        _resume?.TrySetResult();
        _resume = null;
    }
    [RelayCommand]
    public void Stop()
    {
        _automaticPending = false;
        _run?.Cancel();
        Resume();
    }
    private async Task RunAsync(IReadOnlyCollection<Guid>? scope, DateTimeOffset? since)
    {
        // When a guard fails, the method returns before IsRunning is set, so the returned task
        // completes immediately.
        if (IsRunning || _disposed || _detector is not { } detector ||
            _workspace.Store is not { } store) return;
        using var cancellation = new CancellationTokenSource();
        _run = cancellation;
        var token = cancellation.Token;
        IsRunning = true;
        IsPaused = false;
        Processed = 0;
        Total = 0;
        var reported = Stopwatch.GetTimestamp();
        try
        {
            ModelStatus = await detector.PrepareAsync(token);
            // Any status other than Available ends the run; the finally block resets state and the
            // UI shows the status text.
            if (ModelStatus != FaceModelStatus.Available) return;
            // Material ids already queued in this run. Repeated store queries only add unseen
            // items, so an item that stays pending is not retried endlessly. For example, if the
            // first query returns A and B and the second returns B and C, only C is queued and
            // Total goes from 2 to 3.
            var attempted = new HashSet<Guid>();
            while (true)
            {
                var queue = (await store.GetFaceWorkAsync(detector.Revision, scope, since))
                    .Where(item => attempted.Add(item.MaterialId)).ToList();
                if (queue.Count == 0) break;
                Total += queue.Count;
                foreach (var item in queue)
                {
                    // The wait observes the token, so Stop while paused ends the run instead of
                    // hanging.
                    if (_resume is { } pause) await pause.Task.WaitAsync(token);
                    token.ThrowIfCancellationRequested();
                    // The workspace changed mid-run, so the worker ends without touching the new
                    // store.
                    if (!ReferenceEquals(_workspace.Store, store)) return;
                    await AnalyzeOneAsync(store, detector, item, token);
                    Processed++;
                    // Analyzed is raised at most once every 3 seconds during the loop, plus once
                    // after the run.
                    if (Stopwatch.GetElapsedTime(reported).TotalSeconds >= 3)
                    {
                        reported = Stopwatch.GetTimestamp();
                        Analyzed?.Invoke(this, EventArgs.Empty);
                    }
                }
                // A scoped run makes one pass, while an unscoped one queries again to pick up
                // material that arrived meanwhile.
                if (scope is not null) break;
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception ex) when (IsStorageFailure(ex) || ex is ObjectDisposedException) { }
        finally
        {
            _run = null;
            _resume = null;
            IsPaused = false;
            IsRunning = false;
        }
        // After Dispose there is no reload or notification.
        if (_disposed) return;
        await LoadAsync();
        Analyzed?.Invoke(this, EventArgs.Empty);
        // A chained automatic pass starts only if imports arrived, the mode is still on and the
        // run was not stopped.
        if (_automaticPending && Automatic && !token.IsCancellationRequested)
        {
            _automaticPending = false;
            Running = RunAsync(null, _automaticSince);
        }
    }
    /// <summary>
    /// When the image cannot be opened (null stream), nothing is saved and the item stays pending.
    /// IO or access errors are saved as Failed with no regions, and other exceptions propagate to
    /// RunAsync.
    /// </summary>
    private static async Task AnalyzeOneAsync(
        WorkspaceStore store, IPhotoDetector detector, FaceWorkItem item, CancellationToken token)
    {
        PhotoDetectionResult result;
        try
        {
            await using var stream = await store.TryOpenImageAsync(item.MaterialId, token);
            if (stream is null)
            {
                return;
            }
            result = await detector.DetectAsync(stream, token);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            result = new PhotoDetectionResult(FaceAnalysisState.Failed, []);
        }
        await store.SaveFaceAnalysisAsync(item, detector.Revision, result);
    }

    /// <summary>
    /// Exceptions in this set are swallowed by the callers, leaving the previous displayed state in
    /// place.
    /// </summary>
    private static bool IsStorageFailure(Exception ex) => ex is
        IOException or UnauthorizedAccessException or InvalidOperationException or
        DbUpdateException or SqliteException;
    protected override void OnLanguageChanged()
    {
        // An empty property name signals that every property changed, so all formatted texts
        // refresh in the new language.
        OnPropertyChanged(string.Empty);
        base.OnLanguageChanged();
    }
    public void Dispose()
    {
        // Repeated calls do nothing; the first stops the worker and disposes the detector.
        if (_disposed) return;
        _disposed = true;
        Stop();
        _detector?.Dispose();
    }
}
