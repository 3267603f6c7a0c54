/*
 * Converts portfolio documents to and from JSON with shared options, and checks what it reads:
 * first a schema-version preflight, then deserialization, then page and element checks. Every
 * failure is raised as PortfolioFormatException. Copy clones a document by serializing and
 * deserializing it, so the copy passes the same checks.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RazvojnaMapa.Application.Portfolios;

public sealed class PortfolioFormatException(string message, Exception? inner = null) : Exception(message, inner);

public static class PortfolioJson
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. Enums are written as
    /// camelCase strings, and integer enum values are still accepted on read.
    /// </summary>
    private static JsonSerializerOptions Create(bool indented) => new(JsonSerializerDefaults.Web)
    {
        WriteIndented = indented,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        AllowTrailingCommas = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        MaxDepth = 32,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true) }
    };
    public static readonly JsonSerializerOptions Options = Create(false);
    public static readonly JsonSerializerOptions Readable = Create(true);

    public static string Serialize(PortfolioDocument document) => JsonSerializer.Serialize(document, Options);

    public static PortfolioDocument Deserialize(string json)
    {
        PortfolioDocument? document;
        try
        {
            // Depth is capped at 32 in both passes, so deeper input fails as a JsonException and
            // becomes the damaged-document error.
            using var preflight = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 32 });
            if (preflight.RootElement.TryGetProperty("schema", out var schemaValue) && schemaValue.TryGetInt32(out var schema) && schema > PortfolioDocument.CurrentSchema)
                throw new PortfolioFormatException($"Document schema {schema} is newer than supported.");
            document = JsonSerializer.Deserialize<PortfolioDocument>(json, Options);
        }
        catch (JsonException ex) { throw new PortfolioFormatException("Damaged document.", ex); }
        if (document is null || document.Id == Guid.Empty || document.Schema < 1)
            throw new PortfolioFormatException("Not a portfolio document.");
        var elementIds = new HashSet<Guid>();
        foreach (var page in document.Pages)
        {
            // Page ids share one set, so a repeated page id fails. Width and height must lie
            // strictly between 10 and 2000.
            if (page is null || !elementIds.Add(page.Id) || page.Width is not (> 10 and < 2000) || page.Height is not (> 10 and < 2000))
                throw new PortfolioFormatException("Invalid page.");
            // Null elements are dropped rather than rejected, and this runs before the duplicate
            // check reads element.Id.
            page.Elements.RemoveAll(element => element is null);
            if (page.Elements.Select(element => element.Id).Distinct().Count() != page.Elements.Count)
                throw new PortfolioFormatException("Duplicate element identity.");
        }
        return document;
    }
    public static PortfolioDocument Copy(PortfolioDocument document) => Deserialize(Serialize(document));
    /// <summary>
    /// Clones pages the same way but runs none of the checks.
    /// </summary>
    public static List<DocumentPage> CopyPages(IEnumerable<DocumentPage> pages) => JsonSerializer.Deserialize<List<DocumentPage>>(JsonSerializer.Serialize(pages, Options), Options)!;
}
