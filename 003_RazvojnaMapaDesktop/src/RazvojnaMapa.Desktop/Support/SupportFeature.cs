/*
 * Keeps a cached verdict on whether support requests are allowed. It refreshes the verdict from a
 * supplied query on a dispatcher timer, every five minutes by default, and stores it in a small
 * file so it is known at the next start. Only one query runs at a time, since overlapping
 * refreshes share the running task. An unknown verdict counts as enabled, and Changed fires only
 * when Enabled flips. Failed queries keep the previous verdict.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;

namespace RazvojnaMapa.Desktop.Support;

/// <summary>Checks whether this installation may use support requests.</summary>
internal sealed class SupportFeature : IDisposable
{
    internal static readonly TimeSpan Interval = TimeSpan.FromMinutes(5);
    private readonly string _file;
    private readonly Func<CancellationToken, Task<bool?>> _query;
    private readonly DispatcherTimer _timer;
    private readonly CancellationTokenSource _shutdown = new();
    private Task _checking = Task.CompletedTask;
    private bool _disposed;

    internal SupportFeature(string directory, Func<CancellationToken, Task<bool?>> query,
        TimeSpan? interval = null)
    {
        _file = Path.Combine(directory, "support-feature");
        _query = query;
        _timer = new DispatcherTimer { Interval = interval ?? Interval };
        // The task is discarded because CheckAsync catches the expected network, cancellation and
        // parsing failures itself.
        _timer.Tick += (_, _) => _ = RefreshAsync();
        Known = Read();
    }

    /// <summary>The most recent verdict, or <see langword="null"/> when none is known.</summary>
    public bool? Known { get; private set; }

    public bool Enabled => Known != false;

    internal int Requests { get; private set; }

    public event EventHandler? Changed;

    public Task StartAsync()
    {
        if (_disposed)
            return Task.CompletedTask;
        _timer.Start();
        return RefreshAsync();
    }

    public Task RefreshAsync()
    {
        if (_disposed)
            return Task.CompletedTask;
        // Returns the running check when one is in progress; otherwise starts a new one and
        // remembers it.
        return !_checking.IsCompleted ? _checking : _checking = CheckAsync();
    }

    public void MarkDisabled() => Apply(false, false);

    private async Task CheckAsync()
    {
        bool? value;
        // Counts started queries, including those that later fail.
        Requests++;
        try
        {
            value = await _query(_shutdown.Token);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or OperationCanceledException or JsonException or InvalidDataException)
        {
            // The previous verdict stays in place.
            return;
        }
        // A result that arrives after disposal is dropped.
        if (_disposed)
            return;
        Apply(value, true);
    }

    private void Apply(bool? value, bool persistUnknown)
    {
        // An unchanged verdict neither rewrites the file nor raises Changed.
        if (Known == value || _disposed)
            return;
        var enabled = Enabled;
        Known = value;
        // A null from a query deletes the file. A false from MarkDisabled is still written,
        // because only null depends on persistUnknown.
        if (value != null || persistUnknown)
            Write(value);
        // Example: true to false flips Enabled and fires Changed; null to true keeps Enabled true,
        // so no event fires, though the file is written.
        if (Enabled != enabled)
            Changed?.Invoke(this, EventArgs.Empty);
    }

    private bool? Read()
    {
        try
        {
            return File.Exists(_file) ? File.ReadAllText(_file).Trim() switch
            {
                "enabled" => true,
                "disabled" => false,
                _ => null
            } : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private void Write(bool? value)
    {
        try
        {
            if (value == null)
            {
                File.Delete(_file);
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            // Writing to a temporary file and moving it over the target keeps a half-written
            // verdict from being read.
            var temporary = _file + ".tmp";
            File.WriteAllText(temporary, value.Value ? "enabled" : "disabled");
            File.Move(temporary, _file, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _timer.Stop();
        // Cancelling stops an in-flight query, which CheckAsync then treats as a failure.
        _shutdown.Cancel();
        _shutdown.Dispose();
    }
}
