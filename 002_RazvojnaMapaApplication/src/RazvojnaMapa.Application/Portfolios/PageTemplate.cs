namespace RazvojnaMapa.Application.Portfolios;

/// <summary>A page layout in millimetres: its size, background, text styles and elements.</summary>
public sealed class PageTemplate
{
    public string Id { get; set; } = "";
    public int Version { get; set; } = 1;
    public int Order { get; set; }
    public LocalizedText Name { get; set; } = new();
    public LocalizedText Description { get; set; } = new();
    /// <summary>
    /// Defaults to A4, in millimetres like every coordinate in the template.
    /// </summary>
    public double Width { get; set; } = PageSizes.A4Width;
    public double Height { get; set; } = PageSizes.A4Height;
    public TemplateBackground Background { get; set; } = new();
    /// <summary>
    /// Styles and Elements start empty, so a new template is a blank page.
    /// </summary>
    public Dictionary<string, TextStyle> Styles { get; set; } = [];
    public List<TemplateElement> Elements { get; set; } = [];
}

/// <summary>Page fill: Color (@token or #hex) and an optional resource reference (an id or "@theme:name").</summary>
public sealed class TemplateBackground
{
    public string Color { get; set; } = "@paper";
    public string? Image { get; set; }
}
