namespace RazvojnaMapa.Desktop.Navigation;

public enum NavigationDestination
{
    Home,
    Children,
    Materials,
    Portfolios,
    Events,
    Settings,
    Questionnaires
}
