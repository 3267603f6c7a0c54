/*
 * Builds in code the row template for each layer in the editor's layer list, and routes the row's
 * pointer and key events to the page view model. CreateLayerRowTemplate gives the list a template
 * that calls BuildLayerRow for each PortfolioLayerViewModel. The row's bindings resolve against
 * that layer, while the handlers read this control's own DataContext as the editor view model. A
 * tap selects the layer, and a double tap selects it and starts a rename. Enter or leaving the
 * name box commits the rename through the editor's command, with the layer as parameter. Icons,
 * brushes and converters are looked up from this control's resources when each row is built.
 */
using System;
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
using RazvojnaMapa.Desktop.ViewModels.Pages;

namespace RazvojnaMapa.Desktop.Views.Pages;

public partial class PortfolioEditorView : UserControl
{
    /// <summary>
    /// Handlers added with these routes see events raised on the element itself and events bubbling
    /// up from its children, but not tunnelling ones.
    /// </summary>
    private const RoutingStrategies HandlerRoutes = RoutingStrategies.Direct | RoutingStrategies.Bubble;

    private IDataTemplate CreateLayerRowTemplate() =>
        new FuncDataTemplate<PortfolioLayerViewModel>((_, _) => BuildLayerRow());

    private Border BuildLayerRow()
    {
        var row = new Border();
        row.Classes.Add("layerRow");
        // The class names let styles mark the selected row and dim hidden layers; a leading "!"
        // binds to the negation of the property.
        row.BindClass("selected", new Binding("IsSelected"), null);
        row.BindClass("hidden", new Binding("!IsVisible"), null);
        row.AddHandler(TappedEvent, LayerTapped, HandlerRoutes);
        row.AddHandler(DoubleTappedEvent, LayerDoubleTapped, HandlerRoutes);
        row.Bind(AutomationProperties.NameProperty, new Binding("Name"));

        // Columns hold the style icon, the stretching name, the visibility button and the lock
        // button, in that order.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto") };
        row.Child = grid;

        var styleIcon = new PathIcon { Margin = new Thickness(0, 0, 8, 0) };
        grid.Children.Add(styleIcon);
        styleIcon.Classes.Add("small");
        styleIcon.Bind(PathIcon.DataProperty, new Binding("Style")
        {
            Converter = Resource<IValueConverter>("StyleResourceConverter")
        });
        styleIcon.Foreground = Resource<IBrush>("PortfoliosAccentBrush");

        var nameText = new TextBlock();
        grid.Children.Add(nameText);
        Grid.SetColumn(nameText, 1);
        nameText.Classes.Add("caption");
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        nameText.TextTrimming = TextTrimming.CharacterEllipsis;
        nameText.VerticalAlignment = VerticalAlignment.Center;
        // The text and the box share column 1, and IsRenaming makes exactly one of them visible.
        nameText.Bind(IsVisibleProperty, new Binding("!IsRenaming"));

        var nameBox = new TextBox();
        grid.Children.Add(nameBox);
        Grid.SetColumn(nameBox, 1);
        nameBox.Bind(TextBox.TextProperty, new Binding("RenameText"));
        nameBox.Bind(IsVisibleProperty, new Binding("IsRenaming"));
        nameBox.MaxLength = 60;
        nameBox.MinHeight = 0;
        nameBox.Padding = new Thickness(4, 1, 4, 1);
        nameBox.AddHandler(KeyDownEvent, LayerNameKeyDown, HandlerRoutes);
        nameBox.AddHandler(LostFocusEvent, LayerNameLostFocus, HandlerRoutes);
        // The row's DataContext is the layer, so the accessible label is found by walking up to
        // the enclosing UserControl and reading the editor's Strings.
        nameBox.Bind(AutomationProperties.NameProperty, new Binding("DataContext.Strings.LayerName")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });

        // Both icons are stacked in one Panel, and their opposite bindings show only the one that
        // matches the current state.
        grid.Children.Add(CreateToolButton(2, "ToggleVisibilityCommand", "VisibilityToolTip",
            CreateStateIcon("IconEye", "IsVisible"),
            CreateStateIcon("IconEyeOff", "!IsVisible")));

        var unlockedIcon = CreateStateIcon("IconLockOpen", "!IsLocked");
        unlockedIcon.Opacity = 0.55;
        grid.Children.Add(CreateToolButton(3, "ToggleLockCommand", "LockToolTip",
            unlockedIcon,
            CreateStateIcon("IconLockClosed", "IsLocked")));

        return row;
    }

    /// <summary>
    /// The command and tooltip paths resolve against the row's layer, and the tooltip text doubles
    /// as the button's accessible name.
    /// </summary>
    private static Button CreateToolButton(int column, string commandPath, string toolTipPath, params Control[] icons)
    {
        var button = new Button();
        Grid.SetColumn(button, column);
        button.Classes.Add("tool");
        button.Padding = new Thickness(4);
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        button.Bind(ToolTip.TipProperty, new Binding(toolTipPath));
        button.Bind(AutomationProperties.NameProperty, new Binding(toolTipPath));

        var panel = new Panel();
        button.Content = panel;
        foreach (var icon in icons)
            panel.Children.Add(icon);

        return button;
    }

    private PathIcon CreateStateIcon(string iconKey, string visibilityPath)
    {
        var icon = new PathIcon();
        icon.Classes.Add("small");
        icon.Data = Resource<Geometry>(iconKey);
        icon.Bind(IsVisibleProperty, new Binding(visibilityPath));
        return icon;
    }

    /// <summary>
    /// Returns null when the key is not found or the resource is not a T, so a missing resource
    /// yields a null value rather than an exception.
    /// </summary>
    private T? Resource<T>(string key) where T : class =>
        this.TryFindResource(key, out var value) ? value as T : null;

    private void LayerTapped(object? sender, TappedEventArgs e)
    {
        // The handler does nothing unless both DataContexts have the expected types; marking the
        // tap handled stops it from travelling further.
        if (DataContext is PortfolioEditorViewModel vm
            && sender is Border { DataContext: PortfolioLayerViewModel layer })
        {
            vm.SelectedLayer = layer;
            e.Handled = true;
        }
    }

    private void LayerDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is PortfolioEditorViewModel vm
            && sender is Border { DataContext: PortfolioLayerViewModel layer })
        {
            vm.SelectedLayer = layer;
            // The command is given no parameter, so the layer reaches it only through
            // SelectedLayer, which is set on the line before.
            vm.BeginRenameCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void LayerNameKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Enter is marked handled even when the context checks below fail, while other keys pass
        // through untouched.
        e.Handled = true;

        if (sender is TextBox { DataContext: PortfolioLayerViewModel layer } && DataContext is PortfolioEditorViewModel vm)
            vm.CommitRenameCommand.Execute(layer);
    }

    private void LayerNameLostFocus(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Losing focus also commits, so clicking away keeps the typed name instead of leaving the
        // row in rename mode.
        if (sender is TextBox { DataContext: PortfolioLayerViewModel layer } && DataContext is PortfolioEditorViewModel vm)
            vm.CommitRenameCommand.Execute(layer);
    }
}
