/*
 * Builds one row control of the child import grid in code rather than XAML. Every value comes from
 * bindings resolved against the row's data context, so the same static builder serves every item.
 * CreateCell supplies the three editable text cells; the include checkbox and status panel are
 * built inline.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace RazvojnaMapa.Desktop.Views.Pages
{
    public partial class QuickChildImportView : UserControl
    {
        /// <summary>
        /// Builds one row of the import grid: include checkbox, first name,
        /// last name, birth date and a status column with an optional merge checkbox.
        /// </summary>
        private static Control BuildChildRow()
        {
            // Star columns share what is left after the fixed 46 and 105 columns in a 1:1:1.7
            // ratio. Ignoring spacing, 370 px left gives 100 to each name and 170 to status.
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("46,*,*,105,1.7*")
            };
            // The spacing comes from the "SpacingS" resource as an observable, so it resolves once
            // the row joins a tree that defines it.
            row.Bind(Grid.ColumnSpacingProperty, row.GetResourceObservable("SpacingS"));
            row.Bind(ToolTip.TipProperty, new Binding("Original.RawLine"));

            var include = new CheckBox();
            include.Bind(ToggleButton.IsCheckedProperty, new Binding("IsIncluded"));
            // The checkbox is labelled with the source line number, and the tooltip shows that
            // line's raw text.
            include.Bind(ContentControl.ContentProperty, new Binding("Original.LineNumber"));
            include.Bind(AutomationProperties.NameProperty, new Binding("Strings.IncludeRow"));
            row.Children.Add(include);

            // The include checkbox has no column set, so it stays in column 0.
            row.Children.Add(CreateCell(1, "FirstName", "Strings.FirstName"));
            row.Children.Add(CreateCell(2, "LastName", "Strings.LastName"));
            row.Children.Add(CreateCell(3, "BirthDateText", "Strings.DateOfBirth"));

            var statusPanel = new StackPanel();
            Grid.SetColumn(statusPanel, 4);

            var status = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            status.Bind(TextBlock.TextProperty, new Binding("StatusText"));
            statusPanel.Children.Add(status);

            var merge = new CheckBox();
            // The merge option appears only when CanMerge is true, and it can be changed only
            // while the row is included.
            merge.Bind(Visual.IsVisibleProperty, new Binding("CanMerge"));
            merge.Bind(InputElement.IsEnabledProperty, new Binding("IsIncluded"));
            merge.Bind(ToggleButton.IsCheckedProperty, new Binding("MergeWithExisting"));
            merge.Bind(ContentControl.ContentProperty, new Binding("Strings.MergeWithExisting"));
            statusPanel.Children.Add(merge);

            row.Children.Add(statusPanel);
            return row;
        }

        private static TextBox CreateCell(int column, string textPath, string namePath)
        {
            var cell = new TextBox
            {
                Padding = new Thickness(4, 2, 4, 2),
                MinHeight = 28,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(cell, column);
            // TwoWay makes user edits write back to the row's data.
            cell.Bind(TextBox.TextProperty, new Binding(textPath) { Mode = BindingMode.TwoWay });
            cell.Bind(AutomationProperties.NameProperty, new Binding(namePath));
            return cell;
        }
    }
}
