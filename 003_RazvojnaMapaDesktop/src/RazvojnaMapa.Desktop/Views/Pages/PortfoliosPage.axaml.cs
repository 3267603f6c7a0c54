/*
 * Code-behind for the portfolios page, whose handlers set or clear the portrait on the view
 * model's form. Browsing picks a file and crops it, while taking builds a photo directly, and a
 * null result at any step leaves the form unchanged. Setting a portrait clears the pending-removal
 * flag.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using RazvojnaMapa.Application.Abstractions;
using RazvojnaMapa.Desktop.Controls;
using RazvojnaMapa.Desktop.Localization;
using RazvojnaMapa.Desktop.ViewModels.Pages;
using RazvojnaMapa.Domain.Validation;

namespace RazvojnaMapa.Desktop.Views.Pages;

public partial class PortfoliosPage : PageBody
{
    public PortfoliosPage()
    {
        InitializeComponent();
    }

    private async void BrowsePortrait(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Only buttons whose Tag is not a PortfolioTagEditor get through; a button with no Tag
        // also passes, since null matches the negated type pattern.
        if (sender is not Button { Tag: not RazvojnaMapa.Desktop.ViewModels.Pages.PortfolioTagEditor }) return;
        if (ViewModel?.Form is not { } form) return;
        if (await PickPortraitAsync() is not { } portrait) return;
        if (CropSelectedPortrait() is not { } cropped) return;
        form.Portrait = cropped;
        form.PortraitRemovalPending = false;
    }

    private async void TakePortrait(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (ViewModel?.Form is not { } form) return;
        if (BuildPhoto() is not { } portrait) return;
        form.Portrait = portrait;
        form.PortraitRemovalPending = false;
    }

    private void RemovePortrait(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is not Button { Tag: not RazvojnaMapa.Desktop.ViewModels.Pages.PortfolioTagEditor }) return;
        if (ViewModel?.Form is not { } form) return;
        form.Portrait = null;
        form.PortraitRemovalPending = form.SubjectId is not null;
    }
}
