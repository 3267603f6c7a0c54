namespace RazvojnaMapa.Desktop.Views.Controls;

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using RazvojnaMapa.Desktop.ViewModels.Pages;

/// <summary>
/// Inline color editor. Shows a preview swatch, a hex entry, hue, saturation, lightness and opacity
/// sliders, a recent-colours strip and "Done".
/// </summary>
public partial class ColorEditorView : UserControl
{
    /// <summary>
    /// Loads the AXAML markup; without this call the editor shows nothing.
    /// </summary>
    public ColorEditorView() => InitializeComponent();
}
