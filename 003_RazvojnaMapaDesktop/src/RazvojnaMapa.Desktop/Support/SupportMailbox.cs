/*
 * Stores the support mailbox state and PNG attachments as encrypted files, and checks server
 * exchange responses. Each file is sealed with a fresh AES-GCM key that is wrapped by the
 * installation identity's RSA key. The file's purpose, and for attachments its id, go in as
 * associated data. Read and Write load the state under one lock, drop expired content, and save it
 * back. Every save goes to a stage file first, which then replaces the target. DecodeExchange
 * rejects any response whose fields fall outside fixed sets and limits.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;
using RazvojnaMapa.Desktop.Online;

namespace RazvojnaMapa.Desktop.Support;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class SupportMailbox
{
    internal const int TextLimit = 2048;
    internal const int PendingLimit = 16;
    internal const int AttachmentLimit = 1024 * 1024;
    internal const int PendingAttachmentLimit = 4;
    internal const int MaximumFailures = 8;
    private const int WrappedSize = 384;
    /// <summary>
    /// Sealed file layout: byte 0 is version 1, bytes 1–384 hold the wrapped key, 385–396 the
    /// nonce, 397–412 the tag, and the ciphertext starts at 413 (1 + 384 + 12 + 16).
    /// </summary>
    private const int Header = 413;
    private const int FileLimit = 1024 * 1024;
    /// <summary>
    /// Web defaults plus MaxDepth 12, so more deeply nested JSON makes deserialization throw.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        MaxDepth = 12
    };
    private readonly string _identityPath;
    private readonly string _statePath;
    /// <summary>
    /// Serializes every file operation of this instance, so a load and the save that follows it
    /// cannot interleave with another call.
    /// </summary>
    private readonly object _gate;
    private readonly TimeProvider _clock;

    public SupportMailbox(string identityPath, string statePath, TimeProvider? clock = null)
    {
        _identityPath = identityPath;
        _statePath = statePath;
        _gate = new object();
        _clock = clock ?? TimeProvider.System;
    }

    private string PathToState => Path.Combine(_statePath, "mailbox.bin");
    private string Attachments => Path.Combine(_statePath, "attachments");
    internal long Now => _clock.GetUtcNow().ToUnixTimeSeconds();

    /// <summary>
    /// Returns null when no state file exists. If loading removed expired threads or marked outbox
    /// items expired, it writes the trimmed state back at once.
    /// </summary>
    internal SupportState Read()
    {
        lock (_gate)
        {
            var state = Load(out var shortened);
            if (state is not null && shortened) Save(state, initialize: false);
            return state;
        }
    }

    /// <summary>
    /// A missing file starts from an empty SupportState. The change runs inside the lock before
    /// saving, and initialize is passed on to InstallationIdentity.Open.
    /// </summary>
    internal SupportState Write(Action<SupportState> change, bool initialize = false)
    {
        lock (_gate)
        {
            var state = Load(out _) ?? new SupportState();
            change(state);
            Save(state, initialize);
            return state;
        }
    }

    internal InstallationIdentity OpenIdentity() => InstallationIdentity.Open(_identityPath, initialize: false);

    internal static bool ValidText(string? value) =>
        !string.IsNullOrEmpty(value) && value.Trim(' ', '\t', '\r', '\n').Length > 0 &&
        Encoding.UTF8.GetByteCount(value) <= TextLimit &&
        value.All(c => !char.IsAscii(c) || !char.IsControl(c) || c is '\t' or '\n' or '\r');

    internal void SaveAttachment(Guid id, byte[] png)
    {
        // Allows 1 to 1048576 bytes, so a sealed attachment file is at most AttachmentLimit +
        // Header bytes, the limit LoadAttachment reads with.
        if (png.Length is 0 or > AttachmentLimit)
            throw new InvalidDataException("Support attachment size.");
        lock (_gate)
        {
            Directory.CreateDirectory(Attachments);
            WriteSealed(AttachmentPath(id), png, AttachmentData(id), initialize: true);
        }
    }

    internal byte[]? LoadAttachment(Guid id)
    {
        lock (_gate)
        {
            var path = AttachmentPath(id);
            // A missing file gives null, while a file that fails bounds or authentication throws.
            return File.Exists(path) ? ReadSealed(path, AttachmentData(id), AttachmentLimit + Header) : null;
        }
    }

    internal void DeleteAttachment(Guid id)
    {
        lock (_gate)
        {
            var path = AttachmentPath(id);
            if (File.Exists(path)) File.Delete(path);
        }
    }

    /// <summary>
    /// Deletes every attachment file except those named after outbox items flagged with an
    /// attachment. A null state deletes them all.
    /// </summary>
    internal void PruneAttachments(SupportState? state)
    {
        lock (_gate)
        {
            if (!Directory.Exists(Attachments)) return;
            var keep = state?.Outbox.Where(item => item.Attachment).Select(item => item.Id.ToString("N") + ".bin")
                .ToHashSet(StringComparer.OrdinalIgnoreCase) ?? [];
            foreach (var path in Directory.EnumerateFiles(Attachments))
            {
                if (!keep.Contains(Path.GetFileName(path))) File.Delete(path);
            }
        }
    }

    private string AttachmentPath(Guid id) => Path.Combine(Attachments, id.ToString("N") + ".bin");

    /// <summary>
    /// Associated data is the purpose bytes followed by the 16 Guid bytes. A file copied to another
    /// id's name therefore fails authentication on load.
    /// </summary>
    private static byte[] AttachmentData(Guid id)
    {
        ReadOnlySpan<byte> purpose = "mraz-support-attachment-v1"u8;
        var guid = id.ToByteArray();
        var data = new byte[purpose.Length + guid.Length];
        var at = 0;
        purpose.CopyTo(data.AsSpan(at, purpose.Length));
        at += purpose.Length;
        ((ReadOnlySpan<byte>)guid).CopyTo(data.AsSpan(at, guid.Length));
        at += guid.Length;
        return data;
    }

    private SupportState? Load(out bool shortened)
    {
        shortened = false;
        // Ages are checked in Unix seconds against Now, and the JSON comes from a file of at most
        // FileLimit bytes.
        if (!File.Exists(PathToState)) return null;
        var clear = ReadSealed(PathToState, "mraz-support-local-v1"u8.ToArray(), FileLimit);
        try
        {
            var state = JsonSerializer.Deserialize<SupportState>(clear, Json) ??
                throw new InvalidDataException("Support store format.");
            var now = Now;
            shortened = state.Threads.RemoveAll(thread => thread.Expires <= now) > 0;
            // Read marks that point at messages no longer in any thread are dropped.
            var live = state.Threads.SelectMany(thread => thread.Messages).Select(message => message.Id).ToHashSet();
            state.Read.IntersectWith(live);
            for (var i = 0; i < state.Outbox.Count; i++)
            {
                var item = state.Outbox[i];
                // An item with no problem that was queued more than 15552000 seconds ago is marked
                // "expired" rather than removed, and the file is rewritten.
                if (item.Problem is null && item.Queued <= now - 15552000L)
                {
                    state.Outbox[i] = item with { Problem = "expired" };
                    shortened = true;
                }
            }
            return state;
        }
        finally
        {
            // The plaintext buffer is wiped once the state has been built from it, on success or
            // failure.
            CryptographicOperations.ZeroMemory(clear);
        }
    }

    private void Save(SupportState state, bool initialize)
    {
        var clear = JsonSerializer.SerializeToUtf8Bytes(state, Json);
        try
        {
            // Leaving room for the header keeps the sealed file within FileLimit, the bound
            // ReadSealed enforces.
            if (clear.Length > FileLimit - Header) throw new InvalidDataException("Support store full.");
            Directory.CreateDirectory(_statePath);
            WriteSealed(PathToState, clear, "mraz-support-local-v1"u8.ToArray(), initialize);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(clear);
        }
    }

    private void WriteSealed(string path, byte[] clear, byte[] associated, bool initialize)
    {
        using var identity = InstallationIdentity.Open(_identityPath, initialize);
        // A new random key and nonce are used on every write, so no key–nonce pair is ever reused.
        var key = RandomNumberGenerator.GetBytes(32);
        var stage = path + ".stage";
        try
        {
            var data = new byte[Header + clear.Length];
            data[0] = 1;
            identity.Wrapping.Encrypt(key, RSAEncryptionPadding.OaepSHA256).CopyTo(data, 1);
            RandomNumberGenerator.Fill(data.AsSpan(385, 12));
            using var aes = new AesGcm(key, 16);
            aes.Encrypt(data.AsSpan(385, 12), clear,
                data.AsSpan(Header), data.AsSpan(397, 16), associated);
            using (var output = new FileStream(stage, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                output.Write(data);
                output.Flush(true);
            }
            // The target is only replaced after the stage file is flushed to disk, so a failure
            // part way leaves the previous file intact.
            File.Move(stage, path, true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
            // Removes a leftover stage file when encryption, writing or the move failed.
            if (File.Exists(stage)) File.Delete(stage);
        }
    }

    private byte[] ReadSealed(string path, byte[] associated, int limit)
    {
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Size is checked before allocating, which also keeps the cast to int in range.
        if (input.Length < Header || input.Length > limit)
            throw new InvalidDataException("Support store bounds.");
        var data = new byte[(int)input.Length];
        input.ReadExactly(data);
        if (data[0] != 1) throw new InvalidDataException("Support store format.");
        using var identity = OpenIdentity();
        var key = identity.Wrapping.Decrypt(data.AsSpan(1, WrappedSize), RSAEncryptionPadding.OaepSHA256);
        var clear = new byte[data.Length - Header];
        try
        {
            using var aes = new AesGcm(key, 16);
            // Throws if the tag, nonce, ciphertext or associated data do not match, and the partly
            // written plaintext is then wiped before the exception continues.
            aes.Decrypt(data.AsSpan(385, 12), data.AsSpan(Header), data.AsSpan(397, 16), clear, associated);
            return clear;
        }
        catch
        {
            CryptographicOperations.ZeroMemory(clear);
            throw;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    internal static SupportExchange DecodeExchange(JsonElement data)
    {
        var exchange = JsonSerializer.Deserialize<SupportExchange>(data, Json) ??
            throw new InvalidDataException("Support response.");
        // Each check throws the same exception: an unknown send status, more than 64 threads or 64
        // messages in total, empty ids, timestamps out of range, an expiry not after creation, an
        // unknown author or attachment value, or text failing ValidText.
        if (exchange.Send is not ("none" or "ok" or "missing" or "expired" or "closed" or "quota" or "retry" or "conflict") ||
            exchange.Threads is not { Count: <= 64 } ||
            exchange.Threads.Any(thread => thread is null || thread.Messages is null ||
                thread.Created is <= 0 or > 253402300799L ||
                thread.Expires <= thread.Created) ||
            exchange.Threads.Sum(thread => thread.Messages.Count) > 64 ||
            exchange.Threads.Any(thread => thread.Id == Guid.Empty) ||
            exchange.Threads.Any(thread => thread.Messages.Any(message =>
                message is null || message.Id == Guid.Empty || message.Author is not ("user" or "admin") ||
                !ValidText(message.Text) || message.Created is <= 0 or > 253402300799L ||
                message.Attachment is not (null or "included" or "removed"))))
            throw new InvalidDataException("Support response.");
        return exchange;
    }
}
