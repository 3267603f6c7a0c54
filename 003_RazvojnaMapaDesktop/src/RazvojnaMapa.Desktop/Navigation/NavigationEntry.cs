using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using RazvojnaMapa.Desktop.ViewModels;

namespace RazvojnaMapa.Desktop.Navigation;

// One entry in the desktop navigation rail. Labels resolve through the active
// display language because the catalog is built once but language can change.
public sealed partial class NavigationEntry : ViewModelBase
{
    public NavigationEntry(NavigationDestination destination, string labelKey, string descriptionKey, string iconKey)
    {
        Destination = destination;
        _labelKey = labelKey;
        _descriptionKey = descriptionKey;
        IconKey = iconKey;
    }

    private readonly string _labelKey;

    private readonly string _descriptionKey;

    public NavigationDestination Destination { get; }

    public string IconKey { get; }

    /// <summary>
    /// The resource key comes from the enum member name, e.g. Events gives "EventsAccentBrush", so
    /// renaming a destination means renaming its brushes too.
    /// </summary>
    public string AccentKey => $"{Destination}AccentBrush";

    /// <summary>
    /// Same naming rule, e.g. Home gives "HomeBackgroundBrush".
    /// </summary>
    public string BackgroundKey => $"{Destination}BackgroundBrush";

    /// <summary>
    /// Resolved on every read, so the current language applies.
    /// </summary>
    public string Label => Text.Get(_labelKey);

    public string Description => Text.Get(_descriptionKey);

    // Count shown as a badge on the entry. Zero hides the badge.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasBadge), nameof(BadgeText), nameof(AccessibleName))]
    private int _badge;

    /// <summary>
    /// Negative counts also hide the badge, since only values above zero show it.
    /// </summary>
    public bool HasBadge => Badge > 0;

    // "999+" caps the visible count; larger states are still announced exactly.
    public string BadgeText => Badge > 999 ? "999+" : Badge.ToString(CultureInfo.CurrentCulture);

    // Label and badge count announced together as one control.
    public string AccessibleName => HasBadge
        ? $"{Label}, {string.Format(Text.Culture, Text.MaterialsNewCountFormat, Badge)}"
        : Label;

    // Stable selector for UI automation.
    public string AutomationId => $"Nav.{Destination}";
}
