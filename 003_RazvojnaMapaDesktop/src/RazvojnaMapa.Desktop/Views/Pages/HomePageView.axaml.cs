/*
 * Fits the home page's card layouts to their width: child cards get as many columns as fit the
 * minimum chip width, and overview cards switch between one and two columns.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace RazvojnaMapa.Desktop.Views.Pages;

public partial class HomePageView : UserControl
{
    private const double ChipMinWidth = 210d;
    private const double OverviewTwoColumnWidth = 760d;

    public HomePageView()
    {
        InitializeComponent();
        ChildCards.SizeChanged += (_, e) => UpdateColumns(e.NewSize.Width);
        OverviewCards.SizeChanged += (_, e) =>
            OverviewCards.Columns = e.NewSize.Width >= OverviewTwoColumnWidth ? 2 : 1;
    }

    private void UpdateColumns(double width)
    {
        // If the items panel is missing or not a UniformGrid, the width change is ignored.
        if (ChildCards.ItemsPanelRoot is UniformGrid grid)
        {
            // For example, width 440 gives (448)/218 = 2 columns, and Math.Max keeps at least one
            // column when the space is narrow.
            grid.Columns = Math.Max(1, (int)((width + 8) / (ChipMinWidth + 8)));
        }
    }

}
