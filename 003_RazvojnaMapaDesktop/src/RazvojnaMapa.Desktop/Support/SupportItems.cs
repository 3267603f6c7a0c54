/*
 * Immutable view items for the support screen: a thread row with a combined label, and a message
 * with an optional note.
 */
namespace RazvojnaMapa.Desktop.Support;

public sealed record SupportThreadItem(Guid Id, string Title, string Detail, bool Unread)
{
    public string Label => $"{Title} · {Detail}";
}

public sealed record SupportMessageItem(string Header, string Text, bool FromSupport = false, string? Note = null)
{
    public bool HasNote => Note is not null;
}
