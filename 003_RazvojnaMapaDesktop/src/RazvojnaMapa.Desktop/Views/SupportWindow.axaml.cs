/*
 * Keeps the conversation view scrolled to its newest entry by listening for changes to the
 * Messages property of whatever data context the window gets. The listener is moved when the
 * context changes and removed when the window closes.
 */
using System.ComponentModel;
using System.Runtime.Versioning;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using RazvojnaMapa.Desktop.Support;

namespace RazvojnaMapa.Desktop.Views;

[SupportedOSPlatform("windows")]
public partial class SupportWindow : Window
{
    /// <summary>
    /// The model currently subscribed to; it stays null when the data context does not raise
    /// property changes.
    /// </summary>
    private INotifyPropertyChanged? _model;
    public SupportWindow()
    {
        InitializeComponent();

        DataContextChanged += (_, _) =>
        {
            if (_model is not null)
            {
                // Detach from the old model first so it stops calling this window.
                _model.PropertyChanged -= ModelChanged;
            }

            _model = DataContext as INotifyPropertyChanged;

            if (_model is not null)
            {
                _model.PropertyChanged += ModelChanged;
            }
        };
        Closed += (_, _) =>
        {
            if (_model is not null)
            {
                _model.PropertyChanged -= ModelChanged;
            }
        };
    }

    private void ModelChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(SupportViewModel.Messages))
        {
            // Background priority queues the scroll behind layout work, so newly added messages
            // are measured before scrolling.
            Dispatcher.UIThread.Post(() => Conversation.ScrollToEnd(), DispatcherPriority.Background);
        }
    }

    private void CloseSupport(object? sender, RoutedEventArgs args)
    {
        Close();
    }
}
