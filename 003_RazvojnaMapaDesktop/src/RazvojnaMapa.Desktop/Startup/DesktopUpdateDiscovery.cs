using Avalonia.Controls;
using Avalonia.Threading;
using RazvojnaMapa.Application.Updates;

namespace RazvojnaMapa.Desktop.Startup;

/// <summary>
/// Looks for updates without being asked: shortly after the window opens, then every few hours.
/// A computer that slept through a check catches up when the window is next activated.
/// A background check never reports a failure; the status bar only shows a found update.
/// </summary>
internal sealed class DesktopUpdateDiscovery : IDisposable
{
    private static readonly TimeSpan FirstCheckDelay = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);

    private readonly Window _window;
    private readonly UpdateCoordinator _coordinator;
    private readonly DispatcherTimer _timer = new();
    private DateTime? _lastCheck;
    private bool _started;
    private bool _disposed;

    public DesktopUpdateDiscovery(Window window, UpdateCoordinator coordinator)
    {
        _window = window ?? throw new ArgumentNullException(nameof(window));
        _coordinator = coordinator ?? throw new ArgumentNullException(nameof(coordinator));
        _timer.Tick += (_, _) => Check();
    }

    public void Start()
    {
        if (_started || _disposed || _coordinator.State.Status == UpdateStatus.NotSupported) return;
        _started = true;
        _timer.Interval = FirstCheckDelay;
        _timer.Start();
        _window.Activated += OnActivated;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _timer.Stop();
        _window.Activated -= OnActivated;
    }

    private void OnActivated(object? sender, EventArgs e)
    {
        if (_lastCheck is { } last && DateTime.UtcNow - last >= CheckInterval) Check();
    }

    private void Check()
    {
        _timer.Stop();
        _lastCheck = DateTime.UtcNow;
        _ = _coordinator.CheckInBackgroundAsync();
        _timer.Interval = CheckInterval;
        _timer.Start();
    }
}
