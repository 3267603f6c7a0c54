/*
 * Avalonia user control whose content is built from its paired XAML markup.
 */
using Avalonia.Controls;

namespace RazvojnaMapa.Desktop.Views.Pages;

public partial class IntroPageView : UserControl
{
    /// <summary>
    /// InitializeComponent loads the XAML-defined controls into this view.
    /// </summary>
    public IntroPageView() => InitializeComponent();
}
