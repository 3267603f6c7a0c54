/*
 * Drives the children page. It loads the child list sorted by last name and then first name, opens
 * a form when a child is selected or added, and adds, updates or removes children through the
 * injected use cases. Each save checks the names and birth date, then prepares the portrait before
 * recording consent, and then runs the use case inside Locking.RunQuietAsync. Only when
 * form.IsSaveProblem stays false does it close the form or show a notice. Every save and delete
 * path ends with LoadAsync, which reselects the previously selected child by id. Portraits load
 * after selection, and a result that arrives once the selection has moved on is dropped.
 */
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using RazvojnaMapa.Application.Abstractions;
using RazvojnaMapa.Application.UseCases;
using RazvojnaMapa.Desktop.Controls;
using RazvojnaMapa.Desktop.Localization;
using RazvojnaMapa.Domain.Entities;
using RazvojnaMapa.Domain.Validation;

namespace RazvojnaMapa.Desktop.ViewModels.Pages;

public sealed partial class ChildrenPageViewModel : PageViewModel
{
    /// <summary>
    /// Accepts one or more letters from any script, spaces and hyphens, so "Ana-Marija" matches
    /// while "O'Neil" and anything with digits do not.
    /// </summary>
    [GeneratedRegex(@"^[\p{L} \-]+$")]
    private static partial Regex HumanNameRegex();

    private readonly AddChild _addChild;
    private readonly UpdateChild _updateChild;
    private readonly SetChildPortrait _setChildPortrait;
    private readonly RemoveChild _removeChild;
    private readonly GetChildPortrait _getChildPortrait;

    private bool _isFormOpen;

    public ObservableCollection<ChildListItem> Children { get; } = [];
    [ObservableProperty] private ChildListItem? _selectedChild;
    [ObservableProperty] private ChildFormViewModel? _form;
    [ObservableProperty] private Bitmap? _selectedPortrait;

    public bool IsFormOpen
    {
        get => _isFormOpen;
        private set => SetProperty(ref _isFormOpen, value);
    }

    public ChildrenPageViewModel(AddChild addChild, UpdateChild updateChild, SetChildPortrait setChildPortrait, RemoveChild removeChild, GetChildPortrait getChildPortrait)
    {
        _addChild = addChild; _updateChild = updateChild; _setChildPortrait = setChildPortrait;
        _removeChild = removeChild; _getChildPortrait = getChildPortrait;
    }

    /// <summary>
    /// Shows the cached portrait at once and opens the form, then starts a background refresh
    /// without awaiting it; clearing the selection only clears the shown portrait.
    /// </summary>
    partial void OnSelectedChildChanged(ChildListItem? value)
    {
        SelectedPortrait = value?.Portrait;
        if (value is not null) { IsFormOpen = true; _ = RefreshPortraitAsync(value); }
    }

    /// <summary>
    /// A child without a portrait gets its cache cleared; otherwise the bytes are fetched, and
    /// non-empty bytes become a bitmap while null or empty bytes leave no portrait.
    /// </summary>
    private async Task RefreshPortraitAsync(ChildListItem child)
    {
        if (!child.HasPortrait) { child.Portrait = null; return; }
        var bytes = await _getChildPortrait.RunAsync(child.Id);
        // Stops a slow fetch for an earlier selection from overwriting the portrait of the child
        // selected since.
        if (SelectedChild != child) return;
        child.Portrait = bytes is { Length: > 0 } ? ImageHelper.ToBitmap(bytes) : null;
        SelectedPortrait = child.Portrait;
    }

    [RelayCommand]
    private Task AddChild()
    {
        // Clearing the selection only blanks the shown portrait; the new form has no subject and
        // saves through AddNewChildAsync.
        SelectedChild = null;
        Form = new ChildFormViewModel(Guid.Empty, null, AddNewChildAsync);
        IsFormOpen = true;
        return Task.CompletedTask;
    }

    [RelayCommand]
    private async Task AddNewChildAsync(ChildFormViewModel form)
    {
        form.Clearance.Validate();
        form.NotifyValidationState();
        // HasErrors returns true only when all three fields passed, so this returns while any
        // field error remains.
        if (!HasErrors(form)) return;
        // Portrait first, then consent, so a failed portrait load never leaves a
        // consent recorded for data that was not saved.
        form.ClearSaveState();
        SavableImage? portrait;
        try { portrait = form.PreparePortraitForSave(); }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            form.SaveState = SaveFormState.LocalProblem; form.SaveDetail = StatusText.Localized("Status.LocalCopyProblem"); return;
        }
        // A false result from recording consent stops the save before the child is written.
        if (!await RecordConsentAsync(form)) return;
        await Locking.RunQuietAsync(form, async () =>
        {
            await _addChild.RunAsync(new NewChildRequest(form.FirstName.Trim(), form.LastName.Trim(), form.BirthDate.Date!.Value, form.Portrait, portrait, Clearance(form)));
            form.MarkSaved();
        });
        // The list reloads even after a failed save, but the form stays open so the user can
        // retry.
        if (!form.IsSaveProblem) { IsFormOpen = false; Form = null; ShowNotice(StatusText.Localized("Status.ChildAdded")); }
        await LoadAsync();
    }

    [RelayCommand]
    private async Task UpdateChild()
    {
        if (Form is not { } form) return;
        form.Clearance.Validate();
        form.NotifyValidationState();
        if (!HasErrors(form)) return;
        // Only a child whose consent was revoked in this edit gets the extra
        // confirmation; ordinary data edits save without interruption.
        if (form.WithdrawalPending
            && !await Shell.AskUserAsync(StatusText.Localized("Dialog.WithdrawConsent.Title"), StatusText.Localized("Dialog.WithdrawConsent.Message"), StatusText.Localized("Dialog.WithdrawConsent.Confirm"), destructive: true))
            return;
        form.ClearSaveState();
        SavableImage? portrait;
        try { portrait = form.PreparePortraitChange(); }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            form.SaveState = SaveFormState.LocalProblem; form.SaveDetail = StatusText.Localized("Status.LocalCopyProblem"); return;
        }
        // Withdrawing consent records no new consent; in every other edit a failed consent record
        // stops the update before anything is written.
        if (!form.WithdrawalPending && !await RecordConsentAsync(form)) return;
        var id = form.SubjectId!.Value;
        await Locking.RunQuietAsync(form, async () =>
        {
            await _updateChild.RunAsync(new UpdateChildRequest(id, form.FirstName.Trim(), form.LastName.Trim(), form.BirthDate.Date!.Value, form.Portrait, portrait, Clearance(form)));
            // A pending removal sends nulls; otherwise the prepared image's data and MIME type are
            // sent, both null when no image was prepared.
            if (form.PortraitRemovalPending)
                await _setChildPortrait.RunAsync(id, null, null);
            else
                await _setChildPortrait.RunAsync(id, portrait?.Data, portrait?.MimeType);
            form.MarkSaved();
        });
        if (!form.IsSaveProblem) ShowNotice(StatusText.Localized(form.WithdrawalPending ? "Status.ChildConsentWithdrawn" : "Status.ChildUpdated"));
        await LoadAsync();
    }

    [RelayCommand]
    private async Task DeleteChild()
    {
        // Only a form with a SubjectId, meaning a stored child, can be deleted, and only after a
        // destructive confirmation.
        if (Form is not { SubjectId: { } id } form) return;
        if (!await Shell.AskUserAsync(StatusText.Localized("Dialog.DeleteChild.Title"), StatusText.Localized("Dialog.DeleteChild.Message"), StatusText.Localized("Dialog.DeleteChild.Confirm"), destructive: true)) return;
        await Locking.RunQuietAsync(form, async () => await _removeChild.RunAsync(id));
        if (!form.IsSaveProblem) { IsFormOpen = false; Form = null; SelectedChild = null; ShowNotice(StatusText.Localized("Status.ChildDeleted")); }
        await LoadAsync();
    }

    public override async Task LoadAsync()
    {
        await RefreshImportResumeAsync(DataSetLegacyImporter.SourceChildren);
        // The id is captured before Clear, because the list is rebuilt with new item instances and
        // the old reference would never match.
        var selectedId = SelectedChild?.Id;
        Children.Clear();
        foreach (var child in (await UseCases.GetChildren.RunAsync()).OrderBy(u => u.LastName).ThenBy(u => u.FirstName))
            Children.Add(new ChildListItem(child.Id, child.FirstName, child.LastName, child.BirthDate, child.ConsentGranted is not null));
        StampSearch();
        // Reselecting by id reopens the form and refreshes the portrait; a deleted child is not
        // found, so the selection becomes null.
        if (selectedId is not null) SelectedChild = All.FirstOrDefault(u => u.Id == selectedId);
    }

    private static bool HasErrors(ChildFormViewModel form)
    {
        // Names are trimmed before both the pattern and the 80-character limit, so surrounding
        // spaces neither fail the match nor count toward length.
        if (!HumanNameRegex().IsMatch(form.FirstName.Trim()) || form.FirstName.Trim().Length > 80) form.FirstNameError = StatusText.Localized("Val.FirstName");
        else form.FirstNameError = null;
        if (!HumanNameRegex().IsMatch(form.LastName.Trim()) || form.LastName.Trim().Length > 80) form.LastNameError = StatusText.Localized("Val.LastName");
        else form.LastNameError = null;
        // No future dates and no placeholder before 1900.
        if (form.BirthDate.Date is not { } birth || birth.Date > DateTime.Today || birth.Year < 1900) form.BirthDateError = StatusText.Localized("Val.BirthDate");
        else form.BirthDateError = null;
        return form.FirstNameError is null && form.LastNameError is null && form.BirthDateError is null;
    }

    /// <summary>
    /// Clearance data reaches the use case only when the form keeps it; otherwise the request
    /// carries null.
    /// </summary>
    private static ChildClearanceData? Clearance(ChildFormViewModel form) => form.Clearance.IsKept ? form.Clearance.ToData() : null;
}
