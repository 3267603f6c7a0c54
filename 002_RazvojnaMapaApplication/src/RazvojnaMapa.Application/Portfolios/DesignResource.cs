using System.Text.Json.Serialization;

namespace RazvojnaMapa.Application.Portfolios;

/// <summary>
/// A picture the templates and the editor may place: its file beside the manifest, category
/// (decoration, illustration, frame, border, icon, background, demo), pixel size and origin.
/// </summary>
public sealed class DesignResource
{
    public string Id { get; set; } = "";
    public string File { get; set; } = "";
    public string Category { get; set; } = "decoration";
    public LocalizedText Name { get; set; } = new();
    public int Width { get; set; }
    public int Height { get; set; }
    public string? Source { get; set; }
    public string? License { get; set; }

    /// <summary>The file's full path, set when the library is loaded.</summary>
    [JsonIgnore]
    public string Path { get; set; } = "";

    /// <summary>Whether the resource ships with the program rather than in the user's content.</summary>
    [JsonIgnore]
    public bool BuiltIn { get; set; }
}

/// <summary>The resources/resources.json file of a content root.</summary>
public sealed class ResourceManifest
{
    public List<DesignResource> Resources { get; set; } = [];
}
