/*
 * Tests for the exchange with a phone. An upload package sealed the way the phone seals it is
 * opened by UploadEnvelope.Open, and the same package is refused once a single byte of its HMAC
 * proof changes. The mobile roster gets short labels that tell children apart, and the sealed
 * roster can be decrypted with only the roster secret and its fingerprint. The relay import
 * journal binds a batch to one workspace and keeps commits across a reopen. The Seal helper builds
 * the cfg and bin pair for the first test, and each test instance owns a temporary folder that the
 * journal test writes into.
 */
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using RazvojnaMapa.Application.Workspaces;
using RazvojnaMapa.Desktop.Online;

namespace RazvojnaMapa.Tests;

public sealed class OnlineTests : IDisposable
{
    private static readonly JsonSerializerOptions Relaxed = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own fresh temporary
    /// folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("online-tests-").FullName;

    /// <summary>
    /// The recursive delete also removes the journal files written into the folder.
    /// </summary>
    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void PhonePackageOpensAndIsRefusedWhenOneProofByteChanges()
    {
        // The 3072-bit key acts as the desktop recipient; Seal wraps the content key with it and
        // puts its public-key fingerprint in the header.
        using var recipient = RSA.Create(3072);
        // A fresh MAC key is derived for each run; Seal and Open must be given the same key.
        var macKey = HMACSHA256.HashData(RandomNumberGenerator.GetBytes(32), "mraz-upload-mac-1"u8);
        Guid package = Guid.NewGuid(), batch = Guid.NewGuid();
        // 1,048,676 bytes split into a full 1 MiB chunk (counter 1) and a 100-byte last chunk
        // (counter 2), so the short final chunk is exercised too.
        var file = RandomNumberGenerator.GetBytes(1024 * 1024 + 100); // two chunks
        var (cfg, bin) = Seal(recipient, macKey, package, batch, file,
            """{"kind":"photo","filename":"igra.jpg","type":"image/jpeg","note":"Vrtić","context":"","sender":"Ana","index":0,"count":1,"captured":1760000000000}""");

        using var stage = new MemoryStream();
        var meta = UploadEnvelope.Open(cfg, package, batch, recipient, macKey, new MemoryStream(bin), stage);
        Assert.Equal(file, stage.ToArray());
        Assert.Equal(("photo", "igra.jpg", "Vrtić", 1), (meta.Kind, meta.FileName, meta.Note, meta.Count));

        // cfg is a JSON array of four Base64 strings; index 3 holds the HMAC proof over header,
        // metadata and chunk tags.
        var parts = JsonSerializer.Deserialize<string[]>(cfg)!;
        var proof = Convert.FromBase64String(parts[3]);
        // Flipping one bit keeps the proof the same length, so only the MAC check can reject it.
        proof[7] ^= 1;
        parts[3] = Convert.ToBase64String(proof);
        var forged = JsonSerializer.SerializeToUtf8Bytes(parts, Relaxed);
        // The output stream is Stream.Null because this call is expected to throw.
        Assert.Throws<CryptographicException>(() =>
            UploadEnvelope.Open(forged, package, batch, recipient, macKey, new MemoryStream(bin), Stream.Null));
    }

    [Fact]
    public void RosterLabelsShortestSurnamePrefixAndSealsTheSerializedRoster()
    {
        // A fixed date places the January withdrawal in the past, so the withdrawn child is left
        // out of the roster.
        var today = new DateOnly(2026, 3, 1);
        // Every child is enrolled on the same date and has no third detail, so only names and
        // withdrawal vary.
        ChildDetails Child(string first, string last, DateOnly? withdrawn = null) =>
            new(Guid.NewGuid(), first, last, null, new DateOnly(2025, 9, 1), withdrawn, []);
        var children = new[]
        {
            Child("Ana", "Horvat"), Child("Ana", "Horvatić"), Child("Ana", "Kovač"), Child("Luka", "Novak"),
            Child("Maja", "Kos"), Child("Maja", "Kos"), Child("Ivo", "Babić", withdrawn: new DateOnly(2026, 1, 1))
        };

        // Labels must tell same-first-name children apart. "Horvat" is a prefix of "Horvatić", so
        // that Ana keeps the full surname while the other is cut to "Horvati.". A lone Kovač needs
        // only "K.", and identical names get (1) and (2).
        var entries = MobileRoster.Entries(children, today);
        // The labels are sorted ordinally, so the order of the entries themselves is not checked
        // here.
        Assert.Equal(["Ana Horvat", "Ana Horvati.", "Ana K.", "Luka N.", "Maja Kos (1)", "Maja Kos (2)"],
            entries.Select(entry => entry.Label).Order(StringComparer.Ordinal));

        var workspace = Guid.NewGuid();
        var plain = MobileRoster.Serialize(workspace, "Leptirići", entries, 1760000000000);
        var secret = RandomNumberGenerator.GetBytes(32);
        // Any fingerprint string will do; it becomes part of the associated data that the phone
        // must repeat.
        var fingerprint = Base64Url.EncodeToString(SHA256.HashData(RandomNumberGenerator.GetBytes(16)));
#pragma warning disable CA1416 // RosterAccess's sealing is platform-neutral; only its key storage is Windows-only
        // RosterAccess is built through its non-public constructor so the secret can be passed in
        // directly.
        using var roster = (RosterAccess)Activator.CreateInstance(typeof(RosterAccess),
            BindingFlags.NonPublic | BindingFlags.Instance, null, [secret], null)!;
        var sealedRoster = roster.Seal(plain, fingerprint);
        // Opening with a different fingerprint fails the GCM tag, which shows the fingerprint is
        // bound into the seal.
        Assert.Throws<AuthenticationTagMismatchException>(() =>
            roster.Open(sealedRoster, Base64Url.EncodeToString(SHA256.HashData(secret))));
#pragma warning restore CA1416

        // The phone opens it with the key from the roster secret in its link.
        var data = Convert.FromBase64String(sealedRoster);
        // The sealed layout is a 12-byte nonce, the ciphertext and a 16-byte tag, so the plaintext
        // length is the total minus 28.
        var opened = new byte[data.Length - 28];
        // The phone's key is HMAC-SHA256 of the secret with a fixed label. The associated data is
        // the NUL-terminated label followed by the ASCII fingerprint, the same value passed to
        // Seal.
        using (var aes = new AesGcm(HMACSHA256.HashData(secret, "mraz-roster-key-1"u8), 16))
            aes.Decrypt(data.AsSpan(0, 12), data.AsSpan(12, opened.Length), data.AsSpan(12 + opened.Length), opened,
                [.. "mraz-roster-1\0"u8, .. Encoding.ASCII.GetBytes(fingerprint)]);
        using var json = JsonDocument.Parse(opened);
        Assert.Equal(workspace.ToString("D"), json.RootElement.GetProperty("workspace").GetString());
        Assert.Equal("Leptirići", json.RootElement.GetProperty("group").GetString());
        // The serialized children keep the entry order and carry each id in "D" format with its
        // label.
        Assert.Equal(entries.Select(entry => (entry.Id.ToString("D"), entry.Label)),
            json.RootElement.GetProperty("children").EnumerateArray()
                .Select(child => (child.GetProperty("id").GetString()!, child.GetProperty("label").GetString()!)));
    }

    [Fact]
    public void RelayJournalReservesABatchForOneWorkspaceAndCommitsOnce()
    {
        Guid installation = Guid.NewGuid(), batch = Guid.NewGuid(), first = Guid.NewGuid(), second = Guid.NewGuid();
        // Each part has a 64-character hash string and its position in the batch.
        var parts = new Dictionary<Guid, RelayImportPart>
        {
            [first] = new(new string('a', 64), 0), [second] = new(new string('b', 64), 1)
        };
        using (var journal = new RelayImportJournal(_folder, installation))
        {
            // The first Reserve binds the batch to workspace-a.
            Assert.Equal("workspace-a", journal.Reserve(batch, "workspace-a", 2, parts));
            // A later Reserve for another workspace returns the workspace already bound instead of
            // rebinding.
            Assert.Equal("workspace-a", journal.Reserve(batch, "workspace-b", 2, parts));
            Assert.False(journal.IsCommitted(first));
            journal.MarkCommitted([first, second]);
        }

        // Reopening on the same folder and installation must read back the reservation and the
        // commits.
        using var reopened = new RelayImportJournal(_folder, installation);
        Assert.True(reopened.HasBatch(batch));
        Assert.True(reopened.IsCommitted(second));
        // A reservation that differs in part count or in a part's hash is refused, and committing
        // an unknown part id throws.
        Assert.Throws<InvalidDataException>(() => reopened.Reserve(batch, "workspace-a", 3, parts));
        Assert.Throws<InvalidDataException>(() => reopened.Reserve(batch, "workspace-a", 2,
            new Dictionary<Guid, RelayImportPart> { [first] = new(new string('c', 64), 0) }));
        Assert.Throws<InvalidDataException>(() => reopened.MarkCommitted([Guid.NewGuid()]));
    }

    // Seals a package as the phone does: AES-GCM metadata and 1 MiB chunks under a fresh key wrapped with
    // RSA-OAEP for the recipient, and an HMAC proof over header, metadata and chunk tags.
    private static (byte[] Cfg, byte[] Bin) Seal(RSA recipient, byte[] macKey, Guid package, Guid batch, byte[] file, string metadata)
    {
        var key = RandomNumberGenerator.GetBytes(32);
        // The fingerprint is the Base64Url SHA-256 of the recipient's SubjectPublicKeyInfo.
        var fingerprint = Base64Url.EncodeToString(SHA256.HashData(recipient.ExportSubjectPublicKeyInfo()));
        // The header array holds the format label, package, batch, recipient fingerprint,
        // plaintext length and RSA-OAEP-wrapped content key, in that order.
        var header = JsonSerializer.SerializeToUtf8Bytes(new object[]
        {
            "mraz-upload-1", package.ToString("D"), batch.ToString("D"), fingerprint, file.Length,
            Convert.ToBase64String(recipient.Encrypt(key, RSAEncryptionPadding.OaepSHA256))
        }, Relaxed);
        using var aes = new AesGcm(key, 16);
        // The SHA-256 of the header is the associated data for the metadata and for every chunk,
        // so a header change breaks every tag.
        var associated = SHA256.HashData(header);
        // The metadata uses counter 0; each chunk writes its counter (from 1) into the last four
        // nonce bytes, so no nonce repeats under one key.
        var nonce = new byte[12];
        var clear = Encoding.UTF8.GetBytes(metadata);
        // The metadata tag is appended after its ciphertext.
        var sealedMetadata = new byte[clear.Length + 16];
        aes.Encrypt(nonce, clear, sealedMetadata.AsSpan(0, clear.Length), sealedMetadata.AsSpan(clear.Length), associated);

        using var bin = new MemoryStream();
        using var tags = new MemoryStream();
        for (int offset = 0, chunk = 1; offset < file.Length; offset += 1024 * 1024, chunk++)
        {
            // The last chunk takes whatever remains, for example 100 bytes in the first test.
            var plain = file.AsSpan(offset, Math.Min(1024 * 1024, file.Length - offset));
            var cipher = new byte[plain.Length];
            var tag = new byte[16];
            BinaryPrimitives.WriteInt32BigEndian(nonce.AsSpan(8), chunk);
            aes.Encrypt(nonce, plain, cipher, tag, associated);
            // Only ciphertext goes into bin; the tags travel in cfg and are covered by the proof.
            bin.Write(cipher);
            tags.Write(tag);
        }

        using var transcript = new MemoryStream();
        // Each field is written with a 4-byte big-endian length prefix after a NUL-terminated
        // label, so field boundaries cannot be shifted between header, metadata and tags.
        transcript.Write("mraz-upload-mac-1\0"u8);
        foreach (var value in new[] { header, sealedMetadata, tags.ToArray() })
        {
            var length = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(length, value.Length);
            transcript.Write(length);
            transcript.Write(value);
        }
        // The order of the four cfg elements matters; the test edits element 3, the proof.
        var cfg = JsonSerializer.SerializeToUtf8Bytes(new[]
        {
            Convert.ToBase64String(header), Convert.ToBase64String(sealedMetadata),
            Convert.ToBase64String(tags.ToArray()), Convert.ToBase64String(HMACSHA256.HashData(macKey, transcript.ToArray()))
        }, Relaxed);
        return (cfg, bin.ToArray());
    }
}
