using System.Globalization;
using System.Text.RegularExpressions;

namespace RazvojnaMapa.Application.Portfolios;

/// <summary>
/// A layout document names a colour either literally (<c>#RRGGBB</c> or
/// <c>#AARRGGBB</c>) or through a token (<c>@primary</c>, <c>@soft</c>).
///
/// The token's alphabet is deliberately narrow, and anything that does not
/// resolve to a literal is replaced by a default colour.
/// </summary>
public static partial class ColorValue
{
    public static bool IsLiteral(string value) => Literal().IsMatch(value);

    public static bool IsValid(string value) => IsLiteral(value) || Token().IsMatch(value);

    /// <summary>
    /// Resolves a colour to a literal, looking tokens up from the innermost
    /// scope out: page → theme → built-in. References are followed, since
    /// a theme or page may alias an alias; anything unknown or circular settles
    /// on a legible default rather than failing the render.
    /// </summary>
    public static string Resolve(string value, DocumentPage? page, DocumentTheme theme)
    {
        // At most four hops are followed, so a cycle such as @a → @b → @a stops there. The value
        // reached is then still a token and falls to the default below.
        for (var hops = 0; value is not null && value.StartsWith('@') && hops < 4; hops++)
        {
            var name = value[1..];
            string? next = null;
            // A page entry shadows the theme and built-in entries of the same name. On a miss,
            // TryGetValue leaves next null and the lookup falls through.
            if (page is not null) page.Colors.TryGetValue(name, out next);
            next ??= theme.Colors.GetValueOrDefault(name) ?? StyleResolver.FallbackColors.GetValueOrDefault(name);
            if (next is null) break;
            value = next;
        }

        // An unknown token, a cycle or malformed text all end as #333333, the same value as the
        // built-in "text" colour.
        return value is not null && IsLiteral(value) ? value : "#333333";
    }

    /// <summary>Parses a literal to ARGB. Callers must have checked <see cref="IsLiteral"/>.</summary>
    public static (byte A, byte R, byte G, byte B) Parse(string literal)
    {
        var hex = literal.AsSpan(1);
        // Eight hex digits put alpha first, and six mean fully opaque. "#80FF0000" gives (128,
        // 255, 0, 0) and "#FF0000" gives (255, 255, 0, 0).
        byte a = hex.Length == 8 ? byte.Parse(hex[..2], NumberStyles.HexNumber, CultureInfo.InvariantCulture) : (byte)255;
        var offset = hex.Length == 8 ? 2 : 0;
        return (a,
            byte.Parse(hex.Slice(offset, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
            byte.Parse(hex.Slice(offset + 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
            byte.Parse(hex.Slice(offset + 4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
    }

    [GeneratedRegex(@"\A#(?:[0-9A-Fa-f]{6}|[0-9A-Fa-f]{8})\z")]
    private static partial Regex Literal();

    /// <summary>
    /// A token name starts with a lowercase letter and runs 1 to 31 characters after the @.
    /// </summary>
    [GeneratedRegex(@"\A@[a-z][a-zA-Z0-9]{0,30}\z")]
    private static partial Regex Token();
}
