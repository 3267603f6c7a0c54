/*
 * Page handlers: viewport width changes call UpdateColumns, resizes pass the new size to
 * ArrangeDetail, and helpers move focus or bring controls into view.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using RazvojnaMapa.Desktop.ViewModels.Pages;
using Avalonia;

namespace RazvojnaMapa.Desktop.Views.Pages;

public partial class MaterialsPageView : UserControl
{

    private void OnScrollChanged(object sender, ScrollChangedEventArgs args)
    {
        // Only width changes count; scrolling and height changes skip the update.
        if (args.ViewportDelta.X != 0)
            UpdateColumns();
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs args)
    {
        ArrangeDetail(args.NewSize);
    }

    private void FocusDetailPanel()
    {
        DetailPanel.Focus();
    }

    private void BringComposerIntoView()
    {
        Composer.BringIntoView();
    }

    private void FocusCancelDeletion()
    {
        // A null _model counts as false, so nothing gets focus.
        if (_model?.ConfirmDelete == true)
            CancelDeletion.Focus();
    }

}
