/*
 * Keeps the owner's name and email in a small JSON file, reading it back defensively and writing
 * it through a staged file that then replaces the target in one move. Load returns an empty
 * profile on any read, access or parse failure, or when the file is over 16 KB. It also trims
 * every field and blanks any field that is over its length cap.
 */
using System.Text.Json;

namespace RazvojnaMapa.Desktop.Online;

internal sealed record OwnerProfile(string FirstName = "", string LastName = "", string Email = "", string VerifiedEmail = "")
{
    const string FileName = "owner.json";
    /// <summary>
    /// Verified only when Email is non-empty and matches VerifiedEmail, ignoring case, so an empty
    /// email is never verified.
    /// </summary>
    internal bool IsVerified => Email.Length > 0 && string.Equals(Email, VerifiedEmail, StringComparison.OrdinalIgnoreCase);

    internal static OwnerProfile Load(string directory)
    {
        if (directory is null) return new();
        try
        {
            using var stream = File.OpenRead(Path.Combine(directory, FileName));
            if (stream.Length > 16384) return new();
            var profile = JsonSerializer.Deserialize<OwnerProfile>(stream) ?? new();
            return new(Clip(profile.FirstName, 100), Clip(profile.LastName, 100), Clip(profile.Email, 254), Clip(profile.VerifiedEmail, 254));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }

    internal void Save(string directory)
    {
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, FileName);
        var stage = path + ".stage";
        using (var stream = new FileStream(stage, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(stream, this);
            stream.Flush(flushToDisk: true);
        }
        File.Move(stage, path, overwrite: true);
    }

    static string Clip(string value, int max)
    {
        var trimmed = (value ?? "").Trim();
        // An over-long value becomes empty rather than truncated; for example, a 101-character
        // first name loads as an empty string.
        return trimmed.Length <= max ? trimmed : "";
    }
}
