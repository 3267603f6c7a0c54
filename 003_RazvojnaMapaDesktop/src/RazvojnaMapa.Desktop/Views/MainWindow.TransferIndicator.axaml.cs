/*
 * Flashes a transfer activity indicator whenever the view model publishes a positive pulse token,
 * and routes two button clicks to view model commands. Each pulse applies a "pulse" style class
 * and restarts a 1.5 second timer whose tick removes it, so rapid pulses keep the indicator lit
 * until 1.5 seconds after the last one.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using RazvojnaMapa.Desktop.ViewModels;
using RazvojnaMapa.Desktop.Views.Controls;

namespace RazvojnaMapa.Desktop.Views;

public partial class MainWindow : Window
{
    private readonly DispatcherTimer _transferIndicatorTimer;

    public MainWindow()
    {
        InitializeComponent();
        _transferIndicatorTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1.5),
        };
        _transferIndicatorTimer.Tick += OnTransferIndicatorTick;
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            viewModel.TransferActivityHold = TimeSpan.FromMilliseconds(500);
            // Removing before adding keeps a single subscription when the same view model is
            // assigned again.
            viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            viewModel.PropertyChanged += OnViewModelPropertyChanged;
        }
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(MainWindowViewModel.TransferActivityPulseToken))
            return;

        if (DataContext is not MainWindowViewModel viewModel ||
            viewModel.TransferActivityPulseToken <= 0)
        {
            return;
        }

        // Restarting the timer counts 1.5 seconds from the latest pulse rather than the first.
        _transferIndicatorTimer.Stop();
        TransferActivity.Classes.Remove("pulse");
        TransferActivity.Classes.Add("pulse");
        _transferIndicatorTimer.Start();
    }

    private void OnTransferIndicatorTick(object? sender, EventArgs e)
    {
        // Stopping here makes each pulse end after one tick.
        _transferIndicatorTimer.Stop();
        TransferActivity.Classes.Remove("pulse");
    }

    private void OpenSupport(object? sender, RoutedEventArgs e)
    {
        // The returned task is discarded, so the click handler returns without awaiting the
        // command.
        if (DataContext is MainWindowViewModel viewModel)
            _ = viewModel.Support.ExecuteAsync(null);
    }

    private void OpenUpdateControls(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel)
            _ = viewModel.OpenSettingsCommand.ExecuteAsync(null);
    }
}
