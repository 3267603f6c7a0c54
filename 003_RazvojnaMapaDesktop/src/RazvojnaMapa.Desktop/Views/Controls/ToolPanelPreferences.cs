using System.Text.Json;

namespace RazvojnaMapa.Desktop.Views.Controls;

public sealed record ToolPanelPreference(string? Tool, bool Open, bool Pinned, double Width,
    Dictionary<string, bool>? Sections = null);

/// <summary>
/// Persisted preferences for the tool side panel: remembered width and whether
/// the panel is pinned open. Stored as JSON in the settings folder.
/// Best-effort: an unreadable settings folder silently keeps the defaults.
/// </summary>
public static class ToolPanelPreferences
{
    static readonly Dictionary<string, ToolPanelPreference> Values = new(StringComparer.Ordinal);
    static string? _path;

    public static void Load(string? settingsDirectory)
    {
        _path = settingsDirectory is null ? null : Path.Combine(settingsDirectory, "tool-panels.json");
        // Cleared before the path check, so a missing file or folder leaves only defaults.
        Values.Clear();
        if (_path is null || !File.Exists(_path))
            return;
        try
        {
            var stored = JsonSerializer.Deserialize<Dictionary<string, ToolPanelPreference>>(File.ReadAllText(_path));
            if (stored is not null)
                foreach (var (key, value) in stored)
                    // The finite-width invariant is re-established after deserialization,
                    // never trusted from disk. Entries with a NaN/Infinity width are skipped.
                    if (value is not null && double.IsFinite(value.Width))
                        Values[key] = value.Sections is not null && value.Sections.Keys.Any(string.IsNullOrEmpty)
                            ? value with { Sections = null }
                            : value;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
    }

    public static ToolPanelPreference? Get(string key) =>
        key.Length == 0 ? null : Values.GetValueOrDefault(key);

    public static bool? GetSection(string key, string section) =>
        Get(key)?.Sections is { } sections && sections.TryGetValue(section, out var expanded) ? expanded : null;

    internal static void SetSection(string key, string section, bool expanded)
    {
        // The early return is needed because Set compares records, and record equality compares
        // the Sections dictionary by reference, so the fresh copy below would always count as a
        // change.
        if (key.Length == 0 || section.Length == 0 || GetSection(key, section) == expanded)
            return;
        // A missing entry starts closed, pinned, with width 320.
        var current = Get(key) ?? new ToolPanelPreference(null, false, true, 320);
        // Copies rather than mutating, so the stored record's dictionary is never changed behind
        // Set's comparison.
        var sections = new Dictionary<string, bool>(
            current.Sections ?? new Dictionary<string, bool>(StringComparer.Ordinal),
            StringComparer.Ordinal) { [section] = expanded };
        Set(key, current with { Sections = sections });
    }

    internal static void Reset()
    {
        _path = null;
        Values.Clear();
    }

    // Persist only on a real change, so restoring an unchanged value never writes the file.
    internal static void Set(string key, ToolPanelPreference value)
    {
        if (Values.TryGetValue(key, out var current) && current == value) return;
        Values[key] = value;
        if (_path is null) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Writing to a temporary file and then moving it keeps the previous file whole if the
            // write fails.
            var temporaryPath = _path + ".tmp";
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(Values));
            File.Move(temporaryPath, _path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
