namespace RazvojnaMapa.Desktop.Portfolio.Export;

/// <summary>The file name an export suggests: the title, with the child's name when the title lacks it.</summary>
internal static class ExportNames
{
    private const int MaxLength = 100;

    // Characters Windows refuses in a file name, so a name made here is valid on every system.
    private static readonly char[] Invalid = ['<', '>', ':', '"', '/', '\\', '|', '?', '*'];

    public static string Suggest(string? title, string? subject, string fallback, string extension)
    {
        var name = Clean(title);
        var person = Clean(subject);
        if (person.Length > 0 && !name.Contains(person, StringComparison.OrdinalIgnoreCase))
            name = name.Length == 0 ? person : name + " - " + person;
        if (name.Length == 0) name = Clean(fallback);
        if (name.Length > MaxLength) name = name[..MaxLength].TrimEnd(' ', '.');
        return name + extension;
    }

    private static string Clean(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        var kept = text.Select(character => char.IsControl(character) || Invalid.Contains(character) ? ' ' : character);
        var words = new string([.. kept]).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Windows drops trailing dots and spaces from a name.
        return string.Join(' ', words).TrimEnd('.', ' ');
    }
}
