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
    /// <summary>
    /// Serialises Open within this process, so two callers cannot each create an id or a key at the
    /// same time.
    /// </summary>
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

    private const string IdFile = "installation-id";

    // Reads the installation id (creating it when asked) and opens its two keys, creating a missing one
    // only when asked; without initialize a missing id or key is an error.
    private static InstallationIdentity OpenCore(string directory, bool initialize)
    {
        var path = Path.Combine(directory, IdFile);
        if (!TryRead(path, out var stored))
        {
            if (!initialize) throw new FileNotFoundException("No installation identity.", path);
            Directory.CreateDirectory(directory);
            // The id is written to a side file and then moved into place without overwriting, so
            // no reader sees a half-written file. If another writer got there first, the move
            // fails, that writer's id wins and this stage file is dropped.
            var stage = path + ".stage";
            File.WriteAllText(stage, JsonSerializer.Serialize(new StoredIdentity(Guid.NewGuid())), new UTF8Encoding(false));
            try { File.Move(stage, path, overwrite: false); }
            catch (IOException) when (File.Exists(path)) { File.Delete(stage); }
            // Reads back whichever file ended up in place, so every caller uses the same id.
            if (!TryRead(path, out stored)) throw new InvalidDataException("Invalid installation identity.");
        }
        var signing = OpenKey(KeyName(stored.Id, "signing"), CngKeyUsages.Signing, initialize);
        // If the wrapping key cannot be opened, the signing key that is already open is disposed
        // before the error propagates.
        try { return new InstallationIdentity(stored.Id, signing, OpenKey(KeyName(stored.Id, "wrapping"), CngKeyUsages.Decryption, initialize)); }
        catch { signing.Dispose(); throw; }
    }

    private static bool TryRead(string path, [NotNullWhen(true)] out StoredIdentity? stored)
    {
        stored = null;
        if (!File.Exists(path)) return false;
        stored = JsonSerializer.Deserialize<StoredIdentity>(File.ReadAllText(path));
        // A file that exists but holds no usable id is an error, never a reason to write a new
        // one.
        if (stored is null || stored.Id == Guid.Empty) throw new InvalidDataException("Invalid installation identity.");
        return true;
    }

    /// <summary>
    /// The N format is 32 hex digits without hyphens, so each new id gets its own pair of keys.
    /// </summary>
    private static string KeyName(Guid id, string purpose) => $"RazvojnaMapa-{id:N}-{purpose}";

    private static RSACng OpenKey(string name, CngKeyUsages usage, bool initialize)
    {
        if (!CngKey.Exists(name, CngProvider.MicrosoftSoftwareKeyStorageProvider))
        {
            if (!initialize) throw new CryptographicException("Missing installation key.");
            Create(name, usage);
        }
        using var key = CngKey.Open(name, CngProvider.MicrosoftSoftwareKeyStorageProvider);
        return new RSACng(key);
    }

    private sealed record StoredIdentity([property: JsonPropertyName("id")] Guid Id);

    private static void Create(string name, CngKeyUsages usage)
    {
        var parameters = new CngKeyCreationParameters
        {
            Provider = CngProvider.MicrosoftSoftwareKeyStorageProvider,
            KeyUsage = usage,
            ExportPolicy = CngExportPolicies.None
        };
        // The key size in bits, passed as a four-byte integer in the provider's Length property.
        parameters.Parameters.Add(new CngProperty("Length", BitConverter.GetBytes(3072), CngPropertyOptions.None));
        // Only the persisted key matters here; the handle is closed at once and OpenKey reopens
        // the key by name.
        using var _ = CngKey.Create(CngAlgorithm.Rsa, name, parameters);
    }

    public void Dispose()
    {
        Signing.Dispose();
        Wrapping.Dispose();
    }
}
