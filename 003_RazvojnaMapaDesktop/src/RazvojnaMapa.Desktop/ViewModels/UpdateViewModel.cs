/*
 * Mirrors the update coordinator's state into translated, bindable properties and sends user
 * commands back to it. The constructor subscribes to StateChanged and applies the current state at
 * once. Each later change is posted through the dispatch delegate, which targets the Avalonia UI
 * thread by default, and rebuilds every displayed property from the coordinator's current state. A
 * language change runs the same Apply step, so all texts follow the active culture. Dispose
 * removes the subscription, so call it when the view model is dropped.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RazvojnaMapa.Application.Updates;

namespace RazvojnaMapa.Desktop.ViewModels;

/// <summary>
/// Pogled stanja jedne instalacije od tačno jednog <see cref="UpdateCoordinator"/>-a.
/// Sva stanja se vode kroz prevođen tekst, pa se na promenu jezika ponovo
/// izgrađuju oni koje trenutno prikazuje.
/// </summary>
public sealed partial class UpdateViewModel : ViewModelBase, System.IDisposable
{
    private readonly UpdateCoordinator _coordinator;
    /// <summary>
    /// Runs each state refresh. A caller may pass a delegate that invokes the action directly
    /// instead of posting it.
    /// </summary>
    private readonly System.Action<System.Action> _dispatch;

    [ObservableProperty]
    public partial string StatusText { get; private set; } = string.Empty;

    [ObservableProperty]
    public partial string? ActionText { get; private set; }

    [ObservableProperty]
    public partial bool IsActionVisible { get; private set; }

    [ObservableProperty]
    public partial bool IsProgressVisible { get; private set; }

    [ObservableProperty]
    public partial int Progress { get; private set; }

    [ObservableProperty]
    public partial bool IsCancelVisible { get; private set; }

    [ObservableProperty]
    public partial bool IsError { get; private set; }

    [ObservableProperty]
    public partial bool IsUpToDate { get; private set; }

    [ObservableProperty]
    public partial bool IsUpdateIndicatorVisible { get; private set; }

    [ObservableProperty]
    public partial string? UpdateIndicatorText { get; private set; }

    public UpdateViewModel(UpdateCoordinator coordinator, System.Action<System.Action>? dispatch = null)
    {
        _coordinator = coordinator ?? throw new System.ArgumentNullException(nameof(coordinator));
        // By default refreshes are posted to the UI thread, so the property changes raised by
        // coordinator events reach bindings there.
        _dispatch = dispatch ?? (action => Avalonia.Threading.Dispatcher.UIThread.Post(action));
        _coordinator.StateChanged += OnStateChanged;
        // Fills every property before the first StateChanged event, so the view never starts out
        // empty.
        Apply(_coordinator.State);
    }

    public UpdateStatus Status => _coordinator.State.Status;

    /// <summary>
    /// Pokreće proveru ažuriranja samo dok provera još nije započeta.
    /// </summary>
    public void CheckOnStartup()
    {
        // Any status other than Idle means a check, download or result already exists, so startup
        // leaves it alone. The task is discarded, and the check runs in the background.
        if (_coordinator.State.Status == UpdateStatus.Idle)
        {
            _ = _coordinator.CheckForUpdateAsync();
        }
    }

    public void Dispose() => _coordinator.StateChanged -= OnStateChanged;

    /// <summary>
    /// One button whose meaning follows the status. It installs when an update is available or
    /// ready and retries after a failure. Otherwise it checks, which covers Idle and UpToDate, the
    /// other statuses that show action text.
    /// </summary>
    [RelayCommand]
    private System.Threading.Tasks.Task<bool> ExecuteActionAsync() => _coordinator.State.Status switch
    {
        UpdateStatus.UpdateAvailable or UpdateStatus.ReadyToInstall => _coordinator.InstallUpdateAsync(),
        UpdateStatus.Failed => _coordinator.RetryAsync(),
        _ => _coordinator.CheckForUpdateAsync(),
    };

    /// <summary>
    /// True only while a found version is not yet installed. This lets a new check be offered next
    /// to install.
    /// </summary>
    public bool CanCheckAgain => Status is UpdateStatus.UpdateAvailable or UpdateStatus.ReadyToInstall;

    [RelayCommand]
    private System.Threading.Tasks.Task<bool> CheckAgainAsync() => _coordinator.CheckForUpdateAsync();

    [RelayCommand]
    private void Cancel() => _coordinator.CancelCurrentOperation();

    /// <summary>
    /// The event argument is ignored. Apply reads the coordinator's state when the posted action
    /// runs, so a queued refresh shows the latest state.
    /// </summary>
    private void OnStateChanged(object? sender, UpdateState state) =>
        _dispatch(() => Apply(_coordinator.State));

    private void Apply(UpdateState state)
    {
        // This is null when no version is known. string.Format then fills the placeholder with an
        // empty string.
        var version = state.AvailableVersion?.ToString();
        (string Status, string? Action) text = state.Status switch
        {
            UpdateStatus.NotSupported => (DescribeUnsupported(_coordinator.Environment.Availability), null),
            UpdateStatus.Idle => (Text.UpdateIdle, Text.UpdateCheck),
            UpdateStatus.Checking => (Text.UpdateChecking, null),
            UpdateStatus.UpToDate => (Text.UpdateUpToDate, Text.UpdateCheck),
            UpdateStatus.UpdateAvailable => (Format(Text.UpdateAvailableFormat, version), Text.UpdateInstall),
            UpdateStatus.Downloading => (
                Format(Text.UpdateDownloadingFormat, (state.DownloadProgress ?? 0) / 100.0), null),
            UpdateStatus.ReadyToInstall => (Format(Text.UpdateReadyFormat, version), Text.UpdateInstall),
            UpdateStatus.PreparingRestart => (Text.UpdatePreparing, null),
            UpdateStatus.Failed => (
                Format(Text.UpdateFailedFormat, DescribeError(state.ErrorKind)), Text.UpdateRetry),
            _ => (string.Empty, null),
        };
        StatusText = text.Status;
        ActionText = text.Action;
        // Statuses that map to a null action, such as Checking or Downloading, hide the button.
        IsActionVisible = ActionText is not null;
        IsProgressVisible = state.Status == UpdateStatus.Downloading;
        // Keeps the raw value for the progress bar, while the status text receives it as a
        // fraction, so 45 becomes 0.45.
        Progress = state.DownloadProgress ?? 0;
        IsCancelVisible = state.Status is UpdateStatus.Checking or UpdateStatus.Downloading;
        IsError = state.Status == UpdateStatus.Failed;
        IsUpToDate = state.Status == UpdateStatus.UpToDate;
        // Follows AvailableVersion, not the status, so the indicator stays visible while
        // downloading or after a failure once a version is known.
        IsUpdateIndicatorVisible = state.AvailableVersion is not null;
        UpdateIndicatorText = IsUpdateIndicatorVisible ? Format(Text.UpdateIndicatorFormat, version) : null;
        // Status and CanCheckAgain are computed from the coordinator and have no generated
        // notification, so they are raised here.
        OnPropertyChanged(nameof(Status));
        OnPropertyChanged(nameof(CanCheckAgain));
    }

    protected override void OnLanguageChanged()
    {
        // Rebuilds the texts in the new language first. The base call then announces that all
        // properties changed.
        Apply(_coordinator.State);
        base.OnLanguageChanged();
    }

    /// <summary>
    /// Uses the active culture, so numbers and percentages follow the selected language.
    /// </summary>
    private string Format(string template, object? argument) =>
        string.Format(Text.Culture, template, argument);

    /// <summary>
    /// An unmapped availability yields an empty status text.
    /// </summary>
    private string DescribeUnsupported(UpdateAvailability availability) => availability switch
    {
        UpdateAvailability.NotInstalled => Text.UpdateNotInstalled,
        UpdateAvailability.SourceNotConfigured => Text.UpdateSourceNotConfigured,
        UpdateAvailability.SourceInvalid => Text.UpdateSourceInvalid,
        _ => string.Empty,
    };

    /// <summary>
    /// A null or unmapped kind falls back to the unknown-error text.
    /// </summary>
    private string DescribeError(UpdateErrorKind? kind) => kind switch
    {
        UpdateErrorKind.Network => Text.UpdateErrorNetwork,
        UpdateErrorKind.SecureConnection => Text.UpdateErrorSecureConnection,
        UpdateErrorKind.InvalidFeed => Text.UpdateErrorInvalidFeed,
        UpdateErrorKind.InvalidPackage => Text.UpdateErrorInvalidPackage,
        UpdateErrorKind.InsufficientDiskSpace => Text.UpdateErrorDiskSpace,
        UpdateErrorKind.AccessDenied => Text.UpdateErrorAccessDenied,
        UpdateErrorKind.UpdateInProgress => Text.UpdateErrorInProgress,
        UpdateErrorKind.NotSupported => Text.UpdateErrorNotSupported,
        UpdateErrorKind.ShutdownPreparation => Text.UpdateErrorShutdown,
        _ => Text.UpdateErrorUnknown,
    };
}
