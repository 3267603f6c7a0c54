/*
 * Holds the fixed list of seven rail entries, created once, and finds an entry by its destination.
 */
namespace RazvojnaMapa.Desktop.Navigation;

// Single source of the rail entries.
public static class NavigationCatalog
{
    /// <summary>
    /// Get returns these same instances, so a Badge set on its result is also seen through All.
    /// </summary>
    public static IReadOnlyList<NavigationEntry> All { get; } =
    [
        new(NavigationDestination.Home, "NavHome", "HomeDescription", "IconHome"),
        new(NavigationDestination.Children, "NavChildren", "ChildrenDescription", "IconChildren"),
        new(NavigationDestination.Materials, "NavMaterials", "MaterialsDescription", "IconImage"),
        new(NavigationDestination.Questionnaires, "NavQuestionnaires", "QuestionnairesDescription", "IconClipboardCheck"),
        new(NavigationDestination.Portfolios, "NavPortfolios", "PortfoliosDescription", "IconDevelopmentAreas"),
        new(NavigationDestination.Events, "NavEvents", "EventsDescription", "IconCalendarEvent"),
        new(NavigationDestination.Settings, "NavSettings", "SettingsDescription", "IconSettings")
    ];

    public static NavigationEntry Get(NavigationDestination destination)
    {
        // Linear search; a destination with no entry, such as an undefined enum value, throws
        // ArgumentOutOfRangeException instead of returning null.
        return All.FirstOrDefault(entry => entry.Destination == destination)
            ?? throw new ArgumentOutOfRangeException(nameof(destination), destination, "Unknown navigation destination.");
    }
}
