/*
 * Each try is posted at Loaded priority and is repeated until the control is visible, inside a top
 * level and accepts focus, or until the attempts run out.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;

namespace RazvojnaMapa.Desktop.Views;

/// <summary>Focuses a templated control once Avalonia has connected the visual tree.</summary>
internal static class FocusWhenReady
{
    /// <summary>
    /// With the default of 6, at most six posts are made. After a success, afterFocus runs once and
    /// a Background-priority check refocuses the control if focus moved away meanwhile.
    /// </summary>
    public static void Request(Control control, Action? afterFocus = null, int attempts = 6)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (control.IsEffectivelyVisible && control.IsAttachedToVisualTree() &&
                control.Focus(NavigationMethod.Tab))
            {
                afterFocus?.Invoke();
                Dispatcher.UIThread.Post(() =>
                {
                    if (!control.IsFocused && control.IsEffectivelyVisible)
                        control.Focus(NavigationMethod.Tab);
                }, DispatcherPriority.Background);
            }
            else if (attempts > 1)
            {
                Request(control, afterFocus, attempts - 1);
            }
        }, DispatcherPriority.Loaded);
    }

    private static bool IsAttachedToVisualTree(this Control control)
        => TopLevel.GetTopLevel(control) is not null;
}
