/*
 * Backs the children page: it loads the child list from the open workspace store, filters it by
 * the search text, and opens a child form for whichever list item is selected. It also runs the
 * delete confirmation, the quick import view (an unfinished import can be set aside and resumed),
 * and portrait decoding for the list rows and the opened child. Two guard flags stop code-driven
 * changes to SelectedChild from reaching OnSelectedChildChanged, so they do not open a form. Two
 * sequence counters let a newer load or portrait request make the results of older ones void.
 * Callers such as OpenChildAsync, PrepareLeaveAsync and ShowOverview drive the page from the
 * shell.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using RazvojnaMapa.Application.Children;
using RazvojnaMapa.Application.Documentation;
using RazvojnaMapa.Application.Portfolios;
using RazvojnaMapa.Application.Workspaces;
using RazvojnaMapa.Desktop.Navigation;
using RazvojnaMapa.Desktop.ViewModels.Workspace;
using RazvojnaMapa.Infrastructure.Workspaces;

namespace RazvojnaMapa.Desktop.ViewModels.Pages;

public sealed partial class ChildrenPageViewModel : ViewModelBase, IModulePage
{
    /// <summary>
    /// Widths passed to PortraitBitmap.Decode: list rows use the small one and the opened child's
    /// portrait uses the large one.
    /// </summary>
    internal const int ListPortraitWidth = 56;
    internal const int DetailPortraitWidth = 160;

    private readonly WorkspaceViewModel _workspace;
    /// <summary>
    /// Injectable source of today's date, handed to every list item and form; it defaults to the
    /// local system date.
    /// </summary>
    private readonly Func<DateOnly> _today;
    /// <summary>
    /// Unfiltered list from the last completed load. Children is the filtered view of it, so
    /// HasChildren and CountText still count children when the search matches none.
    /// </summary>
    private readonly List<ChildListItem> _all = [];

    // Iznos kratice na dnu stranice: (unesena, preskočena). Null dok se ne dovrši
    // nijedan uvoz; nakon uspješnog brisanja umjesto njega prikazuje se obavijest
    // o brisanju.
    private (int Added, int Skipped)? _importResult;

    /// <summary>
    /// Set only by a successful delete and cleared by a save or a finished import. Status shows the
    /// deletion notice only when _importResult is null.
    /// </summary>
    private bool _childDeleted;

    /// <summary>
    /// An import that was closed while it still held prepared data. OpenQuickImportAsync resumes it
    /// instead of building a new one.
    /// </summary>
    private QuickChildImportViewModel? _retainedImport;
    /// <summary>
    /// Captured when the confirmation opens, so confirming deletes that child from that store even
    /// if Form changes in the meantime.
    /// </summary>
    private Guid _deleteTarget;
    private WorkspaceStore? _deleteStore;

    /// <summary>
    /// While either flag is true, OnSelectedChildChanged ignores the change, so code-driven
    /// selection never starts SelectAsync.
    /// </summary>
    private bool _applyingSearch;
    private bool _restoringSelection;
    /// <summary>
    /// Each load or portrait request takes the next number. A result that arrives after a newer
    /// request has started is dropped, and its bitmap is disposed.
    /// </summary>
    private int _loadSequence;
    private int _portraitSequence;

    public ObservableCollection<ChildListItem> Children { get; } = [];

    /// <summary>
    /// Task of the most recent LoadAsync call, so callers can await whatever load is current.
    /// </summary>
    public Task Loading { get; private set; } = Task.CompletedTask;

    public ChildrenPageViewModel(
        NavigationEntry module,
        WorkspaceViewModel workspace,
        Func<DateOnly>? today = null)
    {
        Module = module ?? throw new ArgumentNullException(nameof(module));
        _workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
        _today = today ?? (() => DateOnly.FromDateTime(DateTime.Today));
    }

    /// <summary>
    /// When this is null, LeaveImportAsync falls back to ImmediateDecisions.Instance and
    /// DiscardRetainedImportAsync discards without asking.
    /// </summary>
    public IDecisionHost? Decisions { get; set; }

    // Javlja se ljusci čim se doda, ukloni ili izmijeni dijete.
    public event EventHandler? ChildrenChanged;

    // Prelazi na stranicu dokumenata za otvoreno dijete. Postavlja ljuska, koja
    // sadrži stranicu dokumenata.
    public Func<Guid, Task>? OpenMaterials { get; set; }

    /// <summary>
    /// Falls back to a completed task when the shell set no handler, so callers can always await.
    /// </summary>
    internal Task OpenChildMaterialsAsync(Guid id) =>
        OpenMaterials?.Invoke(id) ?? Task.CompletedTask;

    // Prelazi na portfolije istog djeteta.
    public Func<Guid, Task>? OpenPortfolios { get; set; }

    internal Task OpenChildPortfoliosAsync(Guid id) =>
        OpenPortfolios?.Invoke(id) ?? Task.CompletedTask;

    internal IMaterialLibrary? Documentation => _workspace.Store?.Materials;

    public NavigationEntry Module { get; }

    public string Title => Module.Label;

    public string Description => Module.Description;

    public bool HasChildren => _all.Count > 0;

    /// <summary>
    /// True when children exist but the search filter hid all of them.
    /// </summary>
    public bool HasNoMatches => HasChildren && Children.Count == 0;

    /// <summary>
    /// Both of these are false while a form is open; with no form they depend only on whether any
    /// child is loaded.
    /// </summary>
    public bool ShowEmptyState => !HasChildren && Form is null;

    public bool ShowSelectPrompt => HasChildren && Form is null;

    public bool ShowList => !IsImportOpen;

    /// <summary>
    /// Counts _all, so the number ignores the search filter.
    /// </summary>
    public string CountText => string.Format(
        Text.Culture, Text.ChildrenCountFormat, _all.Count);

    [ObservableProperty]
    public partial string Search { get; set; } = string.Empty;

    [ObservableProperty]
    public partial ChildListItem? SelectedChild { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(IsFormOpen), nameof(ShowEmptyState), nameof(ShowSelectPrompt))]
    public partial ChildFormViewModel? Form { get; private set; }

    public bool IsFormOpen => Form is not null;

    [ObservableProperty]
    public partial Bitmap? SelectedPortrait { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsImportOpen), nameof(ShowList))]
    public partial QuickChildImportViewModel? Import { get; private set; }

    public bool IsImportOpen => Import is not null;

    public string? Status
    {
        get
        {
            // An import result takes precedence over the deletion notice; with neither set, the
            // status is null.
            if (_importResult is { } result)
            {
                return string.Format(
                    Text.Culture, Text.QuickResult, result.Added, result.Skipped, 0);
            }

            return _childDeleted ? Text.ChildDeleted : null;
        }
    }

    [ObservableProperty]
    public partial bool ConfirmDeleteChild { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPortfoliosToDecide), nameof(DeletePortfoliosText))]
    public partial int DeletePortfolioCount { get; private set; }

    public bool HasPortfoliosToDecide => DeletePortfolioCount > 0;

    public string DeletePortfoliosText => string.Format(
        Text.Culture, Text.ChildDeletePortfoliosFormat, DeletePortfolioCount);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(KeepChildPortfolios))]
    public partial bool DeleteChildPortfolios { get; set; }

    /// <summary>
    /// Writing either property flips DeleteChildPortfolios, so the two always hold opposite values,
    /// and change notification for both comes from that one field.
    /// </summary>
    public bool KeepChildPortfolios { get => !DeleteChildPortfolios; set => DeleteChildPortfolios = !value; }

    [ObservableProperty]
    public partial string? DeleteChildError { get; private set; }

    [RelayCommand]
    private async Task DeleteChildAsync()
    {
        ChildFormViewModel? form = Form;
        if (form is null || form.IsNew || _workspace.Store is not { } store)
        {
            return;
        }

        _deleteTarget = form.ChildId;
        _deleteStore = store;
        DeleteChildError = null;
        DeleteChildPortfolios = false;

        try
        {
            DeletePortfolioCount = await store.GetChildPortfolioCountAsync(form.ChildId);
        }
        catch (Exception exception) when (exception is IOException or SqliteException or InvalidOperationException)
        {
            DeletePortfolioCount = 0;
        }

        ConfirmDeleteChild = true;
    }

    [RelayCommand]
    private void CancelDeleteChild()
    {
        ConfirmDeleteChild = false;
        DeleteChildError = null;
    }

    [RelayCommand]
    private async Task ConfirmDeleteChildAsync()
    {
        if (!ConfirmDeleteChild || _deleteStore is not { } store)
        {
            return;
        }

        try
        {
            await store.DeleteChildAsync(_deleteTarget, DeleteChildPortfolios);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or SqliteException or
                DbUpdateException or InvalidOperationException or PortfolioFormatException)
        {
            // Neuspjela radnja ne gubi stanje i ostaje dostupna za nov pokušaj.
            DeleteChildError = Text.ChildDeleteFailed;
            return;
        }

        ConfirmDeleteChild = false;

        // Closes the form only if it still shows the deleted child. Selection is cleared with the
        // guard set, and the portrait is released.
        if (Form is { IsNew: false } open && open.ChildId == _deleteTarget)
        {
            Form = null;
            SetPortrait(null);

            _restoringSelection = true;
            try
            {
                SelectedChild = null;
            }
            finally
            {
                _restoringSelection = false;
            }
        }

        // Status switches to the deletion notice, then the list reloads before the shell is told
        // about the change.
        _importResult = null;
        _childDeleted = true;
        OnPropertyChanged(nameof(Status));

        await LoadAsync();
        ChildrenChanged?.Invoke(this, EventArgs.Empty);
    }

    // Dok novom djetetu ništa nije uneseno, ljuska pušta prelazak na drugu
    // stranicu bez pitanja.
    public bool HasPendingChanges =>
        Form?.IsNew != false ? Form?.HasInput == true : Form.IsDirty;

    /// <summary>
    /// The task is stored before it is awaited, so Loading always refers to the newest load.
    /// </summary>
    public Task LoadAsync() => Loading = LoadCoreAsync();

    private async Task LoadCoreAsync()
    {
        // The counter is incremented before the null-store check, so even an early return makes
        // older loads void. Example: loads 1 and 2 overlap; when load 1's query returns,
        // _loadSequence is 2, so load 1 leaves the list alone.
        int load = ++_loadSequence;

        WorkspaceStore? store = _workspace.Store;
        if (store is null)
        {
            return;
        }

        IReadOnlyList<ChildDetails> children = await store.GetChildrenAsync();
        if (load != _loadSequence)
        {
            return;
        }

        // Otvoreno dijete ostaje odabrano.
        Guid? keep = Form is { IsNew: false } open ? open.ChildId : null;

        // Portraits are detached from the old items before those items are dropped and replaced.
        foreach (ChildListItem item in _all)
        {
            item.SetPortrait(null);
        }
        _all.Clear();
        _all.AddRange(children.Select(
            child => new ChildListItem(child, _today())));

        // Rebuilds the filtered list and reselects the open existing child if the filter still
        // shows it.
        ApplySearch(keep);
        OnPropertyChanged(nameof(CountText));

        // Portraits are decoded after the list is shown, one item at a time, and this load's
        // number is checked after each one.
        await LoadListPortraitsAsync(store.Materials, load);
    }

    // Otvaranje djeteta s Početne. Filtar se namjerno briše kad dijete nije u
    // vidljivom popisu, jer se u suprotnom dijete ne bi našlo u popisu.
    public async Task OpenChildAsync(Guid childId)
    {
        // The import view is parked first so the list becomes visible. The list is loaded when it
        // is still empty, and an unknown id does nothing.
        ParkImport();

        if (_all.Count == 0)
        {
            await LoadAsync();
        }

        ChildListItem? item = _all.FirstOrDefault(item => item.Details.Id == childId);
        if (item is null)
        {
            return;
        }

        // Clearing Search goes through OnSearchChanged and ApplySearch, which rebuilds Children so
        // the item becomes visible before it is selected.
        if (!Children.Contains(item))
        {
            Search = string.Empty;
        }

        // This is an unguarded assignment, so OnSelectedChildChanged runs SelectAsync, which opens
        // the form.
        SelectedChild = item;
    }

    // Promjena odabira na popisu odmah prelazi na to dijete.
    private async Task SelectAsync(ChildListItem item)
    {
        // Reselecting the child that is already open keeps its form as it is.
        if (Form is { IsNew: false } current && current.ChildId == item.Details.Id)
        {
            return;
        }

        if (Form is { IsNew: true } pending && pending.HasInput)
        {
            // Otvoreni obrazac novog djeteta čeka unos ili potvrdu.
            pending.ShowFinishAdding();
            // The selection is cleared so that the list does not highlight a child whose form is
            // not open.
            RestoreSelection(null);
            return;
        }

        if (Form is { IsNew: false } open && open.IsDirty && !await open.CommitAsync())
        {
            // Unos djeteta nije uspio spremiti. Ostaje se uz taj unos i vraća se
            // označeni popis djece na to dijete.
            RestoreSelection(open.ChildId);
            return;
        }

        // Odabir se može promijeniti tijekom spremanja. Zadnji odabir pobjeđuje.
        if (SelectedChild != item)
        {
            return;
        }

        Form = NewForm(item.Details);
        // Fire-and-forget; LoadSelectedPortraitAsync discards its own result if another request or
        // form replaces this one.
        _ = LoadSelectedPortraitAsync(item.Details.Id);
    }

    // Vraća označeno dijete u popis kada promjenu nije bilo moguće spremiti.
    private void RestoreSelection(Guid? childId)
    {
        // Looks the child up in the filtered Children, so a child hidden by the search restores as
        // no selection.
        ChildListItem? target = childId is { } id
            ? Children.FirstOrDefault(item => item.Details.Id == id)
            : null;

        // Posted to the UI thread so the assignment runs after the current selection change
        // finishes, with the guard set so it does not start SelectAsync again.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            _restoringSelection = true;
            try
            {
                SelectedChild = target;
            }
            finally
            {
                _restoringSelection = false;
            }
        });
    }

    [RelayCommand]
    private async Task AddChildAsync()
    {
        // Dijete koje se tek unosi koristi postojeći obrazac. Novi gumb ne stvara
        // drugi obrazac, a djelomično uneseni podatak ne gubi se.
        ParkImport();

        // A new form that is already open is kept, whether or not it has input.
        if (Form is { IsNew: true })
        {
            return;
        }

        // A failed commit of a dirty existing child keeps that form open and adds nothing.
        if (Form is { IsNew: false } open && open.IsDirty && !await open.CommitAsync())
        {
            return;
        }

        _restoringSelection = true;
        try
        {
            SelectedChild = null;
        }
        finally
        {
            _restoringSelection = false;
        }

        SetPortrait(null);
        // Guid.Empty marks the form as a new child; SaveAsync tests for this id to choose the add
        // path.
        Form = NewForm(
            new ChildDetails(Guid.Empty, string.Empty, string.Empty, null, null, null, []));
    }

    [RelayCommand]
    private void EditChild(ChildListItem? item)
    {
        // Editing only changes the selection; OnSelectedChildChanged and SelectAsync do the
        // opening.
        if (item is not null)
        {
            SelectedChild = item;
        }
    }

    /// <summary>
    /// Returns whether the page can be left without losing input. No form returns true. A new form
    /// returns true only when empty, because it is never saved here. An existing child commits if
    /// dirty, and the result of that commit is returned.
    /// </summary>
    public async Task<bool> CommitPendingAsync()
    {
        if (Form is not { } open)
        {
            return true;
        }

        if (open.IsNew)
        {
            return !open.HasInput;
        }

        return !open.IsDirty || await open.CommitAsync();
    }

    [RelayCommand]
    public async Task OpenQuickImportAsync()
    {
        // The import needs an open store and a year in the master data; without either the command
        // does nothing.
        if (_workspace.Store is not { } store || _workspace.MasterData?.Year is null)
        {
            return;
        }

        if (Form is { IsNew: false } open && open.IsDirty && !await open.CommitAsync())
        {
            return;
        }

        // A new form with input stays open behind the import. Any other form is closed and the
        // selection cleared.
        if (Form is not { IsNew: true, HasInput: true })
        {
            _restoringSelection = true;
            try
            {
                SelectedChild = null;
            }
            finally
            {
                _restoringSelection = false;
            }

            Form = null;
        }

        // A retained import is resumed and reloaded rather than replaced, so its prepared data
        // survives.
        if (_retainedImport is { } kept)
        {
            SetRetained(null);
            Import = kept;
            await kept.LoadAsync();
            return;
        }

        QuickChildImportViewModel quick = new(
            store,
            _today(),
            CompleteImportAsync,
            () => LeaveImportAsync());
        Import = quick;
        await quick.LoadAsync();
    }

    public bool HasRetainedImport => _retainedImport is not null;

    public bool HasUnfinishedImport =>
        _retainedImport is not null || Import?.HasPreparedData == true;

    private void SetRetained(QuickChildImportViewModel? import)
    {
        _retainedImport = import;
        OnPropertyChanged(nameof(HasRetainedImport));
    }

    /// <summary>
    /// Closes the import view. It is kept as the retained import only when it holds prepared data;
    /// otherwise it is dropped.
    /// </summary>
    internal void ParkImport()
    {
        if (Import is not { } ending)
        {
            return;
        }

        Import = null;

        if (ending.HasPreparedData)
        {
            SetRetained(ending);
        }
    }

    /// <summary>
    /// Returns true when the page may be left. Any open delete confirmation is closed first. A busy
    /// import blocks leaving.
    /// </summary>
    public async Task<bool> PrepareLeaveAsync(IDecisionHost decisions)
    {
        ConfirmDeleteChild = false;
        DeleteChildError = null;

        if (Import is { } import)
        {
            if (import.Busy)
            {
                return false;
            }

            if (import.HasPreparedData)
            {
                string choice = await decisions.AskAsync(
                    Text.ImportUnfinishedTitle,
                    Text.ImportLeaveText,
                    [
                        new DecisionOption("keep", Text.ImportKeep, true, false),
                        new DecisionOption("discard", Text.ImportDiscard, false, true),
                        new DecisionOption("continue", Text.ImportContinue, false, false),
                    ]);

                if (choice == "continue")
                {
                    return false;
                }

                // The import may have been replaced or closed while the dialog was open; in that
                // case leaving is refused rather than acting on a stale choice.
                if (Import != import)
                {
                    return false;
                }

                Import = null;

                if (choice == "keep")
                {
                    SetRetained(import);
                }
            }
            else
            {
                Import = null;
            }
        }

        return await PrepareLeaveFormAsync(decisions);
    }

    /// <summary>
    /// Returns true when the form was closed, was saved, or had nothing to lose.
    /// </summary>
    private async Task<bool> PrepareLeaveFormAsync(IDecisionHost decisions)
    {
        ChildFormViewModel? form = Form;
        if (form is null)
        {
            return true;
        }

        if (form.IsNew)
        {
            if (!form.HasInput)
            {
                Form = null;
                return true;
            }

            // Saving is offered only when the form can save. Without that, "continue" becomes the
            // default option.
            bool canSave = form.CanSave;
            IReadOnlyList<DecisionOption> options = canSave
                ? [
                    new DecisionOption("save", Text.LeaveSave, true, false),
                    new DecisionOption("discard", Text.LeaveDiscard, false, true),
                    new DecisionOption("continue", Text.LeaveContinue, false, false),
                ]
                : [
                    new DecisionOption("discard", Text.LeaveDiscard, false, true),
                    new DecisionOption("continue", Text.LeaveContinue, true, false),
                ];
            string chosen = await decisions.AskAsync(
                Text.ChildLeaveTitle,
                canSave ? Text.ChildLeaveNewText : Text.ChildLeaveIncompleteText,
                options);

            if (chosen == "discard")
            {
                if (Form == form)
                {
                    Form = null;
                }

                return true;
            }

            if (chosen != "save")
            {
                return false;
            }

            // Success is judged by whether the form closed, because SaveAsync sets Form to null
            // after a new child is saved.
            await form.SaveCommand.ExecuteAsync(null);
            return Form != form;
        }

        // For an existing child, an unchanged form or a successful commit allows leaving.
        if (!form.IsDirty || await form.CommitAsync())
        {
            return true;
        }

        // A failed save keeps the user on the page without asking. Other refused commits ask
        // whether to discard.
        if (form.SaveState == ChildSaveState.Failed)
        {
            return false;
        }

        string neutralChosen = await decisions.AskAsync(
            Text.ChildLeaveTitle,
            Text.ChildLeaveIncompleteText,
            [
                new DecisionOption("discard", Text.LeaveDiscard, false, true),
                new DecisionOption("continue", Text.LeaveContinue, true, false),
            ]);

        if (neutralChosen != "discard")
        {
            return false;
        }

        // Discards only if the form is still the one that was asked about.
        if (Form == form)
        {
            form.DiscardCommand.Execute(null);
        }

        return true;
    }

    /// <summary>
    /// Closes the delete confirmation, parks the import and drops an empty new form. A new form
    /// with input and an existing child's form stay open.
    /// </summary>
    public void ShowOverview()
    {
        ConfirmDeleteChild = false;
        ParkImport();

        if (Form is { IsNew: true, HasInput: false })
        {
            Form = null;
        }
    }

    [RelayCommand]
    private async Task LeaveImportAsync()
    {
        if (Import is null)
        {
            return;
        }

        // Uses the same leave checks as a page change, and shows the overview only if the user
        // allowed leaving.
        if (await PrepareLeaveAsync(Decisions ?? ImmediateDecisions.Instance))
        {
            ShowOverview();
        }
    }

    [RelayCommand]
    private Task ResumeImportAsync() => OpenQuickImportAsync();

    [RelayCommand]
    private async Task DiscardRetainedImportAsync()
    {
        QuickChildImportViewModel? kept = _retainedImport;
        if (kept is null)
        {
            return;
        }

        // Asks only when a decision host is set; without one, the retained import is discarded
        // straight away.
        if (Decisions is { } decisions)
        {
            string choice = await decisions.AskAsync(
                Text.ImportUnfinishedTitle,
                Text.ImportDiscardText,
                [
                    new DecisionOption("discard", Text.ImportDiscard, false, true),
                    new DecisionOption("keep", Text.ImportKeepShort, true, false),
                ]);

            if (choice != "discard")
            {
                return;
            }
        }

        // The dialog awaits, so the retained import could change meanwhile; only the import that
        // was asked about is cleared.
        if (_retainedImport == kept)
        {
            SetRetained(null);
        }
    }

    /// <summary>
    /// Called by the quick import when it finishes. It clears both the active and the retained
    /// import, shows the counts, reloads the list and notifies the shell.
    /// </summary>
    private async Task CompleteImportAsync(int added, int skipped)
    {
        Import = null;

        SetRetained(null);

        _childDeleted = false;
        _importResult = (added, skipped);
        OnPropertyChanged(nameof(Status));

        await LoadAsync();
        ChildrenChanged?.Invoke(this, EventArgs.Empty);
    }

    private ChildFormViewModel NewForm(ChildDetails details)
    {
        // The store is captured when the form is created, so a later save goes to the store that
        // was open when the form opened.
        WorkspaceStore? store = _workspace.Store;

        return new ChildFormViewModel(
            details,
            _workspace,
            _today,
            child => SaveAsync(store, child),
            CloseNewForm);
    }

    /// <summary>
    /// Passed to every form but acts only on a new one, so existing forms stay open.
    /// </summary>
    private void CloseNewForm()
    {
        if (Form is { IsNew: true })
        {
            Form = null;
        }
    }

    // Prenese spremljen unos djeteta u prikazano stanje. Obrazac novog djeteta se
    // zatvara, a popis dobiva novo dijete i pokazuje ga.
    private async Task<ChildDetails?> SaveAsync(WorkspaceStore? store, ChildDetails child)
    {
        // A null result means nothing was saved: no store was open or a listed storage error
        // occurred.
        if (store is null)
        {
            return null;
        }

        ChildDetails saved;

        try
        {
            saved = await store.SaveChildAsync(child);
        }
        catch (Exception exception) when (exception is
            IOException or UnauthorizedAccessException or SqliteException or
            DbUpdateException or InvalidOperationException)
        {
            return null;
        }

        // The earlier import or deletion notice is cleared after any successful save.
        _importResult = null;
        _childDeleted = false;
        OnPropertyChanged(nameof(Status));

        // A new child closes its form, reloads the list and selects the saved child. That
        // unguarded selection reopens it as an existing form through SelectAsync.
        if (child.Id == Guid.Empty)
        {
            Form = null;
            await LoadAsync();

            ChildListItem? added = _all.FirstOrDefault(item => item.Details.Id == saved.Id);
            if (added is not null)
            {
                if (!Children.Contains(added))
                {
                    Search = string.Empty;
                }

                SelectedChild = added;
            }
        }
        else
        {
            // An edited child is updated in place with no reload, so the filter and selection stay
            // as they are.
            ChildListItem? item = _all.FirstOrDefault(item => item.Details.Id == saved.Id);
            item?.Update(saved);
        }

        ChildrenChanged?.Invoke(this, EventArgs.Empty);

        return saved;
    }

    /// <summary>
    /// Keeps the open existing child selected when the new filter still shows it.
    /// </summary>
    partial void OnSearchChanged(string value) =>
        ApplySearch(Form is { IsNew: false } open ? open.ChildId : null);

    partial void OnSelectedChildChanged(ChildListItem? oldValue, ChildListItem? newValue)
    {
        // A null selection never closes a form; guarded, code-driven changes are ignored as well.
        if (_restoringSelection || _applyingSearch || newValue is null)
        {
            return;
        }

        _ = SelectAsync(newValue);
    }

    private void ApplySearch(Guid? keep)
    {
        _applyingSearch = true;
        try
        {
            // Children is rebuilt from _all, so items stay in load order whatever the filter.
            Children.Clear();
            foreach (ChildListItem item in _all
                .Where(item => ChildImport.MatchesSearch(item.Details.FirstName, item.Details.LastName, Search)))
            {
                Children.Add(item);
            }

            // Set under _applyingSearch, so this never opens a form. If the open child is filtered
            // out, the selection becomes null but its form stays open.
            SelectedChild = keep is { } id
                ? Children.FirstOrDefault(item => item.Details.Id == id)
                : null;
        }
        finally
        {
            _applyingSearch = false;
        }

        OnPropertyChanged(nameof(HasChildren));
        OnPropertyChanged(nameof(HasNoMatches));
        OnPropertyChanged(nameof(ShowEmptyState));
        OnPropertyChanged(nameof(ShowSelectPrompt));
    }

    private async Task LoadListPortraitsAsync(IMaterialLibrary library, int load)
    {
        // Iterates a snapshot because a newer load can replace _all while decoding awaits.
        foreach (ChildListItem item in _all.ToArray())
        {
            if (load != _loadSequence)
            {
                return;
            }

            Bitmap? bitmap = await DecodePortraitAsync(
                library, item.Details.Id, ListPortraitWidth);

            // A bitmap decoded for a load that is no longer current is disposed instead of being
            // attached.
            if (load == _loadSequence)
            {
                item.SetPortrait(bitmap);
            }
            else
            {
                bitmap?.Dispose();
            }
        }
    }

    private async Task LoadSelectedPortraitAsync(Guid childId)
    {
        // Clears the current portrait first, so a child without a portrait does not show the
        // previous one.
        int sequence = ++_portraitSequence;
        SetPortrait(null);

        IMaterialLibrary? library = Documentation;
        if (library is null)
        {
            return;
        }

        Bitmap? bitmap = await DecodePortraitAsync(library, childId, DetailPortraitWidth);

        // Applied only when this is still the newest request and the form still shows this child;
        // otherwise the bitmap is disposed.
        if (sequence == _portraitSequence && Form is { IsNew: false } open && open.ChildId == childId)
        {
            SetPortrait(bitmap);
        }
        else
        {
            bitmap?.Dispose();
        }
    }

    /// <summary>
    /// Re-decodes both the list thumbnail and the detail portrait for the child, then notifies the
    /// shell.
    /// </summary>
    internal async Task PortraitChangedAsync(Guid childId)
    {
        IMaterialLibrary? library = Documentation;
        if (library is not null)
        {
            ChildListItem? item = _all.FirstOrDefault(item => item.Details.Id == childId);
            if (item is not null)
            {
                item.SetPortrait(await DecodePortraitAsync(
                    library, childId, ListPortraitWidth));
            }
        }

        await LoadSelectedPortraitAsync(childId);
        ChildrenChanged?.Invoke(this, EventArgs.Empty);
    }

    internal static async Task<Bitmap?> DecodePortraitAsync(
        IMaterialLibrary library,
        Guid childId,
        int width)
    {
        try
        {
            byte[]? data = await library.GetPortraitAsync(childId);

            // Decoding runs on the thread pool. A missing portrait or a listed storage error gives
            // null, so the caller shows no image.
            return data is null
                ? null
                : await Task.Run(() => PortraitBitmap.Decode(data, width));
        }
        catch (Exception exception) when (exception is
            IOException or UnauthorizedAccessException or InvalidOperationException or
            SqliteException)
        {
            return null;
        }
    }

    private void SetPortrait(Bitmap? bitmap)
    {
        // The new bitmap is published before the old one is disposed, so the bound property never
        // points at a disposed bitmap.
        Bitmap? old = SelectedPortrait;
        SelectedPortrait = bitmap;
        old?.Dispose();
    }

    protected override void OnLanguageChanged()
    {
        // Texts built for each item and for the form are refreshed before the base class raises
        // its own notifications.
        foreach (ChildListItem item in _all)
        {
            item.Refresh();
        }

        Form?.Refresh();
        base.OnLanguageChanged();
    }
}
