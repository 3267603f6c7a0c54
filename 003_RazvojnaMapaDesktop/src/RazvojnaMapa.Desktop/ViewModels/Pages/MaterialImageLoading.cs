using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;

namespace RazvojnaMapa.Desktop.ViewModels.Pages;

/// <summary>
/// Decodes one library image for display off the UI thread. Shared by the gallery page and its
/// detail dialog, which decode the same files for different presentations and would otherwise
/// drift apart on bound, location, and disposal.
/// </summary>
internal static class MaterialImageLoading
{
    // Two thumbnails at a time rather than an unlimited fan-out, so decoding never starves the
    // interface.
    static readonly SemaphoreSlim Thumbnails = new(2);

    /// <summary>
    /// Reads and decodes one image, returning null when there is no image. A library row can
    /// outlive its file, so a failure to open is an absence like any other rather than a fault.
    /// </summary>
    internal static Task<Bitmap?> DecodeAsync(
        Func<CancellationToken, Task<Stream?>> open, int width, bool thumbnail, CancellationToken token)
        => Task.Run(
            async () =>
            {
                try
                {
                    // Checking before open() runs means a cancelled request never opens anything.
                    if (token.IsCancellationRequested) return null;

                    // The 30-second bound covers only the opening. The decode below is not timed.
                    await using var stream = await OpenBoundedAsync(open(token), TimeSpan.FromSeconds(30), token)
                        .ConfigureAwait(false);

                    if (stream is null || token.IsCancellationRequested) return null;

                    // Thumbnails wait for a place in the queue and decode at the width the tile
                    // paints; the detail view decodes directly at the width that fits its space.
                    if (!thumbnail) return PortraitBitmap.Decode(stream, width);

                    // The wait sits outside the try, so a wait cancelled before taking a slot
                    // never releases one. Its OperationCanceledException reaches the catch below
                    // and becomes null.
                    await Thumbnails.WaitAsync(token).ConfigureAwait(false);
                    try
                    {
                        // Checked again because the wait for a slot may have outlasted the
                        // request.
                        return token.IsCancellationRequested ? null : PortraitBitmap.Decode(stream, width);
                    }
                    finally
                    {
                        Thumbnails.Release();
                    }
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    // Only cancellation of this token is turned into null. An
                    // OperationCanceledException from any other source is not caught here.
                    return null;
                }
                catch (Exception error)
                    when (error is IOException or UnauthorizedAccessException or InvalidOperationException
                        or ArgumentException or Microsoft.EntityFrameworkCore.DbUpdateException
                        or Microsoft.Data.Sqlite.SqliteException)
                {
                    // A vanished file, a truncated container, an image the decoder refused, or a
                    // database that briefly locked: an absent picture rather than a screen that
                    // went dead behind it.
                    return null;
                }
            });

    /// <summary>
    /// Waits for the opening of an image for no longer than <paramref name="timeout"/>. An open
    /// that hangs becomes an absent picture instead of a decode task that pins its queue slot
    /// forever.
    /// </summary>
    internal static async Task<Stream?> OpenBoundedAsync(
        Task<Stream?> opening, TimeSpan timeout, CancellationToken token)
    {
        try
        {
            // WaitAsync stops waiting at the timeout or cancellation but leaves the opening
            // running, which is why it is handed off below.
            return await opening.WaitAsync(timeout, token).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // The operation cannot be cancelled, only abandoned: observe it on its own so an open
            // that completes later disposes its handle instead of leaking it.
            ObserveAbandonedOpenAsync(opening);
            // This call is not awaited. The decode answers at once while the abandoned opening
            // finishes on its own.
            return null;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // The decode is moot, but the abandoned opening may still land on a stream nobody
            // will ever take.
            ObserveAbandonedOpenAsync(opening);
            return null;
        }
    }

    /// <summary>
    /// Disposes a handle left behind by an opening that finished after the decode stopped waiting
    /// for it, so a timeout does not leak a file handle each time it fires.
    /// </summary>
    static async Task ObserveAbandonedOpenAsync(Task<Stream?> opening)
    {
        try
        {
            // This waits for however long the abandoned opening takes. Only then can its handle be
            // released.
            var stream = await opening.ConfigureAwait(false);
            if (stream is not null) await stream.DisposeAsync();
        }
        catch (OperationCanceledException)
        {
            // Nothing was opened, so there is nothing to release.
        }
        catch (Exception)
        {
            // Still no stream to dispose, and the decode has already been answered.
        }
    }
}
