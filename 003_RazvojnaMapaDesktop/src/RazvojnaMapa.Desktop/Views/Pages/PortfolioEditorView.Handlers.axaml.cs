/*
 * Handlers for focus, size, data-context and splitter-drag events, each forwarding to one member
 * of this partial view.
 */
using Avalonia.Controls;
using Avalonia.Input;
using RazvojnaMapa.Desktop.ViewModels.Pages;

namespace RazvojnaMapa.Desktop.Views.Pages;

public partial class PortfolioEditorView : UserControl
{
    /// <summary>
    /// The null-conditional call does nothing while _editor is null.
    /// </summary>
    private void TextEditorLostFocus(object s, Avalonia.Input.FocusChangedEventArgs e) => _editor?.CommitTextEditing();

    private void Sized(object? s, SizeChangedEventArgs e)
    {
        SizePreview();
    }

    private void EditorDataContextChanged(object? s, System.EventArgs e)
    {
        // The as cast passes null to Watch when the new DataContext is not a
        // PortfolioEditorViewModel.
        Watch(DataContext as PortfolioEditorViewModel);
    }

    private void ViewBoxChanged(object? s, SizeChangedEventArgs e) => SizeView();

    private void OnResized(object? s, SizeChangedEventArgs e) => SizeView();

    private void PagesSplitterDragCompleted(object? s, VectorEventArgs e) => RememberPagesWidth();
}
