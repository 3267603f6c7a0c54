/*
 * Synchronizes the local support mailbox with the online service in rounds. Each round reads the
 * stored state and obtains an epoch, registering one when none is stored. It then sends at most
 * one pending outbox message with receipts for read admin messages, and writes the returned
 * conversations and send result back. Rounds continue while a message is accepted with "ok",
 * draining the outbox one message per round. An epoch the service reports as missing or expired is
 * cleared and registered again in the next round.
 */
using System;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using RazvojnaMapa.Desktop.Online;

namespace RazvojnaMapa.Desktop.Support;

/// <summary>Synchronizes support messages with the online service.</summary>
[SupportedOSPlatform("windows")]
internal sealed class SupportDelivery
{
    private readonly SupportMailbox _mailbox;
    private readonly OnlineClient _client;

    public SupportDelivery(SupportMailbox mailbox, OnlineClient client)
    {
        _mailbox = mailbox;
        _client = client;
    }

    /// <summary>Registers the support epoch when there is none, sends the oldest queued message and the
    /// read receipts, and adopts the conversations of the reply; repeats while messages go out.
    /// Returns whether the local state changed.</summary>
    internal async Task<bool> ExchangeAsync(CancellationToken token)
    {
        using var identity = _mailbox.OpenIdentity();
        var changed = false;
        // Allows up to PendingLimit + 1 rounds; this cap bounds both outbox draining and repeated
        // epoch registration.
        for (var round = 0; round <= SupportMailbox.PendingLimit; round++)
        {
            var state = _mailbox.Read() ?? new SupportState();
            var epoch = state.Epoch != Guid.Empty ? state.Epoch : await RegisterAsync(identity, token).ConfigureAwait(false);
            // Only messages without a recorded Problem are sent, so a message the service rejected
            // stays in the outbox and is skipped.
            var pending = state.Outbox.FirstOrDefault(item => item.Problem == null);
            // The read field is always sent, possibly empty. It lists admin messages that the
            // local Read set holds but that carry no Read stamp yet.
            var fields = new Dictionary<string, string>
            {
                ["read"] = string.Join(",", state.Threads.SelectMany(thread => thread.Messages)
                    .Where(message => message.Author == "admin" && message.Read == null && state.Read.Contains(message.Id))
                    .Select(message => message.Id.ToString("D")))
            };
            if (pending != null)
            {
                fields["thread"] = pending.Thread.ToString("D");
                fields["id"] = pending.Id.ToString("D");
                fields["start"] = pending.Start ? "1" : "0";
                fields["text"] = pending.Text;
                if (pending.Context != null) fields["context"] = pending.Context;
                if (pending.Attachment && _mailbox.LoadAttachment(pending.Id) is { } image)
                {
                    fields["attachment"] = Convert.ToBase64String(image);
                    // The decoded image bytes are wiped once encoded; only the base64 string in
                    // fields remains.
                    CryptographicOperations.ZeroMemory(image);
                }
            }
            System.Text.Json.JsonElement json;
            try
            {
                json = await _client.SendAsync(identity, "/v1/support/exchange", epoch, fields, false, token).ConfigureAwait(false);
            }
            catch (OnlineRequestException error) when (error.Code is "missing" or "expired" && round < SupportMailbox.PendingLimit)
            {
                // The service no longer knows this epoch: register anew and repeat.
                _mailbox.Write(current => current.Epoch = Guid.Empty);
                // Clearing the epoch counts as a change. In the final round the catch filter no
                // longer matches, so the error reaches the caller instead of looping.
                changed = true;
                continue;
            }
            var exchange = SupportMailbox.DecodeExchange(json);
            var next = _mailbox.Write(current =>
            {
                current.Threads = exchange.Threads;
                // The pending item is found again by id in the freshly read state; if it is gone,
                // only the threads are replaced.
                var index = pending == null ? -1 : current.Outbox.FindIndex(item => item.Id == pending.Id);
                if (index < 0) return;
                // "ok" removes the message, and "none" or "retry" leave it queued. Any other
                // result is stored as its Problem, which excludes it from later rounds.
                if (exchange.Send == "ok") current.Outbox.RemoveAt(index);
                else if (exchange.Send is not ("none" or "retry")) current.Outbox[index] = current.Outbox[index] with { Problem = exchange.Send };
            });
            _mailbox.PruneAttachments(next);
            // A change is reported when a pending message got a final outcome, or when the
            // conversation list differs from what was read before.
            changed |= exchange.Send is not ("none" or "retry") && pending != null
                || !Same(state.Threads, next.Threads);
            // Stops once nothing was sent or the send was not accepted, so only successful sends
            // lead to another round.
            if (pending == null || exchange.Send != "ok") break;
        }
        return changed;
    }

    /// <summary>
    /// Compares conversations pairwise in order, so a mere reordering also counts as a change.
    /// </summary>
    private static bool Same(List<SupportConversation> before, List<SupportConversation> after) =>
        before.Count == after.Count && before.Zip(after).All(pair => (pair.First.Id, pair.First.Created, pair.First.Expires, pair.First.Resolved)
            == (pair.Second.Id, pair.Second.Created, pair.Second.Expires, pair.Second.Resolved)
            && pair.First.Messages.SequenceEqual(pair.Second.Messages));

    private async Task<Guid> RegisterAsync(InstallationIdentity identity, CancellationToken token)
    {
        var json = await _client.SendAsync(identity, "/v1/support/registration",
            Guid.Empty, null, false, token).ConfigureAwait(false);
        var epoch = json.GetProperty("epoch").GetGuid();
        // Guid.Empty means "no epoch" in the stored state, so it cannot be accepted as a
        // registered epoch.
        if (epoch == Guid.Empty)
            throw new System.IO.InvalidDataException("Support registration.");
        _mailbox.Write(current => current.Epoch = epoch);
        return epoch;
    }
}
