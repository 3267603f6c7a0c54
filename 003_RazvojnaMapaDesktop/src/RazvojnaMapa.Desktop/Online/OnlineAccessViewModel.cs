/*
 * Runs an optional online link for a desktop workspace. It keeps an on/off state and a sync
 * preference as small files in a settings directory, and a background loop checks the server
 * status, keeps an upload link and its QR code current, publishes the roster and imports uploaded
 * material into the workspace store. StartAsync reads the stored state and starts LoopAsync once.
 * The toggles write their files first, then call Wake to cut the loop's wait short. Each cycle and
 * each owner email operation holds the same semaphore, so server calls and identity file access
 * never overlap. The header and warning properties are computed from Requested, Connection, SyncOn
 * and the import flags, and Notify raises them again when those change.
 */
using System.IO;
using System.Net;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using QRCoder;
using RazvojnaMapa.Desktop.Localization;
using RazvojnaMapa.Desktop.ViewModels;
using RazvojnaMapa.Desktop.Support;
using RazvojnaMapa.Application.Workspaces;
using RazvojnaMapa.Desktop.ViewModels.Workspace;
using RazvojnaMapa.Infrastructure.Workspaces;

namespace RazvojnaMapa.Desktop.Online;

[SupportedOSPlatform("windows")]
public sealed partial class OnlineAccessViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// An empty _directory makes Available false. Both preference paths are files inside it.
    /// </summary>
    private readonly string _directory; private readonly string _ownerDirectory; private readonly string _preference; private readonly string _syncPreference;
    private readonly OnlineClient _client; private readonly OnlineSync _sync; private readonly DispatcherTimer _copied;
    internal string? DiagnosticReference { get; private set; }
    internal void ConfigureVersion(string version) => _client.ApplicationVersion = version;
    /// <summary>
    /// _gate serializes RunCycleAsync and OwnerOperationAsync. _shutdown is cancelled only by
    /// Dispose. _importRun holds the linked source of a running import, so switching sync or online
    /// off can cancel just that import.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1); private readonly CancellationTokenSource _shutdown = new(); private CancellationTokenSource? _importRun;
    /// <summary>
    /// Wake completes this source to end the loop's wait early, and LoopAsync replaces it each
    /// iteration. Continuations run asynchronously, so the loop never resumes inline on the thread
    /// that called Wake.
    /// </summary>
    private TaskCompletionSource _wake = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// _state mirrors the text stored in the online-state file. _forceMaintenance starts true, so
    /// the first cycle always queries the server.
    /// </summary>
    private string _state = ""; private OnlineStatus? _status; private bool _forceMaintenance = true;
    /// <summary>
    /// Each sync request increments _syncRequested. A cycle treats an import as due while it
    /// differs from _syncHandled, even before _nextSync has passed.
    /// </summary>
    private bool _started; private bool _disposed; private string? _shareUrl; private string? _linkTokenHash; private int _syncRequested, _syncHandled;
    private OwnerProfile _ownerSaved;
    private DateTimeOffset _nextMaintenance, _nextSync;
    internal static TimeSpan SyncInterval { get; set; } = TimeSpan.FromMinutes(15);
    internal static TimeSpan MaintenanceInterval { get; set; } = TimeSpan.FromMinutes(10);
    internal static TimeSpan ProgressInterval { get; set; } = TimeSpan.FromMilliseconds(150);
    /// <summary>
    /// A null directory leaves the model unavailable and shows IdentityError. A null owner
    /// directory is tolerated because SaveOwner checks it before saving.
    /// </summary>
    internal OnlineAccessViewModel(string? directory, string? ownerDirectory, Uri api, Uri app, WorkspaceViewModel? workspace)
    {
        _directory = directory ?? "";
        _ownerDirectory = ownerDirectory!;
        _preference = Path.Combine(_directory, "online-state");
        _syncPreference = Path.Combine(_directory, "sync-state");
        _client = new OnlineClient(api, app);
        _sync = new OnlineSync(_client, _directory);
        // Imports run on the thread pool, so progress reports are throttled to ProgressInterval
        // and posted to the UI thread.
        var throttle = new ProgressThrottle(progress => Dispatcher.UIThread.Post(() => ShowProgress(progress)), ProgressInterval);
        _sync.Progress = throttle.Report;
        Workspace = workspace;
        if (workspace is not null)
        {
            // When the workspace switches, the handler follows the new store's child changes and
            // wakes the loop so the next cycle sees the new store.
            workspace.WorkspaceChanged += (_, _) => { WatchChildren(workspace.Store); Wake(); };
            WatchChildren(workspace.Store);
        }
        // ShowCopied sets Copied, and this timer clears it again three seconds later.
        _copied = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _copied.Tick += (_, _) => { _copied.Stop(); Copied = false; };
        // _ownerSaved is the last saved profile. EmailVerified and Apply compare against it rather
        // than against the edited fields.
        var owner = OwnerProfile.Load(ownerDirectory);
        _ownerSaved = owner;
        FirstName = owner.FirstName;
        LastName = owner.LastName;
        Email = owner.Email;
        if (directory is null) Connection = OnlineConnection.IdentityError;
    }
    /// <summary>
    /// Development mode takes the API origin, the app origin (falling back to the API origin) and a
    /// fully qualified profile directory from environment variables. It uses them only when all
    /// three are valid; otherwise it uses the fixed origins with settingsDirectory/Online. A null
    /// settingsDirectory yields an unavailable model.
    /// </summary>
    internal static OnlineAccessViewModel ForWindows(string? settingsDirectory, bool development, WorkspaceViewModel? workspace)
    {
        var onlineDirectory = settingsDirectory is null ? null : Path.Combine(settingsDirectory, "Online");
        if (development)
        {
            var api = OnlineClient.Origin(Environment.GetEnvironmentVariable("WELLEVEL_ONLINE_API_ORIGIN"));
            var app = OnlineClient.Origin(Environment.GetEnvironmentVariable("WELLEVEL_ONLINE_APP_ORIGIN")) ?? api;
            var profile = Environment.GetEnvironmentVariable("WELLEVEL_ONLINE_PROFILE");
            if (api is not null && app is not null && !string.IsNullOrWhiteSpace(profile) && Path.IsPathFullyQualified(profile))
            { var path = Path.GetFullPath(profile); return new(Path.Combine(path, "Online"), path, api, app, workspace); }
        }
        return new(onlineDirectory, settingsDirectory, new("https://api.portfolio.example/"), new("https://app.portfolio.example/"), workspace);
    }
    internal WorkspaceViewModel? Workspace { get; }
    private WorkspaceStore? _watchedStore;
    /// <summary>
    /// Calling this again with the same store does nothing. Otherwise it detaches the handler from
    /// the old store first, so a replaced store no longer wakes the loop and no handler is added
    /// twice.
    /// </summary>
    private void WatchChildren(WorkspaceStore? store)
    {
        if (ReferenceEquals(store, _watchedStore)) return;
        if (_watchedStore is not null) _watchedStore.ChildrenChanged -= OnChildrenChanged;
        _watchedStore = store;
        if (store is not null) store.ChildrenChanged += OnChildrenChanged;
    }
    private void OnChildrenChanged(object? sender, EventArgs e) => Wake();
    public event EventHandler? Imported;
    private event EventHandler? RelayContact;
    /// <summary>
    /// Returns null when unavailable. The support model is asked to check whether it is due each
    /// time the loop has contacted the server, which is when RelayContact is raised.
    /// </summary>
    internal SupportViewModel? CreateSupport()
    {
        if (!Available) return null;
        var support = new SupportViewModel(_directory, _client);
        RelayContact += (_, _) => support.CheckIfDue();
        return support;
    }
    public event EventHandler? SettingsRequested;

    [ObservableProperty] private bool _requested;
    partial void OnRequestedChanged(bool value) => Notify("IsOn", "IsWarning", "HasQr", "QuotaWarning", "ExpiryWarning", "SyncInactive", "SyncActive", "SyncPaused", "HeaderTooltip", "HasHeaderQr", "HeaderStatus");
    [ObservableProperty] private OnlineConnection _connection;
    partial void OnConnectionChanged(OnlineConnection value) => Notify("Status", "IsConnected", "IsWarning", "HeaderTooltip", "HasHeaderQr", "HeaderStatus");
    [ObservableProperty] private string? _uploadUrl;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasQr), nameof(HasHeaderQr))] private Bitmap? _qrImage;
    [ObservableProperty] private bool copied;
    [ObservableProperty] private string? _shareMessage;
    [ObservableProperty] private bool _busy;
    [ObservableProperty] private string? _tagNotice;
    [ObservableProperty] private bool _transferVisible, _transferIndeterminate;
    [ObservableProperty] private double _transferPercent;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasTransferFiles))] private string _transferFiles = "";
    public bool HasTransferFiles => TransferFiles.Length is not 0;
    /// <summary>
    /// A null value hides the bar, and a Total of zero or less shows it as indeterminate. For
    /// example, Received 30 of Total 120 gives 25 percent, and Index 2 of Count 5 shows "2/5". A
    /// single file shows no count.
    /// </summary>
    internal void ShowProgress(TransferProgress? progress)
    {
        TransferVisible = progress is not null;
        TransferIndeterminate = progress is not null && progress.Total <= 0;
        TransferPercent = progress is { Total: > 0 } ? Math.Clamp(100.0 * progress.Received / progress.Total, 0, 100) : 0;
        TransferFiles = progress is { Count: > 1 } ? $"{progress.Index}/{progress.Count}" : "";
    }
    /// <summary>
    /// The getter keeps the old value until SetRequestedAsync has written the state file and set
    /// Requested. The call is not awaited.
    /// </summary>
    public bool IsOn { get => Requested; set { if (value != Requested) _ = SetRequestedAsync(value); } }
    public bool Available => _directory.Length > 0;
    [ObservableProperty]
    private bool _syncOn;
    partial void OnSyncOnChanged(bool value) => Notify("IsSyncOn", "SyncActive", "SyncPaused", "HeaderTooltip", "HeaderStatus");
    public bool IsConnected => Connection == OnlineConnection.Connected;
    public bool IsWarning => Requested && Connection is OnlineConnection.Unavailable or OnlineConnection.Expired or OnlineConnection.IdentityError;
    public bool HasQr => Requested && QrImage is not null;
    /// <summary>
    /// The header QR is offered only while the server status is usable, upload is enabled, the
    /// expiry has not passed and the server's upload token equals the hash of the link shown. This
    /// keeps a stale link from being offered.
    /// </summary>
    public bool HasHeaderQr => HasQr && Connection != OnlineConnection.Expired
        && _status is { Usable: true, UploadEnabled: true, Expires: var expires } && expires > DateTimeOffset.UtcNow && _status.UploadToken == _linkTokenHash;
    public string Status => Text.Get(Connection switch
    {
        OnlineConnection.Connecting => "OnlineStateConnecting", OnlineConnection.Connected => "OnlineStateConnected",
        OnlineConnection.Unavailable => "OnlineStateUnavailable", OnlineConnection.Expired => "OnlineStateExpired",
        OnlineConnection.Suspending => "OnlineStateSuspending", OnlineConnection.IdentityError => "OnlineIdentityError",
        _ => "OnlineStateOff"
    });
    /// <summary>
    /// Used * 5 &gt;= Limit * 4 means at least 80 percent is used. For example, Used 85 and Limit
    /// 100 give 425 &gt;= 400, so the warning shows 85. Use above the limit is capped at 100.
    /// </summary>
    public string? QuotaWarning => _status is { Usable: true, Limit: > 0 } status && Requested && status.Used * 5 >= status.Limit * 4
        ? string.Format(Text.Culture, Text.OnlineQuotaWarning, (int)Math.Min(100, status.Used * 100 / status.Limit)) : null;
    public string? ExpiryWarning => _status is { Usable: true, Verified: false } status && Requested
        ? string.Format(Text.Culture, Text.OnlineUnverifiedExpiry, status.Expires.ToLocalTime().ToString("g", Text.Culture)) : null;
    [ObservableProperty]
    private bool _syncing;
    partial void OnSyncingChanged(bool value) => Notify(nameof(HeaderStatus));
    [ObservableProperty]
    private bool _checkingConnection;
    partial void OnCheckingConnectionChanged(bool value) => Notify(nameof(HeaderStatus));
    [ObservableProperty]
    private bool _importFailed;
    partial void OnImportFailedChanged(bool value) => Notify(nameof(HeaderStatus));
    [ObservableProperty]
    private bool _importRecoveryRequired;
    partial void OnImportRecoveryRequiredChanged(bool value) => Notify(nameof(HeaderStatus));
    [ObservableProperty] private string? _storageWarning;
    public bool IsSyncOn { get => SyncOn; set { if (value != SyncOn) _ = SetSyncAsync(value); } }
    public bool SyncInactive => !Available || !Requested;
    public bool SyncActive => Available && Requested && SyncOn;
    public bool SyncPaused => Available && Requested && !SyncOn;
    public string HeaderTooltip => SyncInactive ? Text.SyncTooltipInactive : SyncOn ? Text.SyncTooltipActive : Text.SyncTooltipPaused;
    /// <summary>
    /// All three non-idle results require SyncActive. Working outranks Error, and Error outranks
    /// Ready. For example, a running import while Connection is Unavailable still shows Working.
    /// </summary>
    public MobileTransferStatus HeaderStatus => SyncActive && (Syncing || CheckingConnection || Connection == OnlineConnection.Connecting) ? MobileTransferStatus.Working
        : SyncActive && (IsWarning || ImportFailed || ImportRecoveryRequired) ? MobileTransferStatus.Error : SyncActive && IsConnected ? MobileTransferStatus.Ready : MobileTransferStatus.Idle;
    public bool HeaderWorking => HeaderStatus == MobileTransferStatus.Working;
    public bool HeaderGreen => HeaderStatus == MobileTransferStatus.Ready;
    public bool HeaderError => HeaderStatus == MobileTransferStatus.Error;
    /// <summary>
    /// DiagnosticReference is a plain property, so RunCycleAsync raises HeaderStatusText itself
    /// when the reference changes.
    /// </summary>
    public string HeaderStatusText => DiagnosticReference is { } reference && HeaderStatus == MobileTransferStatus.Error
        ? HeaderStatusDescription + " " + string.Format(Text.Culture, Text.DiagnosticsReference, reference) : HeaderStatusDescription;
    /// <summary>
    /// In the Error state, a required recovery is named first, then an import error while
    /// connected, and otherwise the connection status text.
    /// </summary>
    private string HeaderStatusDescription => HeaderStatus switch
    {
        MobileTransferStatus.Working => Text.MobileTransferWorking,
        MobileTransferStatus.Ready => Text.MobileTransferReady,
        MobileTransferStatus.Error => ImportRecoveryRequired ? Text.MobileTransferRecovery
            : Connection == OnlineConnection.Connected && ImportFailed ? Text.MobileTransferImportError : Status,
        _ => SyncActive ? Text.MobileTransferUnchecked : Text.MobileTransferIdle
    };
    [ObservableProperty] private string? _firstName, _lastName;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(EmailVerified), nameof(VerificationState), nameof(CanSendCode))] private string? _email;
    [ObservableProperty] private string? _code;
    [ObservableProperty] private bool _codeSent;
    [ObservableProperty] private string? _ownerMessage;
    [ObservableProperty] private bool _ownerError;
    /// <summary>
    /// True only if the saved profile is verified and the entered email, trimmed and compared
    /// without case, equals the saved email. Editing the field turns it false until the text
    /// matches again.
    /// </summary>
    public bool EmailVerified => _ownerSaved.IsVerified && string.Equals(Email?.Trim(), _ownerSaved.Email, StringComparison.OrdinalIgnoreCase);
    public string VerificationState => EmailVerified ? Text.OwnerVerified : Text.OwnerUnverified;
    public bool CanSendCode => Available && !string.IsNullOrWhiteSpace(Email) && !EmailVerified;

    /// <summary>
    /// Runs once, and only when available. An unreadable or invalid state file counts as disabled.
    /// If online and sync are both on, the counter is bumped so the first cycle imports at once.
    /// The loop is started without being awaited.
    /// </summary>
    internal Task StartAsync()
    {
        if (_started || !Available) return Task.CompletedTask;
        _started = true;
        try { _state = ReadState(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException) { _state = "disabled"; }
        Requested = _state == "enabled";
        SyncOn = ReadSync() ?? false;
        // A "disabling" state left from an earlier run resumes as Suspending, so the loop can
        // finish turning off upload on the server.
        Connection = Requested ? OnlineConnection.Connecting : _state == "disabling" ? OnlineConnection.Suspending : OnlineConnection.Off;
        if (Requested && SyncOn) _syncRequested++;
        LegacyLocalCleanup.CleanState(_directory);
        _ = LoopAsync();
        return Task.CompletedTask;
    }

    /// <summary>
    /// When online is on, this toggles sync. Otherwise it asks the host to show the settings.
    /// </summary>
    [RelayCommand]
    private Task HeaderSyncAsync()
    {
        if (!SyncInactive) return SetSyncAsync(!SyncOn);
        SettingsRequested?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The file is written before any state changes. If the write fails, only Connection changes,
    /// to IdentityError. Switching on with no stored sync preference stores "on". Switching off
    /// stores "disabling", and the loop later writes "disabled" once the server upload is off.
    /// </summary>
    internal async Task SetRequestedAsync(bool value)
    {
        if (!Available || _disposed) return;
        try
        {
            WriteState(value ? "enabled" : "disabling");
            if (value && ReadSync() is null) WriteSync(true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Connection = OnlineConnection.IdentityError;
            return;
        }
        Requested = value;
        SyncOn = ReadSync() ?? false;
        Connection = value ? OnlineConnection.Connecting : OnlineConnection.Suspending;
        _forceMaintenance = true;
        if (value && SyncOn) _syncRequested++;
        // A running import stops at once when online is switched off, without waiting for the next
        // cycle.
        if (!value) _importRun?.Cancel();
        if (!_started) await StartAsync();
        Wake();
    }
    /// <summary>
    /// Ignored while online is off. If the file write fails, SyncOn keeps its old value and no
    /// error is shown.
    /// </summary>
    internal Task SetSyncAsync(bool value)
    {
        if (!Available || _disposed || !Requested) return Task.CompletedTask;
        try { WriteSync(value); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return Task.CompletedTask; }
        SyncOn = value;
        if (value) _syncRequested++;
        else _importRun?.Cancel();
        Wake();
        return Task.CompletedTask;
    }
    private void Wake() => _wake.TrySetResult();
    /// <summary>
    /// The wake source is replaced before each cycle, so a Wake during the cycle completes the new
    /// source and the next wait returns at once. After a success, the loop waits until the next
    /// maintenance or sync, or one hour when offline. After failures it backs off 15 &lt;&lt;
    /// failures seconds, capped at 300: 30, 60, 120, 240, then 300. The wait is never shorter than
    /// one second.
    /// </summary>
    private async Task LoopAsync()
    {
        var failures = 0;
        while (!_disposed)
        {
            var wake = _wake = new(TaskCreationOptions.RunContinuationsAsynchronously);
            var success = await RunCycleAsync();
            failures = success ? 0 : Math.Min(failures + 1, 5);
            var now = DateTimeOffset.UtcNow;
            var next = Requested ? _nextMaintenance : now + TimeSpan.FromHours(1);
            if (Requested && SyncOn && _nextSync < next) next = _nextSync;
            var delay = success ? next - now : TimeSpan.FromSeconds(Math.Min(300, 15 << failures));
            if (delay < TimeSpan.FromSeconds(1)) delay = TimeSpan.FromSeconds(1);
            // WhenAny does not throw for a cancelled delay. Cancelling _shutdown simply ends the
            // wait, and the loop then exits because _disposed is set.
            try { await Task.WhenAny(wake.Task, Task.Delay(delay, _shutdown.Token)); }
            catch (ObjectDisposedException) { break; }
        }
    }
    /// <summary>
    /// Returns false only for errors that should trigger backoff. An expired account or a cancelled
    /// shutdown still returns true.
    /// </summary>
    private async Task<bool> RunCycleAsync()
    {
        if (_disposed) return true;
        await _gate.WaitAsync();
        try
        {
            var token = _shutdown.Token;
            var now = DateTimeOffset.UtcNow;
            if (Requested)
            {
                // These local files are opened on the thread pool and created if missing. They are
                // disposed when the cycle ends.
                using var identity = await Task.Run(() => InstallationIdentity.Open(_directory, true), token);
                using var capability = await Task.Run(() => UploadCapability.OpenOrCreate(_directory, identity), token);
                using var roster = await Task.Run(() => RosterAccess.OpenOrCreate(_directory, identity), token);
                _shareUrl = capability.Link(_client.App, identity);
                // The link is rebuilt every cycle. SetLink skips QR generation when the URL is
                // unchanged.
                SetLink(roster.Link(_shareUrl), capability.TokenHash);
                if (_forceMaintenance || _status is null || now >= _nextMaintenance)
                {
                    CheckingConnection = true;
                    _forceMaintenance = false;
                    var status = await _sync.StatusAsync(identity, true, token);
                    RelayContact?.Invoke(this, EventArgs.Empty);
                    // Online may have been switched off during the status request. The cycle then
                    // stops before re-enabling upload.
                    if (!Requested) return true;
                    // Upload is registered again when the server's token differs from the local
                    // capability or upload is disabled.
                    if (status.Usable && (status.UploadToken != capability.TokenHash || !status.UploadEnabled))
                        status = await _sync.SetUploadAsync(identity, status.Epoch, capability, true, token);
                    Apply(status);
                    // An unusable status ends the cycle as Expired without backoff.
                    // CheckingConnection is cleared in the finally block.
                    if (!status.Usable) { DiagnosticReference = null; Connection = OnlineConnection.Expired; return true; }
                    Connection = status.UploadEnabled ? OnlineConnection.Connected : OnlineConnection.Suspending;
                    _nextMaintenance = now + MaintenanceInterval;
                    CheckingConnection = false;
                }

                // The roster is published on every cycle while upload is enabled, and the status
                // it returns replaces the current one.
                if (_status is { Usable: true, UploadEnabled: true } published)
                    await PublishRosterAsync(identity, published, roster, token);

                if (_status is { Usable: true } available)
                {
                    // The counter is read before importing. Requests that arrive during the import
                    // leave it different from _syncHandled, so the next cycle imports again.
                    var requested = _syncRequested;
                    var relayDue = SyncOn && (requested != _syncHandled || now >= _nextSync);
                    if (relayDue) await ImportAsync(identity, available.Epoch, capability, token);
                    if (relayDue) { _syncHandled = requested; _nextSync = now + SyncInterval; }
                }
                return true;
            }

            // The server is contacted only if an identity file exists, and the identity is opened
            // without creating one. A "missing" error means there is nothing to turn off. The
            // state becomes "disabled" only if online was not switched back on meanwhile.
            if (_state == "disabling")
            {
                if (File.Exists(Path.Combine(_directory, "installation-id")))
                {
                    using var identity = await Task.Run(() => InstallationIdentity.Open(_directory, false), token);
                    OnlineStatus? status = null;
                    try { status = await _sync.StatusAsync(identity, false, token); }
                    catch (OnlineRequestException exception) when (exception.Code == "missing") { }
                    if (status is { Usable: true, UploadEnabled: true })
                    {
                        using var capability = await Task.Run(() => UploadCapability.OpenOrCreate(_directory, identity), token);
                        status = await _sync.SetUploadAsync(identity, status.Epoch, capability, false, token);
                    }
                    if (status is not null) Apply(status);
                }
                if (!Requested) { WriteState("disabled"); Connection = OnlineConnection.Off; }
            }
            return true;
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested) { return true; }
        catch (Exception error) when (error is HttpRequestException or OperationCanceledException or System.Text.Json.JsonException or KeyNotFoundException or FormatException or InvalidOperationException or InvalidDataException)
        {
            DiagnosticReference = (error as OnlineRequestException)?.Reference;
            OnPropertyChanged(nameof(HeaderStatusText));
            // An expired account is shown as Expired and is not retried with backoff.
            if (error is OnlineRequestException { Code: "expired" }) { Connection = OnlineConnection.Expired; return true; }
            // Other network or data errors force a status query on the next cycle and start
            // backoff.
            Connection = Requested ? OnlineConnection.Unavailable : OnlineConnection.Suspending;
            _forceMaintenance = true;
            return false;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or CryptographicException)
        { DiagnosticReference = null; Connection = OnlineConnection.IdentityError; return false; }
        finally { CheckingConnection = false; _gate.Release(); }
    }
    /// <summary>
    /// Passes the local date of today. A status returned by the publish call replaces the current
    /// one.
    /// </summary>
    private async Task PublishRosterAsync(InstallationIdentity identity, OnlineStatus status, RosterAccess roster, CancellationToken token)
    {
        var next = await _sync.PublishRosterAsync(identity, status, roster, Workspace?.Store, DateOnly.FromDateTime(DateTime.Now), token);
        if (next is not null) Apply(next);
    }
    /// <summary>
    /// The linked source lets SetSyncAsync and SetRequestedAsync cancel only this import, while
    /// shutdown still cancels it through the parent token. The result flags are copied from _sync
    /// after each run.
    /// </summary>
    private async Task ImportAsync(InstallationIdentity identity, Guid epoch, UploadCapability capability, CancellationToken token)
    {
        var store = Workspace?.Store;
        if (store is null) return;
        using var run = CancellationTokenSource.CreateLinkedTokenSource(token);
        _importRun = run; Syncing = true;
        try
        {
            var imported = await Task.Run(() => _sync.ImportAsync(identity, epoch, capability, store, run.Token), run.Token);
            RelayContact?.Invoke(this, EventArgs.Empty);
            DiagnosticReference = null;
            ImportFailed = _sync.ImportFailed;
            ImportRecoveryRequired = _sync.ImportRecoveryRequired;
            // The tag notice shows the number of unresolved tags. It is cleared only when files
            // were imported and none are unresolved.
            if (_sync.UnresolvedTags > 0) TagNotice = string.Format(Text.Culture, Text.MobileTagsUnresolved, _sync.UnresolvedTags);
            else if (imported > 0) TagNotice = null;
            StorageWarning = _sync.StorageFull ? Text.MaterialsStorageFull : ImportRecoveryRequired ? Text.MobileTransferRecovery : null;
            // After new files arrive, the status is fetched again, for example for current quota
            // use, and Imported is raised.
            if (imported > 0) { Apply(await _sync.StatusAsync(identity, false, token)); Imported?.Invoke(this, EventArgs.Empty); }
        }
        catch (SqliteException) { ImportFailed = true; }
        catch (OperationCanceledException) when (run.IsCancellationRequested && !token.IsCancellationRequested) { }
        finally { _importRun = null; Syncing = false; ShowProgress(null); }
    }
    /// <summary>
    /// Stores the status. A non-empty server contact that differs from the saved verified email,
    /// ignoring case, is saved to the owner profile.
    /// </summary>
    private void Apply(OnlineStatus status)
    {
        _status = status;
        if (status.Contact.Length > 0 && !string.Equals(status.Contact, _ownerSaved.VerifiedEmail, StringComparison.OrdinalIgnoreCase))
            SaveOwner(_ownerSaved with { VerifiedEmail = status.Contact });
        Notify(nameof(QuotaWarning), nameof(ExpiryWarning), nameof(HasHeaderQr));
    }
    /// <summary>
    /// Returns early when the URL is unchanged. The token hash is stored for the HasHeaderQr check.
    /// The new bitmap is assigned before the old one is disposed, so the view is never bound to a
    /// disposed image.
    /// </summary>
    private void SetLink(string url, string tokenHash)
    {
        if (url == UploadUrl) return;
        _linkTokenHash = tokenHash;
        UploadUrl = url;
        using var stream = new MemoryStream(PngByteQRCodeHelper.GetQRCode(url, QRCodeGenerator.ECCLevel.M, 8));
        var old = QrImage;
        QrImage = new Bitmap(stream);
        old?.Dispose();
    }
    /// <summary>
    /// Restarting the timer counts the three seconds from the latest copy.
    /// </summary>
    internal void ShowCopied() { Copied = true; _copied.Stop(); _copied.Start(); }

    /// <summary>
    /// Needs a link and a status from an earlier cycle. An unverified email shows a hint and sends
    /// no request. Missing master data sends empty names.
    /// </summary>
    [RelayCommand]
    private async Task SendLinkAsync()
    {
        if (_shareUrl is not { } url || _status is not { } status) return;
        if (!EmailVerified) { ShareMessage = Text.OnlineSendLinkHint; return; }
        await OwnerOperationAsync(async (identity, token) =>
        {
            var masterData = Workspace?.MasterData;
            await _sync.ShareAsync(identity, status.Epoch, url,
                masterData?.Kindergarten.DisplayName ?? "", masterData?.GroupName ?? "", Text.Culture.Name, token);
            ShareMessage = string.Format(Text.Culture, Text.OnlineLinkSent, _ownerSaved.VerifiedEmail);
        }, message => ShareMessage = message);
    }
    /// <summary>
    /// Returns null without a link. Otherwise it writes an HTML page with all text HTML-encoded and
    /// the QR embedded as base64 at 12 pixels per module. The page prints itself on load, is saved
    /// as UTF-8 without a byte order mark, replaces any earlier page, and its path is returned.
    /// </summary>
    internal string? WritePrintPage()
    {
        if (UploadUrl is not { } link) return null;
        var image = Convert.ToBase64String(PngByteQRCodeHelper.GetQRCode(link, QRCodeGenerator.ECCLevel.M, 12));
        var masterData = Workspace?.MasterData;
        var title = masterData is null ? "Wellevel" : $"{masterData.Kindergarten.DisplayName} · {masterData.GroupName}";
        static string Html(string value) => WebUtility.HtmlEncode(value);
        var page = $$"""
        <!doctype html><html lang="{{Html(Text.Culture.Name)}}"><head><meta charset="utf-8"><title>{{Html(Text.OnlinePrintTitle)}}</title>
        <style>body{font-family:Segoe UI,Arial,sans-serif;text-align:center;margin:40px;color:#2d2640}img{width:320px;height:320px;image-rendering:pixelated}
        p{max-width:520px;margin:12px auto;line-height:1.45}.url{font-size:11px;word-break:break-all;color:#6b6480}</style></head>
        <body onload="window.print()"><h1>{{Html(Text.OnlinePrintTitle)}}</h1><p><strong>{{Html(title)}}</strong></p>
        <img alt="QR" src="data:image/png;base64,{{image}}"><p>{{Html(Text.OnlinePrintText)}}</p><p class="url">{{Html(link)}}</p></body></html>
        """;
        var path = Path.Combine(_directory, "upload-qr.html");
        File.WriteAllText(path, page, new UTF8Encoding(false));
        return path;
    }

    /// <summary>
    /// An empty email is allowed and saved as empty. A non-empty one must pass IsEmail. The
    /// verified email is kept because the record is copied with with.
    /// </summary>
    [RelayCommand]
    private void SaveOwnerInfo()
    {
        var email = Email?.Trim() ?? "";
        if (email.Length > 0 && !IsEmail(email)) { SetOwnerMessage(Text.OwnerInvalidEmail, true); return; }
        SaveOwner(_ownerSaved with { FirstName = FirstName?.Trim() ?? "", LastName = LastName?.Trim() ?? "", Email = email });
        SetOwnerMessage(Text.OwnerSaved, false);
    }

    /// <summary>
    /// The profile is saved before the request, so the entered names and email are kept even if
    /// sending the code fails.
    /// </summary>
    [RelayCommand]
    private async Task SendCodeAsync()
    {
        var email = Email?.Trim() ?? "";
        if (!IsEmail(email)) { SetOwnerMessage(Text.OwnerInvalidEmail, true); return; }
        SaveOwner(_ownerSaved with { FirstName = FirstName?.Trim() ?? "", LastName = LastName?.Trim() ?? "", Email = email });
        await OwnerOperationAsync(async (identity, token) =>
        {
            await _sync.RequestCodeAsync(identity, email, Text.Culture.Name, token);
            CodeSent = true;
            Code = "";
            SetOwnerMessage(string.Format(Text.Culture, Text.OwnerCodeSent, email), false);
        }, message => SetOwnerMessage(message, true));
    }

    [RelayCommand]
    private async Task VerifyCodeAsync()
    {
        // Non-digits are removed, so "123 456" becomes "123456". Exactly six digits are required.
        var code = new string((Code ?? "").Where(char.IsAsciiDigit).ToArray());
        if (code.Length != 6) { SetOwnerMessage(Text.OwnerInvalidCode, true); return; }
        await OwnerOperationAsync(async (identity, token) =>
        {
            var status = await _sync.VerifyCodeAsync(identity, code, token);
            Apply(status);
            SaveOwner(_ownerSaved with { VerifiedEmail = status.Contact });
            CodeSent = false;
            Code = "";
            SetOwnerMessage(string.Format(Text.Culture, Text.OwnerVerifiedStatus, status.Contact), false);
            // Wakes the loop so a cycle runs promptly after verification.
            Wake();
        }, message => SetOwnerMessage(message, true));
    }

    /// <summary>
    /// A second call while Busy is dropped. Waiting on _gate keeps the operation from overlapping a
    /// cycle. Server error codes map to localized messages, and unknown codes show the general
    /// unavailable text.
    /// </summary>
    private async Task OwnerOperationAsync(Func<InstallationIdentity, CancellationToken, Task> action, Action<string> failed)
    {
        if (Busy || !Available) return;
        Busy = true;
        await _gate.WaitAsync();
        try
        {
            using var identity = await Task.Run(() => InstallationIdentity.Open(_directory, true), _shutdown.Token);
            await action(identity, _shutdown.Token);
        }
        catch (OnlineRequestException exception)
        {
            failed(Text.Get(exception.Code switch
            {
                "invalid_code" => "OwnerInvalidCode", "code_expired" => "OwnerCodeExpired", "limited" => "OwnerWait",
                "mail_unavailable" => "OnlineMailUnavailable", "unverified" => "OnlineSendLinkHint", "invalid" => "OwnerInvalidEmail", _ => "OnlineUnavailable"
            }));
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested) { }
        catch (Exception error) when (error is HttpRequestException or OperationCanceledException or System.Text.Json.JsonException or KeyNotFoundException or FormatException or InvalidOperationException or InvalidDataException)
        { failed(Text.OnlineUnavailable); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or CryptographicException)
        { failed(Text.OnlineIdentityError); }
        finally { _gate.Release(); Busy = false; }
    }
    /// <summary>
    /// The in-memory profile is updated even if saving fails. A failure is reported only through
    /// the owner message.
    /// </summary>
    private void SaveOwner(OwnerProfile profile)
    {
        _ownerSaved = profile;
        try { if (_ownerDirectory is not null) profile.Save(_ownerDirectory); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { SetOwnerMessage(Text.OnlineIdentityError, true); }
        Notify(nameof(EmailVerified), nameof(VerificationState), nameof(CanSendCode));
    }
    private void SetOwnerMessage(string message, bool error) { OwnerMessage = message; OwnerError = error; }
    private static bool IsEmail(string value) => value.Length <= 254 && !value.Any(c => char.IsWhiteSpace(c) || char.IsControl(c))
        && value.IndexOf('@') is var at && at > 0 && at == value.LastIndexOf('@') && value.IndexOf('.', at) > at + 1 && !value.EndsWith('.');
    /// <summary>
    /// A missing file or directory returns "", which counts as not requested. "pending" reads as
    /// enabled and "deactivated" as disabled. Any other value throws InvalidDataException, which
    /// StartAsync treats as disabled.
    /// </summary>
    private string ReadState() { try { var value = File.ReadAllText(_preference).Trim(); return value is "enabled" or "disabled" or "disabling" ? value : value is "pending" ? "enabled" : value is "deactivated" ? "disabled" : throw new InvalidDataException("Invalid online state."); } catch (FileNotFoundException) { return ""; } catch (DirectoryNotFoundException) { return ""; } }
    /// <summary>
    /// Returns null when the file is missing, unreadable or holds anything other than "on" or
    /// "off".
    /// </summary>
    private bool? ReadSync() { try { return File.ReadAllText(_syncPreference).Trim() switch { "on" => true, "off" => false, _ => null }; } catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return null; } }
    private void WriteSync(bool value) => WriteFile(_syncPreference, value ? "on" : "off");
    private void WriteState(string value) { WriteFile(_preference, value); _state = value; }
    /// <summary>
    /// The value is written and flushed to a .stage file, which then replaces the target in one
    /// move. A reader sees either the old content or the new, never a partial write.
    /// </summary>
    private void WriteFile(string path, string value) { Directory.CreateDirectory(_directory); var temp = path + ".stage"; using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None)) { stream.Write(Encoding.ASCII.GetBytes(value)); stream.Flush(true); } File.Move(temp, path, true); }
    /// <summary>
    /// Whenever HeaderStatus is among the names, the four header properties derived from it are
    /// raised as well.
    /// </summary>
    private void Notify(params string[] names) { foreach (var name in names) OnPropertyChanged(name); if (Array.Exists(names, name => name == nameof(HeaderStatus))) { OnPropertyChanged(nameof(HeaderWorking)); OnPropertyChanged(nameof(HeaderGreen)); OnPropertyChanged(nameof(HeaderError)); OnPropertyChanged(nameof(HeaderStatusText)); } }
    /// <summary>
    /// Safe to call twice. It cancels shutdown and wakes the loop so the loop ends. The client is
    /// disposed only if the gate is acquired within two seconds, so a cycle still running does not
    /// use a disposed client.
    /// </summary>
    public void Dispose() { if (_disposed) return; _disposed = true; _copied.Stop(); _shutdown.Cancel(); Wake(); QrImage?.Dispose(); QrImage = null; if (_gate.Wait(TimeSpan.FromSeconds(2))) { _client.Dispose(); _gate.Release(); } }
}
