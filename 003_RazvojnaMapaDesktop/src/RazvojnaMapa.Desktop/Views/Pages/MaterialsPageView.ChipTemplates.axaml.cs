/*
 * Builds, in code, the item templates for the materials page: a starred link row, three
 * toggle-chip variants and a wrapping panel for chip rows. Each template is a factory that creates
 * fresh controls for every item and binds them by property name to that item, so item objects must
 * expose the names used (IsSelected, Name, Icon, Title, Label). Icon geometry and the icon
 * converter are looked up from resources each time a control is built, and a failed lookup only
 * leaves the icon empty or unconverted.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;

namespace RazvojnaMapa.Desktop.Views.Pages;

public partial class MaterialsPageView : UserControl
{
    // ---- item templates ---------------------------------------------------

    /// <summary>
    /// Starred link row; its command comes from the hosting list's view model and
    /// receives the item itself as parameter.
    /// </summary>
    private IDataTemplate CreateFavoriteLinkTemplate()
    {
        // Both factory arguments are ignored; bindings resolve against the DataContext that the
        // hosting list assigns to each generated control.
        return new FuncDataTemplate<object>((_, _) =>
        {
            var button = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
            };
            button.Classes.Add("link");
            // The row's own DataContext is the item, so the path climbs to the nearest
            // ItemsControl ancestor and reads the command from that control's DataContext.
            button.Bind(Button.CommandProperty, new Binding("DataContext.OpenItemCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl),
                },
            });
            // An empty-path Binding yields the DataContext itself, so the command receives the
            // whole item.
            button.Bind(Button.CommandParameterProperty, new Binding());

            var icon = new PathIcon();
            icon.Classes.Add("small");
            // If the resource is missing or is not a Geometry, the icon has no data but the title
            // still shows.
            if (this.TryFindResource("IconStar", out var star))
            {
                icon.Data = star as Geometry;
            }

            var text = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 240,
            };
            text.Bind(TextBlock.TextProperty, new Binding("Title"));

            button.Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children = { icon, text },
            };
            return button;
        });
    }

    // ---- filter chips -----------------------------------------------------

    /// <summary>Chip with an icon resolved through the style resource converter.</summary>
    private IDataTemplate CreateIconChipTemplate()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var chip = new ToggleButton();
            chip.Classes.Add("chip");
            // IsChecked binds two-way by default, so clicking a chip writes the new state back to
            // IsSelected.
            chip.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected"));
            // Screen readers get the plain name rather than the icon-plus-text content.
            chip.Bind(AutomationProperties.NameProperty, new Binding("Name"));

            var icon = new PathIcon();
            icon.Classes.Add("small");
            var iconBinding = new Binding("Icon");
            // Without the converter the raw Icon value goes straight to Data, which renders only
            // if it already is a Geometry.
            if (this.TryFindResource("StyleResourceConverter", out var converter))
            {
                iconBinding.Converter = converter as IValueConverter;
            }
            icon.Bind(PathIcon.DataProperty, iconBinding);

            var text = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
            };
            text.Bind(TextBlock.TextProperty, new Binding("Name"));

            chip.Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children = { icon, text },
            };
            return chip;
        });
    }

    /// <summary>Chip showing a trimmed title.</summary>
    private IDataTemplate CreateTitleChipTemplate()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var chip = new ToggleButton();
            chip.Classes.Add("chip");
            chip.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected"));
            chip.Bind(AutomationProperties.NameProperty, new Binding("Title"));

            var text = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                MaxWidth = 200,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            text.Bind(TextBlock.TextProperty, new Binding("Title"));

            // The title text alone is the content, with no icon.
            chip.Content = text;
            return chip;
        });
    }

    /// <summary>Chip whose content is its label.</summary>
    private IDataTemplate CreateLabelChipTemplate()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var chip = new ToggleButton();
            chip.Classes.Add("chip");
            chip.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected"));
            // Label serves as both the visible content and the accessible name.
            chip.Bind(ContentControl.ContentProperty, new Binding("Label"));
            chip.Bind(AutomationProperties.NameProperty, new Binding("Label"));
            return chip;
        });
    }

    /// <summary>Items panel shared by the chip rows.</summary>
    private static ITemplate<Panel?> CreateWrapItemsPanel()
    {
        // A new WrapPanel per call lets each chip row have its own panel, so chips flow onto
        // another line when the row is full.
        return new FuncTemplate<Panel?>(() => new WrapPanel());
    }
}
