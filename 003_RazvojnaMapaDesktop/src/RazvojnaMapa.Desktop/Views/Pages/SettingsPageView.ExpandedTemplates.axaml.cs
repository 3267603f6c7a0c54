/*
 * Builds one settings row in code: a bold status message and a muted educator-status caption
 * stacked on the left, with an icon-only delete button on the right. Text, visibility, tooltip,
 * accessible name and command all come from bindings resolved against the row's inherited
 * DataContext, expected to be a SettingsPageViewModel, so nothing is read from the model at build
 * time.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using RazvojnaMapa.Desktop.ViewModels.Pages;

namespace RazvojnaMapa.Desktop.Views.Pages;

public partial class SettingsPageView : UserControl
{
    /// <summary>
    /// Each call creates a new, unattached element tree whose root is the returned border, so the
    /// caller must place it in the page for its bindings and resources to resolve.
    /// </summary>
    private Control BuildEducatorRow()
    {
        var border = new Border();
        border.BorderBrush = this.FindResource("BorderBrush") as IBrush;
        // A bottom-only edge draws a separator line under the row.
        border.BorderThickness = new Thickness(0, 0, 0, 1);
        border.Padding = new Thickness(0, 6, 0, 6);

        // The star column takes the remaining width so the status text can wrap, while the Auto
        // column keeps the button at its natural size.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };
        border.Child = grid;

        var textPanel = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        grid.Children.Add(textPanel);

        var statusText = new TextBlock();
        statusText.Classes.Add("body");
        statusText.FontWeight = FontWeight.SemiBold;
        statusText.Bind(TextBlock.TextProperty, new Binding(nameof(SettingsPageViewModel.StatusMessage)));
        statusText.TextWrapping = TextWrapping.Wrap;
        textPanel.Children.Add(statusText);

        var educatorText = new TextBlock();
        educatorText.Classes.Add("caption");
        educatorText.Classes.Add("muted");
        educatorText.Bind(TextBlock.TextProperty, new Binding(nameof(SettingsPageViewModel.EducatorStatus)));
        // The converter hides the caption when EducatorStatus is null or empty, so no blank line
        // is left under the status.
        educatorText.Bind(Visual.IsVisibleProperty, new Binding(nameof(SettingsPageViewModel.EducatorStatus))
        {
            Converter = StringConverters.IsNotNullOrEmpty
        });
        textPanel.Children.Add(educatorText);

        var deleteButton = new Button();
        grid.Children.Add(deleteButton);
        Grid.SetColumn(deleteButton, 1);
        deleteButton.Classes.Add("tool");
        deleteButton.Bind(Button.CommandProperty, new Binding(nameof(SettingsPageViewModel.DeleteEducatorCommand)));
        deleteButton.VerticalAlignment = VerticalAlignment.Center;
        // The tooltip and the automation name are bound to two different view-model properties.
        deleteButton.Bind(ToolTip.TipProperty, new Binding(nameof(SettingsPageViewModel.DeleteEducatorLabel)));
        deleteButton.Bind(AutomationProperties.NameProperty, new Binding(nameof(SettingsPageViewModel.DeleteEducatorButtonTip)));
        AutomationProperties.SetAutomationId(deleteButton, "Settings.Educator.Delete");

        var deleteIcon = new PathIcon();
        deleteButton.Content = deleteIcon;
        deleteIcon.Classes.Add("small");
        // If the resource is missing or is not a Geometry, the cast yields null and the icon is
        // drawn empty.
        deleteIcon.Data = this.FindResource("IconDelete") as Geometry;

        return border;
    }
}
