/*
 * Talks to the relay server through OnlineClient for one desktop installation. It covers
 * registration and status, contact-code verification, sharing, publishing a sealed classmate
 * roster, and importing packages uploaded from phones. PublishRosterAsync keeps a small state file
 * in the given directory so an unchanged roster is not sent again. ImportAsync lists the inbox and
 * downloads and opens each item into a staging folder. It then groups the items by batch, reserves
 * each batch in a RelayImportJournal, submits parts to the WorkspaceStore and acknowledges the
 * items on the server. The result properties describe only the last ImportAsync call, which resets
 * them at its start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using RazvojnaMapa.Application.Documentation;
using RazvojnaMapa.Infrastructure.Workspaces;

namespace RazvojnaMapa.Desktop.Online;

[SupportedOSPlatform("windows")]
internal sealed class OnlineSync(OnlineClient client, string directory)
{
    /// <summary>
    /// Counts inbox items in the last import that could not be opened; each is acknowledged at once
    /// and plays no further part in its batch.
    /// </summary>
    internal int Rejected { get; private set; }
    internal bool StorageFull { get; private set; }
    internal bool ImportFailed { get; private set; }
    /// <summary>
    /// Set when a batch is reserved for another workspace and not every opened package is committed
    /// there; those items are skipped without acknowledgement, so the server keeps them.
    /// </summary>
    internal bool ImportRecoveryRequired { get; private set; }
    /// <summary>
    /// Summed over batches that still had pending packages: child tags that ResolveTags could not
    /// match to a known child of this workspace.
    /// </summary>
    internal int UnresolvedTags { get; private set; }
    internal Action<TransferProgress>? Progress { get; set; }
    /// <summary>
    /// Measured from the earliest creation time in a batch; it is static, so changing it affects
    /// every instance.
    /// </summary>
    internal static TimeSpan IncompleteBatchWait { get; set; } = TimeSpan.FromMinutes(30);

    /// <summary>Publishes the classmate roster when it changed since the last upload, or
    /// deletes the server copy when there is no workspace. Returns null when nothing was sent.</summary>
    internal async Task<OnlineStatus?> PublishRosterAsync(InstallationIdentity identity,
        OnlineStatus status, RosterAccess roster, WorkspaceStore? store, DateOnly today,
        CancellationToken token)
    {
        // The state file holds two lines: the roster digest and the server's roster value returned
        // by the last successful upload.
        var statePath = Path.Combine(directory, "roster-state");
        var state = File.Exists(statePath) ? File.ReadAllText(statePath).Split('\n') : [];
        if (store is null)
        {
            if (status.Roster.Length == 0) return null;   // nothing published, nothing to delete
            // Empty token and roster fields delete the server copy; the state file is then removed
            // so a later publish with a workspace is not skipped.
            var gone = OnlineStatus.Parse(await client.SendAsync(identity, "/v1/roster", status.Epoch,
                new Dictionary<string, string> { ["token"] = "", ["roster"] = "" },
                false, token));
            TryDelete(statePath);
            return gone;
        }
        var workspace = await store.GetWorkspaceIdAsync();
        var entries = MobileRoster.Entries(await store.GetChildrenAsync(), today);
        var master = await store.GetMasterDataAsync();
        var digest = MobileRoster.Digest(workspace, master.GroupName, entries, roster.TokenHash);
        // Skips only when the content digest and the server's current roster value both match the
        // stored pair and the server still has a roster; if the server reports an empty roster,
        // the upload is repeated even with an unchanged digest.
        if (state is [{ } priorDigest, { } priorRoster] && priorDigest == digest
            && priorRoster == status.Roster && status.Roster.Length > 0) return null;
        var fingerprint = UploadCapability.Fingerprint(identity);
        // The plaintext includes the current time in milliseconds and is zeroed in the finally
        // block even when sealing throws.
        var plain = MobileRoster.Serialize(workspace, master.GroupName, entries,
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        string envelope;
        try { envelope = roster.Seal(plain, fingerprint); }
        finally { CryptographicOperations.ZeroMemory(plain); }
        var next = OnlineStatus.Parse(await client.SendAsync(identity, "/v1/roster", status.Epoch,
            new Dictionary<string, string> { ["token"] = roster.TokenHash, ["roster"] = envelope },
            false, token));
        Directory.CreateDirectory(directory);
        // Written only after the server accepted the upload; if SendAsync throws, the old state
        // remains and the next call uploads again.
        File.WriteAllText(statePath, digest + "\n" + next.Roster);
        return next;
    }

    /// <summary>
    /// Reads the registration status; only when register is true and the server reports the code
    /// "missing" does it register instead, and any other error propagates.
    /// </summary>
    internal async Task<OnlineStatus> StatusAsync(InstallationIdentity identity, bool register,
        CancellationToken token)
    {
        try
        {
            return OnlineStatus.Parse(await client.SendAsync(identity, "/v1/registrations/status",
                Guid.Empty, null, false, token));
        }
        catch (OnlineRequestException error) when (register && error.Code == "missing")
        {
            return await RegisterAsync(identity, token);
        }
    }

    internal async Task<OnlineStatus> RegisterAsync(InstallationIdentity identity,
        CancellationToken token)
        => OnlineStatus.Parse(await client.SendAsync(identity, "/v1/registrations", Guid.Empty,
            null, true, token));

    internal async Task<OnlineStatus> SetUploadAsync(InstallationIdentity identity,
        Guid epoch, UploadCapability capability, bool enabled, CancellationToken token)
        => OnlineStatus.Parse(await client.SendAsync(identity, "/v1/upload/state", epoch,
            new Dictionary<string, string> { ["token"] = capability.TokenHash, ["enabled"] = enabled ? "1" : "0" },
            false, token));

    internal async Task RequestCodeAsync(InstallationIdentity identity, string email,
        string locale, CancellationToken token)
    {
        // Obtain the actual server epoch. A stale status snapshot cannot prove the code request.
        var status = await StatusAsync(identity, true, token);
        // When the returned status is not verifiable, a fresh registration supplies the epoch used
        // for the request.
        if (!status.Verifiable)
        {
            status = await RegisterAsync(identity, token);
        }

        await client.SendAsync(identity, "/v1/contact/request", status.Epoch,
            new Dictionary<string, string> { ["email"] = email, ["locale"] = locale },
            false, token);
    }

    internal async Task<OnlineStatus> VerifyCodeAsync(InstallationIdentity identity,
        string code, CancellationToken token)
    {
        // Passing false means an unknown installation is not registered here, so the "missing"
        // error reaches the caller.
        var status = await StatusAsync(identity, false, token);
        return OnlineStatus.Parse(await client.SendAsync(identity, "/v1/contact/verify",
            status.Epoch, new Dictionary<string, string> { ["code"] = code },
            false, token));
    }

    internal async Task ShareAsync(InstallationIdentity identity, Guid epoch,
        string url, string kindergarten, string group, string locale, CancellationToken token)
    {
        await client.SendAsync(identity, "/v1/share", epoch,
            new Dictionary<string, string>
            {
                ["url"] = url, ["kindergarten"] = kindergarten,
                ["group"] = group, ["locale"] = locale
            }, false, token);
    }

    /// <summary>Imports the phone packages waiting in the inbox into the workspace, exactly once: each batch
    /// is reserved for one workspace in the journal, submitted in parts and acknowledged afterwards. A batch
    /// with parts still missing waits <see cref="IncompleteBatchWait"/>. Returns the packages imported.</summary>
    internal async Task<int> ImportAsync(InstallationIdentity identity, Guid epoch,
        UploadCapability capability, WorkspaceStore store, CancellationToken token)
    {
        // Reset first so the properties describe only this run.
        Rejected = 0; StorageFull = false; ImportFailed = false; ImportRecoveryRequired = false; UnresolvedTags = 0;
        var inbox = await client.SendAsync(identity, "/v1/inbox", epoch, null, false, token);
        // A missing field or wrong value type throws here, before anything is staged or
        // acknowledged.
        var listed = inbox.GetProperty("items").EnumerateArray().Select(item => new Listed(
            item.GetProperty("id").GetString() ?? throw new InvalidDataException("Invalid inbox item."),
            item.GetProperty("package").GetGuid(), item.GetProperty("batch").GetGuid(),
            item.GetProperty("size").GetInt64(),
            DateTimeOffset.FromUnixTimeSeconds(item.GetProperty("created").GetInt64()),
            item.GetProperty("cfg").GetBytesFromBase64())).ToList();
        if (listed.Count == 0) return 0;

        var workspace = await store.GetWorkspaceIdAsync();
        var key = workspace.ToString("N");
        var children = (await store.GetChildrenAsync()).Select(child => child.Id).ToHashSet();
        var staging = Path.Combine(directory, "relay-staging");
        // Removes decrypted or partial files left by an earlier run; delete failures are ignored.
        if (Directory.Exists(staging)) foreach (var stale in Directory.EnumerateFiles(staging)) TryDelete(stale);
        Directory.CreateDirectory(staging);
        var macKey = capability.MacKey();
        // The progress total counts only items with content to download, because zero-size items
        // carry everything in their cfg bytes.
        var downloads = new Counter(listed.Count(item => item.Size > 0));
        var imported = 0;
        using var journal = new RelayImportJournal(directory, identity.Id);
        try
        {
            foreach (var batch in listed.GroupBy(item => item.Batch))
            {
                var opened = new List<Opened>();
                try
                {
                    // Opens items in creation order; a failed open is counted and acknowledged at
                    // once, and the rest of the batch continues.
                    foreach (var item in batch.OrderBy(item => item.Created))
                    {
                        if (await OpenAsync(identity, epoch, macKey, staging, item, downloads, token) is { } open)
                            opened.Add(open);
                        else
                        {
                            Rejected++;
                            await AckAsync(identity, epoch, item.Id, token);
                        }
                    }
                    if (opened.Count == 0) continue;
                    var count = opened[0].Meta.Count;
                    // Complete when the number of distinct part indexes reaches the count from the
                    // first opened item. For example, with count 3 and indexes 0, 2, 2 opened,
                    // there are 2 distinct indexes, so the batch is incomplete.
                    var complete = opened.Select(item => item.Meta.Index).Distinct().Count() >= count;
                    // A batch whose first parts were imported already does not wait again for the rest.
                    if (!complete && !journal.HasBatch(batch.Key)
                        && batch.Min(item => item.Created) + IncompleteBatchWait > DateTimeOffset.UtcNow) continue;

                    // Reserve returns the key of the workspace holding the reservation, which can
                    // be another workspace if one was made earlier.
                    var resolved = journal.Reserve(batch.Key, key, count, opened.ToDictionary(
                        item => item.Item.Package, item => new RelayImportPart(item.Digest, item.Meta.Index)));
                    if (resolved != key)
                    {
                        // Reserved for another workspace: it is finished there, or waits until that one is open.
                        if (!opened.All(item => journal.IsCommitted(item.Item.Package))) { ImportRecoveryRequired = true; continue; }
                    }
                    else
                    {
                        // Packages the workspace holds already (imported before the journal noted it) are done.
                        var known = await store.GetImportedPackagesAsync(identity.Id, opened.Select(item => item.Item.Package).ToList());
                        // A package counts as done only when the store's recorded digest equals
                        // the digest of its cfg bytes.
                        var done = opened.Where(item => known.TryGetValue(item.Item.Package, out var digest) && digest == item.Digest)
                            .Select(item => item.Item.Package).ToList();
                        if (done.Count > 0) journal.MarkCommitted(done);
                        var (tags, missing) = ResolveTags(opened, workspace, children);
                        // Ordered by index, so parts are submitted in the phone's part order.
                        var pending = opened.Where(item => !journal.IsCommitted(item.Item.Package))
                            .OrderBy(item => item.Meta.Index).ToList();
                        if (pending.Count > 0) UnresolvedTags += missing;
                        foreach (var part in Parts(pending))
                        {
                            // Build returns null when the part has no files and the batch has no
                            // note.
                            var capture = Build(batch.Key, part, opened, tags);
                            // The batch note is submitted once: if the store already holds a note
                            // for this batch id, later parts carry only files.
                            if (capture is { Text.Length: > 0 } && await store.HasImportedNoteAsync(batch.Key))
                                capture = capture with { Text = "" };
                            // Imported counts only parts the store accepted, but each part is
                            // marked committed afterwards whatever the result, so it is not
                            // submitted again.
                            if (capture is not null && (capture.Text.Length > 0 || capture.Files.Count > 0)
                                && await store.SubmitAuthenticatedAsync(new AuthenticatedCapture(identity.Id,
                                    part.Select(item => new ImportedPackage(item.Item.Package, item.Digest)).ToList(), capture), token))
                                imported += part.Count;
                            journal.MarkCommitted(part.Select(item => item.Item.Package));
                        }
                    }
                    // Reached only after the batch was processed; the continue paths above leave
                    // items in the inbox.
                    foreach (var item in opened) await AckAsync(identity, epoch, item.Item.Id, token);
                }
                catch (MaterialStorageFullException) { StorageFull = true; break; }
                catch (Exception error) when (error is InvalidDataException or ArgumentException) { ImportFailed = true; }
                finally
                {
                    // Decrypted staging files are deleted after every batch, whatever the outcome.
                    foreach (var item in opened) if (item.File is not null) TryDelete(item.File);
                }
            }
        }
        finally { CryptographicOperations.ZeroMemory(macKey); }
        return imported;
    }

    /// <summary>
    /// Returns null for an oversized item or one failing with the listed error types, and the
    /// caller counts it as rejected. Other exceptions, including the IOException for a short
    /// download and cancellation, propagate and abort the import.
    /// </summary>
    private async Task<Opened?> OpenAsync(InstallationIdentity identity, Guid epoch,
        byte[] macKey, string staging, Listed item, Counter downloads,
        CancellationToken token)
    {
        string? filePath = null;
        try
        {
            // Zero-size items are opened from cfg alone against an empty stream and have no staged
            // file.
            if (item.Size == 0)
            {
                var meta = UploadEnvelope.Open(item.Cfg, item.Package, item.Batch,
                    identity.Wrapping, macKey, null, Stream.Null);
                return new Opened(item, meta, null, Digest(item.Cfg));
            }
            if (item.Size > UploadEnvelope.MaxFile) return null;
            // The encrypted download goes to a .bin file that the inner finally always deletes;
            // the opened content goes to a .dat file that survives only on success.
            var binPath = Path.Combine(staging, $"{Guid.NewGuid():N}.bin");
            try
            {
                await using var bin = new FileStream(binPath, FileMode.CreateNew,
                    FileAccess.ReadWrite, FileShare.None);
                // The shared counter numbers downloads across all batches of one import.
                var index = ++downloads.Current;
                Progress?.Invoke(new TransferProgress(index, downloads.Total, 0, item.Size));
                try
                {
                    await client.SendAsync(identity, "/v1/inbox/bin", epoch,
                        new Dictionary<string, string> { ["id"] = item.Id }, false, token, bin,
                        item.Size, received => Progress?.Invoke(new TransferProgress(
                            index, downloads.Total, received, item.Size)));
                }
                finally
                {
                    // Reports null to signal the end of this transfer, even when the download
                    // failed.
                    Progress?.Invoke(null);
                }
                if (bin.Length != item.Size) throw new IOException("Incomplete package download.");
                bin.Position = 0;
                filePath = Path.Combine(staging, $"{Guid.NewGuid():N}.dat");
                UploadMetadata meta;
                await using (var stage = new FileStream(filePath, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None))
                {
                    // Opening runs on the thread pool; the token only prevents it from starting.
                    meta = await Task.Run(() => UploadEnvelope.Open(item.Cfg, item.Package,
                        item.Batch, identity.Wrapping, macKey, bin, stage), token);
                    // Flush(true) pushes the decrypted file to disk before its path is handed on.
                    stage.Flush(true);
                }
                return new Opened(item, meta, filePath, Digest(item.Cfg));
            }
            finally
            {
                TryDelete(binPath);
            }
        }
        catch (Exception error) when (error is CryptographicException or InvalidDataException
                                      or JsonException or FormatException or EndOfStreamException
                                      or ArgumentException or InvalidOperationException
                                      or KeyNotFoundException)
        {
            // Removes a partially written .dat file.
            if (filePath is not null) TryDelete(filePath);
            return null;
        }
    }

    /// <summary>
    /// Splits items into parts of at most 20 items and about 120,000,000 bytes. An oversized item
    /// still forms its own part, because a part is closed only when non-empty. For example, sizes
    /// 70M, 60M and 10M give [70M] and [60M, 10M].
    /// </summary>
    private static IEnumerable<IReadOnlyList<Opened>> Parts(IReadOnlyList<Opened> items)
    {
        var part = new List<Opened>();
        long bytes = 0;
        foreach (var item in items)
        {
            if (part.Count > 0 && (part.Count == 20
                || bytes + item.Item.Size > 120_000_000))
            {
                yield return part;
                part = [];
                bytes = 0;
            }
            part.Add(item);
            bytes += item.Item.Size;
        }
        if (part.Count > 0) yield return part;
    }

    private static IncomingCapture? Build(Guid batch, IReadOnlyList<Opened> part,
        IReadOnlyList<Opened> all, IReadOnlyList<Guid> children)
    {
        // Context, sender and note are taken from the first non-empty value across the whole
        // batch, so every part gets the same values.
        var context = all.Select(item => item.Meta.Context.Trim()).FirstOrDefault(value => value.Length > 0);
        var sender = all.Select(item => item.Meta.Sender.Trim()).FirstOrDefault(value => value.Length > 0);
        var note = all.Select(item => item.Meta.Note.Trim()).FirstOrDefault(value => value.Length > 0) ?? "";
        var files = part.Where(item => item.File is not null).Select(item =>
        {
            var name = SafeName(item.Meta);
            // Photos keep their kind; other files are classified by name, falling back to
            // Document.
            var suggested = item.Meta.Kind == "photo" ? MaterialKind.Photo : MaterialRules.Classify(name) ?? MaterialKind.Document;
            // The staged file is opened only when the capture reads it.
            return new CaptureFile(name, suggested, () => File.OpenRead(item.File!), item.Meta.Captured);
        }).ToList();
        if (files.Count == 0 && note.Length == 0) return null;
        // Uses the earliest capture time in the whole batch, since part is a subset of all.
        var captured = part.Concat(all).Min(item => item.Meta.Captured);
        return new IncomingCapture(
            batch, note, captured, CaptureSource.Import, files, sender, context, children);
    }

    /// <summary>
    /// Children tagged for this workspace are kept, up to 50, if known. Children tagged for other
    /// workspaces count as missing unless they were kept. For example, with meta1 tagged {a, b} for
    /// this workspace, meta2 tagged {a, c} for another, and known {a}: tags are [a] and missing is
    /// 2 - 1 + 1 = 2. With null known, every tag is missing.
    /// </summary>
    internal static (IReadOnlyList<Guid> Tags, int Missing) ResolveTags(IEnumerable<UploadMetadata> metas,
        Guid workspace, IReadOnlySet<Guid>? known)
    {
        var tagged = new HashSet<Guid>();
        var receipts = new HashSet<Guid>();
        foreach (var meta in metas)
        {
            foreach (var child in meta.Children ?? [])
                (meta.Workspace == workspace ? tagged : receipts).Add(child);
        }
        var items = tagged.Where(child => known?.Contains(child) == true).Take(50).ToList();
        receipts.ExceptWith(items);
        return (items, tagged.Count - items.Count + receipts.Count);
    }
    private static (IReadOnlyList<Guid> Tags, int Missing) ResolveTags(IEnumerable<Opened> items,
        Guid workspace, IReadOnlySet<Guid>? known) => ResolveTags(items.Select(item => item.Meta), workspace, known);

    private static string SafeName(UploadMetadata meta)
    {
        // Backslashes become slashes so GetFileName drops any directory part. For example,
        // "C:\x\bad:name.txt." becomes "bad:name.txt.", then ':' is removed and the trailing dot
        // trimmed, giving "badname.txt".
        var name = Path.GetFileName((meta.FileName ?? "").Replace('\\', '/')).Trim();
        name = new string(name.Where(c => !char.IsControl(c) && Array.IndexOf(Path.GetInvalidFileNameChars(), c) < 0).ToArray())
            .Trim().TrimEnd('.');
        if (name.Length is 0 || name is "." or "..") name = meta.Kind == "photo"
            ? "photo.jpg" : "document";
        // Long names are cut to 120 characters, keeping up to 20 extension characters. For
        // example, a 150-character name ending ".pdf" keeps its first 116 characters plus ".pdf".
        if (name.Length > 120) { var extension = Path.GetExtension(name); name = name[..(120 - Math.Min(extension.Length, 20))] + extension[..Math.Min(extension.Length, 20)]; }
        return name;
    }

    private async Task AckAsync(InstallationIdentity identity, Guid epoch, string id,
        CancellationToken token)
        => await client.SendAsync(identity, "/v1/inbox/ack", epoch,
            new Dictionary<string, string> { ["id"] = id }, false, token);

    /// <summary>
    /// The package digest is the hex SHA-256 of the cfg bytes; it is compared with the digests the
    /// store and journal hold.
    /// </summary>
    private static string Digest(byte[] cfg) => Convert.ToHexStringLower(SHA256.HashData(cfg));
    private sealed record Listed(string Id, Guid Package, Guid Batch, long Size,
        DateTimeOffset Created, byte[] Cfg);
    private sealed record Opened(Listed Item, UploadMetadata Meta, string? File, string Digest);
    /// <summary>
    /// A shared mutable object, so OpenAsync calls number downloads continuously across batches.
    /// </summary>
    private sealed class Counter(int total)
    {
        internal int Total { get; } = total;
        internal int Current { get; set; }
    }
    private static void TryDelete(string path)
    {
        // Locked or forbidden files are left in place without an error.
        try { File.Delete(path); } catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }
}
