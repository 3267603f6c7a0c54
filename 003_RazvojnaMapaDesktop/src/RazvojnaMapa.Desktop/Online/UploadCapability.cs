/*
 * Keeps a 32-byte upload secret on disk encrypted with the installation's RSA key. From it the
 * class derives a token, the token's hash, a MAC key and a link carrying the secret and the key's
 * fingerprint. OpenOrCreate decrypts an existing file or writes a new secret through a staged
 * file.
 */
using System.Buffers.Text;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace RazvojnaMapa.Desktop.Online;

[SupportedOSPlatform("windows")]
internal sealed class UploadCapability : IDisposable
{
    readonly byte[] _secret;
    UploadCapability(byte[] secret) => _secret = secret;

    internal static UploadCapability OpenOrCreate(string directory, InstallationIdentity identity)
    {
        var path = Path.Combine(directory, "upload-secret");
        if (File.Exists(path))
        {
            var wrapped = File.ReadAllBytes(path);
            var current = identity.Wrapping.Decrypt(wrapped, RSAEncryptionPadding.OaepSHA256);
            if (current.Length is not 32) { CryptographicOperations.ZeroMemory(current); throw new CryptographicException("Invalid upload secret."); }
            return new(current);
        }
        var secret = RandomNumberGenerator.GetBytes(32);
        var stage = path + ".stage";
        using (var file = new FileStream(stage, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            file.Write(identity.Wrapping.Encrypt(secret, RSAEncryptionPadding.OaepSHA256));
            file.Flush(flushToDisk: true);
        }
        // If another writer got there first, the staged copy is deleted and the call repeats, this
        // time reading that writer's file.
        try { File.Move(stage, path, overwrite: false); }
        catch (IOException) when (File.Exists(path)) { File.Delete(stage); CryptographicOperations.ZeroMemory(secret); return OpenOrCreate(directory, identity); }
        return new(secret);
    }

    internal string Secret => OnlineClient.Encode(_secret);
    internal string Token => OnlineClient.Encode(HMACSHA256.HashData(_secret, "mraz-upload-token-1"u8));
    internal string TokenHash => Convert.ToHexStringLower(SHA256.HashData(Encoding.ASCII.GetBytes(Token)));
    internal byte[] MacKey() => HMACSHA256.HashData(_secret, "mraz-upload-mac-1"u8);
    /// <summary>
    /// The fingerprint is the SHA-256 of the public key in SubjectPublicKeyInfo form, passed
    /// through OnlineClient.Encode.
    /// </summary>
    internal static string Fingerprint(InstallationIdentity identity) => OnlineClient.Encode(SHA256.HashData(identity.Wrapping.ExportSubjectPublicKeyInfo()));
    /// <summary>
    /// The link is the app root, then "#u=", the encoded secret, a dot and the fingerprint.
    /// </summary>
    internal string Link(Uri app, InstallationIdentity identity) => new Uri(app, "/").AbsoluteUri + "#u=" + Secret + "." + Fingerprint(identity);
    public void Dispose() => CryptographicOperations.ZeroMemory(_secret);
}
