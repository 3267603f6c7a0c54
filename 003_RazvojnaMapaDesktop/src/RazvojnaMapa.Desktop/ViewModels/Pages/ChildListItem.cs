/*
 * Wraps a ChildDetails as a list row and derives the name, initials, a detail line and the
 * withdrawn flag from it. These are judged against the "today" date fixed at construction. Update
 * swaps the record and SetPortrait swaps the bitmap, and both raise change notifications.
 */
using Avalonia.Media.Imaging;
using RazvojnaMapa.Application.Workspaces;

namespace RazvojnaMapa.Desktop.ViewModels.Pages;

public sealed class ChildListItem : ViewModelBase
{
    private DateOnly _today;
    public ChildListItem(
        ChildDetails details,
        DateOnly today)
    {
        _today = today;
        Details = details;
    }

    public ChildDetails Details { get; private set; }

    public Bitmap? Portrait { get; private set; }

    /// <summary>
    /// The previous bitmap is disposed only after bindings were told about the new one, so this
    /// item owns the bitmaps it is given.
    /// </summary>
    internal void SetPortrait(Bitmap? bitmap)
    {
        var previous = Portrait;
        Portrait = bitmap;
        OnPropertyChanged(nameof(Portrait));
        OnPropertyChanged(nameof(HasPortrait));
        previous?.Dispose();
    }

    public bool HasPortrait => Portrait is not null;

    internal void Update(ChildDetails details)
    {
        Details = details;
        OnPropertyChanged(string.Empty);
    }

    public string Name => Details.FullName;

    public string Initials =>
        string.Concat(
            new[] { Details.FirstName, Details.LastName }
                .Where(n => n.Length > 0)
                .Select(n => char.ToUpper(n[0], Text.Culture)));

    /// <summary>
    /// The withdrawal date is shown only when the child counts as withdrawn as of _today; otherwise
    /// the birth date is shown, and if that is missing the text is empty and HasDetail is false.
    /// </summary>
    public string Detail =>
        Details.WithdrawalDate is { } withdrawal && Details.IsWithdrawn(_today)
            ? string.Format(
                Text.Culture,
                Text.ChildWithdrawnFormat,
                withdrawal.ToString("d", Text.Culture))
            : Details.BirthDate is { } birth
                ? string.Format(
                    Text.Culture,
                    Text.ChildBirthFormat,
                    birth.ToString("d", Text.Culture))
                : string.Empty;

    public bool HasDetail => Detail.Length > 0;

    public bool IsWithdrawn => Details.IsWithdrawn(_today);

    /// <summary>
    /// The N format writes the Guid as 32 hex digits without hyphens.
    /// </summary>
    public string AutomationId => $"Child.{Details.Id:N}";

    internal void Refresh() => OnPropertyChanged(string.Empty);
}
