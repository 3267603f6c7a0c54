/*
 * Builds one row of the portfolios list: a fixed-height two-column grid with a circular initials
 * badge and a trimmed name. Its bindings read Name, AutomationId and Initials from the row's data
 * context. Brushes and font size are looked up from this view's resources.
 */
namespace RazvojnaMapa.Desktop.Views.Pages
{
    using global::Avalonia;
    using global::Avalonia.Automation;
    using global::Avalonia.Controls;
    using global::Avalonia.Data;
    using global::Avalonia.Layout;
    using global::Avalonia.Media;

    public partial class PortfoliosPageView : UserControl
    {
        /// <summary>
        /// Each call returns a new, separate control tree. The bindings name no source, so they
        /// resolve against whatever data context the row inherits. FindResource runs once, when the
        /// row is built.
        /// </summary>
        private Control BuildPortfolioListItem()
        {
            // The Auto column fits the badge: 26 wide plus a 10 right margin makes 36. The star
            // column takes the rest, so a long name is cut with an ellipsis instead of widening
            // the row.
            return new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto)),
                    new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
                },
                Height = 34.0,
                [!AutomationProperties.NameProperty] = new Binding("Name"),
                [!AutomationProperties.AutomationIdProperty] = new Binding("AutomationId"),
                Children =
                {
                    new Border
                    {
                        // A 26 by 26 size with a corner radius of 13, half of 26, makes a full
                        // circle. Changing the size means changing the radius to match.
                        Width = 26.0,
                        Height = 26.0,
                        CornerRadius = new CornerRadius(13.0, 13.0, 13.0, 13.0),
                        [Border.BackgroundProperty] = this.FindResource("PortfoliosBackgroundBrush"),
                        Margin = new Thickness(0.0, 0.0, 10.0, 0.0),
                        Child = new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("Initials"),
                            [TextBlock.FontSizeProperty] = this.FindResource("FontSizeCaption"),
                            FontWeight = FontWeight.SemiBold,
                            [TextBlock.ForegroundProperty] = this.FindResource("PortfoliosAccentBrush"),
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center,
                        },
                    },
                    new TextBlock
                    {
                        [Grid.ColumnProperty] = 1,
                        Classes =
                        {
                            "body",
                        },
                        [!TextBlock.TextProperty] = new Binding("Name"),
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                },
            };
        }
    }
}
