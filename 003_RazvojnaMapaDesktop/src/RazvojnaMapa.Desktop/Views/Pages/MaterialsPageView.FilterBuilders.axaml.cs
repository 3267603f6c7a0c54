/*
 * Builds in code the controls for the materials page's item templates: filter buttons laid out in
 * a wrap panel, removable tag chips and person links. Each builder returns a new control that is
 * not yet in the tree. Its own bindings read the item's Name, IconKey or the whole item from its
 * data context. Commands and localized strings come from an ancestor's DataContext through
 * AncestorBinding. Resources are looked up on this view when a builder runs.
 */
namespace RazvojnaMapa.Desktop.Views.Pages;

using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;

public partial class MaterialsPageView : UserControl
{
    /// <summary>
    /// Makes a binding that walks up the tree to the nearest ancestor of the given type and reads
    /// path from it. It resolves only once the control sits under such an ancestor. For example,
    /// "DataContext.SelectFilterCommand" reads the command from the enclosing UserControl's view
    /// model.
    /// </summary>
    private static Binding AncestorBinding(Type ancestorType, string path)
    {
        return new Binding(path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = ancestorType }
        };
    }

    private Control BuildFilterButton()
    {
        var button = new Button
        {
            Padding = new Thickness(8, 3, 8, 3),
            MinHeight = 28,
            Margin = new Thickness(0, 0, 4, 4)
        };
        button.Classes.Add("filter");
        // The command lives on the page's view model, not on the filter item, so it is fetched
        // from the ancestor UserControl.
        button.Bind(Button.CommandProperty, AncestorBinding(typeof(UserControl), "DataContext.SelectFilterCommand"));
        // An empty Binding passes the whole data context, the filter item itself, as the command
        // parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());
        button.Bind(AutomationProperties.NameProperty, new Binding("Name"));

        var text = new TextBlock
        {
            MaxWidth = 200,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        text.Bind(TextBlock.TextProperty, new Binding("Name"));
        button.Content = text;

        return button;
    }

    private Panel BuildFilterItemsPanel()
    {
        return new WrapPanel();
    }

    private Control BuildTagChip()
    {
        var chip = new Border();
        chip.Classes.Add("tagChip");

        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4
        };
        chip.Child = panel;

        var icon = new PathIcon();
        icon.Classes.Add("small");
        // The StyleResourceConverter resource turns IconKey into geometry; if that resource is not
        // found, the cast yields null and the binding has no converter.
        icon.Bind(PathIcon.DataProperty, new Binding("IconKey")
        {
            Converter = this.FindResource("StyleResourceConverter") as IValueConverter
        });
        panel.Children.Add(icon);

        var text = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 200,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        text.Bind(TextBlock.TextProperty, new Binding("Name"));
        panel.Children.Add(text);

        var removeButton = new Button
        {
            Padding = new Thickness(4, 0, 4, 0)
        };
        removeButton.Classes.Add("link");
        // The tooltip and the automation name share one localized string, so screen readers
        // announce the same text the tooltip shows.
        removeButton.Bind(ToolTip.TipProperty, AncestorBinding(typeof(UserControl), "DataContext.Strings.RemoveTag"));
        removeButton.Bind(AutomationProperties.NameProperty, AncestorBinding(typeof(UserControl), "DataContext.Strings.RemoveTag"));
        removeButton.Bind(Button.CommandProperty, AncestorBinding(typeof(UserControl), "DataContext.RemoveTagCommand"));
        removeButton.Bind(Button.CommandParameterProperty, new Binding());

        // The delete icon is looked up once at build time rather than bound.
        var removeIcon = new PathIcon
        {
            Data = this.FindResource("IconDelete") as Geometry
        };
        removeIcon.Classes.Add("small");
        removeButton.Content = removeIcon;
        panel.Children.Add(removeButton);

        return chip;
    }

    private Control BuildPersonLink()
    {
        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left
        };
        button.Classes.Add("link");
        // Unlike the other builders, this reads the command from the nearest ItemsControl, so that
        // control's DataContext must expose OpenPersonCommand.
        button.Bind(Button.CommandProperty, AncestorBinding(typeof(ItemsControl), "DataContext.OpenPersonCommand"));
        button.Bind(Button.CommandParameterProperty, new Binding());

        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };
        button.Content = panel;

        var icon = new PathIcon
        {
            Data = this.FindResource("IconPerson") as Geometry
        };
        icon.Classes.Add("small");
        panel.Children.Add(icon);

        var text = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 240
        };
        text.Bind(TextBlock.TextProperty, new Binding("Name"));
        panel.Children.Add(text);

        return button;
    }
}
