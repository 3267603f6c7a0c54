/*
 * Holds a named, versioned document theme: string-keyed colors, resources and text styles. In
 * TextStyle every setting is optional and defaults to null.
 */
using System.Text.Json;

namespace RazvojnaMapa.Application.Portfolios;

/// <summary>
/// A null property means that style attribute is not set.
/// </summary>
public sealed record TextStyle(string? FontFamily = null, double? FontSize = null, bool? Bold = null, bool? Italic = null, string? Color = null);

public sealed class DocumentTheme
{
    public string Id { get; set; } = "";
    public int Version { get; set; } = 1;
    public string Name { get; set; } = "";
    public Dictionary<string, string> Colors { get; set; } = [];
    public Dictionary<string, TextStyle> Styles { get; set; } = [];
    public Dictionary<string, string> Resources { get; set; } = [];
}
