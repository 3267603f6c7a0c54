namespace RazvojnaMapa.Application.Portfolios;

/// <summary>
/// A text in several languages, keyed by culture name ("hr-HR", "en-GB"); in JSON a plain
/// object such as { "hr-HR": "Moja godina", "en-GB": "My year" }.
/// </summary>
public sealed class LocalizedText : Dictionary<string, string>
{
    public LocalizedText() : base(StringComparer.OrdinalIgnoreCase)
    {
    }

    /// <summary>The text for the culture, else for another culture of the same language, else English, else any.</summary>
    public string Resolve(string language)
    {
        if (TryGetValue(language, out var exact)) return exact;
        var neutral = language.Split('-')[0];
        foreach (var (culture, text) in this)
            if (culture.Split('-')[0].Equals(neutral, StringComparison.OrdinalIgnoreCase)) return text;
        foreach (var (culture, text) in this)
            if (culture.Split('-')[0].Equals("en", StringComparison.OrdinalIgnoreCase)) return text;
        return Values.FirstOrDefault() ?? "";
    }
}
