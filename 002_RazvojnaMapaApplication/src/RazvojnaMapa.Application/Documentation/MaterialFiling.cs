using System.IO;

namespace RazvojnaMapa.Application.Documentation;

/// <summary>Everything the Documentation screen shows for one piece of evidence.</summary>
public sealed record MaterialDetails(
    Guid Id,
    MaterialKind Kind,
    string Text,
    string FileName,
    long Size,
    DateOnly Date,
    DateTimeOffset? CapturedAt,
    DateTimeOffset CreatedAt,
    CaptureSource Source,
    bool IsNew,
    IReadOnlyList<Guid> Children,
    IReadOnlyList<Guid> Tags,
    Guid? SubmissionId,
    string? SubmissionText,
    string? Sender,
    string? Context,
    bool ForGroup);

/// <summary>A tag the user has made, with how many pieces of evidence wear it.</summary>
public sealed record MaterialTag(Guid Id, string Name, int Count);

/// <summary>How many evidence items exist, and how many the stage counts as new.</summary>
public sealed record MaterialCounts(int Total, int New);

/// <summary>One page of the Documentation stage's list.</summary>
public sealed record MaterialResult(IReadOnlyList<MaterialSummary> Items, MaterialCounts Counts);

/// <summary>The device's storage refused a write because it is full.</summary>
public sealed class MaterialStorageFullException(string message) : IOException(message);

/// <summary>A tag name the rules refuse: reserved, or longer than they allow.</summary>
public sealed class TagNameException(string message) : ArgumentException(message);

/// <summary>
/// Reserved tag names are matched with Ordinal, so this set alone refuses only the exact uppercase
/// spellings. A lowercase "new" is not caught here.
/// </summary>
public static class MaterialRules
{
    /// <summary>The most characters a tag may have.</summary>
    public const int MaxTagName = 60;

    /// <summary>The most characters a note may hold.</summary>
    public const int MaxText = 32 * 1024;

    /// <summary>Tag names that are reserved and may not be taken by a user's tag.</summary>
    public static readonly IReadOnlySet<string> ReservedTagKeys = new HashSet<string>(StringComparer.Ordinal)
    {
        "NEW", "NOVO", "NEU", "NUOVO", "NOV", "NOVA", "NOVI",
    };

    /// <summary>
    /// Keys carry the leading dot because Path.GetExtension returns it that way. OrdinalIgnoreCase
    /// lets "PHOTO.JPG" match ".jpg". Adding an entry here also widens SupportedExtensions and
    /// CanOpenExternally.
    /// </summary>
    private static readonly Dictionary<string, MaterialKind> Extensions = new(StringComparer.OrdinalIgnoreCase)
    {
        [".jpg"] = MaterialKind.Photo, [".jpeg"] = MaterialKind.Photo, [".png"] = MaterialKind.Photo,
        [".webp"] = MaterialKind.Photo, [".gif"] = MaterialKind.Photo, [".bmp"] = MaterialKind.Photo,
        [".heic"] = MaterialKind.Photo, [".heif"] = MaterialKind.Photo,
        [".mp4"] = MaterialKind.Video, [".mov"] = MaterialKind.Video, [".m4v"] = MaterialKind.Video,
        [".webm"] = MaterialKind.Video, [".avi"] = MaterialKind.Video, [".wmv"] = MaterialKind.Video,
        [".3gp"] = MaterialKind.Video,
        [".wav"] = MaterialKind.Audio, [".mp3"] = MaterialKind.Audio, [".m4a"] = MaterialKind.Audio,
        [".ogg"] = MaterialKind.Audio, [".flac"] = MaterialKind.Audio, [".aac"] = MaterialKind.Audio,
        [".opus"] = MaterialKind.Audio, [".wma"] = MaterialKind.Audio,
        [".pdf"] = MaterialKind.Document, [".txt"] = MaterialKind.Document, [".docx"] = MaterialKind.Document,
        [".doc"] = MaterialKind.Document, [".odt"] = MaterialKind.Document, [".rtf"] = MaterialKind.Document,
        [".xlsx"] = MaterialKind.Document, [".ods"] = MaterialKind.Document, [".pptx"] = MaterialKind.Document,
        [".odp"] = MaterialKind.Document, [".csv"] = MaterialKind.Document,
    };

    /// <summary>
    /// Each entry keeps its leading dot and the lowercase spelling from the table. Dictionary does
    /// not promise an order, so callers should not rely on one.
    /// </summary>
    public static IEnumerable<string> SupportedExtensions => Extensions.Keys;

    /// <summary>
    /// Only the last extension counts, so "scan.tar.pdf" is a Document. A name with no extension,
    /// or one not in the table, gives null.
    /// </summary>
    public static MaterialKind? Classify(string fileName) =>
        Extensions.TryGetValue(Path.GetExtension(fileName), out var kind) ? kind : null;

    /// <summary>
    /// Whether a supported file may be handed to an external viewer; <c>.doc</c> files are not.
    /// </summary>
    public static bool CanOpenExternally(string fileName) =>
        Classify(fileName) is not null
        && !string.Equals(Path.GetExtension(fileName), ".doc", StringComparison.OrdinalIgnoreCase);
}
