/*
 * Avalonia user control whose constructor builds its layout from the matching XAML markup.
 */
using Avalonia.Controls;

namespace RazvojnaMapa.Desktop.Views.Controls;

public partial class WorkspaceSetupView : UserControl
{
    public WorkspaceSetupView()
    {
        InitializeComponent();
    }
}
