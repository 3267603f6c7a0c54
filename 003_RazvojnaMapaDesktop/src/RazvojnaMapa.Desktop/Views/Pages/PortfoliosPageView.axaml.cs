/*
 * Creates the portfolios view by loading its markup; BuildPortfolioListItem builds each list row.
 */
using Avalonia.Controls;

namespace RazvojnaMapa.Desktop.Views.Pages;

/// <summary>Portfolio page code-behind.</summary>
public partial class PortfoliosPageView : UserControl
{
    public PortfoliosPageView()
    {
        InitializeComponent();
    }
}
