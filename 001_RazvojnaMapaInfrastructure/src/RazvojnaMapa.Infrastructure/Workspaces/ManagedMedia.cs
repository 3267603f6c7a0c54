/*
 * Stores imported files in one folder, each named by the SHA-256 of its content, so identical
 * content ends up in a single file. Import streams a capture into a staging file while hashing it
 * and enforcing a byte limit, then moves the copy under its hash. OpenVerified re-hashes a stored
 * file before handing it out. Clean deletes hash-named files that the given set of used hashes
 * does not contain.
 */
using System.Security.Cryptography;
using RazvojnaMapa.Application.Documentation;

namespace RazvojnaMapa.Infrastructure.Workspaces;

/// <summary>The workspace's content-addressed files: Media/&lt;sha256 in lowercase hex&gt;. A file is
/// written once under the hash of its content and removed only when no record names it.</summary>
internal sealed class ManagedMedia(string folder)
{
    /// <summary>
    /// These values are compared with IOException.HResult so that disk-full failures on Unix and
    /// Windows surface as MaterialStorageFullException rather than a plain IOException.
    /// </summary>
    private const int DiskFull = 28;                                 // ENOSPC
    private const int WindowsDiskFull = unchecked((int)0x80070070);  // ERROR_DISK_FULL
    private const int WindowsHandleDiskFull = unchecked((int)0x80070027);

    public string Root { get; } = Path.Combine(folder, "Media");

    /// <summary>Copies the file in (at most <paramref name="limit"/> bytes) and answers its hash and size.</summary>
    public (string Hash, long Size) Import(CaptureFile file, long limit, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(file);
        Directory.CreateDirectory(Root);
        // The copy goes to a staging path first, so a partial, cancelled or oversized copy never
        // appears under a hash name.
        string staging = WorkspaceTemp.NewPath(folder);
        try
        {
            string hash;
            long size = 0;
            using (var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            using (Stream source = file.OpenRead())
            using (var target = new FileStream(staging, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    token.ThrowIfCancellationRequested();
                    size += read;
                    // The limit is checked after each chunk is counted, so a file of exactly limit
                    // bytes passes and one byte more fails; nothing is hashed or written past the
                    // limit.
                    if (size > limit) throw new IOException("Material file too large.");
                    hasher.AppendData(buffer, 0, read);
                    target.Write(buffer, 0, read);
                }
                // The content is flushed to disk before it is moved under its hash name.
                target.Flush(flushToDisk: true);
                hash = Convert.ToHexStringLower(hasher.GetHashAndReset());
            }
            string path = PathFor(hash);
            // If a file with this hash already exists it holds the same content, so the staging
            // copy is not moved and the finally block deletes it.
            if (!File.Exists(path)) File.Move(staging, path);
            return (hash, size);
        }
        catch (IOException e) when (e.HResult is DiskFull or WindowsDiskFull or WindowsHandleDiskFull)
        {
            throw new MaterialStorageFullException(e.Message);
        }
        finally
        {
            // This runs on success too; after a move the staging path no longer exists. Delete
            // errors are swallowed so they cannot replace the result or the original exception.
            try { File.Delete(staging); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    public FileStream Open(string hash)
        => new(PathFor(hash), FileMode.Open, FileAccess.Read, FileShare.Read);

    /// <summary>Opens the file only when its size and content still match the record.</summary>
    public FileStream OpenVerified(string hash, long size)
    {
        FileStream stream = Open(hash);
        try
        {
            // Hashing reads the whole stream and leaves it at the end, which is why Position is
            // reset before returning.
            if (stream.Length != size || Convert.ToHexStringLower(SHA256.HashData(stream)) != hash)
                throw new IOException("Managed material differs from its identifier.");
            stream.Position = 0;
            return stream;
        }
        catch
        {
            // The stream is disposed on a mismatch or read error, so the caller never receives a
            // handle to content that failed the check.
            stream.Dispose();
            throw;
        }
    }

    /// <summary>Deletes the managed files that no record uses.</summary>
    public void Clean(IReadOnlySet<string> used)
    {
        if (!Directory.Exists(Root)) return;
        foreach (string path in Directory.EnumerateFiles(Root))
        {
            string name = Path.GetFileName(path);
            // Only names of exactly 64 lowercase hex characters are candidates, so any other file
            // in the folder is left alone.
            if (IsHash(name) && !used.Contains(name)) File.Delete(path);
        }
    }

    /// <summary>
    /// A value that is not a well-formed hash, such as "../x", is rejected before it can become a
    /// path.
    /// </summary>
    private string PathFor(string hash)
        => IsHash(hash) ? Path.Combine(Root, hash) : throw new IOException("Invalid media identifier.");

    private static bool IsHash(string value)
        => value.Length == 64 && value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');
}
