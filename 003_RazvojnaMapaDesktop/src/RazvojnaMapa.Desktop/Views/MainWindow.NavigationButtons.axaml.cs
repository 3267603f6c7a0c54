/*
 * Builds the navigation buttons for the main window, each bound to a navigation item through its
 * data context so that its style, label, command and automation id follow that item.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using RazvojnaMapa.Application.Features.Indicators;
using RazvojnaMapa.Application.Features.Maps;
using RazvojnaMapa.Application.Features.Projects;
using RazvojnaMapa.Application.Features.Sandbox;
using RazvojnaMapa.Application.Features.Simulations;
using RazvojnaMapa.Application.Features.Sustainability;
using RazvojnaMapa.Desktop.Navigation;
using RazvojnaMapa.Desktop.ViewModels;
using RazvojnaMapa.Infrastructure.Persistence;
using RazvojnaMapa.Infrastructure.Security;
using RazvojnaMapa.Infrastructure.Services;
using RazvojnaMapa.Infrastructure.Simulation;
using RazvojnaMapa.Application.Shared;

namespace RazvojnaMapa.Desktop.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    // Builds one navigation button; the data context is a navigation item.
    private static Button CreateNavigationButton()
    {
        var button = new Button();

        // The two class bindings use opposite conditions, so a button carries exactly one of
        // "primary" or "secondary" and switches between them whenever IsSelected changes.
        button.BindClass("secondary", new Binding("!IsSelected"), null);
        button.BindClass("primary", new Binding("IsSelected"), null);
        button.Margin = new Thickness(0, 4, 8, 0);
        button.Padding = new Thickness(14, 6, 14, 6);
        // Title, Command and AutomationId are resolved by path against the data context, so the
        // button picks them up from whatever item it is attached to.
        button.Bind(ContentControl.ContentProperty, new Binding("Title"));
        button.Bind(Button.CommandProperty, new Binding("Command"));
        button.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));

        return button;
    }
}
