/*
 * Checks that names are well-formed UTF-16 and builds the comparison keys that ChildImport uses
 * for headings, duplicate names and search. Keys fold case, accents and runs of whitespace.
 */
using System.Globalization;
using System.Text;

namespace RazvojnaMapa.Application.Children;

/// <summary>
/// Unicode checks and comparison keys for child names.
/// </summary>
public static class UnicodeText
{
    public static bool IsWellFormed(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        for (var index = 0; index < value.Length; index++)
        {
            if (char.IsHighSurrogate(value[index]))
            {
                // A high surrogate must be followed by a low one and both are consumed; a lone low
                // surrogate, U+FFFE or U+FFFF fails.
                if (index + 1 >= value.Length || !char.IsLowSurrogate(value[index + 1]))
                {
                    return false;
                }
                index++;
            }
            else if (char.IsLowSurrogate(value[index]) || value[index] is '\uFFFE' or '\uFFFF')
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>Accent- and case-insensitive comparison key with collapsed whitespace.</summary>
    public static string Key(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Decomposition splits accented letters into base letter and marks, which are dropped, so
        // "Č" becomes "C".
        var d = value.Normalize(NormalizationForm.FormD);
        var folded = new StringBuilder(d.Length);
        foreach (var c in d)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
            {
                folded.Append(char.IsWhiteSpace(c) ? ' ' : c);
            }
        }
        // These letters have no decomposition, so they are mapped by hand after uppercasing.
        return string.Join(' ',
            folded.ToString().Normalize(NormalizationForm.FormC).ToUpperInvariant()
                .Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Replace('Đ', 'D').Replace('Ł', 'L').Replace('Ø', 'O');
    }
}
