/*
 * Drives the workspace lifecycle on screen: loading the current workspace, showing the setup form
 * or the recovery screen, creating a workspace (optionally a new pedagogical year that copies data
 * from the open one), opening another folder, retrying, and shutdown. LoadAsync, OpenAsync and
 * CompleteSetupAsync call WorkspaceManager, and every open result passes through ApplyAsync.
 * ApplyAsync either switches to setup, hands failures to ShowRecovery, or reads the master data
 * and calls Adopt, which swaps the held store and fires WorkspaceChanged. Store, State, IsBusy and
 * _shutdownPending are shared by all commands, and CanAct gates the storage commands on the last
 * two. BeginShutdown refuses while loading or busy, and CancelShutdown undoes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using RazvojnaMapa.Application.Workspaces;
using RazvojnaMapa.Desktop.Localization;
using RazvojnaMapa.Infrastructure.Workspaces;

namespace RazvojnaMapa.Desktop.ViewModels.Workspace;

public sealed partial class WorkspaceViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// May be null. LoadAsync, the storage commands and the folder suggestion check for null, and
    /// LoadAsync then shows the storage-unavailable recovery screen.
    /// </summary>
    private readonly WorkspaceManager _manager;
    /// <summary>
    /// A null result means nothing was picked, and callers then leave every field unchanged.
    /// </summary>
    private readonly Func<Task<string?>> _pickFolder;
    /// <summary>
    /// Injected clock used for the suggested pedagogical year and for the membership date that
    /// preselects transfer children.
    /// </summary>
    private readonly Func<DateOnly> _today;
    /// <summary>
    /// Once true, changes to the year label stop overwriting SetupFolder. ResetSetupFields clears
    /// it.
    /// </summary>
    private bool _folderChosenByUser;
    /// <summary>
    /// Result of the last setup validation; while null, the three per-field setup errors show
    /// nothing.
    /// </summary>
    private ValidationResult? _setupValidation;
    /// <summary>
    /// Open or create failure shown as SetupError, either on the setup form or while staying Ready.
    /// </summary>
    private WorkspaceOpenStatus? _setupProblem;
    /// <summary>
    /// Status behind RecoveryText. RetryAsync also reads it to decide between re-opening the same
    /// folder with migration retry and a full reload.
    /// </summary>
    private WorkspaceOpenStatus? _recoveryStatus;
    /// <summary>
    /// Set when there is no manager. It takes precedence in RecoveryText and makes ShowRecovery
    /// enter Recovery even if a store is held.
    /// </summary>
    private bool _storageUnavailable;
    /// <summary>
    /// Set by BeginShutdown. It is not observable, so NotifyStorageCommands must be called whenever
    /// it changes.
    /// </summary>
    private bool _shutdownPending;

    public GroupTypeEditor GroupType { get; } = new();

    /// <summary>
    /// Raising CanExecuteChanged here re-enables or disables the four commands gated by CanAct.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(
        nameof(CompleteSetupCommand), nameof(OpenFolderCommand),
        nameof(RetryCommand), nameof(CancelNewWorkspaceCommand))]
    public partial bool IsBusy { get; private set; }

    public WorkspaceViewModel(
        WorkspaceManager manager,
        Func<Task<string?>> pickFolder,
        Func<DateOnly>? today = null)
    {
        _manager = manager;
        _pickFolder = pickFolder ?? throw new ArgumentNullException(nameof(pickFolder));
        _today = today ?? (() => DateOnly.FromDateTime(DateTime.Today));
        // Runs after _manager is assigned, because the explicit label-changed call inside it asks
        // the manager for a suggested folder.
        ResetSetupFields();
    }

    public event EventHandler? WorkspaceChanged;
    [ObservableProperty, NotifyPropertyChangedFor(
        nameof(IsReady), nameof(IsSetup), nameof(IsRecovery),
        nameof(IsLoading), nameof(HasContext))]
    public partial WorkspaceState State { get; private set; }
    public bool IsReady => State == WorkspaceState.Ready;
    public bool IsSetup => State == WorkspaceState.Setup;
    public bool IsRecovery => State == WorkspaceState.Recovery;
    public bool IsLoading => State == WorkspaceState.Loading;
    public WorkspaceStore? Store { get; private set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ContextText), nameof(HasContext))]
    public partial WorkspaceMasterData? MasterData { get; private set; }
    public string ContextText => MasterData is null
        ? string.Empty
        : $"{MasterData.Kindergarten.DisplayName} · {MasterData.GroupName} · {MasterData.Year.Label}";
    /// <summary>
    /// Context text is hidden during setup, recovery and loading even when master data from the
    /// last open store is still held.
    /// </summary>
    public bool HasContext => MasterData is not null && IsReady;
    /// <summary>
    /// Storage-unavailable wins over any open status. A null result means nothing to show.
    /// </summary>
    public string? RecoveryText => _storageUnavailable
        ? Text.WsStatusStorageUnavailable
        : _recoveryStatus is { } status ? Text.WorkspaceStatus(status) : null;
    [ObservableProperty]
    public partial string? RecoveryFolder { get; private set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(SetupTitle))]
    public partial bool IsNewYear { get; private set; }

    public string SetupTitle => IsNewYear ? Text.WsNewYearTitle : Text.WsSetupTitle;

    [ObservableProperty] public partial string SetupKindergartenName { get; set; } = string.Empty;
    [ObservableProperty] public partial string SetupGroupName { get; set; } = string.Empty;
    [ObservableProperty] public partial string SetupYearLabel { get; set; } = string.Empty;
    [ObservableProperty] public partial DateTime? SetupYearStart { get; set; }
    [ObservableProperty] public partial DateTime? SetupYearEnd { get; set; }
    [ObservableProperty] public partial string SetupFolder { get; private set; } = string.Empty;

    /// <summary>
    /// Each error reads validation keys by name. A group error shows the GroupName problem first
    /// and falls back to GroupType; a year error shows YearLabel first, then YearEnd.
    /// </summary>
    public string? SetupKindergartenError => Text.Problem(_setupValidation?["KindergartenName"]);
    public string? SetupGroupError => Text.Problem(_setupValidation?["GroupName"] ?? _setupValidation?["GroupType"]);
    public string? SetupYearError => Text.Problem(_setupValidation?["YearLabel"] ?? _setupValidation?["YearEnd"]);
    public string? SetupError => _setupProblem is { } status ? Text.WorkspaceStatus(status) : null;

    public async Task LoadAsync()
    {
        if (_manager is null)
        {
            _storageUnavailable = true;
            ShowRecovery(null, null);
            return;
        }
        // Loading is set before the await, so BeginShutdown refuses while the current workspace is
        // being opened.
        State = WorkspaceState.Loading;
        var result = await _manager.OpenCurrentAsync();
        await ApplyAsync(result);
    }

    public void UpdateMasterData(WorkspaceMasterData data) => MasterData = data;

    public void Dispose() => Store?.Dispose();

    /// <summary>
    /// Hands back the current store, which may be null, after disabling the storage commands. It
    /// throws rather than interrupting a load or a busy operation.
    /// </summary>
    internal WorkspaceStore? BeginShutdown()
    {
        if (IsLoading || IsBusy)
            throw new InvalidOperationException("A workspace operation is in progress.");
        _shutdownPending = true;
        NotifyStorageCommands();
        return Store;
    }

    internal void CancelShutdown()
    {
        // Resumes the store before clearing the flag, so the commands are re-enabled only after
        // the store has been resumed.
        Store?.Resume();
        _shutdownPending = false;
        NotifyStorageCommands();
    }

    private void NotifyStorageCommands()
    {
        CompleteSetupCommand.NotifyCanExecuteChanged();
        OpenFolderCommand.NotifyCanExecuteChanged();
        RetryCommand.NotifyCanExecuteChanged();
        CancelNewWorkspaceCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanAct))]
    private async Task CompleteSetupAsync()
    {
        if (_manager is null) return;
        // A missing start or end date is passed as default(DateOnly), not null, and the whole
        // setup goes to MasterDataRules for checking.
        var setup = new WorkspaceSetup(
            SetupKindergartenName, SetupGroupName,
            new PedagogicalYearDetails(
                SetupYearLabel,
                SetupYearStart is { } start ? DateOnly.FromDateTime(start) : default,
                SetupYearEnd is { } end ? DateOnly.FromDateTime(end) : default),
            GroupType.Value);
        _setupValidation = MasterDataRules.ValidateSetup(setup);
        // Clears any earlier open or create failure so only this attempt's outcome is shown.
        SetSetupProblem(null);
        RaiseSetupErrors();
        if (!_setupValidation.IsValid) return;
        // Asks for confirmation only when a workspace is open. If ConfirmReplace is unset,
        // creation proceeds without asking.
        if (Store is not null && ConfirmReplace is { } confirm && !await confirm()) return;
        IsBusy = true;
        try
        {
            // A transfer exists only for a new year created from an open store. Child ids are
            // taken only when children are being transferred, and guardians and portraits are
            // copied only together with children.
            var transfer = IsNewYear && Store is { } source
                ? new WorkspaceYearTransfer(
                    source,
                    TransferChildren
                        ? TransferChoices.Where(child => child.Selected).Select(child => child.Child.Id).ToArray()
                        : Array.Empty<Guid>(),
                    CopyKindergarten: TransferKindergarten,
                    CopyEducators: TransferEducators,
                    CopyGuardians: TransferChildren && TransferGuardians,
                    CopyPortraits: TransferChildren && TransferPortraits)
                : null;
            var result = await _manager.CreateAsync(SetupFolder, setup, transfer);
            // On failure the form stays in place and shows the status, keeping the entered fields
            // for another try.
            if (result.IsOpen)
                await ApplyAsync(result);
            else
                SetSetupProblem(result.Status);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ChooseSetupFolderAsync()
    {
        if (await _pickFolder() is { } folder)
        {
            SetupFolder = folder;
            _folderChosenByUser = true;
            SetSetupProblem(null);
        }
    }

    public Func<Task<bool>>? ConfirmReplace { get; set; }

    [RelayCommand(CanExecute = nameof(CanAct))]
    private async Task OpenFolderAsync()
    {
        // CanAct is checked again after the picker returns, because shutdown or another operation
        // may have started while the dialog was open.
        if (_manager is null || await _pickFolder() is not { } folder || !CanAct()) return;
        // The chosen folder is normalised to a full path, trailing slashes are trimmed and case is
        // ignored. Picking the folder that is already open only clears the error and keeps the
        // store.
        if (Store is not null && string.Equals(
            Path.GetFullPath(folder).TrimEnd('\\', '/'),
            Store.Folder.TrimEnd('\\', '/'),
            StringComparison.OrdinalIgnoreCase))
        {
            SetSetupProblem(null);
            return;
        }
        if (Store is not null && ConfirmReplace is { } confirm && !await confirm()) return;
        await OpenAsync(folder, retryMigration: false);
    }

    [RelayCommand(CanExecute = nameof(CanAct))]
    private async Task RetryAsync()
    {
        // Only a suspended migration or a workspace in use, with a known folder, is retried in
        // place with migration retry. Every other state reloads the current workspace from
        // scratch.
        if (_manager is not null && _recoveryStatus is WorkspaceOpenStatus.MigrationSuspended or WorkspaceOpenStatus.InUse
            && RecoveryFolder is { } folder)
        {
            await OpenAsync(folder, retryMigration: true);
            return;
        }
        await LoadAsync();
    }

    [RelayCommand]
    private void StartNewWorkspace()
    {
        // With a store open, setup becomes a new year of the current workspace; without one, it
        // creates a first workspace.
        IsNewYear = Store is not null;
        ResetSetupFields();
        GroupType.Load(null);
        TransferChildren = false;
        TransferKindergarten = false;
        TransferEducators = false;
        TransferGuardians = false;
        TransferPortraits = false;
        // Clearing the choices lets OnTransferChildrenChanged load them again for the next
        // transfer.
        TransferChoices = Array.Empty<ChildTransferChoice>();
        if (IsNewYear && MasterData is { } current)
        {
            SetupKindergartenName = current.Kindergarten.Name;
            SetupGroupName = current.GroupName;
            GroupType.Load(current.GroupType?.NextYear());
            // Suggests the year that starts one year after the current one. The label is assigned
            // last, so its change handler can refresh the suggested folder.
            var suggested = PedagogicalYearDetails.Suggest(current.Year.Start.AddYears(1));
            SetupYearStart = suggested.Start.ToDateTime(TimeOnly.MinValue);
            SetupYearEnd = suggested.End.ToDateTime(TimeOnly.MinValue);
            SetupYearLabel = suggested.Label;
        }
        State = WorkspaceState.Setup;
    }

    [RelayCommand(CanExecute = nameof(CanAct))]
    private void CancelNewWorkspace()
    {
        // With no store there is no Ready workspace to return to, so cancelling does nothing.
        if (Store is null) return;
        IsNewYear = false;
        State = WorkspaceState.Ready;
    }

    private bool CanAct() => !IsBusy && !_shutdownPending;

    private async Task OpenAsync(string folder, bool retryMigration)
    {
        IsBusy = true;
        try
        {
            var result = await _manager.OpenAsync(folder, retryMigration);
            // A failed open while a workspace is Ready shows the status in place instead of
            // leaving the open workspace for the recovery screen.
            if (result.IsOpen)
                await ApplyAsync(result);
            else if (IsReady)
                SetSetupProblem(result.Status);
            else
                ShowRecovery(result.Status, result.Folder);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task ApplyAsync(WorkspaceOpenResult result)
    {
        // No current workspace leads to a blank first-time setup, not to recovery.
        if (result.Status == WorkspaceOpenStatus.NoWorkspace)
        {
            IsNewYear = false;
            ResetSetupFields();
            State = WorkspaceState.Setup;
            return;
        }
        if (!result.IsOpen)
        {
            ShowRecovery(result.Status, result.Folder);
            return;
        }
        // IsOpen implies a store is present.
        var store = result.Store!;
        // Master data is read from the new store before the old one is suspended, so if that read
        // throws, the previous store stays the active one.
        var masterData = await store.GetMasterDataAsync();
        if (Store is not null && !ReferenceEquals(Store, store))
        {
            await Store.SuspendAsync(CancellationToken.None);
        }
        Adopt(store, masterData);
    }

    internal void Adopt(WorkspaceStore store, WorkspaceMasterData masterData)
    {
        // Disposes the previous store unless the same instance is being adopted again.
        if (!ReferenceEquals(Store, store)) Store?.Dispose();
        Store = store;
        MasterData = masterData;
        IsNewYear = false;
        _recoveryStatus = null;
        _storageUnavailable = false;
        SetSetupProblem(null);
        State = WorkspaceState.Ready;
        // RecoveryText is computed from the fields cleared above, so its change must be raised by
        // hand.
        OnPropertyChanged(nameof(RecoveryText));
        WorkspaceChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ShowRecovery(WorkspaceOpenStatus? status, string? folder)
    {
        // With a usable open store, a failure is shown as a setup problem and the view stays
        // Ready.
        if (Store is not null && !_storageUnavailable)
        {
            SetSetupProblem(status);
            State = WorkspaceState.Ready;
            return;
        }
        _recoveryStatus = status;
        RecoveryFolder = folder;
        OnPropertyChanged(nameof(RecoveryText));
        State = WorkspaceState.Recovery;
    }

    private void SetSetupProblem(WorkspaceOpenStatus? status)
    {
        _setupProblem = status;
        OnPropertyChanged(nameof(SetupError));
    }

    private void RaiseSetupErrors()
    {
        OnPropertyChanged(nameof(SetupKindergartenError));
        OnPropertyChanged(nameof(SetupGroupError));
        OnPropertyChanged(nameof(SetupYearError));
    }

    private void ResetSetupFields()
    {
        var suggestedYear = PedagogicalYearDetails.Suggest(_today());
        _folderChosenByUser = false;
        SetupKindergartenName = string.Empty;
        SetupGroupName = string.Empty;
        SetupYearStart = suggestedYear.Start.ToDateTime(TimeOnly.MinValue);
        SetupYearEnd = suggestedYear.End.ToDateTime(TimeOnly.MinValue);
        SetupYearLabel = suggestedYear.Label;
        // Called explicitly because the generated setter skips the change callback when the label
        // is unchanged. The folder must be re-suggested now that _folderChosenByUser has been
        // reset.
        OnSetupYearLabelChanged(suggestedYear.Label);
        _setupValidation = null;
        SetSetupProblem(null);
        RaiseSetupErrors();
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(TransferSummary))]
    public partial bool TransferChildren { get; set; }
    [ObservableProperty] public partial bool TransferKindergarten { get; set; }
    [ObservableProperty] public partial bool TransferEducators { get; set; }
    [ObservableProperty] public partial bool TransferGuardians { get; set; }
    [ObservableProperty] public partial bool TransferPortraits { get; set; }

    /// <summary>
    /// Selectable children for a staged year transfer. Empty until the user asks to transfer
    /// children, then loaded in the background so the workspace stays open while the prior year's
    /// records are read.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TransferSummary))]
    public partial IReadOnlyList<ChildTransferChoice> TransferChoices { get; private set; } = Array.Empty<ChildTransferChoice>();

    /// <summary>
    /// Counts only selected choices, and shows zero whenever children are not being transferred.
    /// </summary>
    public string TransferSummary => string.Format(Text.Culture, Text.YearTransferCount,
        TransferChildren ? TransferChoices.Count(child => child.Selected) : 0);

    partial void OnSetupYearLabelChanged(string value)
    {
        if (!_folderChosenByUser && _manager is not null)
            SetupFolder = _manager.SuggestFolder(new PedagogicalYearDetails(value, default, DateOnly.MaxValue));
    }

    partial void OnTransferChildrenChanged(bool value)
    {
        // Loads the choices once, only when a store can be read and nothing else is running.
        // Unticking never clears the loaded list.
        if (value && Store is { } source && !IsBusy && TransferChoices.Count == 0)
            _ = LoadTransferChoicesAsync(source);
    }

    private async Task LoadTransferChoicesAsync(WorkspaceStore source)
    {
        // Reading the prior year's children can take a moment on a large workspace; a spinner avoids
        // looking frozen. The live data is never touched until complete-setup, so the workspace the
        // user was working in stays usable the whole time.
        IsBusy = true;
        try
        {
            var children = await source.GetChildrenAsync();
            var date = _today();
            // Each child is preselected if a member on today's date. The callback passed in raises
            // TransferSummary so the count follows later selection changes.
            TransferChoices = children
                .Select(child => new ChildTransferChoice(
                    child,
                    child.IsMemberOn(date),
                    () => OnPropertyChanged(nameof(TransferSummary))))
                .ToArray();
        }
        catch (Exception ex) when (ex is IOException or SqliteException or InvalidOperationException or UnauthorizedAccessException)
        {
            // Unticking here does not start a new load, because the change handler loads only on
            // true. Every listed exception is reported as AccessDenied.
            TransferChildren = false;
            SetSetupProblem(WorkspaceOpenStatus.AccessDenied);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void SelectAllTransfers()
    {
        foreach (var child in TransferChoices) child.Selected = true;
    }

    [RelayCommand]
    private void DeselectAllTransfers()
    {
        foreach (var child in TransferChoices) child.Selected = false;
    }
}
