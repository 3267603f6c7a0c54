namespace RazvojnaMapa.Application.Portfolios;

/// <summary>
/// A paragraph's style is its own value, else its page's, else its theme's, else
/// the built-in one. "Unset" is a real state — clearing a paragraph's font reads
/// back to the page rather than to a copy of it.
/// </summary>
public static class StyleResolver
{
    public sealed record Resolved(string FontFamily, double FontSize, bool Bold, bool Italic, string Color);

    /// <summary>
    /// The built-in colours as fallback data: Application has
    /// no <c>System.Drawing.Color</c>. Semantic names — not hues — so a new
    /// preset changes only these lines.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> FallbackColors = new Dictionary<string, string>
    {
        ["paper"] = "#FFFFFF", ["text"] = "#333333", ["muted"] = "#6B6B6B",
        ["primary"] = "#5B7FA6", ["secondary"] = "#E8A87C", ["accent"] = "#8CBF88",
        ["soft"] = "#F3EEE7", ["line"] = "#D8D2CA"
    };

    private static readonly Dictionary<string, TextStyle> FallbackStyles = new()
    {
        ["title"] = new("Segoe UI", 34, true, false, "@text"),
        ["heading"] = new("Segoe UI", 20, true, false, "@primary"),
        ["subtitle"] = new("Segoe UI", 14, false, false, "@muted"),
        ["body"] = new("Segoe UI", 11, false, false, "@text"),
        ["caption"] = new("Segoe UI", 9, false, true, "@muted"),
        ["label"] = new("Segoe UI", 8.5, true, false, "@muted"),
        ["accent"] = new("Segoe Print", 13, false, false, "@primary")
    };

    public static Resolved Resolve(TextElement element, DocumentPage? page, DocumentTheme theme)
    {
        var name = element.Style;
        // With no page, the page level is skipped entirely and resolution starts at the theme.
        var fromPage = page?.Styles.GetValueOrDefault(name);
        var fromTheme = theme.Styles.GetValueOrDefault(name);
        // An unknown style name uses the built-in "body" entry. The null-forgiving operators below
        // hold only because every entry here sets all five values.
        var fallback = FallbackStyles.GetValueOrDefault(name) ?? FallbackStyles["body"];

        // Each property falls back on its own, so a page style that sets only Bold still takes
        // font, size and colour from the theme or built-in. The colour token is chosen first and
        // resolved against the page afterwards, so a page can redefine a token a theme style uses.
        return new Resolved(
            element.FontFamily ?? fromPage?.FontFamily ?? fromTheme?.FontFamily ?? fallback.FontFamily!,
            element.FontSize ?? fromPage?.FontSize ?? fromTheme?.FontSize ?? fallback.FontSize!.Value,
            element.Bold ?? fromPage?.Bold ?? fromTheme?.Bold ?? fallback.Bold!.Value,
            element.Italic ?? fromPage?.Italic ?? fromTheme?.Italic ?? fallback.Italic!.Value,
            ColorValue.Resolve(element.Color ?? fromPage?.Color ?? fromTheme?.Color ?? fallback.Color!, page, theme));
    }
}
