/*
 * Turns pasted text into preview rows of children and sends the included, ready rows to the
 * workspace store in one import. Each change of the text runs Detect, which may set the delimiter,
 * header and format options. It then runs Reparse, which rebuilds the rows with ChildImport.Parse.
 * Option changes made by hand reparse on their own. After every rebuild or row edit,
 * MarkDuplicates compares the rows with the stored children and with each other, and NotifyRows
 * refreshes the counts and the submit state. Preparation steps rewrite the text and keep earlier
 * versions on an undo stack.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using RazvojnaMapa.Application.Children;
using RazvojnaMapa.Application.Workspaces;
using RazvojnaMapa.Infrastructure.Workspaces;

namespace RazvojnaMapa.Desktop.ViewModels.Pages;

/// <summary>
/// Quick import of children from a pasted list: the text, its preparation, the parsing
/// options and the reviewed preview rows that are sent to the workspace in one go.
/// </summary>
public sealed partial class QuickChildImportViewModel : ViewModelBase
{
    private readonly WorkspaceStore _store;
    private readonly DateOnly _today;
    /// <summary>
    /// Called with the number imported and the number of preview rows left out; see SubmitAsync.
    /// </summary>
    private readonly Func<int, int, Task> _completed;
    private readonly Func<Task> _leave;
    /// <summary>
    /// Holds the text as it was before each applied preparation step, newest on top; typing clears
    /// it.
    /// </summary>
    private readonly Stack<string> _undo = new();

    /// <summary>
    /// Children already in the workspace, read by LoadAsync and again after a DuplicatesChanged
    /// outcome. The duplicate check compares against these.
    /// </summary>
    private IReadOnlyList<ChildDetails> _existing = [];
    /// <summary>
    /// The last detection result, or null when the text is empty or nothing was recognised. Detect
    /// compares against it so it acts only on a change.
    /// </summary>
    private (ChildImportDelimiter Delimiter, int Width, bool Header, ChildImportFormat? SuggestedFormat)? _detected;
    /// <summary>
    /// Set on the first LoadAsync, so the admission date is filled in once and a resumed import
    /// keeps the user's date.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// These three flags guard re-entry. _preparing marks text set by a preparation step or undo,
    /// _detecting marks options set by Detect, and _marking marks Duplicate flags set by
    /// MarkDuplicates.
    /// </summary>
    private bool _preparing;
    private bool _detecting;
    private bool _marking;
    /// <summary>
    /// Set by a DuplicatesChanged outcome and cleared by the next reparse or submit; it drives the
    /// warning.
    /// </summary>
    private bool _duplicatesChanged;
    /// <summary>
    /// A Text resource key plus format arguments, which ErrorMessage formats on each read in the
    /// current culture.
    /// </summary>
    private string? _errorKey;
    private object[] _errorArgs = [];

    public QuickChildImportViewModel(
        WorkspaceStore store,
        DateOnly today,
        Func<int, int, Task> completed,
        Func<Task> leave)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _today = today;
        _completed = completed;
        _leave = leave;
        // The choices are built in enum value order, so an index into these lists equals the enum
        // value when the values run 0, 1, 2 and on. Detect and PreparationStatus rely on that when
        // they cast a delimiter or format to an index.
        PreparationChoices = [.. Enum.GetValues<TextPreparationOperation>().Select(value => new PreparationChoice(value))];
        FormatChoices = [.. Enum.GetValues<ChildImportFormat>().Select(value => new FormatChoice(value))];
        DelimiterChoices = [.. Enum.GetValues<ChildImportDelimiter>().Select(value => new DelimiterChoice(value))];
    }

    /// <summary>One text preparation step offered before parsing.</summary>
    public sealed class PreparationChoice(TextPreparationOperation value) : ViewModelBase
    {
        public TextPreparationOperation Value { get; } = value;
        public string Label => Text.Get("QuickPrepare" + Value);
        public override string ToString() => Label;
    }

    /// <summary>One way of reading names (and a birth date) from a line.</summary>
    public sealed class FormatChoice(ChildImportFormat value) : ViewModelBase
    {
        public ChildImportFormat Value { get; } = value;
        public string Label => Text.Get("QuickFormat" + Value);
        public override string ToString() => Label;
    }

    /// <summary>One column separator for the column formats.</summary>
    public sealed class DelimiterChoice(ChildImportDelimiter value) : ViewModelBase
    {
        public ChildImportDelimiter Value { get; } = value;
        public string Label => Text.Get("QuickDelimiter" + Value);
        public override string ToString() => Label;
    }

    public IReadOnlyList<PreparationChoice> PreparationChoices { get; }

    public IReadOnlyList<FormatChoice> FormatChoices { get; }

    public IReadOnlyList<DelimiterChoice> DelimiterChoices { get; }

    /// <summary>The pasted list as the teacher sees and edits it.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PreparationStatus))]
    public partial string SourceText { get; set; } = string.Empty;

    public string SourcePlaceholder => Text.QuickPasteExample;

    /// <summary>Whether there is pasted work worth keeping when the page is left.</summary>
    public bool HasPreparedData => !string.IsNullOrWhiteSpace(SourceText);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowPreparationParameters), nameof(ShowPreparationNote))]
    public partial int SelectedPreparationIndex { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowDelimiter))]
    public partial int SelectedFormatIndex { get; set; }

    [ObservableProperty]
    public partial int SelectedDelimiterIndex { get; set; }

    [ObservableProperty]
    public partial bool HasHeaderRow { get; set; }

    [ObservableProperty]
    public partial string PreparationPattern { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string PreparationReplacement { get; set; } = string.Empty;

    /// <summary>The admission date given to every imported child.</summary>
    [ObservableProperty]
    public partial DateTime? Admission { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNotBusy), nameof(CanSubmit))]
    public partial bool Busy { get; private set; }

    public bool IsNotBusy => !Busy;

    /// <summary>The preview of the parsed lines, one row each.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPreviewEmpty), nameof(CountsText), nameof(CanSubmit))]
    public partial IReadOnlyList<QuickChildImportRow> PreviewRows { get; private set; } = [];

    public bool IsPreviewEmpty => PreviewRows.Count == 0;

    /// <summary>
    /// A selected index of -1, as when nothing is selected, falls back to the first choice.
    /// </summary>
    private TextPreparationOperation Preparation => PreparationChoices[Math.Max(SelectedPreparationIndex, 0)].Value;

    private ChildImportFormat Format => FormatChoices[Math.Max(SelectedFormatIndex, 0)].Value;

    private ChildImportDelimiter Delimiter => DelimiterChoices[Math.Max(SelectedDelimiterIndex, 0)].Value;

    /// <summary>
    /// Relies on enum order: FirstLastColumns and every format declared after it count as column
    /// formats that show the delimiter choice.
    /// </summary>
    public bool ShowDelimiter => Format >= ChildImportFormat.FirstLastColumns;

    public bool ShowPreparationParameters => Preparation == TextPreparationOperation.Replace;

    public bool ShowPreparationNote => Preparation == TextPreparationOperation.Capitalization;

    public bool CanUndoPreparation => _undo.Count > 0;

    /// <summary>What the text looked like to the automatic detection.</summary>
    public string? PreparationStatus
    {
        get
        {
            if (string.IsNullOrWhiteSpace(SourceText))
            {
                return null;
            }

            // There is text, but nothing was recognised, so the user is asked to choose the
            // options.
            if (_detected is not { } found)
            {
                return Text.QuickDetectedChoose;
            }

            return string.Format(
                Text.Culture,
                found.Header ? Text.QuickDetectedHeader : Text.QuickDetected,
                DelimiterChoices[(int)found.Delimiter].Label,
                found.Width);
        }
    }

    /// <summary>
    /// The numbers are, in order: included ready rows, all rows, included valid duplicates, and
    /// included invalid rows.
    /// </summary>
    public string CountsText => PreviewRows.Count == 0
        ? string.Empty
        : string.Format(
            Text.Culture,
            Text.QuickCounts,
            PreviewRows.Count(row => row.Include && row.Ready),
            PreviewRows.Count,
            PreviewRows.Count(row => row.Include && row.Valid && row.Duplicate),
            PreviewRows.Count(row => row.Include && !row.Valid));

    public string? ErrorMessage => _errorKey is null
        ? null
        : string.Format(Text.Culture, Text.Get(_errorKey), _errorArgs);

    public bool HasError => _errorKey is not null;

    public string? WarningMessage => _duplicatesChanged ? Text.QuickDuplicateChanged : null;

    public bool HasWarning => _duplicatesChanged;

    /// <summary>
    /// Submitting needs at least one included, ready row and no import in progress.
    /// </summary>
    public bool CanSubmit => !Busy && PreviewRows.Any(row => row.Include && row.Ready);

    /// <summary>
    /// Reads the pedagogical year and the recorded children. Called again when a parked
    /// import is resumed: the pasted text and the corrections stay.
    /// </summary>
    public async Task LoadAsync()
    {
        WorkspaceMasterData master = await _store.GetMasterDataAsync();
        // Reread on every load, so a resumed import checks duplicates against the current stored
        // children.
        _existing = await _store.GetChildrenAsync();

        if (!_loaded)
        {
            _loaded = true;
            // Defaults to today only when today falls inside the pedagogical year; otherwise the
            // date stays empty.
            Admission = master.Year.Contains(_today) ? _today.ToDateTime(TimeOnly.MinValue) : null;
        }

        MarkDuplicates();
        NotifyRows();
    }

    partial void OnSourceTextChanged(string value)
    {
        // Only typing clears the undo history. Text set by ApplyPreparation or UndoPreparation
        // keeps it, so several steps can be undone in turn.
        if (!_preparing && _undo.Count > 0)
        {
            _undo.Clear();
            OnPropertyChanged(nameof(CanUndoPreparation));
        }

        // Detect runs first so that Reparse reads the options it may have set. Those option
        // setters do not reparse themselves, because _detecting is on.
        Detect();
        Reparse();
    }

    partial void OnSelectedFormatIndexChanged(int value) => OptionChanged();

    partial void OnSelectedDelimiterIndexChanged(int value) => OptionChanged();

    partial void OnHasHeaderRowChanged(bool value) => OptionChanged();

    partial void OnAdmissionChanged(DateTime? value) => SetError(null);

    private void OptionChanged()
    {
        // During Detect each option setter would reparse; skipping them leaves a single Reparse
        // after detection.
        if (!_detecting)
        {
            Reparse();
        }
    }

    // Prepoznati raspored teksta postavlja se samo kad se prepoznavanje promijeni,
    // pa ručno odabrane postavke ostaju dok se tekst tek dopunjuje.
    private void Detect()
    {
        var detected = string.IsNullOrWhiteSpace(SourceText) ? null : ChildImport.Detect(SourceText);
        // Tuple equality compares the delimiter, width, header and suggested format, so an
        // identical result leaves options chosen by hand untouched.
        if (Nullable.Equals(detected, _detected))
        {
            return;
        }

        // Read before _detected is replaced, so the header tick is cleared only if it came from
        // the previous detection.
        bool hadHeader = _detected is { Header: true };
        _detected = detected;

        _detecting = true;
        try
        {
            if (detected is not { } found)
            {
                // Zaglavlje prepoznato u prijašnjem tekstu ne preskače prvi redak novog.
                if (hadHeader)
                {
                    HasHeaderRow = false;
                }

                return;
            }

            SelectedDelimiterIndex = (int)found.Delimiter;
            HasHeaderRow = found.Header;

            // A suggested format wins. Otherwise a width of 3 keeps a birth-date format the user
            // picked, or else uses FirstLastBirth, and other widths keep a column format, or else
            // use FirstLastColumns. For example, width 3 with LastFirstBirth selected keeps it,
            // while width 2 switches it to FirstLastColumns.
            ChildImportFormat format = found.SuggestedFormat ?? (found.Width == 3
                ? Format is ChildImportFormat.FirstLastBirth or ChildImportFormat.LastFirstBirth
                    ? Format
                    : ChildImportFormat.FirstLastBirth
                : Format is ChildImportFormat.FirstLastColumns or ChildImportFormat.LastFirstColumns
                    ? Format
                    : ChildImportFormat.FirstLastColumns);
            SelectedFormatIndex = (int)format;
        }
        finally
        {
            _detecting = false;
        }
    }

    private void Reparse()
    {
        // Any rebuild clears the duplicates warning and the error, since both described the old
        // rows.
        _duplicatesChanged = false;
        SetError(null);

        List<QuickChildImportRow> rows = [];
        if (!string.IsNullOrWhiteSpace(SourceText))
        {
            try
            {
                // Each row gets RowChanged as its callback, so edits in the preview re-run the
                // duplicate check.
                rows.AddRange(ChildImport.Parse(SourceText, Format, Delimiter, HasHeaderRow)
                    .Select(line => new QuickChildImportRow(line, _today, RowChanged)));
            }
            catch (ArgumentOutOfRangeException)
            {
                // Parse throws ArgumentOutOfRangeException when the text goes over its limits. The
                // preview is then emptied, and the error names both limits.
                rows.Clear();
                SetError(nameof(Text.QuickLimit), ChildImport.MaxRows, ChildImport.MaxCharacters);
            }
        }

        PreviewRows = rows;
        MarkDuplicates();
        NotifyRows();
    }

    private void RowChanged()
    {
        // Row callbacks raised while MarkDuplicates sets Duplicate are ignored, so marking does
        // not start another pass from inside itself.
        if (_marking)
        {
            return;
        }

        MarkDuplicates();
        NotifyRows();
    }

    // Isto pravilo kao u spremištu: isto ime i prezime te datum rođenja koji se ne
    // razlikuje, prema već upisanoj djeci i prema ostalim uključenim redovima.
    private void MarkDuplicates()
    {
        ILookup<(string First, string Last), DateOnly?> existing = _existing.ToLookup(
            child => ChildImport.NameKey(child.FirstName, child.LastName), child => child.BirthDate);
        // Only included, valid rows act as the others in the batch comparison. An excluded row can
        // still be marked against stored children or included rows, but it never makes another row
        // a duplicate.
        ILookup<(string First, string Last), QuickChildImportRow> batch = PreviewRows
            .Where(row => row.Include && row.Valid)
            .ToLookup(row => ChildImport.NameKey(row.First, row.Last));

        _marking = true;
        try
        {
            foreach (QuickChildImportRow row in PreviewRows)
            {
                (string First, string Last) key = ChildImport.NameKey(row.First, row.Last);
                // When two included, valid rows share a name key and have matching births, both
                // are marked, because each finds the other in the lookup. ReferenceEquals keeps a
                // row from matching itself.
                row.Duplicate = row.Valid
                    && (existing[key].Any(birth => ChildImport.MatchingBirth(birth, row.BirthDate))
                        || batch[key].Any(other => !ReferenceEquals(other, row)
                            && ChildImport.MatchingBirth(other.BirthDate, row.BirthDate)));
            }
        }
        finally
        {
            _marking = false;
        }
    }

    private void NotifyRows()
    {
        OnPropertyChanged(nameof(CountsText));
        OnPropertyChanged(nameof(CanSubmit));
        OnPropertyChanged(nameof(WarningMessage));
        OnPropertyChanged(nameof(HasWarning));
    }

    /// <summary>
    /// Passing null clears the error; both dependent properties are raised either way.
    /// </summary>
    private void SetError(string? key, params object[] args)
    {
        _errorKey = key;
        _errorArgs = args;
        OnPropertyChanged(nameof(ErrorMessage));
        OnPropertyChanged(nameof(HasError));
    }

    [RelayCommand]
    private void ApplyPreparation()
    {
        string prepared = ChildImportText.Prepare(
            SourceText, Preparation, Text.Culture, PreparationPattern, PreparationReplacement);
        // A step that changes nothing adds no undo entry.
        if (prepared == SourceText)
        {
            return;
        }

        // The text from before the step is pushed, so UndoPreparation restores it exactly, one
        // step at a time.
        _undo.Push(SourceText);
        SetSource(prepared);
        OnPropertyChanged(nameof(CanUndoPreparation));
    }

    [RelayCommand]
    private void UndoPreparation()
    {
        if (_undo.Count == 0)
        {
            return;
        }

        SetSource(_undo.Pop());
        OnPropertyChanged(nameof(CanUndoPreparation));
    }

    private void SetSource(string text)
    {
        // Marks the write as coming from a preparation, so OnSourceTextChanged keeps the undo
        // history.
        _preparing = true;
        try
        {
            SourceText = text;
        }
        finally
        {
            _preparing = false;
        }
    }

    [RelayCommand]
    private Task BackAsync() => _leave();

    [RelayCommand]
    private async Task SubmitAsync()
    {
        if (!CanSubmit)
        {
            return;
        }

        // Each entry carries its row's AllowDuplicate choice along with the name and birth date.
        ChildImportEntry[] entries = [.. PreviewRows
            .Where(row => row.Include && row.Ready)
            .Select(row => new ChildImportEntry(row.First, row.Last, row.BirthDate, row.AllowDuplicate))];
        // Only the date part is sent; a null admission stays null.
        DateOnly? admission = Admission is { } date ? DateOnly.FromDateTime(date) : null;

        _duplicatesChanged = false;
        SetError(null);
        Busy = true;

        ChildImportOutcome outcome;
        int count;
        try
        {
            (outcome, count) = await _store.ImportChildrenAsync(admission, entries);
            // The stored children changed under the preview. They are reread inside the try, so a
            // failure here is reported like any other failure.
            if (outcome == ChildImportOutcome.DuplicatesChanged)
            {
                _existing = await _store.GetChildrenAsync();
            }
        }
        catch (Exception exception) when (exception is
            IOException or UnauthorizedAccessException or SqliteException or
            DbUpdateException or InvalidOperationException or MasterDataValidationException)
        {
            (outcome, count) = (ChildImportOutcome.Invalid, 0);
        }
        finally
        {
            // Busy is cleared before the outcome is handled, so the page is usable again whatever
            // follows.
            Busy = false;
        }

        switch (outcome)
        {
            case ChildImportOutcome.Imported:
                // The second number counts every preview row not imported, whether excluded or not
                // ready. For example, 12 rows with 9 imported report 9 and 3.
                await _completed(count, PreviewRows.Count - count);
                return;
            case ChildImportOutcome.DuplicatesChanged:
                // Re-marks the rows against the freshly read children and shows the warning; the
                // rows stay on the page for review instead of being imported.
                _duplicatesChanged = true;
                MarkDuplicates();
                break;
            case ChildImportOutcome.AdmissionOutsideYear:
                SetError(nameof(Text.QuickAdmissionInvalid));
                break;
            // Invalid, which every caught exception becomes, and any other outcome show the
            // general failure message.
            default:
                SetError(nameof(Text.QuickFailure));
                break;
        }

        // Refreshes the counts, the submit state and the warning after the re-mark or the error.
        NotifyRows();
    }
}
