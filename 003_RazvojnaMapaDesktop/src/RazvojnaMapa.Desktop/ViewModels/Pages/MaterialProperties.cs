/*
 * Immutable record bundling an optional card, property rows, title, kinds text and photo count.
 */
namespace RazvojnaMapa.Desktop.ViewModels.Pages;

public sealed record MaterialProperties(MaterialCard? Card, IReadOnlyList<PropertyRow> Rows, string Title, string Kinds, int Photos)
{
    // Single selection: Card != null.
    public bool IsSingle => Card is not null;
    /// <summary>
    /// A zero or negative photo count yields false.
    /// </summary>
    public bool HasPhotos => Photos > 0;
}
