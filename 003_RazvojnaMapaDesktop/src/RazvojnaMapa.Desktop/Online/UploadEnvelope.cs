/*
 * Authenticates and decrypts an upload package made of a JSON manifest and an optional encrypted
 * file stream. Open first checks an HMAC-SHA256 over the manifest parts. It then matches the
 * header against the version, package, batch and recipient key, unwraps a 32-byte AES key with
 * RSA-OAEP-SHA256, and decrypts the metadata and each file chunk with AES-GCM. Parse and Decode
 * accept only one exact byte encoding. The unwrapped key and plaintext buffers are zeroed in
 * finally blocks.
 */
using System;
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace RazvojnaMapa.Desktop.Online;

/// <summary>
/// FileName is null exactly when the package has no file; Workspace and Children are set only for
/// the extended metadata key set.
/// </summary>
internal sealed record UploadMetadata(
    string Kind,
    string? FileName,
    string Type,
    string Note,
    string Context,
    string Sender,
    int Index,
    int Count,
    DateTimeOffset Captured,
    Guid? Workspace = null,
    IReadOnlyList<Guid>? Children = null);

/// <summary>Opens one encrypted upload package: the manifest MAC and context are verified, the metadata
/// is decrypted with AES-GCM and the optional file is decrypted chunk by chunk into the stage stream.</summary>
internal static class UploadEnvelope
{
    private const string Version = "mraz-upload-1";
    /// <summary>
    /// Files are encrypted in 1 MiB chunks, and each chunk's 16-byte GCM tag is stored in the
    /// manifest's tags part.
    /// </summary>
    private const int ChunkSize = 1024 * 1024;
    internal const int MaxFile = 100_000_000;
    internal const int MaxChildren = 50;
    private const int TagSize = 16;
    /// <summary>
    /// ReadMetadata compares key lists with SequenceEqual, so reordered, missing, extra or
    /// duplicated keys are rejected.
    /// </summary>
    private static readonly string[] MetadataKeys = [
        "kind", "filename", "type", "note", "context", "sender", "index", "count", "captured"];
    private static readonly string[] TaggedMetadataKeys = [.. MetadataKeys, "workspace", "children"];
    /// <summary>
    /// Parse re-serializes parsed JSON with these options and requires the result to equal the
    /// input bytes.
    /// </summary>
    private static readonly JsonSerializerOptions Canonical = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    internal static UploadMetadata Open(
        ReadOnlyMemory<byte> cfg,
        Guid package,
        Guid batch,
        RSA recipient,
        byte[] macKey,
        Stream? bin,
        Stream stage)
    {
        // Caps the manifest before any parsing or MAC work.
        if (cfg.Length > 110_000) throw new InvalidDataException("Invalid manifest size.");

        // The outer layer is [header, encrypted metadata, chunk tags, MAC], each base64, and the
        // MAC must be 32 bytes.
        using var outer = Parse(cfg, 4);
        JsonElement values = outer.RootElement;
        byte[] header = Decode(values[0]);
        byte[] metadata = Decode(values[1]);
        byte[] tags = Decode(values[2]);
        byte[] proof = Decode(values[3], 32);
        // The MAC is checked, in constant time, before anything in the header is used.
        if (!CryptographicOperations.FixedTimeEquals(HMACSHA256.HashData(macKey, Transcript(header, metadata, tags)), proof))
            throw new CryptographicException("Invalid package authentication.");

        // Header positions 0 to 3 are context strings, 4 is the file length and 5 the RSA-wrapped
        // key.
        using var head = Parse(header, 6);
        JsonElement value = head.RootElement;
        // The length's raw JSON must be its plain invariant integer form, so 1.0 or 1e3 fail.
        // Without a bin stream it must be -1, otherwise 0 to MaxFile, and a seekable stream must
        // hold exactly that many bytes from its position. Tags hold one per chunk: 2,500,000 bytes
        // gives Count 3, so 48 bytes.
        if (!value[4].TryGetInt32(out int length) || value[4].GetRawText() != length.ToString(System.Globalization.CultureInfo.InvariantCulture) ||
            length < (bin is null ? -1 : 0) || length > MaxFile || length < 0 != (bin is null) ||
            (bin is not null && bin.CanSeek && bin.Length - bin.Position != length) ||
            metadata.Length is < TagSize or > 65_536 + TagSize ||
            tags.Length != Count(length) * TagSize)
            throw new InvalidDataException("Invalid package length.");

        // The recipient is identified by the base64url SHA-256 of its SubjectPublicKeyInfo.
        string[] expected = [Version, package.ToString("D"), batch.ToString("D"),
            Base64Url.EncodeToString(SHA256.HashData(recipient.ExportSubjectPublicKeyInfo()))];
        for (int index = 0; index < expected.Length; index++)
            if (value[index].GetString() != expected[index]) throw new InvalidDataException("Invalid package context.");

        // The wrapped key must be 384 bytes before unwrapping.
        byte[] key = recipient.Decrypt(Decode(value[5], 384), RSAEncryptionPadding.OaepSHA256);
        byte[] clear = new byte[metadata.Length - TagSize];
        try
        {
            if (key.Length != 32) throw new CryptographicException("Invalid package key.");
            using var aes = new AesGcm(key, TagSize);
            // Every GCM call authenticates the header's SHA-256 as associated data, tying metadata
            // and chunks to that header.
            byte[] associated = SHA256.HashData(header);
            // Metadata uses an all-zero nonce, while chunks write their 1-based number into the
            // last four bytes, so chunk nonces never equal the metadata nonce.
            Span<byte> nonce = stackalloc byte[12];
            nonce.Clear();
            aes.Decrypt(nonce, metadata.AsSpan(0, clear.Length), metadata.AsSpan(clear.Length), clear, associated);

            // A non-negative length means a file is present, which ReadMetadata cross-checks
            // against kind and filename.
            UploadMetadata metadataValue = ReadMetadata(clear, length >= 0);
            if (bin is not null)
            {
                // For a zero-length file the buffers are empty and the loop does not run.
                byte[] cipher = new byte[Math.Min(length, ChunkSize)];
                byte[] plain = new byte[cipher.Length];
                try
                {
                    int chunk = 1;
                    for (int remaining = length; remaining > 0; remaining -= ChunkSize, chunk++)
                    {
                        // Example: 2,500,000 bytes reads 1,048,576, 1,048,576 and 402,848 bytes as
                        // chunks 1, 2, 3, with tags at offsets 0, 16 and 32.
                        int read = Math.Min(remaining, ChunkSize);
                        bin.ReadExactly(cipher.AsSpan(0, read));
                        BinaryPrimitives.WriteInt32BigEndian(nonce[8..], chunk);
                        aes.Decrypt(nonce, cipher.AsSpan(0, read), tags.AsSpan((chunk - 1) * TagSize, TagSize),
                            plain.AsSpan(0, read), associated);
                        // A chunk reaches stage only after its own tag verifies, because Decrypt
                        // throws on a mismatch.
                        stage.Write(plain.AsSpan(0, read));
                    }
                    // Rejects bytes past the declared length, which also covers streams that
                    // cannot report their length.
                    if (bin.ReadByte() != -1) throw new InvalidDataException("Unexpected BIN bytes.");
                }
                finally { CryptographicOperations.ZeroMemory(plain); }
            }
            return metadataValue;
        }
        finally { CryptographicOperations.ZeroMemory(key); CryptographicOperations.ZeroMemory(clear); }
    }

    private static UploadMetadata ReadMetadata(byte[] clear, bool hasFile)
    {
        // Depth 2 allows the children array inside the root object and nothing deeper.
        using var document = JsonDocument.Parse(clear, new JsonDocumentOptions { MaxDepth = 2 });
        JsonElement root = document.RootElement;
        List<string> keys = root.ValueKind == JsonValueKind.Object ? [.. root.EnumerateObject().Select(property => property.Name)] : [];
        bool coordination = keys.SequenceEqual(TaggedMetadataKeys);
        if (!coordination && !keys.SequenceEqual(MetadataKeys)) throw new InvalidDataException("Invalid material metadata.");
        // Text needs a string of at most max characters.
        string Text(string name, int max) => root.GetProperty(name) is { ValueKind: JsonValueKind.String } value
            && value.GetString() is { } text && text.Length <= max ? text : throw new InvalidDataException("Invalid material metadata.");
        string kind = Text("kind", 10);
        JsonElement fileElement = root.GetProperty("filename");
        // A note has no file and photo or document must have one. Filename is then null or a 1 to
        // 4096 character string, with 0 <= index < count <= MaxChildren.
        if (kind is not ("photo" or "document" or "note") || kind == "note" == hasFile ||
            (!hasFile ? fileElement.ValueKind != JsonValueKind.Null :
            fileElement.ValueKind != JsonValueKind.String ||
            fileElement.GetString() is not { Length: > 0 and <= 4096 }) ||
            !root.GetProperty("index").TryGetInt32(out int index) ||
            !root.GetProperty("count").TryGetInt32(out int count) || count is < 1 or > MaxChildren || index is < 0 || index >= count ||
            !root.GetProperty("captured").TryGetInt64(out long captured))
            throw new InvalidDataException("Invalid material metadata.");
        Guid? workspace = null;
        List<Guid>? children = null;
        // The extended form adds a workspace id and 1 to MaxChildren distinct child ids.
        if (coordination)
        {
            workspace = Id(root.GetProperty("workspace"));
            JsonElement values = root.GetProperty("children");
            if (values.ValueKind != JsonValueKind.Array || values.GetArrayLength() is < 1 or > MaxChildren)
                throw new InvalidDataException("Invalid child tag.");
            children = [.. values.EnumerateArray().Select(Id)];
            if (children.Distinct().Count() != children.Count) throw new InvalidDataException("Invalid child tag.");
        }
        // Captured is Unix milliseconds clamped into the range FromUnixTimeMilliseconds accepts,
        // with negatives raised to 0, so it saturates instead of throwing.
        return new UploadMetadata(kind, hasFile ? fileElement.GetString() : null, Text("type", 100), Text("note", 5000),
            Text("context", 200), Text("sender", 100), index, count, DateTimeOffset.FromUnixTimeMilliseconds(
                Math.Clamp(captured, 0, 253402300799999L)), workspace, children);
        // Ids must be non-empty 36-character D-format GUIDs that round-trip to the same text, so
        // uppercase hex or braces fail.
        Guid Id(JsonElement value)
            => value.ValueKind == JsonValueKind.String && value.GetString() is { Length: 36 } text &&
            Guid.TryParseExact(text, "D", out Guid child) && child != Guid.Empty && child.ToString("D") == text
            ? child : throw new InvalidDataException("Invalid child tag.");
    }

    private static JsonDocument Parse(ReadOnlyMemory<byte> bytes, int count)
    {
        // Used for both manifest layers, each a flat array of exactly count strings or numbers.
        JsonDocument document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 2 });
        JsonElement root = document.RootElement;
        // Comparing the re-serialized bytes with the input rejects whitespace, alternate escapes
        // and other equivalent spellings.
        if (root.ValueKind != JsonValueKind.Array || root.GetArrayLength() != count
            || !root.EnumerateArray().All(value => value.ValueKind is JsonValueKind.String or JsonValueKind.Number)
            || !bytes.Span.SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(root, Canonical)))
        { document.Dispose(); throw new InvalidDataException("Invalid package encoding."); }
        return document;
    }

    private static byte[] Decode(JsonElement value, int? length = null)
    {
        if (value.ValueKind != JsonValueKind.String) throw new InvalidDataException("Invalid package encoding.");
        string text = value.GetString()!;
        // Round-tripping rejects base64 that decodes but is not canonical, such as nonzero padding
        // bits; a given length must match exactly.
        byte[] result = Convert.FromBase64String(text);
        return length != null && length.Value != result.Length || Convert.ToBase64String(result) != text
            ? throw new InvalidDataException("Invalid package encoding.") : result;
    }

    /// <summary>
    /// Ceiling division: 1 byte gives 1 chunk, 1,048,577 gives 2, and -1 gives 0.
    /// </summary>
    private static int Count(int length) => Math.Max(0, (length + ChunkSize - 1) / ChunkSize);
    private static byte[] Transcript(byte[] header, byte[] metadata, byte[] tags)
    {
        using MemoryStream stream = new();
        // After a NUL-terminated label, each part gets a big-endian 4-byte length prefix, so
        // shifting bytes between parts changes the MAC input.
        stream.Write("mraz-upload-mac-1\0"u8);
        Span<byte> count = stackalloc byte[4];
        foreach (byte[] value in new[] { header, metadata, tags })
        {
            BinaryPrimitives.WriteInt32BigEndian(count, value.Length);
            stream.Write(count);
            stream.Write(value);
        }
        return stream.ToArray();
    }
}
