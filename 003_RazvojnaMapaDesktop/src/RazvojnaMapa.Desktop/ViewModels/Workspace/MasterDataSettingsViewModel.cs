/*
 * Edits the open workspace's master data in four independent sections: kindergarten details, own
 * group, pedagogical year and a list of educators. Each save command first validates its section
 * through MasterDataRules and writes through the workspace's store only when the section is valid.
 * It then pushes the returned record into the workspace and refills that section's fields from it.
 * Storage failures become a per-section status value instead of an exception. Error and status
 * properties are computed on read, so each command raises their change notifications only after it
 * has set its state fields.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using RazvojnaMapa.Application.Workspaces;
using System.Linq;
using RazvojnaMapa.Desktop.Localization;
using RazvojnaMapa.Infrastructure.Workspaces;
using System;
using System.IO;

namespace RazvojnaMapa.Desktop.ViewModels.Workspace;


/// <summary>
/// Settings for the sections a portfolio needs: kindergarten, own group, pedagogical year, educators.  It saves exactly what
/// the user fills in.  Every section is validated before it is written, so an invalid value is never stored.
/// </summary>
public sealed partial class MasterDataSettingsViewModel : ViewModelBase
{
    // The ordered collection itself never changes, so the view must not wait for a collection notification to bind to it.
    public ObservableCollection<EducatorItemViewModel> Educators { get; } = new();
    /// <summary>
    /// Supplies the store through Store and holds the shared master data that every successful save
    /// or reload replaces.
    /// </summary>
    private readonly WorkspaceViewModel _workspace;
    /// <summary>
    /// Last validation result per section; null until that section is first saved, so no error is
    /// looked up before then.
    /// </summary>
    private ValidationResult? _kg, _group;
    private ValidationProblem? _yearProblem;
    private ValidationProblem? _newEducatorProblem;
    /// <summary>
    /// Outcome maps any value other than Saved or Failed to null, so a section shows status text
    /// only after a finished save or a failure.
    /// </summary>
    private SaveOutcome _kgOutcome, _groupOutcome, _yearOutcome;

    public GroupTypeEditor GroupType { get; } = new();

    public MasterDataSettingsViewModel(WorkspaceViewModel workspace)
    {
        _workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
        // Without master data the fields keep their empty defaults until a save or reload fills
        // them.
        if (workspace.MasterData is { } data)
        {
            Load(data);
        }
    }

    /// <summary>
    /// Not generated as observable; LoadEducators raises its change after refilling the collection.
    /// </summary>
    public bool HasEducators => Educators.Count > 0;

    [ObservableProperty] public partial string KgName { get; set; } = string.Empty;
    [ObservableProperty] public partial string? KgShortName { get; set; }
    [ObservableProperty] public partial string? KgStreet { get; set; }
    [ObservableProperty] public partial string? KgPostalCode { get; set; }
    [ObservableProperty] public partial string? KgCity { get; set; }
    [ObservableProperty] public partial string? KgCountry { get; set; }
    [ObservableProperty] public partial string? KgPhone { get; set; }
    [ObservableProperty] public partial string? KgEmail { get; set; }
    [ObservableProperty] public partial string? KgWebsite { get; set; }
    public string? KgNameError => Text.Problem(_kg?["Name"]);
    public string? KgEmailError => Text.Problem(_kg?["Email"]);
    /// <summary>
    /// Takes the first problem whose key is neither Name nor Email, so errors on any third field
    /// appear here; the nullable cast lets FirstOrDefault give null when there is none.
    /// </summary>
    public string? KgOtherError => Text.Problem(_kg?.Problems.Where(p => p.Key != "Name" && p.Key != "Email").Select(p => (ValidationProblem?)p.Value).FirstOrDefault());
    public string? KgStatus => Outcome(_kgOutcome);

    [ObservableProperty] public partial string GroupName { get; set; } = string.Empty;
    /// <summary>
    /// A name problem takes precedence over a type problem, and only one message is shown.
    /// </summary>
    public string? GroupError => Text.Problem(_group?["GroupName"] ?? _group?["GroupType"]);
    public string? GroupStatus => Outcome(_groupOutcome);

    [ObservableProperty] public partial string YearLabel { get; set; } = string.Empty;
    // DateTime rather than DateOnly: Avalonia's DatePicker edits a System.DateTime?.
    [ObservableProperty] public partial DateTime? YearStart { get; set; }
    [ObservableProperty] public partial DateTime? YearEnd { get; set; }
    public string? YearError => Text.Problem(_yearProblem);
    public string? YearStatus => Outcome(_yearOutcome);

    [ObservableProperty] public partial string NewEducatorFirstName { get; set; } = string.Empty;
    [ObservableProperty] public partial string NewEducatorLastName { get; set; } = string.Empty;
    [ObservableProperty] public partial string? NewEducatorTitle { get; set; }
    public string? NewEducatorError => Text.Problem(_newEducatorProblem);
    public string? EducatorsStatus => Outcome(_educatorsOutcome);
    private SaveOutcome _educatorsOutcome;

    [RelayCommand]
    private async Task SaveKindergartenAsync()
    {
        // One details value is used for both validation and saving, so what is stored is exactly
        // what was validated.
        var details = new KindergartenDetails(KgName, KgShortName, KgStreet, KgPostalCode, KgCity, KgCountry, KgPhone, KgEmail, KgWebsite);
        _kg = MasterDataRules.ValidateKindergarten(details);
        _kgOutcome = await SaveAsync(_kg, async () =>
        {
            var data = await Store.SaveKindergartenAsync(details);
            // Runs inside the save lambda, so the fields are refilled from stored data only when
            // the store call succeeded.
            LoadKindergarten(data);
            return data;
        });
        // Raised after the await, so bindings read the new validation result and outcome together.
        Raise(nameof(KgNameError), nameof(KgEmailError), nameof(KgOtherError), nameof(KgStatus));
    }

    [RelayCommand]
    private async Task SaveGroupAsync()
    {
        _group = MasterDataRules.ValidateGroupName(GroupName, GroupType.Value);
        _groupOutcome = await SaveAsync(_group, async () =>
        {
            var data = await Store.SaveGroupAsync(GroupName, GroupType.Value, true);
            LoadGroup(data);
            return data;
        });
        Raise(nameof(GroupError), nameof(GroupStatus));
    }

    [RelayCommand]
    private async Task SaveYearAsync()
    {
        // An empty date picker becomes default DateOnly (0001-01-01), which the year validation
        // then judges like any other date.
        var details = new PedagogicalYearDetails(YearLabel, YearStart is { } start ? DateOnly.FromDateTime(start) : default, YearEnd is { } end ? DateOnly.FromDateTime(end) : default);
        var result = MasterDataRules.ValidateYear(details);
        // Only a label or end-date problem is shown, with the label first.
        _yearProblem = result["YearLabel"] ?? result["YearEnd"];
        // Reset first, so a validation exception thrown out of the save leaves no stale Saved or
        // Failed text.
        _yearOutcome = SaveOutcome.None;
        try
        {
            _yearOutcome = await SaveAsync(result, async () =>
            {
                var data = await Store.SaveYearAsync(details);
                LoadYear(data);
                return data;
            });
        }
        catch (MasterDataValidationException ex)
        {
            // The store's own check can still reject the year; its YearEnd problem, or else its
            // first problem, replaces the shown error.
            _yearProblem = ex.Result["YearEnd"] ?? ex.Result.Problems.Values.FirstOrDefault();
        }
        Raise(nameof(YearError), nameof(YearStatus));
    }

    [RelayCommand]
    private async Task AddEducatorAsync()
    {
        var result = MasterDataRules.ValidateEducator(NewEducatorFirstName, NewEducatorLastName, NewEducatorTitle);
        // Shows the first problem of any field, or null when the educator is valid.
        _newEducatorProblem = result.Problems.Values.Select(p => (ValidationProblem?)p).FirstOrDefault();
        // Raised before the early return, so a new or cleared error appears even when nothing is
        // saved.
        OnPropertyChanged(nameof(NewEducatorError));
        if (!result.IsValid)
        {
            return;
        }
        SetEducatorsOutcome(await RunAsync(async () =>
        {
            await Store.AddEducatorAsync(NewEducatorFirstName, NewEducatorLastName, NewEducatorTitle);
            // Inputs are cleared only after the add returned, because an exception from the store
            // skips the rest of this lambda.
            NewEducatorFirstName = NewEducatorLastName = string.Empty;
            NewEducatorTitle = null;
            // Rereads the stored record, so the list reflects the store's state, including the ids
            // that deletion uses.
            await ReloadEducatorsAsync();
        }));
    }

    /// <summary>
    /// The list is rebuilt from the store afterwards, which replaces this item with a new row
    /// object.
    /// </summary>
    internal async Task DeleteAsync(EducatorItemViewModel item)
    {
        var result = await RunAsync(async () =>
        {
            await Store.DeleteEducatorAsync(item.Id);
            await ReloadEducatorsAsync();
        });
        SetEducatorsOutcome(result);
    }

    /// <summary>
    /// Throws when no workspace is open; called inside RunAsync, that InvalidOperationException
    /// becomes a Failed outcome.
    /// </summary>
    private WorkspaceStore Store => _workspace.Store ?? throw new InvalidOperationException("No workspace is open.");

    private string? Outcome(SaveOutcome outcome) => outcome switch
    {
        SaveOutcome.Saved => Text.CommonSaved,
        SaveOutcome.Failed => Text.CommonSaveFailed,
        _ => null,
    };

    private void SetEducatorsOutcome(SaveOutcome outcome)
    {
        _educatorsOutcome = outcome;
        OnPropertyChanged(nameof(EducatorsStatus));
    }

    private void Raise(params string[] names)
    {
        foreach (var name in names)
        {
            OnPropertyChanged(name);
        }
    }

    /// <summary>
    /// Saves only what passed validation; the store re-validates anyway and throws a readable exception if a caller ever
    /// sends something through otherwise.
    /// </summary>
    private async Task<SaveOutcome> SaveAsync(ValidationResult validation, Func<Task<WorkspaceMasterData>> save)
    {
        // Invalid input never reaches the store and yields None, so the status text clears while
        // the error properties show the problems.
        if (!validation.IsValid)
        {
            return SaveOutcome.None;
        }
        return await RunAsync(async () =>
        {
            // The database is the truth, not what was typed: apply it to the open workspace; each caller applies its own section to the screen.
            var data = await save();
            // Runs after the caller's lambda has already refilled its own section from the
            // returned data.
            _workspace.UpdateMasterData(data);
        });
    }

    /// <summary>
    /// A failed read or write (locked, out of space, unreadable) becomes a message instead of a crash, and — because the bindings
    /// read their state only afterwards — the field the user typed in is never cleared by a success that did not happen.
    /// </summary>
    private static async Task<SaveOutcome> RunAsync(Func<Task> operation)
    {
        // Only the listed exception types become Failed; any other exception propagates out of the
        // command.
        try
        {
            await operation();
            return SaveOutcome.Saved;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SqliteException or DbUpdateException or InvalidOperationException)
        {
            return SaveOutcome.Failed;
        }
    }

    private async Task ReloadEducatorsAsync()
    {
        // Reads the whole master data, not only educators, so the workspace copy is refreshed too.
        var data = await Store.GetMasterDataAsync();
        _workspace.UpdateMasterData(data);
        LoadEducators(data);
    }

    private void Load(WorkspaceMasterData data)
    {
        LoadKindergarten(data);
        LoadGroup(data);
        LoadYear(data);
        LoadEducators(data);
    }

    private void LoadKindergarten(WorkspaceMasterData data)
    {
        var kg = data.Kindergarten;
        (KgName, KgShortName, KgStreet, KgPostalCode, KgCity, KgCountry, KgPhone, KgEmail, KgWebsite) =
            (kg.Name, kg.ShortName, kg.Street, kg.PostalCode, kg.City, kg.Country, kg.Phone, kg.Email, kg.Website);
    }

    private void LoadGroup(WorkspaceMasterData data)
    {
        GroupName = data.GroupName;
        GroupType.Load(data.GroupType);
    }

    private void LoadYear(WorkspaceMasterData data)
    {
        YearLabel = data.Year.Label;
        // Stored dates are given a midnight time, because the bound DatePicker edits DateTime
        // values.
        YearStart = data.Year.Start.ToDateTime(TimeOnly.MinValue);
        YearEnd = data.Year.End.ToDateTime(TimeOnly.MinValue);
    }

    private void LoadEducators(WorkspaceMasterData data)
    {
        // The collection is cleared and refilled rather than replaced, because Educators is
        // get-only and the view binds to that one instance.
        Educators.Clear();
        foreach (var educator in data.Educators)
        {
            // Each row receives this view model, which exposes DeleteAsync for removing that
            // educator.
            Educators.Add(new EducatorItemViewModel(educator, this));
        }
        OnPropertyChanged(nameof(HasEducators));
    }
}
