/*
 * Runs update checks and installs one at a time and reports each status change through
 * StateChanged. Each public entry point passes RunExclusiveAsync a test on the current state and a
 * core routine. RunExclusiveAsync refuses the call when the coordinator is disposed, the state is
 * not allowed or another operation is running, and it owns the cancellation source for that
 * operation. A check stores the update it finds in _availableUpdate. Install later downloads that
 * update if the pending package does not match, prepares shutdown, schedules the pending update
 * and requests shutdown. _stateLock guards _state and the cancellation source.
 */
namespace RazvojnaMapa.Application.Updates;

public sealed class UpdateCoordinator : IDisposable
{
    private readonly IApplicationUpdater _updater;
    private readonly IApplicationShutdown _shutdown;
    private readonly Lock _stateLock = new();
    /// <summary>
    /// Set to 1 while an operation runs and 0 otherwise. It is claimed with CompareExchange under
    /// the lock and released with Volatile.Write after the operation ends.
    /// </summary>
    private int _operationRunning;
    /// <summary>
    /// Cancellation source of the running operation, null between operations. It is only read and
    /// cleared under _stateLock, so cancel requests cannot reach a source after it has been
    /// disposed.
    /// </summary>
    private CancellationTokenSource? _operationCancellation;
    /// <summary>
    /// Last update found by a check. InstallCoreAsync downloads it when no matching package is
    /// pending.
    /// </summary>
    private AvailableUpdate? _availableUpdate;
    private UpdateState _state;
    private bool _disposed;

    public UpdateCoordinator(IApplicationUpdater updater, IApplicationShutdown shutdown)
    {
        _updater = updater ?? throw new ArgumentNullException(nameof(updater));
        _shutdown = shutdown ?? throw new ArgumentNullException(nameof(shutdown));
        _state = CreateInitialState();
    }

    public event EventHandler<UpdateState>? StateChanged;

    public UpdateEnvironment Environment => _updater.Environment;

    public UpdateState State
    {
        get
        {
            lock (_stateLock)
            {
                return _state;
            }
        }
    }

    public bool IsBusy => Volatile.Read(ref _operationRunning) == 1;

    public Task<bool> CheckForUpdateAsync() =>
        RunExclusiveAsync(
            state => state.Status is UpdateStatus.Idle
                or UpdateStatus.UpToDate
                or UpdateStatus.UpdateAvailable
                or UpdateStatus.ReadyToInstall
                or UpdateStatus.Failed,
            token => CheckCoreAsync(background: false, token));

    /// <summary>
    /// Unlike the user check, a background check can run after a failure only if the failure was a
    /// check, so a failed install stays visible until it is retried.
    /// </summary>
    public Task<bool> CheckInBackgroundAsync() =>
        RunExclusiveAsync(
            state => state.Status is UpdateStatus.Idle
                or UpdateStatus.UpToDate
                or UpdateStatus.UpdateAvailable
                or UpdateStatus.ReadyToInstall
                || state is { Status: UpdateStatus.Failed, FailedOperation: UpdateOperation.Check },
            token => CheckCoreAsync(background: true, token));

    public Task<bool> InstallUpdateAsync() =>
        RunExclusiveAsync(
            state => state.Status is UpdateStatus.UpdateAvailable
                or UpdateStatus.ReadyToInstall
                || state is { Status: UpdateStatus.Failed, FailedOperation: UpdateOperation.Install },
            InstallCoreAsync);

    /// <summary>
    /// Repeats whichever operation failed: a failed install reruns the install, any other failure
    /// reruns a user check, and a state that has not failed returns false without doing anything.
    /// </summary>
    public Task<bool> RetryAsync() =>
        State switch
        {
            { Status: UpdateStatus.Failed, FailedOperation: UpdateOperation.Install } =>
                InstallUpdateAsync(),
            { Status: UpdateStatus.Failed } =>
                CheckForUpdateAsync(),
            _ => Task.FromResult(false)
        };

    /// <summary>
    /// Only Checking and Downloading can be cancelled. A background check does not change the
    /// status, so calling this during one does nothing.
    /// </summary>
    public void CancelCurrentOperation()
    {
        lock (_stateLock)
        {
            if (_state.Status is not (UpdateStatus.Checking or UpdateStatus.Downloading))
            {
                return;
            }

            _operationCancellation?.Cancel();
        }
    }

    /// <summary>
    /// Cancels any running operation. Later public operations return false because
    /// RunExclusiveAsync checks _disposed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        lock (_stateLock)
        {
            _operationCancellation?.Cancel();
        }
    }

    /// <summary>
    /// A pending package counts only when it is newer than the running version. For example,
    /// pending 2.1 with current 2.0 starts in ReadyToInstall, while pending 2.0 starts in Idle.
    /// </summary>
    private UpdateState CreateInitialState()
    {
        if (_updater.Environment.Availability != UpdateAvailability.Supported)
        {
            return new UpdateState(UpdateStatus.NotSupported);
        }

        var pending = _updater.GetPendingUpdateVersion();
        return pending is not null && pending > _updater.Environment.CurrentVersion
            ? new UpdateState(UpdateStatus.ReadyToInstall, pending)
            : new UpdateState(UpdateStatus.Idle);
    }

    /// <summary>
    /// Returns false without running when the coordinator is disposed, when isAllowed rejects the
    /// state or when the flag is already taken. The state test and the claim happen under one lock,
    /// so two callers cannot both pass. Returns true once the operation finishes; if the operation
    /// throws, the exception propagates after cleanup.
    /// </summary>
    private async Task<bool> RunExclusiveAsync(
        Func<UpdateState, bool> isAllowed,
        Func<CancellationToken, Task> operation)
    {
        CancellationTokenSource cancellation;
        lock (_stateLock)
        {
            if (_disposed || !isAllowed(_state) ||
                Interlocked.CompareExchange(ref _operationRunning, 1, 0) != 0)
            {
                return false;
            }

            cancellation = new CancellationTokenSource();
            _operationCancellation = cancellation;
        }

        try
        {
            await operation(cancellation.Token).ConfigureAwait(false);
            return true;
        }
        finally
        {
            // The shared reference is cleared before the source is disposed, so
            // CancelCurrentOperation and Dispose, which cancel under this lock, see null instead
            // of a disposed source.
            lock (_stateLock)
            {
                _operationCancellation = null;
            }

            cancellation.Dispose();
            // The flag is released last, so no new operation can start before the old source has
            // been cleared.
            Volatile.Write(ref _operationRunning, 0);
        }
    }

    private async Task CheckCoreAsync(bool background, CancellationToken cancellationToken)
    {
        // Snapshot taken before Checking is published. It is used to keep the version, or to
        // restore the state, if the check fails or is cancelled.
        var previous = State;
        // A background check publishes no Checking state and, on error, leaves the state as it
        // was.
        if (!background)
        {
            SetState(new UpdateState(UpdateStatus.Checking, previous.AvailableVersion));
        }

        try
        {
            var update = await _updater.CheckForUpdateAsync(cancellationToken).ConfigureAwait(false);
            // An update that is not newer than the running version counts as no update.
            if (update is null || update.Version <= _updater.Environment.CurrentVersion)
            {
                _availableUpdate = null;
                SetState(new UpdateState(UpdateStatus.UpToDate));
                return;
            }

            _availableUpdate = update;
            // If that exact version is already downloaded and pending, the state goes straight to
            // ReadyToInstall.
            var pending = _updater.GetPendingUpdateVersion();
            SetState(pending == update.Version
                ? new UpdateState(UpdateStatus.ReadyToInstall, update.Version)
                : new UpdateState(UpdateStatus.UpdateAvailable, update.Version));
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only cancellation through this operation's token lands here; any other
            // OperationCanceledException falls to the general handler. A cancelled check returns
            // to Idle, or to the earlier Failed state so that RetryAsync still knows which
            // operation failed.
            SetState(previous.Status == UpdateStatus.Failed
                ? previous
                : new UpdateState(UpdateStatus.Idle));
        }
        catch (Exception exception)
        {
            if (!background)
            {
                SetState(new UpdateState(
                    UpdateStatus.Failed,
                    previous.AvailableVersion,
                    ErrorKind: UpdateErrorClassifier.Classify(exception),
                    FailedOperation: UpdateOperation.Check));
            }
        }
    }

    private async Task DownloadAsync(AvailableUpdate update, CancellationToken cancellationToken)
    {
        SetState(new UpdateState(UpdateStatus.Downloading, update.Version, 0));
        // Progress starts at 0, and a value equal to the last one publishes nothing. For example,
        // reports of 5, 5, 12 and 140 publish states at 5, 12 and 100.
        var lastReported = 0;
        var progress = new SynchronousProgress(percent =>
        {
            percent = Math.Clamp(percent, 0, 100);
            if (Interlocked.Exchange(ref lastReported, percent) != percent)
            {
                SetState(new UpdateState(UpdateStatus.Downloading, update.Version, percent));
            }
        });

        await _updater.DownloadUpdateAsync(update, progress, cancellationToken)
            .ConfigureAwait(false);
        // A download that returns normally after cancellation was requested is still treated as
        // cancelled.
        cancellationToken.ThrowIfCancellationRequested();
    }

    private async Task InstallCoreAsync(CancellationToken cancellationToken)
    {
        // Prefers the update found by the last check and falls back to the version in the current
        // state, such as one set at startup from a pending package.
        var version = _availableUpdate?.Version ?? State.AvailableVersion;
        try
        {
            var pending = _updater.GetPendingUpdateVersion();
            // A download is needed when nothing is pending or the pending version differs from the
            // target. With no target version, any pending package is used as it is.
            if (pending is null || version is not null && pending != version)
            {
                if (_availableUpdate is null)
                {
                    throw new UpdateException(
                        UpdateErrorKind.NotSupported,
                        "No update is available to download.");
                }

                await DownloadAsync(_availableUpdate, cancellationToken).ConfigureAwait(false);
                // The package must be pending after the download before a restart is attempted.
                if (_updater.GetPendingUpdateVersion() is null)
                {
                    throw new UpdateException(
                        UpdateErrorKind.InvalidPackage,
                        "The downloaded update could not be prepared.");
                }
            }

            // Fills the version only when no target was known, using the pending version that was
            // read before any download.
            version ??= pending;

            SetState(new UpdateState(UpdateStatus.ReadyToInstall, version));
            // ReadyToInstall is published first so listeners see it. Once PreparingRestart is set,
            // SetState accepts only a Failed state.
            SetState(new UpdateState(UpdateStatus.PreparingRestart, version));
            try
            {
                // Shutdown preparation cannot be cancelled once it begins.
                await _shutdown.PrepareForShutdownAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception)
            {
                SetState(new UpdateState(
                    UpdateStatus.Failed,
                    version,
                    ErrorKind: UpdateErrorKind.ShutdownPreparation,
                    FailedOperation: UpdateOperation.Install));
                return;
            }

            try
            {
                _updater.ApplyPendingUpdateOnExit();
            }
            catch (Exception exception)
            {
                SetState(new UpdateState(
                    UpdateStatus.Failed,
                    version,
                    ErrorKind: UpdateErrorClassifier.Classify(exception),
                    FailedOperation: UpdateOperation.Install));
                // Preparation succeeded but the update could not be scheduled, so the shutdown is
                // undone.
                _shutdown.ResumeAfterFailedShutdown();
                return;
            }

            _shutdown.RequestShutdown();
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // A cancelled download leaves the target version marked ReadyToInstall.
            SetState(new UpdateState(UpdateStatus.ReadyToInstall, version));
        }
        catch (Exception exception)
        {
            SetState(new UpdateState(
                UpdateStatus.Failed,
                version,
                ErrorKind: UpdateErrorClassifier.Classify(exception),
                FailedOperation: UpdateOperation.Install));
        }
    }

    private void SetState(UpdateState state)
    {
        lock (_stateLock)
        {
            // Once restart preparation has begun, only a failure can replace it, so late progress
            // or cancellation states are dropped.
            if (_state.Status == UpdateStatus.PreparingRestart && state.Status != UpdateStatus.Failed)
            {
                return;
            }

            _state = state;
        }

        // Raised outside the lock on the calling thread, which can be a download progress
        // callback.
        StateChanged?.Invoke(this, state);
    }

    /// <summary>
    /// Calls the callback directly on the reporting thread. Progress&lt;T&gt;, by contrast, posts
    /// to a captured synchronization context.
    /// </summary>
    private sealed class SynchronousProgress(Action<int> report) : IProgress<int>
    {
        public void Report(int value) => report(value);
    }
}
