/*
 * Keeps the current workspace folder and a most-recent-first list of up to MaxRecent folders in
 * workspaces.json in a settings directory. Load falls back to Empty when the file is missing or
 * damaged. WithCurrent returns an updated copy rather than changing this one, and Save writes it
 * through JsonFiles.WriteAtomic.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RazvojnaMapa.Infrastructure.Workspaces;

internal sealed record WorkspaceRegistryData(
    [property: JsonPropertyName("current")] string? Current,
    [property: JsonPropertyName("recent")] IReadOnlyList<string> Recent)
{
    public const string FileName = "workspaces.json";
    public const int MaxRecent = 10;

    public static WorkspaceRegistryData Empty { get; } = new(null, Array.Empty<string>());

    public static WorkspaceRegistryData Load(string settingsDirectory)
    {
        var file = Path.Combine(settingsDirectory, FileName);
        if (!File.Exists(file))
        {
            return Empty;
        }

        try
        {
            var data = JsonSerializer.Deserialize<WorkspaceRegistryData>(File.ReadAllText(file));
            // A file without a "recent" property leaves Recent null despite its type, so it is
            // replaced with an empty array before WithCurrent enumerates it.
            return data == null ? Empty : data with { Recent = data.Recent ?? Array.Empty<string>() };
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // A damaged preference file must not take the application down or destroy user data.
            return Empty;
        }
    }

    /// <summary>
    /// Case is ignored when matching, and Take(MaxRecent - 1) leaves room for the new head. For
    /// example, Recent [B, A, C] with folder "a" gives [a, B, C], and the list never grows past 10.
    /// </summary>
    public WorkspaceRegistryData WithCurrent(string folder)
    {
        return new WorkspaceRegistryData(
            folder,
            new[] { folder }
                .Concat(Recent.Where(path => !string.Equals(path, folder, StringComparison.OrdinalIgnoreCase))
                    .Take(MaxRecent - 1))
                .ToArray());
    }

    public void Save(string settingsDirectory) =>
        JsonFiles.WriteAtomic(Path.Combine(settingsDirectory, FileName), this);
}
