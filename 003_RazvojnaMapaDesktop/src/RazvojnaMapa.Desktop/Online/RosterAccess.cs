/*
 * Holds a 32-byte roster secret that lives on disk only encrypted with the installation's RSA key
 * (OAEP SHA-256). From it the class derives a token, the token's hash, a share link and an AES-GCM
 * key for sealing roster data. OpenOrCreate reads the existing file or creates one through a
 * uniquely named staged file, while Rotate overwrites the file with a fresh secret. Seal and Open
 * bind each ciphertext to a key fingerprint through associated data.
 */
using System.Buffers.Text;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace RazvojnaMapa.Desktop.Online;

[SupportedOSPlatform("windows")]
internal sealed class RosterAccess : IDisposable
{
    const string FileName = "roster-secret";
    static readonly byte[] Domain = "mraz-roster-1\0"u8.ToArray();
    readonly byte[] _secret;

    RosterAccess(byte[] secret) => _secret = secret;

    internal static RosterAccess OpenOrCreate(string directory, InstallationIdentity identity)
    {
        var path = Path.Combine(directory, FileName);
        if (File.Exists(path)) return Open(path, identity);
        var secret = RandomNumberGenerator.GetBytes(32);
        var stage = Write(directory, identity, secret);
        // The move does not overwrite, so if another process created the file first, the staged
        // copy is deleted and that file's secret is opened instead. Both sides then share one
        // secret.
        try { File.Move(stage, path, overwrite: false); }
        catch (IOException) when (File.Exists(path)) { File.Delete(stage); CryptographicOperations.ZeroMemory(secret); return Open(path, identity); }
        return new(secret);
    }

    internal static RosterAccess Rotate(string directory, InstallationIdentity identity)
    {
        var secret = RandomNumberGenerator.GetBytes(32);
        File.Move(Write(directory, identity, secret), Path.Combine(directory, FileName), overwrite: true);
        return new(secret);
    }

    static RosterAccess Open(string path, InstallationIdentity identity)
    {
        var wrapped = File.ReadAllBytes(path);
        var secret = identity.Wrapping.Decrypt(wrapped, RSAEncryptionPadding.OaepSHA256);
        // A decrypted value of any other length is wiped and rejected.
        if (secret.Length is 32) return new(secret);
        CryptographicOperations.ZeroMemory(secret);
        throw new CryptographicException("Invalid roster secret.");
    }

    static string Write(string directory, InstallationIdentity identity, byte[] secret)
    {
        Directory.CreateDirectory(directory);
        // A GUID in the staged name keeps concurrent writers from colliding, and CreateNew refuses
        // to open an existing file.
        var stage = Path.Combine(directory, "roster-secret." + Guid.NewGuid().ToString("N") + ".stage");
        using var file = new FileStream(stage, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        file.Write(identity.Wrapping.Encrypt(secret, RSAEncryptionPadding.OaepSHA256));
        file.Flush(flushToDisk: true);
        return stage;
    }

    internal string Secret => OnlineClient.Encode(_secret);
    /// <summary>
    /// Distinct HMAC labels derive independent token and key values from the one secret.
    /// </summary>
    internal string Token => OnlineClient.Encode(HMACSHA256.HashData(_secret, "mraz-roster-token-1"u8));
    internal string TokenHash => Convert.ToHexStringLower(SHA256.HashData(Encoding.ASCII.GetBytes(Token)));
    internal string Link(string uploadLink) => uploadLink + "." + Secret;

    internal string Seal(ReadOnlySpan<byte> plaintext, string fingerprint)
    {
        var key = HMACSHA256.HashData(_secret, "mraz-roster-key-1"u8);
        // The layout is a 12-byte nonce, then ciphertext of the plaintext's length, then a 16-byte
        // tag; for example, 100 plaintext bytes give 128 bytes before Base64.
        var sealedData = new byte[12 + plaintext.Length + 16];
        try
        {
            RandomNumberGenerator.Fill(sealedData.AsSpan(0, 12));
            using var aes = new AesGcm(key, 16);
            aes.Encrypt(sealedData.AsSpan(0, 12), plaintext, sealedData.AsSpan(12, plaintext.Length), sealedData.AsSpan(12 + plaintext.Length), Aad(fingerprint));
            return Convert.ToBase64String(sealedData);
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    internal byte[] Open(string sealedRoster, string fingerprint)
    {
        var data = Convert.FromBase64String(sealedRoster);
        // Fewer than 29 bytes cannot hold the 28 bytes of nonce and tag plus one ciphertext byte.
        if (data.Length < 29) throw new CryptographicException("Invalid roster.");
        var key = HMACSHA256.HashData(_secret, "mraz-roster-key-1"u8);
        try
        {
            var plaintext = new byte[data.Length - 28];
            using var aes = new AesGcm(key, 16);
            aes.Decrypt(data.AsSpan(0, 12), data.AsSpan(12, plaintext.Length), data.AsSpan(12 + plaintext.Length), plaintext, Aad(fingerprint));
            return plaintext;
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    static byte[] Aad(string fingerprint)
    {
        // A fingerprint must be 43 base64url characters, the unpadded length of a 32-byte value.
        // It is prefixed with the domain label, whose trailing NUL separates the two.
        if (fingerprint.Length is not 43 || !Base64Url.IsValid(fingerprint)) throw new ArgumentException("Invalid key fingerprint.", nameof(fingerprint));
        return [.. Domain, .. Encoding.ASCII.GetBytes(fingerprint)];
    }

    /// <summary>
    /// After Dispose, every value derived here comes from zeroed bytes.
    /// </summary>
    public void Dispose() => CryptographicOperations.ZeroMemory(_secret);
}
