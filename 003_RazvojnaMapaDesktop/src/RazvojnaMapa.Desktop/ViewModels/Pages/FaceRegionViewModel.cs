/*
 * Wraps one detected face region for display. It exposes the region's geometry and state and
 * builds its label from the child names held by the owning material detail view model. Clicks are
 * passed back to the owner through Select, and Refresh tells bindings to re-read every property.
 */
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using RazvojnaMapa.Application.Documentation;
namespace RazvojnaMapa.Desktop.ViewModels.Pages;
/// <summary>A face region with its number and optional child assignment.</summary>
public sealed partial class FaceRegionViewModel : ViewModelBase
{
    private MaterialDetailViewModel _owner;
    public FaceRegionViewModel(FaceRegion region, int number, MaterialDetailViewModel owner)
    {
        _owner = owner; Region = region; Number = number;
    }
    public FaceRegion Region { get; }
    public Guid Id => Region.Id;
    public int Number { get; }
    public double X => Region.X;
    public double Y => Region.Y;
    public double Width => Region.Width;
    public double Height => Region.Height;
    public bool IsPending => Region.Pending;
    public bool IsIgnored => Region.Ignored;
    public Guid? ChildId => Region.ChildId;
    public bool IsAssigned => ChildId is not null;
    /// <summary>
    /// The label uses the assigned child's name when the owner returns a non-empty one, otherwise
    /// the ignored label, otherwise the region number. For example, an unassigned region numbered 3
    /// that is not ignored shows "3".
    /// </summary>
    public string Label => ChildId is { } id && _owner.ChildName(id) is { Length: > 0 } name
        ? name : IsIgnored ? Text.FacesIgnoredLabel : Number.ToString(Text.Culture);
    public string AutomationName => string.Format(
        Text.Culture, Text.FacesFaceFormat, Number, _owner.Faces.Count) + ": " +
        (IsAssigned ? Label : IsIgnored ? Text.FacesIgnoredLabel : Text.FacesPendingLabel);

    [ObservableProperty] private bool _isSelected;

    /// <summary>
    /// An empty property name signals a change to all properties, so Label and AutomationName are
    /// recomputed from the owner's current data.
    /// </summary>
    internal void Refresh() => OnPropertyChanged(string.Empty);

    public void Select() => _owner.FaceClicked(this);
}
