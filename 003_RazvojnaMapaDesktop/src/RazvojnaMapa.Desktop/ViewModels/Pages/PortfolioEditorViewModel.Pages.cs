/*
 * Editor state for a portfolio document: the page list, zoom, undo and redo history, and autosave.
 * Page edits go through ApplyAsync or ChangeDocument, which take a JSON snapshot before the
 * change, push it onto the undo list, refresh the page items and mark the document dirty. A
 * snapshot holds either the whole document or one page, and Step restores at the same scope.
 * MarkDirty starts a save at once or after a delay, StartSave keeps a single save loop running,
 * and Saving is a task that completes when that loop ends with no delayed save pending.
 * BeginGesture and EndGesture wrap drag-style edits so the whole gesture becomes one undo entry.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using RazvojnaMapa.Application.Portfolios;

namespace RazvojnaMapa.Desktop.ViewModels.Pages;

public sealed partial class PortfolioEditorViewModel : ViewModelBase
{
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ZoomText))]
    public partial double Zoom { get; set; } = 100;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasStatus))] public partial string? Status { get; private set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanUndo))] public partial int UndoCount { get; private set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanRedo))] public partial int RedoCount { get; private set; }

    public ThemeChoice SelectedTheme
    {
        get => _selectedTheme;
        set
        {
            // A null value or the current instance is ignored. Step writes the backing field
            // directly, so restoring a snapshot does not come back through here as a new edit.
            if (value == null || ReferenceEquals(value, _selectedTheme)) return;
            _selectedTheme = value;
            OnPropertyChanged();
            // The theme change goes through ApplyAsync, which gives it an undo entry and an
            // immediate save. The returned task is not awaited.
            ApplyAsync(document =>
            {
                document.Theme = value.Theme.ToDocumentTheme(document.Language);
            });
        }
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(SaveText), nameof(SaveFailed), nameof(IsSaving))]
    public partial SaveState SaveState { get; private set; }

    [ObservableProperty]
    public partial int Revision { get; private set; }

    public bool HasStatus => Status != null;
    public bool HasSelection => SelectedPage != null;
    public bool CanUndo => UndoCount > 0;
    public bool CanRedo => RedoCount > 0;
    /// <summary>
    /// Number is 1-based, so the first page cannot move up and the last page cannot move down.
    /// </summary>
    public bool CanMoveUp => SelectedPage is { Number: > 1 };
    public bool CanMoveDown => SelectedPage is { } page && page.Number < Pages.Count;
    public string PageText => SelectedPage is { } page ? string.Format(Text.Culture, Text.PortfolioPageFormat, page.Number, Pages.Count) : "";
    public string ZoomText => FitToPage ? Text.PortfolioFit : string.Format(Text.Culture, "{0:0} %", Zoom);
    public bool SaveFailed => SaveState == SaveState.Failed;
    /// <summary>
    /// Unsaved also counts as saving, because a delayed save is still pending.
    /// </summary>
    public bool IsSaving => SaveState is SaveState.Unsaved or SaveState.Saving;
    public string SaveText => SaveState switch
    {
        SaveState.Saving => Text.EditorSaving, SaveState.Unsaved => Text.EditorUnsaved,
        SaveState.Failed => Text.EditorSaveFailed, _ => Text.EditorSaved
    };
    /// <summary>
    /// MarkDirty replaces _idle only after the old one has completed, so callers that are already
    /// waiting keep the same task.
    /// </summary>
    public Task Saving => _idle.Task;

    [RelayCommand]
    private async Task BackAsync()
    {
        // Pending text is committed first and the pending save is flushed. The history may then be
        // saved once more before the editor closes.
        CommitTextEditing();
        await FlushAsync();
        await ReleaseHistoryAsync();
        _close();
    }

    [RelayCommand]
    private void ZoomIn() => SetZoom((FitToPage ? FitZoom : Zoom) * 1.25);
    [RelayCommand]
    private void ZoomOut() => SetZoom((FitToPage ? FitZoom : Zoom) / 1.25);
    [RelayCommand]
    private void Fit() => FitToPage = true;

    private void SetZoom(double value)
    {
        // The value is clamped to 25–400 and rounded to a whole percent. For example, 400 × 1.25 =
        // 500 gives 400, and 25 / 1.25 = 20 gives 25.
        Zoom = Math.Round(Math.Clamp(value, 25, 400));
        FitToPage = false;
    }

    [RelayCommand]
    private Task AddPageAsync(PageTemplateChoice? choice) => InsertAsync(choice?.Template);

    public async Task InsertAsync(PageTemplate? template)
    {
        // Template data is loaded only for templates. A blank page needs no data, so data! is
        // dereferenced only when a template is given.
        var data = template == null ? null : await DataAsync();
        var selected = SelectedPage;
        // With no selection the page is appended. With selected page 3, InsertBefore gives index
        // 2, otherwise index 3. The returned index selects the new page.
        var index = selected == null ? Document.Pages.Count : InsertBefore ? selected.Number - 1 : selected.Number;
        await ApplyAsync(document =>
        {
            var page = template == null ? PortfolioGenerator.BlankPage(document) : PortfolioGenerator.CreatePage(template, document, data!);
            PortfolioPages.Insert(document, index, page);
            return index;
        });
    }

    [RelayCommand]
    private Task DuplicateAsync()
    {
        var page = SelectedPage;
        if (page == null) return Task.CompletedTask;
        // A null result from Duplicate returns -1, so no undo entry is made. Otherwise page.Number
        // is used as a 0-based index, which is the slot just after the original.
        return ApplyAsync(document => PortfolioPages.Duplicate(document, page.Page.Id) == null ? -1 : page.Number);
    }

    [RelayCommand]
    private Task MoveUpAsync() => MoveAsync(-1);
    [RelayCommand]
    private Task MoveDownAsync() => MoveAsync(1);

    private Task MoveAsync(int offset)
    {
        var page = SelectedPage;
        if (page == null) return Task.CompletedTask;
        // The 0-based target is Number − 1 + offset. For example, moving page 3 up gives index 1,
        // which shows as page 2.
        return ApplyAsync(document => PortfolioPages.Move(document, page.Page.Id, offset) ? page.Number - 1 + offset : -1);
    }

    public Task MovePageAsync(PortfolioPageItem item, int index)
    {
        // The index is clamped to the document's 0-based range. Dropping a page on its own
        // position does nothing and adds no undo entry.
        index = Math.Clamp(index, 0, Document.Pages.Count - 1);
        return index == item.Number - 1
            ? Task.CompletedTask
            : ApplyAsync(document =>
            {
                // The page is looked up by Id, because Step can replace page objects with
                // deserialized copies that an older item does not reference. A missing page
                // returns -1, so nothing is recorded.
                var page = document.Pages.FirstOrDefault(candidate => candidate.Id == item.Page.Id);
                if (page == null) return -1;
                document.Pages.Remove(page);
                document.Pages.Insert(index, page);
                return index;
            });
    }

    [RelayCommand]
    private Task DeletePageAsync()
    {
        var page = SelectedPage;
        if (page == null) return Task.CompletedTask;
        // The page that took the deleted page's place is selected, or the new last page. For
        // example, deleting page 5 of 5 gives Min(4, 3) = 3.
        return ApplyAsync(document => PortfolioPages.Remove(document, page.Page.Id) ? Math.Min(page.Number - 1, document.Pages.Count - 1) : -1);
    }

    public void RenamePage(PortfolioPageItem item, string? name)
    {
        // A blank name is stored as null. Otherwise the name is trimmed and cut to 80 characters.
        // An unchanged name adds no undo entry.
        name = string.IsNullOrWhiteSpace(name) ? null : name.Trim()[..Math.Min(name.Trim().Length, 80)];
        if (name == item.Page.Name) return;
        ChangeDocument(() => item.Page.Name = name, item.Page);
        item.Refresh();
    }

    /// <summary>
    /// Media hashes referenced by any undo or redo snapshot, with duplicates removed by ordinal
    /// comparison. The save loop passes them with each save.
    /// </summary>
    private string[] HistoryMedia() => _undo.Concat(_redo).SelectMany(snapshot => snapshot.Media)
        .Distinct(StringComparer.Ordinal).ToArray();

    private async Task ReleaseHistoryAsync()
    {
        // This runs only when history references media the current document no longer uses, and
        // the last save did not fail. It calls the save without the history media list. Storage
        // errors are swallowed so closing still goes ahead.
        if (HistoryMedia().Except(Document.MediaHashes(), StringComparer.Ordinal).Any()
            && SaveState != SaveState.Failed)
        {
            try { await _store.Portfolios.SavePortfolioAsync(PortfolioJson.Copy(Document)); }
            catch (Exception error) when (error is InvalidOperationException or SqliteException or IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// A snapshot records the page Id (null for the whole document), the JSON, the selected element
    /// ids and the 0-based selected page index, which is 0 when nothing is selected.
    /// </summary>
    private Snapshot Capture(DocumentPage? page) => page == null
        ? new Snapshot(null, PortfolioJson.Serialize(Document), _selection.ToArray(), (SelectedPage?.Number ?? 1) - 1)
        : new Snapshot(page.Id, JsonSerializer.Serialize(page, PortfolioJson.Options), _selection.ToArray(), (SelectedPage?.Number ?? 1) - 1);

    private void PushUndo(Snapshot snapshot)
    {
        // The newest entry goes first. The oldest entries are trimmed from the tail until both the
        // count limit and the byte budget are met, but one entry always stays even if it alone is
        // too large. Any new edit clears redo.
        _undo.AddFirst(snapshot);
        var bytes = _undo.Sum(item => item.Bytes);
        while (_undo.Count > UndoLimit || (bytes > UndoBytes && _undo.Count > 1))
        {
            bytes -= _undo.Last!.Value.Bytes;
            _undo.RemoveLast();
        }
        _redo.Clear();
        UndoCount = _undo.Count;
        RedoCount = 0;
    }

    [RelayCommand] private void Undo() => Step(_undo, _redo);
    [RelayCommand] private void Redo() => Step(_redo, _undo);

    private void Step(LinkedList<Snapshot> from, LinkedList<Snapshot> to)
    {
        CommitTextEditing();
        // The top snapshot moves across. The current state is captured at the same scope so the
        // step can be reversed.
        var node = from.First;
        if (node == null) return;
        from.RemoveFirst();
        var target = node.Value;
        _coalesceKey = null;
        if (target.PageId is { } pageId)
        {
            var index = Document.Pages.FindIndex(page => page.Id == pageId);
            // If the snapshot's page no longer exists, the snapshot is dropped and only the
            // counters are refreshed.
            if (index < 0) { UndoCount = _undo.Count; RedoCount = _redo.Count; return; }
            to.AddFirst(Capture(Document.Pages[index]));
            Document.Pages[index] = JsonSerializer.Deserialize<DocumentPage>(target.Json, PortfolioJson.Options)!;
            Rebuild(index, target.Selection);
        }
        else
        {
            to.AddFirst(Capture(null));
            Document = PortfolioJson.Deserialize(target.Json);
            // The theme is restored through the backing field, so the SelectedTheme setter does
            // not record a new edit.
            _selectedTheme = Themes.FirstOrDefault(theme => theme.Id == Document.Theme.Id)!;
            OnPropertyChanged(nameof(SelectedTheme));
            Rebuild(target.PageIndex, target.Selection);
        }
        UndoCount = _undo.Count;
        RedoCount = _redo.Count;
        MarkDirty(true);
    }

    private Task ApplyAsync(Action<PortfolioDocument> change) => ApplyAsync(document =>
    {
        change(document);
        // The current page index is kept, or 0 when nothing is selected.
        return document.Pages.Count == 0 ? -1 : SelectedPage?.Number - 1 ?? 0;
    });

    private Task ApplyAsync(Func<PortfolioDocument, int> change)
    {
        // Text being edited is committed first, so the before snapshot includes it.
        CommitTextEditing();
        var before = Capture(null);
        var index = change(Document);
        // A negative index means nothing changed, so no undo entry, rebuild or save happens.
        if (index < 0) return Task.CompletedTask;
        PushUndo(before);
        // Clearing the coalesce key makes the next coalescing edit start a new undo entry.
        _coalesceKey = null;
        Rebuild(index);
        MarkDirty(true);
        return Saving;
    }

    private void ChangeDocument(Action change, DocumentPage? page, string? coalesce = null)
    {
        // When the same key repeats within CoalesceWindow and undo has entries, no snapshot is
        // taken. A run of small edits then folds into the earliest entry, and every change extends
        // the window.
        Snapshot? before = coalesce != null && coalesce == _coalesceKey && DateTime.UtcNow < _coalesceUntil && _undo.Count > 0
            ? null
            : Capture(page);
        change();
        if (before != null)
        {
            var after = page == null ? PortfolioJson.Serialize(Document) : JsonSerializer.Serialize(page, PortfolioJson.Options);
            // A change that leaves the JSON the same returns before Touched, so it causes no
            // revision bump or save.
            if (after == before.Json) return;
            PushUndo(before);
        }
        _coalesceKey = coalesce;
        _coalesceUntil = DateTime.UtcNow + CoalesceWindow;
        Touched(page);
    }

    private void Touched(DocumentPage? page)
    {
        // Only the changed page's item is touched, or every item for a document-wide change. The
        // save is delayed.
        Revision++;
        foreach (var item in Pages)
            if (page == null || item.Page == page)
                item.Touch();
        RefreshElementState();
        MarkDirty(false);
    }

    public void BeginGesture()
    {
        // Only the first BeginGesture captures, so repeated calls keep the original before state.
        if (CurrentPage is { } page && _gesture == null) _gesture = Capture(page);
    }

    public void GestureChanged()
    {
        // Only the revision and geometry are updated during the gesture. Nothing is recorded or
        // saved until EndGesture.
        Revision++;
        RefreshGeometry();
    }

    public void EndGesture()
    {
        var before = _gesture;
        if (before == null || CurrentPage is not { } page) { _gesture = null; return; }
        _gesture = null;
        // A gesture that left the page unchanged adds no undo entry.
        if (JsonSerializer.Serialize(page, PortfolioJson.Options) == before.Json) return;
        PushUndo(before);
        _coalesceKey = null;
        Touched(page);
    }

    private void MarkDirty(bool immediate)
    {
        Document.Modified = DateTimeOffset.Now;
        if (_idle.Task.IsCompleted)
            _idle = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // A running save keeps the Saving state. The loop sets the state when it finishes.
        if (SaveState != SaveState.Saving) SaveState = SaveState.Unsaved;
        _saveDelay?.Cancel();
        if (immediate)
        {
            _saveDelay = null;
            StartSave();
            return;
        }
        var delay = _saveDelay = new CancellationTokenSource();
        // The continuation runs only if the delay completed, and is posted to the UI thread. The
        // token is checked again because it may have been cancelled after the delay ended.
        // _saveDelay is cleared only if it still holds this source.
        _ = Task.Delay(SaveDelay, delay.Token).ContinueWith(_ => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (delay.IsCancellationRequested) return;
            if (ReferenceEquals(_saveDelay, delay)) _saveDelay = null;
            StartSave();
        }), delay.Token, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);
    }

    public Task FlushAsync()
    {
        // Only a delayed save is forced. A save already running is simply awaited through Saving.
        if (_saveDelay != null)
        {
            _saveDelay.Cancel();
            _saveDelay = null;
            StartSave();
        }
        return Saving;
    }

    [RelayCommand]
    private Task RetrySaveAsync()
    {
        MarkDirty(true);
        return Saving;
    }

    private void StartSave()
    {
        // While a loop runs, further requests only set _saveAgain, so the loop repeats with the
        // latest document.
        if (!_saveLoop.IsCompleted) { _saveAgain = true; return; }
        _saveLoop = SaveLoopAsync();
    }

    private async Task SaveLoopAsync()
    {
        var failed = false;
        do
        {
            _saveAgain = false;
            SaveState = SaveState.Saving;
            // The save works on a copy while editing continues.
            var snapshot = PortfolioJson.Copy(Document);
            var media = HistoryMedia();
            try
            {
                await _store.Portfolios.SavePortfolioAsync(snapshot, media);
                failed = false;
                Status = null;
            }
            catch (Exception error) when (error is InvalidOperationException or SqliteException or IOException or UnauthorizedAccessException)
            {
                failed = true;
                Status = Text.CommonSaveFailed;
            }
        } while (_saveAgain && !failed);
        // While a delayed save is pending, the state stays Unsaved and _idle stays incomplete.
        // That later StartSave completes it.
        if (_saveDelay != null) SaveState = SaveState.Unsaved;
        else
        {
            SaveState = failed ? SaveState.Failed : SaveState.Saved;
            _idle.TrySetResult();
        }
    }

    private static TaskCompletionSource Completed()
    {
        // The source's task is already complete, so awaiting it returns at once.
        var source = new TaskCompletionSource();
        source.SetResult();
        return source;
    }

    /// <summary>
    /// Page items are rebuilt with 1-based numbers and the selection index is clamped. For example,
    /// select 7 with 5 pages picks page 5.
    /// </summary>
    private void Rebuild(int select, IReadOnlyCollection<Guid>? keepSelection = null)
    {
        Pages.Clear();
        for (var index = 0; index < Document.Pages.Count; index++)
            Pages.Add(new PortfolioPageItem(Document.Pages[index], index + 1, Document.Theme));
        var selected = Pages.Count == 0 ? null! : Pages[Math.Clamp(select, 0, Pages.Count - 1)];
        // _restoreSelection is set only while SelectedPage is assigned, so the change handler can
        // restore the element selection.
        _restoreSelection = keepSelection;
        // When the selection compares equal, the setter raises no change, so the handler is called
        // directly.
        if (selected == SelectedPage) OnSelectedPageChanged(selected);
        SelectedPage = selected;
        _restoreSelection = null;
        Revision++;
        OnPropertyChanged(nameof(Theme));
        BuildColors();
        OnPropertyChanged(nameof(PageText));
        OnPropertyChanged(nameof(CanMoveUp));
        OnPropertyChanged(nameof(CanMoveDown));
        // The viewer index is pulled back onto the last remaining page.
        if (ViewIndex >= Pages.Count) ViewIndex = Math.Max(0, Pages.Count - 1);
        OnPropertyChanged(nameof(ViewPage));
        OnPropertyChanged(nameof(ViewPageText));
        OnPropertyChanged(nameof(CanViewNext));
        OnPropertyChanged(nameof(CanViewPrevious));
        OnPropertyChanged(nameof(RangeValid));
        OnPropertyChanged(nameof(CanStartExport));
    }
}
