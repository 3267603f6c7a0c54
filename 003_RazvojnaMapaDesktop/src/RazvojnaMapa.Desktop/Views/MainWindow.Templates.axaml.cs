/*
 * Builds, in code, the templates for the window: one view per page view-model type, a title
 * template, a wrap-panel items panel, and the layout of a navigation item. A navigation item is a
 * four-column grid: selection bar, icon, title with subtitle, and badge. Each part binds by
 * property name to whatever item it is shown for. Sizes and the converter come from application
 * resources, and any resource that is missing or of another type leaves the control's default in
 * place.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Microsoft.Extensions.DependencyInjection;
using RazvojnaMapa.ApplicationLayer.Configuration;
using RazvojnaMapa.ApplicationLayer.Contracts.Abstractions;
using RazvojnaMapa.ApplicationLayer.Contracts.Models.Configuration;
using RazvojnaMapa.ApplicationLayer.Contracts.Models.Documents;
using RazvojnaMapa.ApplicationLayer.Features.AttentionEndangered;
using RazvojnaMapa.ApplicationLayer.Features.Portfolios;
using RazvojnaMapa.Desktop.Services;
using RazvojnaMapa.Desktop.Support;
using RazvojnaMapa.Desktop.ViewModels;
using RazvojnaMapa.Desktop.Views.Pages;
using RazvojnaMapa.Versioning;
using RazvojnaMapa.Desktop.ViewModels.Portfolios;
using Button = Avalonia.Controls.Button;
using Window = Avalonia.Controls.Window;
using ScrollViewer = Avalonia.Controls.ScrollViewer;

namespace RazvojnaMapa.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Each entry matches by view-model type and creates a new view every time it is applied, so a
    /// view model whose type has no entry here gets no page view from this set.
    /// </summary>
    private static IDataTemplate[] CreatePageTemplates() =>
    [
        new FuncDataTemplate<HomePageViewModel>((_, _) => new HomePageView()),
        new FuncDataTemplate<ChildrenPageViewModel>((_, _) => new ChildrenPageView()),
        new FuncDataTemplate<MaterialsPageViewModel>((_, _) => new MaterialsPageView()),
        new FuncDataTemplate<PortfoliosPageViewModel>((_, _) => new PortfoliosPageView()),
        new FuncDataTemplate<IntroPageViewModel>((_, _) => new IntroPageView()),
        new FuncDataTemplate<SettingsPageViewModel>((_, _) => new SettingsPageView())
    ];

    /// <summary>
    /// Matches any item and binds to a property named Title, looked up on the item at runtime.
    /// </summary>
    private static IDataTemplate CreateTitleTemplate() =>
        new FuncDataTemplate<object>((_, _) => new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Title")
        });

    private static IDataTemplate CreateNavigationItemTemplate() =>
        new FuncDataTemplate<object>((_, _) => CreateNavigationItem());

    /// <summary>
    /// Lays items out left to right, wrapping to a new row when the width runs out.
    /// </summary>
    private static ITemplate<Panel?> CreateItemsPanelTemplate() =>
        new FuncTemplate<Panel?>(() => new WrapPanel());

    /// <summary>
    /// Returns null when no application is running or the key is not found, which callers treat the
    /// same as a wrong-typed resource.
    /// </summary>
    private static object? FindStaticResource(string key) =>
        Avalonia.Application.Current?.FindResource(key);

    private static Control CreateNavigationItem()
    {
        // The as cast gives null for a missing or non-converter resource, and the bindings below
        // then pass values through unconverted.
        var styleConverter = FindStaticResource("StyleResourceConverter") as IValueConverter;

        // The first column is a fixed 4 units wide for the bar, the icon and badge columns size to
        // their content, and the text column takes the rest.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("4,Auto,*,Auto")
        };
        if (FindStaticResource("NavigationItemHeight") is double minHeight)
        {
            grid.MinHeight = minHeight;
        }

        var selectionBar = new Border
        {
            CornerRadius = new CornerRadius(2),
            Margin = new Thickness(0, 10, 0, 10)
        };
        // No background is set on the bar here, so its look depends entirely on styles that target
        // this class.
        selectionBar.Classes.Add("selectionBar");
        Grid.SetColumn(selectionBar, 0);

        var icon = new PathIcon
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            [!PathIcon.ForegroundProperty] = new Binding("IconForeground") { Converter = styleConverter },
            [!PathIcon.DataProperty] = new Binding("Icon") { Converter = styleConverter }
        };
        icon.Classes.Add("medium");

        var iconBorder = new Border
        {
            Width = 36,
            Height = 36,
            CornerRadius = new CornerRadius(10),
            Margin = new Thickness(10, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center,
            [!Border.BackgroundProperty] = new Binding("IconBackground") { Converter = styleConverter },
            Child = icon
        };
        Grid.SetColumn(iconBorder, 1);

        // The title stays on one line and ends in an ellipsis when it is too long for the column.
        var title = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Title"),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        if (FindStaticResource("FontSizeBody") is double fontSize)
        {
            title.FontSize = fontSize;
        }

        // The subtitle wraps to at most two lines, and only then is it cut with an ellipsis.
        var subtitle = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Subtitle"),
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        subtitle.Classes.Add("navSubtitle");

        var texts = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 7, 6, 7),
            Spacing = 1
        };
        texts.Children.Add(title);
        texts.Children.Add(subtitle);
        Grid.SetColumn(texts, 2);

        // The automation id is built from the item's own id, so "Nav.Home" becomes
        // "Nav.Home.Badge".
        var badge = new Border
        {
            Margin = new Thickness(0, 0, 8, 0),
            [!Visual.IsVisibleProperty] = new Binding("HasBadge"),
            [!AutomationProperties.AutomationIdProperty] = new Binding("AutomationId") { StringFormat = "{0}.Badge" },
            Child = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("BadgeText")
            }
        };
        badge.Classes.Add("navBadge");
        Grid.SetColumn(badge, 3);

        grid.Children.Add(selectionBar);
        grid.Children.Add(iconBorder);
        grid.Children.Add(texts);
        grid.Children.Add(badge);
        return grid;
    }
}
