using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace RazvojnaMapa.Application.Children;

/// <summary>
/// Text preparation steps applied to pasted child lists before they are parsed.
/// </summary>
public static partial class ChildImportText
{
    /// <summary>
    /// Horizontal whitespace other than tabs, which stay as column separators.
    /// </summary>
    [GeneratedRegex(@"[^\S\r\n\t]+")]
    private static partial Regex Spaces();

    public static string Prepare(
        string input,
        TextPreparationOperation operation,
        CultureInfo culture,
        string? find = null,
        string? replacement = null)
    {
        // Replace and separator conversion work on the raw text, so line endings stay as they are.
        if (operation == TextPreparationOperation.Replace)
        {
            return ReplaceBounded(input, find, replacement ?? string.Empty);
        }
        if (operation is TextPreparationOperation.Commas or TextPreparationOperation.Semicolons
            or TextPreparationOperation.Tabs)
        {
            var target = operation switch
            {
                TextPreparationOperation.Commas => ',',
                TextPreparationOperation.Semicolons => ';',
                _ => '\t'
            };
            return ConvertSeparator(input, target);
        }
        // Any CRLF in the input makes every joined line end in CRLF.
        var newline = input.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        IEnumerable<string> lines = input.Split('\n').Select(line => line.TrimEnd('\r'));
        // Markers, then spaces, then blank lines, in this order for Cleanup, so a line holding
        // only a marker and spaces is dropped.
        if (operation is TextPreparationOperation.Cleanup or TextPreparationOperation.ListMarkers)
        {
            lines = lines.Select(StripListMarker);
        }
        if (operation is TextPreparationOperation.Cleanup or TextPreparationOperation.Spaces)
        {
            lines = lines.Select(line => string.Join('\t',
                line.Split('\t').Select(field => Spaces().Replace(field.Trim(), " "))));
        }
        if (operation is TextPreparationOperation.Cleanup or TextPreparationOperation.EmptyLines)
        {
            lines = lines.Where(line => !string.IsNullOrWhiteSpace(line));
        }
        if (operation == TextPreparationOperation.Capitalization)
        {
            // Lowering first matters because ToTitleCase leaves all-uppercase words unchanged.
            lines = lines.Select(line => culture.TextInfo.ToTitleCase(culture.TextInfo.ToLower(line)));
        }
        return string.Join(newline, lines);
    }

    /// <summary>
    /// A replacement is rejected as a whole when its ordinal matches would push the result
    /// beyond the 300,000-character limit.
    /// </summary>
    private static string ReplaceBounded(string input, string? find, string replacement)
    {
        if (string.IsNullOrEmpty(find))
        {
            return input;
        }
        // Long keeps the running length from overflowing. Scanning past each match counts the same
        // non-overlapping matches Replace makes.
        long length = input.Length, scan = 0;
        int index;
        while ((index = input.IndexOf(find, (int)scan, StringComparison.Ordinal)) >= 0)
        {
            length += replacement.Length - find.Length;
            if (length > ChildImport.MaxCharacters)
            {
                return input;
            }
            scan = index + find.Length;
        }
        return input.Replace(find, replacement, StringComparison.Ordinal);
    }

    /// <summary>
    /// Strips a leading list marker from the first tab-separated field only; later fields are left untouched.
    /// </summary>
    private static string StripListMarker(string line)
    {
        var separator = line.IndexOf('\t');
        return separator < 0
            ? ChildImport.StripPrefix(line)
            : ChildImport.StripPrefix(line[..separator]) + line[separator..];
    }

    /// <summary>
    /// Replaces every unquoted occurrence of the separator with a pipe. A double quote toggles
    /// quoting, and a line break ends it.
    /// </summary>
    private static string ConvertSeparator(string input, char separator)
    {
        var output = new StringBuilder(input.Length);
        var quoted = false;
        foreach (var c in input)
        {
            if (c == '"')
            {
                quoted = !quoted;
            }
            else if (c is '\n' or '\r')
            {
                quoted = false;
            }
            // Quotes are copied unchanged, and only the chosen separator outside quotes becomes a
            // pipe.
            output.Append(c == separator && !quoted ? '|' : c);
        }
        return output.ToString();
    }
}
