/*
 * Runs a support chat overlay. Mailbox state is read and written through SupportMailbox on the
 * thread pool, exchanged with the server by SupportDelivery, and turned into thread and message
 * rows for binding. A 15-second DispatcherTimer calls CheckIfDue, which starts CheckAsync once
 * _due has passed. Failed exchanges back off exponentially with jitter and stop at
 * SupportMailbox.MaximumFailures. Each write (queue, mark read, dismiss) replaces _state and calls
 * Present, which rebuilds Threads, restores Selection and then runs PresentMessages to raise
 * notifications for the derived properties. Dispose sets _stopped, and every continuation after an
 * await checks it before touching state.
 */
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RazvojnaMapa.Desktop.Online;
using RazvojnaMapa.Desktop.ViewModels;

namespace RazvojnaMapa.Desktop.Support;

[SupportedOSPlatform("windows")]
public sealed partial class SupportViewModel : ViewModelBase, IDisposable
{
    private readonly SupportMailbox _mailbox;
    private readonly SupportDelivery _delivery;
    /// <summary>
    /// The interval only sets how often _due is polled. The real spacing between exchanges comes
    /// from _due.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(15) };
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Unsent drafts keyed by thread id, with Guid.Empty holding the draft for a new conversation.
    /// </summary>
    private readonly Dictionary<Guid, string> _drafts = [];

    private SupportState? _state;
    /// <summary>
    /// Earliest UTC time for the next exchange. MinValue means at once; MaxValue means never, set
    /// once the failure cap is reached.
    /// </summary>
    private DateTimeOffset _due;
    private int _failures;
    /// <summary>
    /// Set by Wake so CheckAsync runs even before _state has loaded. Cleared after a successful
    /// exchange.
    /// </summary>
    private bool _force;
    private bool _checking;
    private bool _stopped;
    /// <summary>
    /// True while Present reassigns Selection, so the selection hooks neither save nor load drafts
    /// for that switch.
    /// </summary>
    private bool _refreshing;
    private string? _status;
    private string? _context;

    public IReadOnlyList<SupportThreadItem> Threads { get; private set; } = [];
    public IReadOnlyList<SupportMessageItem> Messages { get; private set; } = [];

    [ObservableProperty]
    public partial SupportThreadItem? Selection { get; set; }

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(QueueCommand))] public partial string Draft { get; set; } = "";
    [ObservableProperty] public partial SupportScreenshot? Screenshot { get; private set; }
    [ObservableProperty] public partial bool AttachScreenshot { get; set; }
    [ObservableProperty] public partial bool ScreenshotActualSize { get; set; }

    internal SupportViewModel(string directory, OnlineClient client)
        : this(directory, client, new SupportFeature(directory, client.SupportFeatureAsync)) { }

    internal SupportViewModel(string directory, OnlineClient client, SupportFeature feature)
    {
        // The second folder is "Support" beside the given directory, under its parent; the
        // null-forgiving operator assumes the directory has a parent.
        _mailbox = new SupportMailbox(directory, Path.Combine(Path.GetDirectoryName(directory)!, "Support"));
        _delivery = new SupportDelivery(_mailbox, client);
        _timer.Tick += (_, _) => CheckIfDue();
        Feature = feature;
        Feature.Changed += (_, _) => AvailabilityChanged();
    }

    internal SupportFeature Feature { get; }
    public bool IsAvailable => Feature.Enabled;

    private void AvailabilityChanged()
    {
        OnPropertyChanged(nameof(IsAvailable));
        if (_stopped) return;
        // When the feature turns off, polling stops and any status text is cleared. When it turns
        // on, the failure count and _due are reset, so an exchange can run at once even after the
        // failure cap.
        if (!IsAvailable) { _timer.Stop(); SetStatus(null); return; }
        _failures = 0;
        _due = DateTimeOffset.MinValue;
        if (NeedsExchange) _timer.Start();
        CheckIfDue();
    }

    public bool HasThreads => Threads.Count != 0;
    public bool IsComposingNew => Selection == null;
    /// <summary>
    /// Resolution is read from _state because the row item carries only display text.
    /// </summary>
    public bool IsResolved => Selection is { } selected && _state?.Threads.Any(thread => thread.Id == selected.Id && thread.Resolved != null) == true;
    public bool CanCompose => !IsResolved;
    public bool HasFailed => _state?.Outbox.Any(item => item.Thread == Selection?.Id && item.Problem != null) == true;

    public int UnreadCount => _state?.Threads.SelectMany(thread => thread.Messages).Count(IsUnread) ?? 0;
    public bool HasUnread => UnreadCount != 0;
    /// <summary>
    /// Counts of 10 or more show as "9+".
    /// </summary>
    public string UnreadBadge => UnreadCount <= 9
        ? UnreadCount.ToString(System.Globalization.CultureInfo.InvariantCulture)
        : "9+";
    public string HeaderLabel => HasUnread
        ? string.Format(Text.Culture, Text.SupportUnreadFormat, Text.SupportHeaderTooltip, UnreadCount)
        : Text.SupportHeaderTooltip;
    public string Status => _status != null ? Text.Get(_status) : "";
    public string SendLabel => Selection != null ? Text.SupportReply : Text.SupportSend;

    public bool IsOpen { get; private set; }
    public bool CanAttachScreenshot => Screenshot != null && CanCompose;
    public bool HasCovers => Screenshot?.Covers.Count > 0;

    private void CoversChanged(object? sender, EventArgs args) => OnPropertyChanged(nameof(HasCovers));

    private void RefreshScreenshotState()
    {
        OnPropertyChanged(nameof(CanAttachScreenshot));
        OnPropertyChanged(nameof(HasCovers));
        QueueCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Moves the Changed subscription from the old screenshot to the new one, so a replaced
    /// screenshot no longer raises HasCovers.
    /// </summary>
    partial void OnScreenshotChanged(SupportScreenshot? oldValue, SupportScreenshot? newValue)
    {
        if (oldValue != null) oldValue.Changed -= CoversChanged;
        if (newValue != null) newValue.Changed += CoversChanged;
        RefreshScreenshotState();
    }

    partial void OnAttachScreenshotChanged(bool value)
    {
        // Attaching is refused without a screenshot. Setting false here re-enters this hook once,
        // which then refreshes normally.
        if (value && Screenshot == null) AttachScreenshot = false;
        RefreshScreenshotState();
    }

    /// <summary>
    /// Loads state before pruning attachments and starting the timer, so both act on the stored
    /// mailbox. Storage errors during pruning are ignored.
    /// </summary>
    internal async Task StartAsync()
    {
        Feature.StartAsync();
        await RefreshAsync();
        try { await Task.Run(() => _mailbox.PruneAttachments(_state)); }
        catch (Exception error) when (IsStorageError(error)) { }
        if (NeedsExchange && !_stopped && IsAvailable) { _timer.Start(); CheckIfDue(); }
    }

    /// <summary>
    /// Takes over the given screenshot and disposes the previous one. It opens on the newest thread
    /// that has an unread team message, or on a new conversation if there is none, then marks that
    /// thread read and forces an exchange.
    /// </summary>
    public void Begin(SupportScreenshot screenshot, string context)
    {
        Screenshot?.Dispose();
        Screenshot = screenshot;
        AttachScreenshot = false;
        ScreenshotActualSize = false;
        _context = context;
        IsOpen = true;
        var unread = _state?.Threads.Where(thread => thread.Messages.Any(IsUnread)).OrderByDescending(thread => thread.Created).FirstOrDefault();
        Selection = unread == null ? null : Threads.FirstOrDefault(item => item.Id == unread.Id);
        MarkShownReadAsync();
        Wake();
    }

    /// <summary>
    /// Screenshot is cleared before disposal so OnScreenshotChanged unsubscribes from it first.
    /// </summary>
    public void End()
    {
        IsOpen = false;
        AttachScreenshot = false;
        var screenshot = Screenshot;
        Screenshot = null;
        screenshot?.Dispose();
    }

    [RelayCommand] private void RemoveScreenshot()
    {
        AttachScreenshot = false;
        var screenshot = Screenshot;
        Screenshot = null;
        screenshot?.Dispose();
    }

    [RelayCommand] private void UndoCover() => Screenshot?.Undo();
    /// <summary>
    /// Called by each timer tick. The timer stops itself when no exchange is needed.
    /// </summary>
    internal void CheckIfDue()
    {
        if (_stopped || !IsAvailable) return;
        if (!NeedsExchange) { _timer.Stop(); return; }
        if (DateTimeOffset.UtcNow >= _due) _ = CheckAsync();
    }
    /// <summary>
    /// With any thread present, polling goes on so replies can arrive. With no threads, it runs
    /// only while some outbox item has no Problem; a null state never needs an exchange.
    /// </summary>
    private bool NeedsExchange => _state is { } state &&
                                  (state.Threads.Count == 0 ? state.Outbox.Any(item => item.Problem == null) : true);
    /// <summary>
    /// After failures, Wake keeps the backoff time in _due and only sets _force. With no failures
    /// it makes the exchange due at once.
    /// </summary>
    private void Wake()
    {
        if (_stopped || !IsAvailable) return;
        _force = true;
        _timer.Start();
        if (_failures == 0) { _due = DateTimeOffset.MinValue; CheckIfDue(); }
    }

    private async Task CheckAsync()
    {
        // Skips the exchange if one is already running, if state has not loaded and nothing forced
        // it, or if the failure cap is reached.
        if (_checking || !_force && _state == null || _failures >= SupportMailbox.MaximumFailures) return;
        _checking = true;
        var token = _shutdown.Token;
        try
        {
            // ExchangeAsync reports whether anything changed, and only then is the mailbox reread.
            var changed = await Task.Run(() => _delivery.ExchangeAsync(token), token);
            // Dispose may have run during the await. Its results are dropped then.
            if (_stopped) return;
            _force = false;
            _failures = 0;
            if (_status == "SupportError") SetStatus(null);
            // After a success the next exchange is due in one minute.
            _due = DateTimeOffset.UtcNow.Add(TimeSpan.FromMinutes(1));
            if (changed) await RefreshAsync();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch when (_stopped) { }
        catch
        {
            _failures++;
            // One minute shifted left by the failure count, capped at 6 shifts and at one hour.
            // Failure 1 gives 2 minutes, 3 gives 8, 5 gives 32, and 6 or more gives 64, cut to 60.
            var delay = TimeSpan.FromTicks(Math.Min(TimeSpan.FromMinutes(1).Ticks << Math.Min(_failures, 6), TimeSpan.FromHours(1).Ticks));
            // Adds up to a tenth of the delay: for a 2-minute delay, between 0 and 12 seconds.
            var jitter = TimeSpan.FromTicks(Random.Shared.NextInt64(delay.Ticks / 10 + 1));
            // At exactly MaximumFailures, polling stops until AvailabilityChanged resets the
            // count. Wake does not reset it.
            _due = _failures == SupportMailbox.MaximumFailures ? DateTimeOffset.MaxValue : DateTimeOffset.UtcNow.Add(delay + jitter);
            SetStatus("SupportError");
        }
        finally { _checking = false; }
    }

    /// <summary>
    /// Also drives the Send button state, which Draft changes and PresentMessages refresh.
    /// </summary>
    private bool CanQueue() => !_stopped && CanCompose && SupportMailbox.ValidText(Draft);

    [RelayCommand(CanExecute = nameof(CanQueue))]
    private async Task QueueAsync()
    {
        // A null draftThread means a new conversation: a fresh Guid becomes the thread id, and
        // draftThread == null is passed into the pending item.
        var draftThread = Selection?.Id;
        var thread = draftThread ?? Guid.NewGuid();
        var submittedDraft = Draft;
        // Only spaces, tabs and line breaks are trimmed, and validity is checked again on the
        // trimmed text.
        var text = submittedDraft.Trim(' ', '\t', '\r', '\n');
        var id = Guid.NewGuid();
        if (!SupportMailbox.ValidText(text)) return;
        var image = (byte[]?)null;
        if (AttachScreenshot && Screenshot is { } shot)
        {
            // The pending-attachment limit is checked before redaction. A redaction that throws
            // InvalidDataException gets the same message.
            if (_state?.Outbox.Count(item => item.Attachment) >= SupportMailbox.PendingAttachmentLimit) { SetStatus("SupportAttachmentLimit"); return; }
            try { image = shot.Redact(); }
            catch (InvalidDataException) { SetStatus("SupportAttachmentLimit"); return; }
        }
        var context = _context;
        try
        {
            var state = await Task.Run(() =>
            {
                // The attachment is saved before the outbox write and deleted below if the write
                // did not add the item.
                if (image != null) _mailbox.SaveAttachment(id, image);
                var next = _mailbox.Write(current =>
                {
                    // When the outbox is full, nothing is added. The caller sees the id missing
                    // and shows SupportQueueFull.
                    if (current.Outbox.Count >= SupportMailbox.PendingLimit) return;
                    current.Outbox.Add(new SupportPending(thread, id, draftThread == null, text, _mailbox.Now, null, context, image != null));
                }, true);
                if (image != null && !next.Outbox.Any(item => item.Id == id)) _mailbox.DeleteAttachment(id);
                return next;
            });
            // Wipes the image bytes. For a null array AsSpan yields an empty span, so this does
            // nothing then.
            image.AsSpan().Clear();
            if (!state.Outbox.Any(item => item.Id == id)) { SetStatus("SupportQueueFull"); return; }
            // Clears the box only if the user has not typed since submitting, so newer text
            // survives the await.
            if (Draft == submittedDraft) Draft = "";
            _drafts.Remove(draftThread ?? Guid.Empty);
            if (image != null) RemoveScreenshot();
            _state = state;
            // Selects the thread just written to, which for a new conversation is the fresh id.
            Present(thread);
            Wake();
        }
        catch (Exception error) when (IsStorageError(error)) { SetStatus("SupportStorage"); }
    }

    [RelayCommand] private void NewConversation() => Selection = null;

    /// <summary>
    /// Acts only while open and when the selected thread has unread team messages. Their ids are
    /// added to the local Read set, where UnionWith ignores ids already present.
    /// </summary>
    private async Task MarkShownReadAsync()
    {
        try
        {
            if (!IsOpen || _stopped || Selection is not { } selected) return;
            if (!(_state?.Threads.FirstOrDefault(item => item.Id == selected.Id)?.Messages.Any(IsUnread) ?? false)) return;
            var state = await Task.Run(() => _mailbox.Write(current =>
            {
                var thread = current.Threads.FirstOrDefault(item => item.Id == selected.Id);
                if (thread == null) return;
                current.Read.UnionWith(thread.Messages.Where(message => message.Author == "admin").Select(message => message.Id));
            }, false));
            _state = state;
            Present(Selection?.Id);
            Wake();
        }
        catch (Exception error) when (IsStorageError(error)) { SetStatus("SupportStorage"); }
    }

    [RelayCommand]
    private async Task DismissFailedAsync()
    {
        // Selection is captured before the await so a later switch does not change which thread is
        // cleared.
        var selected = Selection;
        if (selected == null) return;
        try
        {
            _state = await Task.Run(() =>
            {
                var state = _mailbox.Write(current =>
                {
                    // Removes every failed item of the thread, then prunes attachments against the
                    // written state.
                    current.Outbox.RemoveAll(item => item.Thread == selected.Id && item.Problem != null);
                }, false);
                _mailbox.PruneAttachments(state);
                return state;
            });
            Present(Selection?.Id);
        }
        catch (Exception error) when (IsStorageError(error)) { SetStatus("SupportStorage"); }
    }
    private async Task RefreshAsync()
    {
        try
        {
            // Reads on the thread pool, and skips the result if Dispose ran meanwhile.
            var state = await Task.Run(_mailbox.Read);
            if (_stopped) return;
            _state = state;
            Present(Selection?.Id);
        }
        catch (Exception error) when (IsStorageError(error)) { SetStatus("SupportStorage"); }
    }

    /// <summary>
    /// Merges thread ids from server threads and outbox items. DistinctBy keeps the first entry, so
    /// a server thread's Created time wins over queue times. Rows are then sorted newest first.
    /// Status priority is unread, then resolved, then queued.
    /// </summary>
    private void Present(Guid? selectedId)
    {
        var rows = new List<SupportThreadItem>();
        if (_state != null)
        {
            foreach (var (id, lastChange) in _state.Threads.Select(thread => (thread.Id, thread.Created))
                         .Concat(_state.Outbox.Select(item => (item.Thread, item.Queued)))
                         .DistinctBy(item => item.Item1)
                         .OrderByDescending(item => item.Item2))
            {
                var thread = _state.Threads.FirstOrDefault(item => item.Id == id);
                // The snippet comes from the first user message, else the first queued text, else
                // is empty.
                var snippet = thread?.Messages.FirstOrDefault(message => message.Author == "user")?.Text ??
                              _state.Outbox.FirstOrDefault(item => item.Thread == id)?.Text ?? "";
                var unread = thread?.Messages.Count(IsUnread) ?? 0;
                var status = unread > 0 ? Text.SupportUnread :
                             thread?.Resolved != null ? Text.SupportResolvedShort :
                             _state.Outbox.Any(item => item.Thread == id && item.Problem == null) ? Text.SupportQueued : null;
                rows.Add(new SupportThreadItem(id, Snippet(snippet), status == null ? FormatTime(lastChange) : $"{FormatTime(lastChange)} · {status}", unread != 0));
            }
        }
        _refreshing = true;
        try
        {
            Threads = rows;
            OnPropertyChanged(nameof(Threads));
            OnPropertyChanged(nameof(HasThreads));
            // If the id no longer appears, Find returns null and the view switches to a new
            // conversation.
            Selection = selectedId.HasValue ? rows.Find(row => row.Id == selectedId) : null;
        }
        finally { _refreshing = false; }
        PresentMessages();
    }
    private void PresentMessages()
    {
        var rows = new List<SupportMessageItem>();
        if (_state is { } state && Selection is { } selection)
        {
            foreach (var message in state.Threads.FirstOrDefault(item => item.Id == selection.Id)?.Messages ?? [])
            {
                var admin = message.Author == "admin";
                var author = admin ? Text.SupportTeam : Text.SupportYou;
                // Unread team messages show Unread. The user's own messages show Read once the
                // server has a read time, otherwise Delivered. Read team messages show Read.
                var marker = admin && IsUnread(message) ? Text.SupportUnread :
                    !admin ? (message.Read != null ? Text.SupportRead : Text.SupportDelivered) :
                    message.Read != null || state.Read.Contains(message.Id) ? Text.SupportRead : Text.SupportDelivered;
                var attachment = message.Attachment switch
                {
                    "included" => Text.SupportAttachmentIncluded,
                    "removed" => Text.SupportAttachmentRemoved,
                    _ => null
                };
                rows.Add(new SupportMessageItem(
                    $"{author} · {FormatTime(message.Created)} · {marker}", message.Text, admin,
                    attachment));
            }
            // Queued or failed local items follow the server messages of the thread.
            foreach (var item in state.Outbox.Where(item => item.Thread == selection.Id))
            {
                var marker = item.Problem == null ? Text.SupportQueued : Text.SupportFailed;
                rows.Add(new SupportMessageItem($"{Text.SupportYou} · {FormatTime(item.Queued)} · {marker}", item.Text, false,
                    item.Attachment ? Text.SupportAttachmentPending : null));
            }
        }
        Messages = rows;
        OnPropertyChanged(nameof(Messages));
        // These derived properties depend on _state and Selection, so they are all renewed after
        // every rebuild.
        foreach (var name in new[] { nameof(HasUnread), nameof(UnreadCount), nameof(UnreadBadge), nameof(HeaderLabel), nameof(HasFailed), nameof(IsResolved),
            nameof(CanCompose), nameof(SendLabel), nameof(IsComposingNew), nameof(CanAttachScreenshot) }) OnPropertyChanged(name);
        QueueCommand.NotifyCanExecuteChanged();
    }

    private static string Snippet(string text)
    {
        // Uses only the first line, trimmed. A line over 48 characters becomes its first 47,
        // right-trimmed, plus "…".
        var line = text.Split('\n', 2)[0].Trim();
        return line.Length <= 48 ? line : line[..47].TrimEnd() + "…";
    }
    /// <summary>
    /// Only team messages count: one is unread if the server has no read time and its id is not in
    /// the local Read set.
    /// </summary>
    private bool IsUnread(SupportMessage message) => message.Author == "admin" && message.Read == null &&
                                                   _state?.Read.Contains(message.Id) != true;

    /// <summary>
    /// Converts Unix seconds to local time in the short "g" pattern of the UI culture.
    /// </summary>
    private string FormatTime(long seconds) => DateTimeOffset.FromUnixTimeSeconds(seconds).ToLocalTime().ToString("g", Text.Culture);
    private void SetStatus(string? key) { _status = key; OnPropertyChanged(nameof(Status)); }
    /// <summary>
    /// Saves the current draft under the old selection's key before the switch.
    /// </summary>
    partial void OnSelectionChanging(SupportThreadItem? value) { if (!_refreshing) _drafts[Selection?.Id ?? Guid.Empty] = Draft; }
    /// <summary>
    /// Loads the new selection's draft, refreshes messages and marks the thread read. Present's own
    /// reassignment skips this.
    /// </summary>
    partial void OnSelectionChanged(SupportThreadItem? value) { if (_refreshing) return; Draft = _drafts.GetValueOrDefault(value?.Id ?? Guid.Empty) ?? ""; PresentMessages(); _ = MarkShownReadAsync(); }
    /// <summary>
    /// Rows hold formatted text from Text, so they are rebuilt in the new language.
    /// </summary>
    protected override void OnLanguageChanged() { base.OnLanguageChanged(); Present(Selection?.Id); }

    // Treat all local storage errors as non-fatal for the overlay.
    private static bool IsStorageError(Exception error) => error is IOException or InvalidDataException or UnauthorizedAccessException or CryptographicException or ArgumentException or JsonException;
    /// <summary>
    /// Runs only once. Cancelling the token ends a running exchange, and _stopped makes pending
    /// continuations return.
    /// </summary>
    public void Dispose()
    {
        if (_stopped) return;
        _stopped = true;
        _timer.Stop();
        Feature.Dispose();
        _shutdown.Cancel();
        _shutdown.Dispose();
        Screenshot?.Dispose();
    }
}
