/*
 * Turns pasted lists of children into ChildImportLine records and compares names loosely. Detect
 * and Suggest look at up to twelve non-blank lines and try each delimiter with the quote-aware
 * Columns splitter to propose a layout. Parse then either splits quoted columns or cuts each line
 * at its first or last whitespace, after StripPrefix removes bullets and numbering. NameKey and
 * MatchesSearch go through UnicodeText.Key, so case, accents and extra spaces don't change
 * matches.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace RazvojnaMapa.Application.Children;

/// <summary>
/// Detect and Suggest try delimiters in this declared order, so Suggest returns the earliest one
/// that fits.
/// </summary>
public enum ChildImportDelimiter
{
    Tab,
    Comma,
    Semicolon,
    Pipe
}

/// <summary>
/// Parse treats FirstLastColumns and every member declared after it as column formats by comparing
/// values, so column formats must stay after it and word formats before it.
/// </summary>
public enum ChildImportFormat
{
    FirstWordFirst,
    LastWordLast,
    FirstWordLast,
    LastWordFirst,
    FirstLastColumns,
    LastFirstColumns,
    FirstLastBirth,
    LastFirstBirth
}

public enum ChildImportOutcome
{
    Imported,
    DuplicatesChanged,
    AdmissionOutsideYear,
    Invalid
}

public enum TextPreparationOperation
{
    Cleanup,
    Commas,
    Semicolons,
    Tabs,
    Capitalization,
    Spaces,
    EmptyLines,
    ListMarkers,
    Replace
}

/// <summary>
/// Number is the 1-based line in the pasted text, blank lines included; Source keeps the list
/// marker; InvalidColumns is only set by column formats.
/// </summary>
public sealed record ChildImportLine(
    int Number,
    string Source,
    string First,
    string Last,
    string Birth,
    bool InvalidColumns);

public sealed record ChildImportEntry(
    string FirstName,
    string LastName,
    DateOnly? BirthDate,
    bool AllowDuplicate);

public static partial class ChildImport
{
    /// <summary>
    /// Counted over non-blank rows left after a header row is skipped.
    /// </summary>
    public const int MaxRows = 1000;
    public const int MaxCharacters = 300_000;

    /// <summary>
    /// Null names become empty keys; "Đurđa", "Horvat" gives ("DURDA", "HORVAT").
    /// </summary>
    public static (string First, string Last) NameKey(string firstName, string lastName) =>
        (UnicodeText.Key(firstName ?? string.Empty), UnicodeText.Key(lastName ?? string.Empty));

    public static bool MatchesSearch(string firstName, string lastName, string query)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return true;
        }
        var haystack = UnicodeText.Key(firstName + " " + lastName);
        // Every query word must occur somewhere in the combined key, in any order and possibly
        // inside a word, so "hor ana" matches Ana Horvat.
        return UnicodeText.Key(query).Split(' ').All(word => haystack.Contains(word, StringComparison.Ordinal));
    }

    /// <summary>
    /// Known unknown birthdays match each other; a known birthday also matches an unknown one.
    /// </summary>
    public static bool MatchingBirth(DateOnly? left, DateOnly? right) =>
        !left.HasValue || !right.HasValue || left == right;

    /// <summary>
    /// Leading whitespace, then a bullet or dash, a number with '.' or ')', or a number in
    /// parentheses, then required whitespace: "2) Ana" loses "2) ", but "2)Ana" stays whole.
    /// </summary>
    [GeneratedRegex(@"^\s*(?:[•◦▪‣*–—-]|\p{Nd}+[.)]|\(\p{Nd}+\))\s+")]
    private static partial Regex ListPrefix();

    public static char Separator(ChildImportDelimiter delimiter) => delimiter switch
    {
        ChildImportDelimiter.Tab => '\t',
        ChildImportDelimiter.Comma => ',',
        ChildImportDelimiter.Pipe => '|',
        _ => ';'
    };

    /// <summary>
    /// After trimming, "05.03.2019" and "2019-03-05" parse, but "5.3.2019" fails because day and
    /// month need two digits.
    /// </summary>
    public static bool TryDate(string? text, out DateOnly date) =>
        DateOnly.TryParseExact(text?.Trim(), ["dd.MM.yyyy", "yyyy-MM-dd"],
            CultureInfo.InvariantCulture, DateTimeStyles.None, out date);

    /// <summary>
    /// Suggests a first-last column format for the first delimiter under which every sampled
    /// line splits into two or three fields.
    /// </summary>
    public static (ChildImportFormat Format, ChildImportDelimiter Delimiter)? Suggest(string input)
    {
        var sample = input.Split('\n').Where(line => !string.IsNullOrWhiteSpace(line)).Take(12).ToArray();
        foreach (var delimiter in Enum.GetValues<ChildImportDelimiter>())
        {
            var fieldsPerLine = sample
                .Select(line => Columns(StripPrefix(line), Separator(delimiter)))
                .ToArray();
            if (fieldsPerLine.Length > 0 && fieldsPerLine.All(fields => fields is { Count: 2 or 3 }))
            {
                // One three-field line is enough to pick the birth format; the third field is not
                // checked as a date here.
                return (fieldsPerLine.Any(fields => fields?.Count == 3)
                    ? ChildImportFormat.FirstLastBirth
                    : ChildImportFormat.FirstLastColumns, delimiter);
            }
        }
        return null;
    }

    public static (ChildImportDelimiter Delimiter, int Width, bool Header,
        ChildImportFormat? SuggestedFormat)? Detect(string input)
    {
        var sample = input.Split('\n').Where(line => !string.IsNullOrWhiteSpace(line)).Take(12).ToArray();
        if (sample.Length == 0 || !sample.All(UnicodeText.IsWellFormed))
        {
            return null;
        }
        (ChildImportDelimiter, int, bool, ChildImportFormat?)? found = null;
        foreach (var delimiter in Enum.GetValues<ChildImportDelimiter>())
        {
            var fieldsPerLine = sample
                .Select(line => Columns(StripPrefix(line), Separator(delimiter)))
                .ToArray();
            // The first line sets the width, and every other sampled line must split into exactly
            // as many fields.
            var width = fieldsPerLine[0]?.Count ?? 0;
            if (width is not (2 or 3) ||
                fieldsPerLine.Any(fields => fields == null || fields.Count != width))
            {
                continue;
            }
            var first = UnicodeText.Key(fieldsPerLine[0]![0]);
            var second = UnicodeText.Key(fieldsPerLine[0]![1]);
            // Headings are compared as keys, so a row "Prezime", "Ime" reads as surname then given
            // name and sets lastFirst.
            var firstLast = IsGivenNameHeading(first) && IsSurnameHeading(second);
            var lastFirst = IsSurnameHeading(first) && IsGivenNameHeading(second);
            var header = (firstLast || lastFirst) &&
                         (width == 2 || IsBirthHeading(UnicodeText.Key(fieldsPerLine[0]![2])));
            // Without a header, a three-column split survives only if every third field is empty
            // or a date, so a comma cutting "Horvat, Ana, Marija" into three is rejected.
            if (width == 3 && !header &&
                fieldsPerLine.Any(fields => fields![2].Length > 0 && !TryDate(fields[2], out _)))
            {
                continue;
            }
            // A second fitting delimiter makes the layout ambiguous, so null is returned instead
            // of the first match.
            if (found != null)
            {
                return null;
            }
            // A format is chosen only when a header names the columns; otherwise delimiter and
            // width come with no format.
            var format = header ? (width, lastFirst) switch
            {
                (2, false) => ChildImportFormat.FirstLastColumns,
                (2, true) => ChildImportFormat.LastFirstColumns,
                (_, false) => ChildImportFormat.FirstLastBirth,
                _ => ChildImportFormat.LastFirstBirth
            } : (ChildImportFormat?)null;
            found = (delimiter, width, header, format);
        }
        return found;
    }

    private static bool IsGivenNameHeading(string key) =>
        key is "IME" or "FIRST NAME" or "GIVEN NAME" or "NOME" or "VORNAME";

    private static bool IsSurnameHeading(string key) =>
        key is "PREZIME" or "PRIIMEK" or "SURNAME" or "LAST NAME" or "COGNOME" or "NACHNAME";

    /// <summary>
    /// Keys are uppercase without accents, so "Rođen" arrives as "RODEN".
    /// </summary>
    private static bool IsBirthHeading(string key) => key is
        "DATUM RODENJA" or "DATUM ROJSTVA" or "DATE OF BIRTH" or "RODEN" or "RODENA" or "DATA DI NASCITA" or
        "GEBURTSDATUM";

    /// <summary>
    /// Blank rows are ignored; input may hold at most 300,000 characters and 1,000 non-blank rows.
    /// Column formats accept quoted RFC 4180-style fields.
    /// </summary>
    public static IReadOnlyList<ChildImportLine> Parse(
        string input,
        ChildImportFormat format,
        ChildImportDelimiter delimiter,
        bool header)
    {
        if (input.Length > MaxCharacters)
        {
            throw new ArgumentOutOfRangeException(nameof(input));
        }
        // Number indexes all lines, blank ones included, so it points back into the pasted text;
        // taking one past MaxRows is enough to see the limit exceeded.
        var rows = input.Split('\n').Select((line, index) => (Line: line, Number: index))
            .Where(item => !string.IsNullOrWhiteSpace(item.Line))
            .Skip(header ? 1 : 0)
            .Take(MaxRows + 1)
            .ToArray();
        if (rows.Length > MaxRows)
        {
            throw new ArgumentOutOfRangeException(nameof(input));
        }
        var lines = new List<ChildImportLine>(rows.Length);
        foreach (var row in rows)
        {
            var source = row.Line.TrimEnd('\r');
            var cleaned = StripPrefix(source);
            if (format >= ChildImportFormat.FirstLastColumns)
            {
                var columns = Columns(cleaned, Separator(delimiter));
                var lastFirst = format is ChildImportFormat.LastFirstColumns or ChildImportFormat.LastFirstBirth;
                var birth = format is ChildImportFormat.FirstLastBirth or ChildImportFormat.LastFirstBirth;
                // Rows with bad quoting or the wrong field count are still returned, flagged, with
                // whatever fields exist; Birth stays unvalidated text.
                var invalid = columns == null || columns.Count < 2 || columns.Count > (birth ? 3 : 2);
                lines.Add(new ChildImportLine(row.Number + 1, source,
                    columns?.ElementAtOrDefault(lastFirst ? 1 : 0) ?? string.Empty,
                    columns?.ElementAtOrDefault(lastFirst ? 0 : 1) ?? string.Empty,
                    columns?.ElementAtOrDefault(2) ?? string.Empty,
                    invalid));
                continue;
            }
            cleaned = cleaned.Trim();
            var split = -1;
            // Word formats cut at the first whitespace, or the last when fromEnd: "Ana Marija
            // Horvat" gives "Ana" and "Marija Horvat" under FirstWordFirst, "Ana Marija" and
            // "Horvat" under LastWordLast.
            var fromEnd = format is ChildImportFormat.LastWordLast or ChildImportFormat.LastWordFirst;
            for (var index = fromEnd ? cleaned.Length - 1 : 0;
                 index >= 0 && index < cleaned.Length;
                 index += fromEnd ? -1 : 1)
            {
                if (char.IsWhiteSpace(cleaned[index])) { split = index; break; }
            }
            var before = split < 0 ? cleaned : cleaned[..split].TrimEnd();
            var after = split < 0 ? string.Empty : cleaned[(split + 1)..].TrimStart();
            // Reversed formats swap the halves, so FirstWordLast reads "Horvat Ana" as last name
            // Horvat, first name Ana.
            var reversed = format is ChildImportFormat.FirstWordLast or ChildImportFormat.LastWordFirst;
            lines.Add(new ChildImportLine(row.Number + 1, source,
                reversed ? after : before,
                reversed ? before : after, string.Empty, false));
        }
        return lines;
    }

    internal static string StripPrefix(string line) => ListPrefix().Replace(line.TrimEnd('\r'), string.Empty);

    /// <summary>
    /// A quote opens a field only after nothing but whitespace, a doubled quote inside stands for
    /// one quote, and only whitespace may follow a closing quote. A stray quote, text after a
    /// closing quote or an unclosed quote gives null. With ',' the line "Horvat, Ana",Marko gives
    /// the fields Horvat, Ana and Marko.
    /// </summary>
    private static List<string>? Columns(string line, char separator)
    {
        var fields = new List<string>();
        var text = new StringBuilder();
        var quoted = false;
        var closedQuote = false;
        for (var index = 0; index < line.Length; index++)
        {
            var c = line[index];
            if (quoted)
            {
                if (c == '"' && index + 1 < line.Length && line[index + 1] == '"') { text.Append(c); index++; }
                else if (c == '"') { quoted = false; closedQuote = true; }
                else { text.Append(c); }
            }
            else if (c == separator) { fields.Add(text.ToString().Trim()); text.Clear(); closedQuote = false; }
            else if (c == '"' && !closedQuote && string.IsNullOrWhiteSpace(text.ToString())) { text.Clear(); quoted = true; }
            else if (c == '"' || closedQuote && !char.IsWhiteSpace(c)) return null;
            else if (!closedQuote) text.Append(c);
        }
        if (quoted)
        {
            return null;
        }
        // The last field is always added, so "Ana," gives two fields, the second empty, and a
        // blank line gives one empty field.
        fields.Add(text.ToString().Trim());
        return fields;
    }
}
