using System;
using CommunityToolkit.Mvvm.ComponentModel;
using RazvojnaMapa.Application.Children;
using RazvojnaMapa.Application.Workspaces;

namespace RazvojnaMapa.Desktop.ViewModels.Pages;

/// <summary>
/// One reviewed child entry: its validation status and the checkbox state of a single
/// quick-import line.
/// </summary>
public sealed partial class QuickChildImportRow : ViewModelBase
{
    private static readonly DateOnly EarliestBirthDate = new(1900, 1, 1);
    /// <summary>
    /// The year spans the whole DateOnly range, so ValidateChild never rejects a line for the year;
    /// names and birth date decide.
    /// </summary>
    private static readonly PedagogicalYearDetails AnyYear = new(string.Empty, DateOnly.MinValue, DateOnly.MaxValue);
    private readonly DateOnly _today;
    private readonly Action _changed;
    /// <summary>
    /// Assigning the properties in the constructor runs the change hooks. This flag keeps those
    /// assignments from resetting AllowDuplicate or calling _changed.
    /// </summary>
    private readonly bool _initializing = true;

    public QuickChildImportRow(ChildImportLine line, DateOnly today, Action changed)
    {
        Line = line;
        _today = today;
        _changed = changed;
        First = line.First;
        Last = line.Last;
        Birth = line.Birth;
        _initializing = false;
    }

    /// <summary>The pasted text of this line.</summary>
    public ChildImportLine Line { get; }

    [ObservableProperty]
    public partial string First { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string Last { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string Birth { get; set; } = string.Empty;

    /// <summary>Whether this line takes part in the import.</summary>
    [ObservableProperty]
    public partial bool Include { get; set; } = true;

    /// <summary>Whether a checked <see cref="Duplicate"/> child is imported after all.</summary>
    [ObservableProperty]
    public partial bool AllowDuplicate { get; set; }

    /// <summary>Whether this line matches a child already recorded in the pedagogical year.</summary>
    [ObservableProperty]
    public partial bool Duplicate { get; set; }

    /// <summary>Whether the teacher has corrected the line away from what the text held.</summary>
    public bool Edited => First != Line.First || Last != Line.Last || Birth != Line.Birth;

    /// <summary>
    /// An empty birth date passes. Otherwise the date must lie from 1900-01-01 to today inclusive.
    /// </summary>
    private bool ValidBirth => string.IsNullOrWhiteSpace(Birth) || ChildImport.TryDate(Birth, out var date) && date >= EarliestBirthDate && date <= _today;

    /// <summary>The corrected birth date, or <see langword="null"/> when it is absent or invalid.</summary>
    public DateOnly? BirthDate => ChildImport.TryDate(Birth, out var date) ? date : null;

    /// <summary>
    /// Whether the line is fit to import under the ordinary child-entry rules.
    /// </summary>
    public bool Valid => !Line.InvalidColumns && ValidBirth
        && MasterDataRules.ValidateChild(new ChildDetails(Guid.Empty, First, Last, BirthDate, null, null, []), AnyYear, _today).IsValid;

    /// <summary>Whether the line will be imported once the teacher confirms the page.</summary>
    public bool Ready => Valid && (!Duplicate || AllowDuplicate);

    /// <summary>
    /// The checks run in priority order, so an excluded line shows as excluded even when it is
    /// invalid.
    /// </summary>
    public string Status
    {
        get
        {
            if (!Include)
                return Text.QuickExcluded;
            if (Line.InvalidColumns)
                return Text.QuickColumnsInvalid;
            if (!ValidBirth)
                return Text.QuickBirthInvalid;
            if (!Valid)
                return Text.QuickNamesInvalid;
            return Duplicate ? Text.QuickDuplicate : Text.QuickReady;
        }
    }

    private void FieldChanged()
    {
        if (_initializing)
            return;
        // Any edit, including toggling Include, withdraws an earlier duplicate override, so it has
        // to be confirmed again.
        AllowDuplicate = false;
        Update();
    }

    private void Update()
    {
        OnPropertyChanged(nameof(Status));
        _changed();
    }

    partial void OnFirstChanged(string value) => FieldChanged();

    partial void OnLastChanged(string value) => FieldChanged();

    partial void OnBirthChanged(string value) => FieldChanged();

    partial void OnIncludeChanged(bool value) => FieldChanged();

    partial void OnAllowDuplicateChanged(bool value) => Update();

    partial void OnDuplicateChanged(bool value)
    {
        // Clearing Duplicate drops the override, so a later re-flag needs fresh consent.
        if (!value)
            AllowDuplicate = false;
        OnPropertyChanged(nameof(Status));
    }
}
