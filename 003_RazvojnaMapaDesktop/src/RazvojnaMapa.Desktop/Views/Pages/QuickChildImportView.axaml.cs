/*
 * Adapts the page to its size: under 810 wide it hides the intro help and guidance and stacks the
 * preparation tools below, and under 610 high it shrinks the source input.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using System;

namespace RazvojnaMapa.Desktop.Views.Pages;

public partial class QuickChildImportView : UserControl
{
    public QuickChildImportView()
    {
        InitializeComponent();
        SizeChanged += (_, args) =>
        {
            var compact = args.NewSize.Width < 810;
            IntroHelp.IsVisible = !compact;
            IntroGuidance.IsVisible = !compact;
            // Collapsing the second column to zero width frees its space once the tools move to
            // column 0, row 1.
            PreparationLayout.ColumnDefinitions[1].Width = new GridLength(compact ? 0 : 245);
            Grid.SetColumn(PreparationTools, compact ? 0 : 1);
            Grid.SetRow(PreparationTools, compact ? 1 : 0);
            PreparationTools.Margin = compact ? new Thickness(0, 6, 0, 0) : new Thickness(10, 0, 0, 0);
            // For example, a height of 400 gives 116, and a height of 200 gives 58, which is
            // clamped up to 86.
            SourceInput.Height = args.NewSize.Height < 610 ? Math.Clamp(args.NewSize.Height * 0.29, 86, 160) : 214;
        };
    }
}
