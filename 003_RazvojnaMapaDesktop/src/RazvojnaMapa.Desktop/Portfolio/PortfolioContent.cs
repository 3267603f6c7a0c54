/*
 * Holds the process-wide template library and the user picture import that extends it. The library
 * is built lazily from the bundled folder beside the executable and, when set, a user folder, and
 * is cached under one lock. Importing a picture or calling Reload clears that cache, so the next
 * read of Library rebuilds it from disk. UserRoot must be set before importing, or ImportResource
 * throws.
 */
using System.Text.Json;
using RazvojnaMapa.Application.Portfolios;
using RazvojnaMapa.Desktop.Localization;

namespace RazvojnaMapa.Desktop.Portfolio;

/// <summary>Shared, read-only template content and its loaded resources.</summary>
internal static class PortfolioContent
{
    public static string BuiltInRoot => Path.Combine(AppContext.BaseDirectory, "PortfolioContent");
    public static string? UserRoot { get; set; }
    private static readonly Lock Gate = new();
    private static TemplateLibrary? _library;

    /// <summary>Built-in roots are loaded first, so a user root may reference their resources.</summary>
    public static TemplateLibrary Library
    {
        get
        {
            using (Gate.EnterScope())
            {
                // A cached library is returned as is; it is rebuilt only after ImportResource or
                // Reload has set the field to null.
                if (_library is not null) return _library;
                List<(string Root, bool BuiltIn)> roots = [(BuiltInRoot, true)];
                if (UserRoot is not null) roots.Add((UserRoot, false));
                return _library = TemplateLibrary.Load(roots);
            }
        }
    }
    /// <summary>Copies a picture into the user library and exposes it as a portfolio resource.</summary>
    public static DesignResource ImportResource(string path)
    {
        //We trust neither an explorer for the better, nor the disk for the worse.
        string? root = UserRoot ?? throw new InvalidOperationException("No profile for user content.");
        // Only the extension is checked here, case-insensitively, so "Photo.JPG" passes as ".jpg";
        // the content itself is checked by decoding below.
        string extension = Path.GetExtension(path).ToLowerInvariant();
        if (extension is not ".png" and not ".jpg" and not ".jpeg" and not ".webp") throw new InvalidDataException
            ("Unsupported picture type.");
        long bytes = new FileInfo(path).Length;
        // 20 << 20 is 20,971,520 bytes, so a file of exactly that size passes, while one byte
        // more, or an empty file, is refused.
        if (bytes == 0 || bytes > 20 << 20) throw new InvalidDataException("Picture too large or empty.");
        int width, height;
        // Decoding with the Avalonia bitmap reads the pixel size stored in the manifest and makes
        // a file that is not a readable picture fail before anything is copied.
        using (FileStream stream = File.OpenRead(path))
        using (Avalonia.Media.Imaging.Bitmap picture = new(stream)) (width, height) = (picture.PixelSize.Width, picture.PixelSize.Height);

        string folder = Path.Combine(root, "resources");
        Directory.CreateDirectory(folder);
        // The id is "user.r" plus the first 12 hex digits of a new GUID, and the copied file takes
        // the same name with the original extension.
        string id = "user.r" + Guid.NewGuid().ToString("N")[..12];
        string file = id + extension;
        File.Copy(path, Path.Combine(folder, file));
        string manifestPath = Path.Combine(folder, "resources.json");
        using (Gate.EnterScope())
        {
            ResourceManifest manifest;
            // A missing manifest, one that deserializes to null, or one that is not valid JSON all
            // start from an empty manifest, so earlier entries are then no longer listed.
            try { manifest = File.Exists(manifestPath) ? JsonSerializer.Deserialize<ResourceManifest>
                    (File.ReadAllText(manifestPath), PortfolioJson.Options) ?? new() : new(); }
            catch (JsonException) { manifest = new(); }
            LocalizedText name = new();
            string caption = Path.GetFileNameWithoutExtension(path) ?? id;
            // Every supported language gets the same caption: the picture's file name without its
            // extension.
            foreach (SupportedLanguage language in LocalizationService.Languages) name[language.CultureName] = caption;
            manifest.Resources.Add(new DesignResource { Id = id, File = file, Category = "decoration", Name = name,
                Width = width, Height = height, Source = "user", License = "user" });
            // Writing to a temporary file and then moving it over the manifest replaces the
            // manifest in one step instead of leaving a half-written file.
            string temp = manifestPath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(manifest, PortfolioJson.Readable));
            File.Move(temp, manifestPath, true);
            // Clearing the cache inside the lock makes the Library read below load the manifest
            // just written.
            _library = null;
        }
        // The new id is looked up in the freshly loaded library; if loading did not pick it up,
        // the import throws even though the file has already been copied.
        if (!Library.Resources.TryGetValue(id, out DesignResource? resource)) throw new InvalidDataException
            ("Picture could not be read.");
        return resource;
    }
    public static string Word(string key, string language) => LocalizationService.GetContent(key, language);
    /// <summary>
    /// A missing type yields null. A custom kind shows its own label, and any other kind shows the
    /// localized word stored under "GroupKind" followed by the kind's name.
    /// </summary>
    public static string GroupType(Application.Workspaces.GroupTypeDetails? type, string language) => type is null ? null! : type.Kind
        == Application.Workspaces.EducationalGroupKind.Custom ? type.Label : Word("GroupKind" + type.Kind, language);
    /// <summary>Used after a failed write left the in-memory library unrelated to any file.</summary>
    internal static void Reload() { using (Gate.EnterScope()) _library = null; }
}
