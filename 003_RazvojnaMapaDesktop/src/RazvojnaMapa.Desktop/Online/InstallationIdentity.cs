using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RazvojnaMapa.Desktop.Online;

/// <summary>
/// The identity of this installation: an id and two per-installation RSA keys
/// kept by the Windows software key storage provider, one for signing requests
/// and one for unwrapping responses. Their private halves cannot be exported.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed partial class InstallationIdentity : IDisposable
{
    private static readonly object OpenGate = new();

    public InstallationIdentity(Guid id, RSACng signing, RSACng wrapping)
    {
        Id = id;
        Signing = signing;
        Wrapping = wrapping;
    }

    /// <summary>The server's name for this installation.</summary>
    internal Guid Id { get; }

    /// <summary>Signs requests; the private half is non-exportable.</summary>
    internal RSA Signing { get; }

    /// <summary>Unwraps what was encrypted for this installation.</summary>
    internal RSA Wrapping { get; }

    internal static InstallationIdentity Open(string directory, bool initialize)
    {
        lock (OpenGate)
            return OpenCore(directory, initialize);
    }

    private static void Create(string name, CngKeyUsages usage)
    {
        var parameters = new CngKeyCreationParameters
        {
            Provider = CngProvider.MicrosoftSoftwareKeyStorageProvider,
            KeyUsage = usage,
            ExportPolicy = CngExportPolicies.None
        };
        parameters.Parameters.Add(new CngProperty("Length", BitConverter.GetBytes(3072), CngPropertyOptions.None));
        using var _ = CngKey.Create(CngAlgorithm.Rsa, name, parameters);
    }

    public void Dispose()
    {
        Signing.Dispose();
        Wrapping.Dispose();
    }
}
