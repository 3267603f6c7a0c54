/*
 * Builds the item visuals for two lists on the materials page: a toggle chip for each filter entry
 * and a button for each tag entry. Every value comes from bindings to the item being shown, so
 * that item's data context must expose Label, CountLabel, IsActive, IsAll, IsSelected and
 * SelectTagCommand. Each call returns a new control tree, so every item gets its own instance.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using System;

namespace RazvojnaMapa.Desktop.Views.Pages;

public partial class MaterialsPageView : UserControl
{
    private partial class XamlClosure_11
    {
        public static object Build_36(IServiceProvider prov)
        {
            var chip = new ToggleButton(){Classes = { "chip" }};
            // The chip's checked state follows IsActive. Label doubles as the automation name so
            // assistive tools announce the chip text.
            chip[!ToggleButton.IsCheckedProperty] = new Binding("IsActive");
            chip[!AutomationProperties.NameProperty] = new Binding("Label");
            var chipContent = new StackPanel(){Orientation = Orientation.Horizontal, Spacing = 6};
            chip.Content = chipContent;
            // The 200 cap with ellipsis trimming keeps a long label from widening the chip; the
            // count beside it stays visible.
            var labelText = new TextBlock(){VerticalAlignment = VerticalAlignment.Center, MaxWidth = 200, TextTrimming = TextTrimming.CharacterEllipsis};
            labelText[!TextBlock.TextProperty] = new Binding("Label");
            chipContent.Children.Add(labelText);
            var countText = new TextBlock(){Classes = { "caption", "muted" }, VerticalAlignment = VerticalAlignment.Center};
            countText[!TextBlock.TextProperty] = new Binding("CountLabel");
            chipContent.Children.Add(countText);
            return chip;
        }
        public static object Build_37(IServiceProvider prov)
        {
            var tagButton = new Button(){Classes = { "tagState" }};
            // The "all" and "some" classes switch with IsAll and IsSelected, so styles written for
            // tagState can tell the states apart.
            tagButton.BindClass("all", new Binding("IsAll"), null);
            tagButton.BindClass("some", new Binding("IsSelected"), null);
            tagButton.Margin = new Thickness(0, 0, 0, 3);
            tagButton[!Button.CommandProperty] = new Binding("SelectTagCommand");
            // A binding with no path passes the whole data context, so SelectTagCommand receives
            // the tag item itself.
            tagButton[!Button.CommandParameterProperty] = new Binding();
            tagButton[!AutomationProperties.NameProperty] = new Binding("Label");
            // Auto, star, auto: the icon and the right-hand info keep their natural width, and the
            // label takes the remaining space and trims.
            var grid = new Grid(){ColumnDefinitions = new ColumnDefinitions() { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(1, GridUnitType.Star), new ColumnDefinition(GridLength.Auto) }};
            tagButton.Content = grid;
            var leftIcon = new PathIcon(){Classes = { "small" }, Margin = new Thickness(0, 0, 8, 0)};
            // Resource observables reapply the icon and brush if those resources change later.
            leftIcon.Bind(PathIcon.DataProperty, leftIcon.GetResourceObservable("IconPerson"));
            leftIcon.Bind(TemplatedControl.ForegroundProperty, leftIcon.GetResourceObservable("MaterialsAccentBrush"));
            grid.Children.Add(leftIcon);
            var tagLabel = new TextBlock(){[Grid.ColumnProperty] = 1, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center};
            tagLabel[!TextBlock.TextProperty] = new Binding("Label");
            grid.Children.Add(tagLabel);
            var rightInfo = new StackPanel(){[Grid.ColumnProperty] = 2, Orientation = Orientation.Horizontal};
            grid.Children.Add(rightInfo);
            var check = new PathIcon(){Classes = { "small" }};
            check.Bind(PathIcon.DataProperty, check.GetResourceObservable("IconCheckmarkCircle"));
            // The checkmark shows when IsAll is true, and the count shows when IsSelected is true.
            // If both are true, both appear.
            check[!Visual.IsVisibleProperty] = new Binding("IsAll");
            check.Bind(TemplatedControl.ForegroundProperty, check.GetResourceObservable("BrandDarkBrush"));
            rightInfo.Children.Add(check);
            var count = new TextBlock(){Classes = { "caption" }};
            count[!TextBlock.TextProperty] = new Binding("CountLabel");
            count[!Visual.IsVisibleProperty] = new Binding("IsSelected");
            count.VerticalAlignment = VerticalAlignment.Center;
            rightInfo.Children.Add(count);
            return tagButton;
        }
    }
}
