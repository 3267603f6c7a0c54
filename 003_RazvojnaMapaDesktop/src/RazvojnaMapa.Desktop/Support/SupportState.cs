namespace RazvojnaMapa.Desktop.Support;

// Everything the Desktop side keeps for support between runs: the last adopted epoch,
// the messages still waiting to go out, the conversations fetched so far, and which
// incoming messages were already shown here.
internal sealed record SupportState
{
    // The epoch this device last adopted.
    public Guid Epoch { get; set; }

    /// <summary>
    /// Init-only, so after construction this list can be changed only in place, and a with-copy of
    /// the record shares the same list.
    /// </summary>
    public List<SupportPending> Outbox { get; init; } = new();

    /// <summary>
    /// Unlike Outbox, the whole list can be replaced after construction.
    /// </summary>
    public List<SupportConversation> Threads { get; set; } = new();

    // id of each incoming message this device has shown.
    public HashSet<Guid> Read { get; init; } = new();
}

/// <summary>
/// Record equality compares Messages by reference, so equal contents in separate lists are unequal.
/// </summary>
internal sealed record SupportConversation(
    Guid Id, long Created, long Expires, long? Resolved, List<SupportMessage> Messages);

internal sealed record SupportMessage(
    Guid Id, string Author, string Text, long Created,
    long? Delivered, long? Read, string? Attachment = null);

// The reply to one exchange: what was sent and the currently visible conversations.
internal sealed record SupportExchange(string Send, List<SupportConversation> Threads);

// One queued user message. Start marks the message that opens a new conversation;
// Problem and Context are optional details sent along with it.
internal sealed record SupportPending(
    Guid Thread, Guid Id, bool Start, string Text, long Queued,
    string? Problem = null, string? Context = null, bool Attachment = false);
