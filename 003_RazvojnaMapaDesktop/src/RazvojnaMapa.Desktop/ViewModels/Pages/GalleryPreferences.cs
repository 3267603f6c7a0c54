using System;
using System.IO;
using System.Text;

namespace RazvojnaMapa.Desktop.ViewModels.Pages;

/// <summary>
/// Stores the gallery's presentation choices for this workstation: the size of the tiles and the
/// order of the materials. They live in a small file in the settings directory rather than in the
/// product database. Reset restores the defaults and forgets the file, so a test that sets a
/// choice cannot leak it into the next one.
/// </summary>
public static class GalleryPreferences
{
    const string Name = "materials-gallery.txt";
    const string ThumbnailSizeKey = "size";
    const string SortKey = "sort";

    static string? _path;

    public static ThumbnailSize ThumbnailSize { get; private set; } = ThumbnailSize.Medium;

    public static MaterialSort Sort { get; private set; } = MaterialSort.Newest;

    /// <summary>
    /// Reads the saved size and order ready for the gallery to open on them. A file that cannot be
    /// read or that names an unknown value keeps the default, and a missing file is not an error:
    /// the first run simply has nothing to read.
    /// </summary>
    public static void Load(string settingsDirectory)
    {
        // A null directory leaves no path, so later saves change only the in-memory choice and
        // nothing is written.
        _path = settingsDirectory is null ? null : Path.Combine(settingsDirectory, Name);

        if (_path is null || !File.Exists(_path)) return;

        try
        {
            foreach (var line in File.ReadAllLines(_path))
            {
                // The count of 2 keeps any further '=' inside the value. A line without '=' gives
                // one element, matches neither key and is skipped.
                var entry = line.Split('=', 2);
                // Enum.TryParse also accepts a bare number such as "42" that names no member.
                // IsDefined rejects it, so the current value stays. A later line for the same key
                // overrides an earlier one.
                if (entry is [ThumbnailSizeKey, var size]
                    && Enum.TryParse(size, out ThumbnailSize value)
                    && Enum.IsDefined(typeof(ThumbnailSize), value))
                {
                    ThumbnailSize = value;
                }
                else if (entry is [SortKey, var sort]
                    && Enum.TryParse(sort, out MaterialSort order)
                    && Enum.IsDefined(typeof(MaterialSort), order))
                {
                    Sort = order;
                }
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Keeps the default. A preference the workstation cannot read is not a reason to
            // withhold the gallery.
        }
    }

    internal static void Save(ThumbnailSize size, MaterialSort sort)
    {
        // The properties change before the path check, so the choice holds for the session even
        // with nowhere to save it.
        ThumbnailSize = size;
        Sort = sort;

        if (_path is null) return;

        try
        {
            // Write-then-move: the move replaces what is there in a single step, so a later read
            // cannot meet a half-written file and silently drop back to the default.
            var temp = _path + ".tmp";
            // Written as UTF-8 without a byte order mark, one key=value per line, the same shape
            // Load splits.
            File.WriteAllText(temp, $"{ThumbnailSizeKey}={size}\n{SortKey}={sort}\n", new UTF8Encoding(false));
            File.Move(temp, _path, overwrite: true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // The choice still holds for this session: the view reads the property, not the file.
        }
    }

    internal static void Reset()
    {
        // Clearing the path keeps any Save after a Reset off the disk until Load runs again.
        _path = null;
        ThumbnailSize = ThumbnailSize.Medium;
        Sort = MaterialSort.Newest;
    }
}
