/*
 * Builds the view's shared templates in code: three text templates each create a new TextBlock
 * bound by property name to the item they display, and a panel template supplies a virtualizing
 * stack panel for item lists.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;

namespace RazvojnaMapa.Desktop.Views.Pages;

public partial class QuickChildImportView : UserControl
{
    private static readonly FuncDataTemplate<object> StatusTextTemplate = new((_, _) =>
    {
        // Only the status text wraps; the two result templates keep their text on one unwrapped
        // line.
        var textBlock = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap
        };
        textBlock.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        return textBlock;
    });

    private static readonly FuncDataTemplate<object> ResultTextTemplate = new((_, _) =>
    {
        var textBlock = new TextBlock();
        textBlock.Bind(TextBlock.TextProperty, new Binding("ResultText"));
        return textBlock;
    });

    private static readonly FuncDataTemplate<object> ResultDetailsTemplate = new((_, _) =>
    {
        var textBlock = new TextBlock();
        textBlock.Bind(TextBlock.TextProperty, new Binding("ResultDetails"));
        return textBlock;
    });

    /// <summary>
    /// A new panel is created on each call, so every items control gets its own.
    /// </summary>
    private static readonly FuncTemplate<Panel?> ItemsPanelTemplate = new(() => new VirtualizingStackPanel());
}
