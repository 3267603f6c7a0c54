using System.Text.Json;

namespace RazvojnaMapa.Application.Portfolios;

// Content folder layout (one or more roots; the built-in PortfolioContent/ beside the program first,
// then the user's own; a later root replaces an entry of the same id). All files are camelCase JSON
// read with PortfolioJson.Options; a missing root or sub-folder is simply empty.
//
//   <root>/portfolios/*.json        one PortfolioTemplate each:
//                                    { "id", "version", "order", "name": {culture: text}, "description",
//                                      "title" (may hold {child.fullName} etc.), "theme": theme id,
//                                      "pages": [ { "template": page template id, "include": condition? } ] }
//   <root>/themes/*.json            one ThemeDefinition each:
//                                    { "id", "version", "order", "name", "colors": { "paper": "#FFFFFF", ... },
//                                      "styles": { "title": { "fontFamily", "fontSize", "bold", "italic", "color" } },
//                                      "resources": { "background.page": resource id } }
//   <root>/pages/*.json             one PageTemplate each:
//                                    { "id", "version", "order", "name", "description", "width", "height" (mm),
//                                      "background": { "color", "image": resource id or "@theme:name" },
//                                      "styles": {...}, "elements": [ TemplateElement ] }
//                                    an element: { "kind": "text"|"image"|"shape", "x", "y", "width", "height",
//                                      "rotation", "opacity", "label", "bind", "slot", "showIf",
//                                      text: "text": {culture: text}, "style", "fontFamily", "fontSize", "bold",
//                                        "italic", "color", "align": "left"|"center"|"right",
//                                        "verticalAlign": "top"|"middle"|"bottom", "lineHeight";
//                                      image: "resource", "fit": "cover"|"contain", "frame": { "color", "width",
//                                        "cornerRadius" }, "placeholder": {culture: text}, "cornerRadius";
//                                      shape: "shape": "rectangle"|"roundedRectangle"|"ellipse"|"line", "fill",
//                                        "stroke", "strokeWidth", "cornerRadius", "dash": [numbers] }
//   <root>/resources/resources.json { "resources": [ { "id", "file" (beside the manifest), "category", "name",
//                                      "width", "height", "source", "license" } ] }
//   <root>/demo.json                the demonstration child (read by the desktop, built-in root only)

/// <summary>The templates, themes and resources of the content roots.</summary>
public sealed class TemplateLibrary
{
    private const string ThemePrefix = "@theme:";

    private readonly Dictionary<string, PortfolioTemplate> _portfolios = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ThemeDefinition> _themes = new(StringComparer.Ordinal);
    private readonly Dictionary<string, PageTemplate> _pages = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DesignResource> _resources = new(StringComparer.Ordinal);

    private TemplateLibrary()
    {
    }

    public IReadOnlyDictionary<string, PortfolioTemplate> Portfolios => _portfolios;
    public IReadOnlyDictionary<string, ThemeDefinition> Themes => _themes;
    public IReadOnlyDictionary<string, PageTemplate> PageTemplates => _pages;
    public IReadOnlyDictionary<string, DesignResource> Resources => _resources;

    public IReadOnlyList<PortfolioTemplate> OrderedPortfolios =>
        _portfolios.Values.OrderBy(item => item.Order).ThenBy(item => item.Id, StringComparer.Ordinal).ToList();

    public IReadOnlyList<ThemeDefinition> OrderedThemes =>
        _themes.Values.OrderBy(item => item.Order).ThenBy(item => item.Id, StringComparer.Ordinal).ToList();

    public IReadOnlyList<PageTemplate> OrderedPages =>
        _pages.Values.OrderBy(item => item.Order).ThenBy(item => item.Id, StringComparer.Ordinal).ToList();

    public static TemplateLibrary Load(IEnumerable<(string Root, bool BuiltIn)> roots)
    {
        var library = new TemplateLibrary();
        foreach (var (root, builtIn) in roots)
        {
            foreach (var item in Read<PortfolioTemplate>(Path.Combine(root, "portfolios")))
                library._portfolios[item.Id] = item;
            foreach (var item in Read<ThemeDefinition>(Path.Combine(root, "themes")))
                library._themes[item.Id] = item;
            foreach (var item in Read<PageTemplate>(Path.Combine(root, "pages")))
                library._pages[item.Id] = item;

            var folder = Path.Combine(root, "resources");
            var manifestPath = Path.Combine(folder, "resources.json");
            if (!File.Exists(manifestPath)) continue;
            var manifest = JsonSerializer.Deserialize<ResourceManifest>(File.ReadAllText(manifestPath), PortfolioJson.Options);
            foreach (var resource in manifest?.Resources ?? [])
            {
                resource.Path = Path.Combine(folder, resource.File);
                resource.BuiltIn = builtIn;
                library._resources[resource.Id] = resource;
            }
        }
        return library;
    }

    /// <summary>The resource id a reference names: "@theme:name" through the theme's resources, else the id itself.</summary>
    public static string? ResolveResource(string? reference, DocumentTheme theme) =>
        reference is not null && reference.StartsWith(ThemePrefix, StringComparison.Ordinal)
            ? theme.Resources.GetValueOrDefault(reference[ThemePrefix.Length..])
            : reference;

    private static IEnumerable<T> Read<T>(string folder) where T : class
    {
        if (!Directory.Exists(folder)) yield break;
        foreach (var file in Directory.EnumerateFiles(folder, "*.json").Order(StringComparer.Ordinal))
            if (JsonSerializer.Deserialize<T>(File.ReadAllText(file), PortfolioJson.Options) is { } item)
                yield return item;
    }
}
