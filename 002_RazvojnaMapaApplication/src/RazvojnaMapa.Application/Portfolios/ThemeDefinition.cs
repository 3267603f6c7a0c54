namespace RazvojnaMapa.Application.Portfolios;

/// <summary>
/// A theme as the content folder defines it: colour tokens (paper, text, muted, primary,
/// secondary, accent, soft, line, highlight), text styles by class name and named resources
/// ("background.page" -> a resource id) that "@theme:" references resolve through.
/// </summary>
public sealed class ThemeDefinition
{
    public string Id { get; set; } = "";
    public int Version { get; set; } = 1;
    public int Order { get; set; }
    public LocalizedText Name { get; set; } = new();
    public Dictionary<string, string> Colors { get; set; } = [];
    public Dictionary<string, TextStyle> Styles { get; set; } = [];
    public Dictionary<string, string> Resources { get; set; } = [];

    /// <summary>The document's own copy, named in the document's language.</summary>
    public DocumentTheme ToDocumentTheme(string language) => new()
    {
        Id = Id,
        Version = Version,
        Name = Name.Resolve(language),
        Colors = new(Colors),
        Styles = new(Styles),
        Resources = new(Resources),
    };
}
