/*
 * Builds, in code, the item templates for the portfolios page: a row template for page lists, laid
 * out in a WrapPanel, and a tile template for theme choices. Each template factory ignores its
 * arguments and calls a builder that creates a fresh control tree. The tree's content comes from
 * bindings resolved against the item's DataContext. Both layouts reuse PortfolioPageControl as a
 * hint-free thumbnail, and theme tiles add three color dots.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using RazvojnaMapa.Desktop.Portfolio;
namespace RazvojnaMapa.Desktop.Views.Pages;

public partial class PortfoliosPageView : UserControl
{
    /// <summary>Red stranice: thumbnail levo, naslov i dva caption reda desno.</summary>
    private static readonly FuncDataTemplate<object> PageRowTemplate =
        new((_, _) => BuildPageRow());

    /// <summary>Items panel za listu stranica.</summary>
    private static readonly FuncTemplate<Panel?> PagesPanelTemplate =
        new(() => new WrapPanel());

    /// <summary>Tile teme: thumbnail, tri tačke boja i naziv ispod.</summary>
    private static readonly FuncDataTemplate<object> ThemeTileTemplate =
        new((_, _) => BuildThemeTile());

    /// <summary>
    /// Two-column grid: the thumbnail sits in the Auto column and the text stack takes the
    /// remaining star width.
    /// </summary>
    private static Control BuildPageRow()
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(2, 4),
        };

        // 64x90 keeps nearly the same aspect as the 84x119 theme thumbnail (about 0.711 vs 0.706).
        var thumb = new PortfolioPageControl { Width = 64, Height = 90, ShowHints = false };
        thumb.Bind(PortfolioPageControl.PageProperty, new Binding("Page"));
        thumb.Bind(PortfolioPageControl.PageThemeProperty, new Binding("Theme"));

        var thumbBorder = new Border
        {
            Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Child = thumb,
        };
        thumbBorder.Classes.Add("pageThumb");
        row.Children.Add(thumbBorder);

        var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        // Column 1 is the star column, so the wrapping title and subtitle wrap within whatever
        // width is left after the thumbnail and its 12-unit margin.
        Grid.SetColumn(text, 1);

        var title = new TextBlock { FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
        title.Classes.Add("body");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        text.Children.Add(title);

        var subtitle = new TextBlock { TextWrapping = TextWrapping.Wrap };
        subtitle.Classes.Add("caption");
        subtitle.Classes.Add("muted");
        subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        text.Children.Add(subtitle);

        // Unlike the title and subtitle, details does not wrap, so it always stays on one line.
        var details = new TextBlock();
        details.Classes.Add("caption");
        details.Classes.Add("muted");
        details.Bind(TextBlock.TextProperty, new Binding("Details"));
        text.Children.Add(details);

        row.Children.Add(text);
        return row;
    }

    private static Control BuildThemeTile()
    {
        // The fixed 112 width keeps tiles uniform, leaving 14 units on each side of the centered
        // 84-wide thumbnail.
        var tile = new StackPanel { Spacing = 6, Margin = new Thickness(2, 4), Width = 112 };
        // Gives assistive tools the theme's Name, the same value the caption shows.
        tile.Bind(AutomationProperties.NameProperty, new Binding("Name"));

        var thumb = new PortfolioPageControl { Width = 84, Height = 119, ShowHints = false };
        thumb.Bind(PortfolioPageControl.PageProperty, new Binding("PreviewPage"));
        thumb.Bind(PortfolioPageControl.PageThemeProperty, new Binding("Theme"));

        var thumbBorder = new Border { HorizontalAlignment = HorizontalAlignment.Center, Child = thumb };
        thumbBorder.Classes.Add("pageThumb");
        tile.Children.Add(thumbBorder);

        var swatches = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 3,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // Dots appear left to right in primary, secondary, accent order.
        swatches.Children.Add(BuildSwatch("PrimaryBrush"));
        swatches.Children.Add(BuildSwatch("SecondaryBrush"));
        swatches.Children.Add(BuildSwatch("AccentBrush"));
        tile.Children.Add(swatches);

        var caption = new TextBlock { TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap };
        caption.Classes.Add("caption");
        caption.Bind(TextBlock.TextProperty, new Binding("Name"));
        tile.Children.Add(caption);

        return tile;
    }

    /// <summary>
    /// Makes a 10x10 dot whose Fill binds to the DataContext property named by brushPath, so that
    /// property must supply a brush.
    /// </summary>
    private static Ellipse BuildSwatch(string brushPath)
    {
        var dot = new Ellipse { Width = 10, Height = 10 };
        dot.Bind(Shape.FillProperty, new Binding(brushPath));
        return dot;
    }
}
