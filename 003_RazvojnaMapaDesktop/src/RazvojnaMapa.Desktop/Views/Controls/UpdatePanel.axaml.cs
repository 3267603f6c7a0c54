/*
 * Avalonia user control whose constructor builds its layout from paired markup.
 */
using Avalonia.Controls;

namespace RazvojnaMapa.Desktop.Views.Controls;

public partial class UpdatePanel : UserControl
{
    public UpdatePanel()
    {
        // Loads the markup's controls; named elements stay null until this runs.
        InitializeComponent();
    }
}
