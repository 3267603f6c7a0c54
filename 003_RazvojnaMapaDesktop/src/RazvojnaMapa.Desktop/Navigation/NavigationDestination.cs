/*
 * Lists the navigation targets; None comes first, so it is the enum's default value.
 */
namespace RazvojnaMapa.Desktop.Navigation;

public enum NavigationDestination
{
    None,
    Home,
    Children,
    Materials,
    Portfolios,
    Events,
    Settings,
    Questionnaires
}
