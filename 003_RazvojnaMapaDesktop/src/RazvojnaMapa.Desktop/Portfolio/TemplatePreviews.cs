/*
 * Builds and caches demonstration content for template previews, all planned against one fictional
 * child from PortfolioDataBuilder.Demonstration. Demo data is cached per language and whole
 * documents per template, theme and language, each under a lock on its own dictionary. Entries are
 * never removed, so a later library reload does not refresh documents that are already cached.
 */
using RazvojnaMapa.Application.Portfolios;

namespace RazvojnaMapa.Desktop.Portfolio;

/// <summary>Bundled demonstration pages used by catalogue thumbnails and workspace previews.</summary>
internal static class TemplatePreviews
{
    private static readonly Dictionary<string, PortfolioDocument> Portfolios = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, PortfolioData> Data = new(StringComparer.Ordinal);

    private static PortfolioData Demo(string language) { lock (Data)
        {
        // The first request for a language builds its demo with no workspace and today's date;
        // later requests reuse that data.
        if (!Data.TryGetValue(language, out PortfolioData? data)) Data[language]
                = data = PortfolioDataBuilder.Demonstration(null, language, DateOnly.FromDateTime(DateTime.Today)).Item1;
        return data; } }

    /// <summary>A page generated from the shared demonstration child and carrying its springs.</summary>
    public static DocumentPage Page(PageTemplate? template, PortfolioDocument document)
        => template is null ? PortfolioGenerator.BlankPage(new() { Theme = document.Theme, Language = document.Language })
            : PortfolioGenerator.CreatePage(template, new() { Theme = document.Theme, Language = document.Language }, Demo(document.Language));

    /// <summary>Whole demonstrations planned against the child used by every template thumbnail.</summary>
    public static PortfolioDocument Portfolio(PortfolioTemplate template, string themeId, string language)
    {
        // A document is generated and enriched only on the first request for its key, and later
        // calls return the same instance, so all callers share it.
        string key = template.Id + "|" + themeId + "|" + language;
        lock (Portfolios) { if (!Portfolios.TryGetValue(key, out PortfolioDocument? document)) { document =
                        new PortfolioGenerator(PortfolioContent.Library).Generate(template, themeId,
                Demo(language), language, DateTimeOffset.Now); PortfolioDataBuilder.EnrichDemonstration(document, language);
                Portfolios[key] = document; } return document; }
    }
}
