/*
 * Turns an online status JSON object into an immutable record, and rate-limits transfer progress
 * before handing it to a publisher. ProgressThrottle remembers when it last published and what it
 * showed, and drops reports that arrive too soon unless they start, finish or switch an item, or
 * clear the display.
 */
using System;
using System.Diagnostics;
using System.Text.Json;

namespace RazvojnaMapa.Desktop.Online;

internal sealed record OnlineStatus(
    Guid Epoch, DateTimeOffset Expires,
    bool Usable, bool Verifiable, bool Verified,
    string Contact, string PendingContact, long Used, long Limit,
    string UploadToken, bool UploadEnabled, bool Mail, string Roster = "")
{
    /// <summary>
    /// Every property except roster must be present or GetProperty throws; null strings become
    /// empty and expires is read as Unix seconds.
    /// </summary>
    internal static OnlineStatus Parse(JsonElement e) => new(
        e.GetProperty("epoch").GetGuid(),
        DateTimeOffset.FromUnixTimeSeconds(e.GetProperty("expires").GetInt64()),
        e.GetProperty("usable").GetBoolean(),
        e.GetProperty("verifiable").GetBoolean(),
        e.GetProperty("verified").GetBoolean(),
        e.GetProperty("contact").GetString() ?? "",
        e.GetProperty("pendingContact").GetString() ?? "",
        e.GetProperty("used").GetInt64(),
        e.GetProperty("limit").GetInt64(),
        e.GetProperty("uploadToken").GetString() ?? "",
        e.GetProperty("uploadEnabled").GetBoolean(),
        e.GetProperty("mail").GetBoolean(),
        e.TryGetProperty("roster", out var roster) ? roster.GetString() ?? "" : "");
}

internal sealed record TransferProgress(int Index, int Count, long Received, long Total);

internal sealed class ProgressThrottle
{
    private readonly Action<TransferProgress?> _publish;
    private readonly TimeSpan _interval;
    private readonly Func<long> _clock;
    private long _last;
    private TransferProgress? _shown;

    public ProgressThrottle(
        Action<TransferProgress?> publish,
        TimeSpan interval,
        Func<long>? clock = null)
    {
        _publish = publish;
        _interval = interval;
        // A custom clock must return Stopwatch timestamps, because GetElapsedTime converts them
        // using the Stopwatch frequency.
        _clock = clock ?? Stopwatch.GetTimestamp;
        // long.MinValue means nothing has been published yet, so the first report skips the
        // interval check.
        _last = long.MinValue;
    }

    internal void Report(TransferProgress? progress)
    {
        long now = _clock();
        // With a 500 ms interval, 40 of 100 bytes arriving 200 ms after the last publish is
        // dropped, while 100 of 100 or a new Index is published.
        bool force = progress is null
            || progress.Received == 0
            || progress.Received >= progress.Total
            || progress.Index != _shown?.Index;
        if (!force && _last != long.MinValue && Stopwatch.GetElapsedTime(_last, now) < _interval)
        {
            return;
        }
        // A null report while nothing is shown is ignored, so the display is not cleared twice.
        if (progress is null && _shown is null)
        {
            return;
        }
        _last = now;
        _shown = progress;
        _publish(progress);
    }
}
