using System.IO.Pipes;

namespace RazvojnaMapa.Desktop.Startup;

/// <summary>
/// One running copy per user and scope. The first copy holds a lock file and listens on a named
/// pipe; a second start finds the lock taken, asks the first copy over the pipe to come forward
/// and exits. The lock is the operating system's, so a copy that crashed leaves nothing behind
/// that blocks the next start.
/// </summary>
internal sealed class SingleInstanceGuard : IDisposable
{
    private static readonly TimeSpan SignalTimeout = TimeSpan.FromSeconds(2);

    private readonly FileStream _lock;
    private readonly string _pipeName;
    private readonly CancellationTokenSource _stop = new();

    private SingleInstanceGuard(FileStream @lock, string pipeName)
    {
        _lock = @lock;
        _pipeName = pipeName;
    }

    /// <summary>The guard of the first copy, or null when another copy runs (it has been asked to come forward).</summary>
    public static SingleInstanceGuard? TryAcquire(string scope)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var name = new string($"RazvojnaMapa.{scope}.{Environment.UserName}"
            .Select(c => invalid.Contains(c) || char.IsWhiteSpace(c) ? '_' : c).ToArray());
        var path = Path.Combine(Path.GetTempPath(), name + ".lock");
        try
        {
            return new SingleInstanceGuard(
                new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None), name);
        }
        catch (IOException)
        {
            Signal(name);
            return null;
        }
    }

    /// <summary>Runs <paramref name="activate"/> (on a background thread) each time a second start signals.</summary>
    public void ListenForActivation(Action activate)
    {
        ArgumentNullException.ThrowIfNull(activate);
        _ = Task.Run(() => ListenAsync(activate, _stop.Token));
    }

    public void Dispose()
    {
        _stop.Cancel();
        _lock.Dispose();
    }

    private async Task ListenAsync(Action activate, CancellationToken cancellationToken)
    {
        var signal = new byte[1];
        while (!cancellationToken.IsCancellationRequested)
        {
            NamedPipeServerStream pipe;
            try
            {
                pipe = new NamedPipeServerStream(_pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            }
            catch (IOException)
            {
                // The pipe cannot be opened: later starts still exit, they just cannot bring this window forward.
                return;
            }

            await using (pipe)
            {
                try
                {
                    await pipe.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
                    if (await pipe.ReadAsync(signal, cancellationToken).ConfigureAwait(false) > 0)
                        activate();
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (IOException)
                {
                    // The other start went away before it spoke; wait for the next one.
                }
            }
        }
    }

    private static void Signal(string pipeName)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            pipe.Connect(SignalTimeout);
            pipe.WriteByte(1);
            pipe.Flush();
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException)
        {
            // The first copy is still starting or closing; this start exits all the same.
        }
    }
}
