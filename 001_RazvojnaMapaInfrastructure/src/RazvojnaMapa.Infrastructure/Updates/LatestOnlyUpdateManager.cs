using System.Globalization;
using System.Security.Cryptography;
using Velopack;
using Velopack.Exceptions;
using Velopack.Locators;
using Velopack.Sources;

namespace RazvojnaMapa.Infrastructure.Updates;

/// <summary>
/// Update manager that offers a delta package only when the latest release's notes
/// describe one in the <see cref="Marker"/> format, starting from exactly the installed
/// version, and the installed full package still matches the hash given there. In every
/// other case the latest full package is downloaded.
/// </summary>
internal sealed class LatestOnlyUpdateManager : UpdateManager
{
    // Versioned, so the wire format can change without guessing whether another producer
    // wrote the notes. Any unrecognised or malformed value falls back to full.
    const string Marker = "razvojnamapa-delta-v1:";

    public LatestOnlyUpdateManager(
        IUpdateSource source,
        UpdateOptions? options,
        IVelopackLocator? locator = null)
        : base(source, options, locator)
    {
    }

    protected override UpdateInfo CreateDeltaUpdateStrategy(
        VelopackAsset[] feed,
        VelopackAsset latestLocalFull,
        VelopackAsset latestRemoteFull)
    {
        var full = new UpdateInfo(latestRemoteFull, false, null, null);
        var notes = latestRemoteFull.NotesMarkdown;
        var packages = Locator.PackagesDir;

        // Any failed precondition falls back to the full package. The delta must start from
        // exactly the installed version, and its base package must be findable in the packages
        // directory.
        if (packages is null || latestLocalFull is null
            || latestLocalFull.Version != CurrentVersion
            || notes is null || !notes.StartsWith(Marker, StringComparison.Ordinal))
        {
            return full;
        }

        // The notes after the marker must hold five pipe-separated fields: from-version,
        // from-hash, delta file name, delta hash and delta size. Anything after the fifth field,
        // even a trailing newline, breaks the pattern below.
        var fields = notes[Marker.Length..].Split('|');

        // The list pattern accepts exactly five fields. The file name must equal the one built
        // from the remote release and channel, so the notes can only name this release's delta for
        // this channel.
        if (fields is not [var fromVersion, var fromHash, var toPackage, var toHash, var toSize]
            || !string.Equals(fromVersion, CurrentVersion.ToString(), StringComparison.Ordinal)
            || toPackage != $"{latestRemoteFull.PackageId}-{latestRemoteFull.Version}-{Channel}-delta.nupkg")
        {
            return full;
        }

        // NumberStyles.None rejects signs, spaces and separators. A delta no smaller than the full
        // package is refused. For example, with a full package of 90000000 bytes, a size of
        // 90000000 falls back. Both hashes must be 64 hex digits, the length of SHA-256 in hex.
        if (!long.TryParse(toSize, NumberStyles.None, CultureInfo.InvariantCulture, out var deltaSize)
            || deltaSize <= 0
            || deltaSize >= latestRemoteFull.Size
            || fromHash.Length != 64 || !fromHash.All(Uri.IsHexDigit)
            || toHash.Length != 64 || !toHash.All(Uri.IsHexDigit))
        {
            return full;
        }

        try
        {
            using var stream = File.OpenRead(Path.Combine(packages, latestLocalFull.FileName));
            var computed = SHA256.HashData(stream);

            // Convert.ToHexString yields uppercase, so the comparison ignores case to accept
            // lowercase hashes in the notes.
            if (!Convert.ToHexString(computed).Equals(fromHash, StringComparison.OrdinalIgnoreCase))
            {
                return full;
            }
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
            return full;
        }

        var delta = new VelopackAsset
        {
            PackageId = latestRemoteFull.PackageId,
            Version = latestRemoteFull.Version,
            Type = VelopackAssetType.Delta,
            FileName = toPackage,
            SHA256 = toHash,
            Size = deltaSize,
        };

        // The delta's base is the local full package whose hash was just verified.
        return new UpdateInfo(
            latestRemoteFull,
            isDowngrade: false,
            deltaBaseRelease: latestLocalFull,
            new[] { delta });
    }
}
