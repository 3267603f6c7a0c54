/*
 * Avalonia user control code-behind whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace RazvojnaMapa.Desktop.Views.Controls;

public partial class GroupTypeView : UserControl
{
    public GroupTypeView()
    {
        InitializeComponent();
    }
}
