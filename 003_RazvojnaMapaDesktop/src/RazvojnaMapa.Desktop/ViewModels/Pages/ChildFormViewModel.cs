/*
 * Backs the edit form for one child record. Load copies a ChildDetails into bindable fields, Build
 * puts them back together, and Key flattens the result into a string that is compared with the
 * last saved snapshot to detect changes. For an existing child, changing any of the three dates
 * starts a commit at once; other edits are committed through the save command or a caller of
 * CommitAsync. Commits are serialized through the shared _committing task. Validation results are
 * kept and shown as per-field error texts, and SaveState drives the status text and discard
 * availability.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RazvojnaMapa.Application.Workspaces;

namespace RazvojnaMapa.Desktop.ViewModels.Pages;

public sealed partial class ChildFormViewModel : ViewModelBase
{
    private readonly Desktop.ViewModels.Workspace.WorkspaceViewModel _workspace;
    private readonly Func<DateOnly> _today;
    private readonly Func<ChildDetails, Task<ChildDetails?>> _save;
    private readonly Action _close;
    /// <summary>
    /// Commit currently in flight; CommitAsync waits on it, so only one CommitCoreAsync runs at a
    /// time.
    /// </summary>
    private Task<bool>? _committing;
    /// <summary>
    /// True while Load assigns fields, so the date-change handlers don't commit values that came
    /// from the record itself; it starts true to cover the constructor's load.
    /// </summary>
    private bool _loading = true;
    private ChildDetails _original;
    /// <summary>
    /// Key of the state last loaded or successfully saved; IsDirty and CommitCoreAsync compare
    /// against it.
    /// </summary>
    private string _savedKey;
    /// <summary>
    /// Null until a portrait result is reported, which keeps PortraitStatus null.
    /// </summary>
    private bool? _portraitSaved;
    private ValidationResult? _validation;
    internal ChildFormViewModel(
        ChildDetails original,
        Desktop.ViewModels.Workspace.WorkspaceViewModel workspace,
        Func<DateOnly> today,
        Func<ChildDetails, Task<ChildDetails?>> save,
        Action close)
    {
        _original = original;
        _workspace = workspace;
        _today = today;
        _save = save;
        _close = close;
        Load(original);
        // The key is taken from Build rather than from the original record, so later Build calls
        // produce the same guardian slots and default notification flags, and a freshly opened
        // form is not dirty.
        _savedKey = Key(Build());
        _loading = false;
    }

    public Guid ChildId => _original.Id;

    /// <summary>
    /// An empty Guid marks a child that has not been stored yet.
    /// </summary>
    public bool IsNew => ChildId == Guid.Empty;

    public string DisplayName => IsNew
        ? Text.ChildFormNewTitle
        : _original.FullName;

    /// <summary>
    /// Empty names are skipped, so n[0] is safe; for example "ana" and "" give "A".
    /// </summary>
    public string Initials =>
        string.Concat(
            new[] { _original.FirstName, _original.LastName }
                .Where(n => n.Length > 0)
                .Select(n => char.ToUpper(n[0], Text.Culture)));

    [ObservableProperty] public partial bool PortraitRemovalPending { get; set; }

    public string? PortraitStatus => _portraitSaved switch
    {
        true => Text.CommonSaved,
        false => Text.NoteFailed,
        _ => null
    };

    internal void SetPortraitStatus(bool success)
    {
        _portraitSaved = success;
        OnPropertyChanged(nameof(PortraitStatus));
    }

    public string FormTitle => IsNew
        ? Text.ChildFormNewTitle
        : Text.ChildFormEditTitle;

    [ObservableProperty] public partial string FirstName { get; set; } = string.Empty;
    [ObservableProperty] public partial string LastName { get; set; } = string.Empty;

    [ObservableProperty]
    public partial DateTime? BirthDate { get; set; }

    partial void OnBirthDateChanged(DateTime? value) => CommitChoice();

    [ObservableProperty]
    public partial DateTime? AdmissionDate { get; set; }

    partial void OnAdmissionDateChanged(DateTime? value) => CommitChoice();

    [ObservableProperty]
    public partial DateTime? WithdrawalDate { get; set; }

    partial void OnWithdrawalDateChanged(DateTime? value) => CommitChoice();

    [ObservableProperty] public partial string? Guardian1Name { get; set; }

    [ObservableProperty] public partial string? Guardian1Email { get; set; }

    [ObservableProperty] public partial string? Guardian2Name { get; set; }
    [ObservableProperty] public partial string? Guardian2Email { get; set; }
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(SaveStateText),
        nameof(HasSaveState),
        nameof(IsSaveProblem),
        nameof(CanDiscard))]
    public partial ChildSaveState SaveState { get; private set; }

    public string? SaveStateText => SaveState switch
    {
        ChildSaveState.Saving => Text.ChildSaving,
        ChildSaveState.Saved => Text.CommonSaved,
        ChildSaveState.Failed => Text.CommonSaveFailed,
        ChildSaveState.Invalid => Text.ChildInvalidPending,
        ChildSaveState.FinishAdding => Text.ChildFinishAdding,
        _ => null
    };

    public bool HasSaveState => SaveStateText is not null;

    public bool IsSaveProblem => SaveState is ChildSaveState.Failed or
        ChildSaveState.Invalid or ChildSaveState.FinishAdding;

    /// <summary>
    /// The `or` pattern binds tighter than &amp;&amp;, so this is true only for a stored child
    /// whose state is Failed or Invalid.
    /// </summary>
    public bool CanDiscard => !IsNew && SaveState is ChildSaveState.Failed or
        ChildSaveState.Invalid;

    public bool IsDirty => Key(Build()) != _savedKey;

    public bool HasInput => IsNew && IsDirty;

    public string? FirstNameError => Text.Problem(
        _validation?["FirstName"]);

    public string? LastNameError => Text.Problem(
        _validation?["LastName"]);

    public string? BirthDateError => Text.Problem(
        _validation?["BirthDate"]);

    public string? AdmissionDateError => Text.Problem(
        _validation?["AdmissionDate"]);

    public string? WithdrawalDateError => Text.Problem(
        _validation?["WithdrawalDate"]);

    /// <summary>
    /// An email problem wins over a name problem, so each guardian shows at most one message.
    /// </summary>
    public string? Guardian1Error => Text.Problem(
        _validation?["Guardian1Email"] ??
        _validation?["Guardian1Name"]);

    public string? Guardian2Error => Text.Problem(
        _validation?["Guardian2Email"] ??
        _validation?["Guardian2Name"]);

    private void CommitChoice()
    {
        if (!_loading && !IsNew)
        {
            // The task is not awaited; its outcome reaches the UI only through SaveState.
            _ = CommitAsync();
        }
    }

    internal void ShowFinishAdding() => SaveState = ChildSaveState.FinishAdding;

    internal bool CanSave
    {
        get
        {
            // Without master data, a year spanning the whole DateOnly range is passed in its
            // place.
            var year = _workspace.MasterData?.Year ??
                new PedagogicalYearDetails(string.Empty, DateOnly.MinValue, DateOnly.MaxValue);
            return MasterDataRules.ValidateChild(Build(), year, _today()).IsValid;
        }
    }

    public async Task<bool> CommitAsync()
    {
        if (IsNew)
        {
            // New children are never committed here; the result is true only when nothing has been
            // entered, so callers can tell whether leaving would lose input.
            return !HasInput;
        }

        // This is a loop because another waiter may start its own commit before this one resumes.
        while (_committing is { } active)
        {
            await active;
        }

        var commit = CommitCoreAsync();
        _committing = commit;
        try
        {
            return await commit;
        }
        finally
        {
            // A finished commit clears the field only if no newer commit has replaced it.
            if (ReferenceEquals(_committing, commit))
            {
                _committing = null;
            }
        }
    }

    private async Task<bool> CommitCoreAsync()
    {
        var child = Build();
        var key = Key(child);
        // Nothing changed since the last save, for example because edits were reverted, so any
        // earlier Failed or Invalid status is cleared and the commit counts as a success.
        if (key == _savedKey)
        {
            if (SaveState is ChildSaveState.Failed or ChildSaveState.Invalid)
            {
                ClearValidation();
            }
            return true;
        }

        if (!Validate(child))
        {
            SaveState = ChildSaveState.Invalid;
            return false;
        }

        SaveState = ChildSaveState.Saving;
        // A null result from the save delegate means the save failed.
        var saved = await _save(child);
        if (saved is null)
        {
            SaveState = ChildSaveState.Failed;
            return false;
        }

        // The returned record becomes the base for later Build calls. _savedKey holds the key of
        // what was sent, not the key of the returned record.
        _original = saved;
        _savedKey = key;
        SaveState = ChildSaveState.Saved;
        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged(nameof(Initials));
        return true;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (!IsNew)
        {
            await CommitAsync();
            return;
        }

        // A new child is validated and sent once. Failure sets Failed; _original and _savedKey
        // stay unchanged here.
        var child = Build();
        if (!Validate(child))
        {
            SaveState = ChildSaveState.Invalid;
            return;
        }
        SaveState = ChildSaveState.Saving;
        if (await _save(child) is null)
        {
            SaveState = ChildSaveState.Failed;
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        if (IsNew)
        {
            // A new form is closed instead of reverted, because there is nothing stored to revert
            // to.
            _close();
            return;
        }
        Discard();
    }

    [RelayCommand]
    private void Discard()
    {
        // Setting _loading stops the date setters in Load from starting commits while the form is
        // reverted.
        _loading = true;
        try
        {
            Load(_original);
        }
        finally
        {
            _loading = false;
        }
        ClearValidation();
    }

    /// <summary>
    /// An empty property name tells bindings that every property changed.
    /// </summary>
    internal void Refresh() => OnPropertyChanged(string.Empty);

    private void Load(ChildDetails child)
    {
        FirstName = child.FirstName;
        LastName = child.LastName;
        BirthDate = ToDateTime(child.BirthDate);
        AdmissionDate = ToDateTime(child.AdmissionDate);
        WithdrawalDate = ToDateTime(child.WithdrawalDate);
        var guardians = child.Guardians;
        (Guardian1Name, Guardian1Email) = guardians.Count > 0
            ? (guardians[0].DisplayName, guardians[0].Email)
            : (null, null);
        (Guardian2Name, Guardian2Email) = guardians.Count > 1
            ? (guardians[1].DisplayName, guardians[1].Email)
            : (null, null);
    }

    private ChildDetails Build()
    {
        // Both guardian slots are always built, even when blank. Stored guardians past
        // MasterDataRules.GuardiansInUi are appended unchanged, so they survive a save.
        var guardians = new List<GuardianContactDetails>
        {
            new(Guardian1Name, Guardian1Email, Notifications(0)),
            new(Guardian2Name, Guardian2Email, Notifications(1))
        };
        guardians.AddRange(_original.Guardians.Skip(MasterDataRules.GuardiansInUi));
        return new ChildDetails(
            _original.Id,
            FirstName,
            LastName,
            ToDate(BirthDate),
            ToDate(AdmissionDate),
            ToDate(WithdrawalDate),
            guardians);
    }

    /// <summary>
    /// Trimmed names, dates and each guardian's name, email and flag are joined with the unit
    /// separator character. Whitespace-only edits therefore don't count as changes, and null
    /// guardian fields compare as empty.
    /// </summary>
    private static string Key(ChildDetails child) => string.Join(
        '\u001f',
        new object[] { child.FirstName.Trim(), child.LastName.Trim(), child.BirthDate!, child.AdmissionDate!,
            child.WithdrawalDate! }.Concat(child.Guardians.SelectMany(g => new object[]
        {
            g.DisplayName?.Trim() ?? string.Empty,
            g.Email?.Trim() ?? string.Empty,
            g.NotificationsEnabled
        })));

    private bool Validate(ChildDetails child)
    {
        var year = _workspace.MasterData?.Year ??
            new PedagogicalYearDetails(string.Empty, DateOnly.MinValue, DateOnly.MaxValue);
        // The result is stored so that the error properties can read from it.
        _validation = MasterDataRules.ValidateChild(child, year, _today());
        NotifyErrors();
        return _validation.IsValid;
    }

    private void ClearValidation()
    {
        _validation = null;
        NotifyErrors();
        // Clearing validation also resets the status to None, which hides the status text.
        SaveState = ChildSaveState.None;
    }

    private void NotifyErrors()
    {
        foreach (var property in new[]
        {
            nameof(FirstNameError),
            nameof(LastNameError),
            nameof(BirthDateError),
            nameof(AdmissionDateError),
            nameof(WithdrawalDateError),
            nameof(Guardian1Error),
            nameof(Guardian2Error)
        })
        {
            OnPropertyChanged(property);
        }
    }

    /// <summary>
    /// A stored guardian keeps its flag, and a slot with no stored guardian defaults to enabled;
    /// with one stored guardian, Notifications(1) is true.
    /// </summary>
    private bool Notifications(int index) =>
        index >= _original.Guardians.Count || _original.Guardians[index].NotificationsEnabled;

    /// <summary>
    /// The DateOnly becomes midnight of that day for date pickers.
    /// </summary>
    private static DateTime? ToDateTime(DateOnly? value) =>
        value?.ToDateTime(TimeOnly.MinValue);

    /// <summary>
    /// The time of day is dropped.
    /// </summary>
    private static DateOnly? ToDate(DateTime? value) => value is { } date
        ? DateOnly.FromDateTime(date)
        : null;
}
