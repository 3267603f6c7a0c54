using System.Text.Json;
using RazvojnaMapa.Application.Portfolios;

namespace RazvojnaMapa.Desktop.ViewModels.Pages;

/// <summary>The portfolio editor's remembered choices. A null width keeps the layout's own.</summary>
public sealed record EditorPreference(
    string? ExportFolder = null,
    bool PagesCollapsed = false,
    double? PagesWidth = null,
    ExportQuality Quality = ExportQuality.High,
    bool PrintFitToPaper = true);

/// <summary>
/// Persisted choices of the portfolio editor: the folder of the last export, the page list's
/// width and whether it is collapsed, the export quality and how to print. Stored as JSON in the
/// settings folder. Best-effort: an unreadable settings folder silently keeps the defaults.
/// </summary>
public static class EditorPreferences
{
    static string? _path;

    public static EditorPreference Current { get; private set; } = new();

    public static void Load(string? settingsDirectory)
    {
        _path = settingsDirectory is null ? null : Path.Combine(settingsDirectory, "portfolio-editor.json");
        Current = new();
        if (_path is null || !File.Exists(_path))
            return;
        try
        {
            var stored = JsonSerializer.Deserialize<EditorPreference>(File.ReadAllText(_path));
            if (stored is not null)
                // A width is re-checked after reading, never trusted from disk; so is the quality.
                Current = stored with
                {
                    PagesWidth = stored.PagesWidth is { } width && double.IsFinite(width) && width > 0 ? width : null,
                    Quality = Enum.IsDefined(stored.Quality) ? stored.Quality : ExportQuality.High
                };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
    }

    // Persist only on a real change, so restoring an unchanged value never writes the file.
    public static void Update(Func<EditorPreference, EditorPreference> change)
    {
        var value = change(Current);
        if (value == Current) return;
        Current = value;
        if (_path is null) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var temporaryPath = _path + ".tmp";
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(Current));
            File.Move(temporaryPath, _path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
