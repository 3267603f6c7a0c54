/*
 * Code-behind for the children page that edits the portrait held on the view model's form. Taking
 * a portrait asks for proxy confirmation first, then picks from the camera source and crops the
 * selection; if any step yields nothing, the handler returns without touching the form.
 */
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using RazvojnaMapa.Desktop.Controls;
using RazvojnaMapa.Desktop.Localization;
using RazvojnaMapa.Desktop.ViewModels.Pages;

namespace RazvojnaMapa.Desktop.Views.Pages;

public partial class ChildrenPage : PageBody
{
    public ChildrenPage()
    {
        InitializeComponent();
    }

    private ChildFormViewModel? Form => ViewModel?.Form;

    private async void TakePortrait(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (Form is null) return;
        var proxied = await ConfirmProxyIfNeededAsync();
        // A null result means the confirmation was declined, so no picker opens.
        if (proxied is null) return;
        if (await PickWithSourceAsync(proxied.Value, MotherPortraitSource.Camera) is not { } portrait) return;
        if (CropSelectedPortrait() is not { } cropped) return;
        Form.Portrait = cropped;
        Form.PortraitRemovalPending = false;
    }

    private void RemovePortrait(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (Form is null) return;
        Form.Portrait = null;
        // Removal is only flagged for a form that already has a subject id; a form without one
        // just drops its portrait.
        Form.PortraitRemovalPending = Form.SubjectId is not null;
    }
}
