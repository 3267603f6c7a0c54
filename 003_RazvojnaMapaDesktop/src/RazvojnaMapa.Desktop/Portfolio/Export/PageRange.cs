using System.Globalization;

namespace RazvojnaMapa.Desktop.Portfolio.Export;

/// <summary>
/// A page selection as people type it ("1-3, 5") and as it is shown back. Page numbers in the
/// text start at 1; the lists hold zero-based page indexes, in order and each once.
/// </summary>
internal static class PageRange
{
    private static readonly char[] Separators = [',', ';', ' '];
    private static readonly char[] Dashes = ['-', '–', '—'];

    /// <summary>The pages the text names, or null when it is empty or names a page that is not there.</summary>
    public static IReadOnlyList<int>? Parse(string? text, int pageCount)
    {
        if (string.IsNullOrWhiteSpace(text) || pageCount <= 0) return null;
        var pages = new SortedSet<int>();
        // A dash with spaces around it still joins its two numbers.
        var compact = string.Join("-", text.Split(Dashes).Select(part => part.Trim()));
        foreach (var part in compact.Split(Separators, StringSplitOptions.RemoveEmptyEntries))
        {
            var ends = part.Split('-');
            if (ends.Length > 2 || !Number(ends[0], pageCount, out var from)) return null;
            var to = from;
            if (ends.Length == 2 && (!Number(ends[1], pageCount, out to) || to < from)) return null;
            for (var page = from; page <= to; page++) pages.Add(page - 1);
        }
        return pages.Count == 0 ? null : pages.ToArray();
    }

    /// <summary>Zero-based page indexes as one-based numbers, runs joined: "1-3, 5".</summary>
    public static string Format(IReadOnlyList<int> pages)
    {
        var parts = new List<string>();
        for (var index = 0; index < pages.Count;)
        {
            var end = index;
            while (end + 1 < pages.Count && pages[end + 1] == pages[end] + 1) end++;
            parts.Add(end == index
                ? (pages[index] + 1).ToString(CultureInfo.InvariantCulture)
                : string.Create(CultureInfo.InvariantCulture, $"{pages[index] + 1}-{pages[end] + 1}"));
            index = end + 1;
        }
        return string.Join(", ", parts);
    }

    private static bool Number(string text, int pageCount, out int page) =>
        int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out page) && page >= 1 && page <= pageCount;
}
