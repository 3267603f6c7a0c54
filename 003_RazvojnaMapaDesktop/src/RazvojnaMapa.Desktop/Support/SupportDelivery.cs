using System;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using RazvojnaMapa.Application.Support;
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

    private async Task<Guid> RegisterAsync(InstallationIdentity identity, CancellationToken token)
    {
        var json = await _client.SendAsync(identity, "/v1/support/registration",
            Guid.Empty, null, false, token).ConfigureAwait(false);
        var epoch = json.GetProperty("epoch").GetGuid();
        if (epoch == Guid.Empty)
            throw new System.IO.InvalidDataException("Support registration.");
        _mailbox.Write(current => current.Epoch = epoch);
        return epoch;
    }
}
