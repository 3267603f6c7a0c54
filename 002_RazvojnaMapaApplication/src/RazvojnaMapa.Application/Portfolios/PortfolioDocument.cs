using System.Text.Json;

namespace RazvojnaMapa.Application.Portfolios;

/// <summary>
/// Everything needed about a portfolio, starting with what identifies it on disk.
/// </summary>
public sealed record PortfolioSummary(
    Guid Id,
    Guid? ChildId,
    string Title,
    string TemplateId,
    int Pages,
    bool IsDemonstration,
    DateTimeOffset Created,
    DateTimeOffset Modified);

/// <summary>A piece of evidence material: its identity, content hash and pixel size.</summary>
public sealed record MediaInfo(Guid MaterialId, string Hash, int Width, int Height);

/// <summary>
/// A portfolio document, a portfolio's own copy of its facts: its subject, the periods it was
/// drawn from, its template, theme and pages.
/// </summary>
public sealed class PortfolioDocument
{
    /// <summary>
    /// Version written into newly created documents through the Schema default.
    /// </summary>
    public const int CurrentSchema = 1;

    /// <summary>
    /// A new document starts at CurrentSchema; a loaded one keeps the value stored with it whenever
    /// the stored text has one.
    /// </summary>
    public int Schema { get; set; } = CurrentSchema;
    /// <summary>
    /// Each new instance gets a fresh identity, which loading replaces with the stored one when
    /// present.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Type { get; set; } = "portfolio";
    public string Title { get; set; } = "";
    public string Language { get; set; } = "hr-HR";
    /// <summary>
    /// Neither timestamp is set here; both stay at the default value until assigned.
    /// </summary>
    public DateTimeOffset Created { get; set; }
    public DateTimeOffset Modified { get; set; }

    /// <summary>
    /// The child this portfolio is about.
    /// </summary>
    public PortfolioSubject Subject { get; set; }

    /// <summary>
    /// Whether this portfolio is a demonstration rather than real evidence.
    /// </summary>
    public bool IsDemonstration { get; set; }

    /// <summary>Which workspaces the pieces were drawn from, with the names the workspaces had then.</summary>
    public List<PeriodReference> Periods { get; set; } = [];

    /// <summary>Which template the pages point at, and its version.</summary>
    public TemplateReference Template { get; set; }

    public DocumentTheme Theme { get; set; } = new();
    public List<DocumentPage> Pages { get; set; } = [];

    public Dictionary<string, string> Metadata { get; set; } = [];

    /// <summary>
    /// The distinct hashes of the material and writable images on the pages, backgrounds included.
    /// </summary>
    public IEnumerable<string> MediaHashes() =>
        Pages
            .SelectMany(page => page.Elements.OfType<ImageElement>().Select(image => image.Source)
                .Append(page.Background.Image))
            .Where(source => source is { Kind: ImageSourceKind.Material or ImageSourceKind.Media, Hash: not null })
            .Select(source => source.Hash!)
            .Distinct(StringComparer.Ordinal);
}

/// <summary>Where a portfolio's subject came from: the child it is about, and the name shown for it.</summary>
public sealed record PortfolioSubject(Guid? ChildId, string DisplayName);

/// <summary>One workspace a portfolio was drawn from, with the year label it had then, so the portfolio still names a period whose workspace has since been deleted.</summary>
public sealed record PeriodReference(Guid WorkspaceId, string YearLabel, DateOnly Start, DateOnly End,
    string GroupName, string GroupType, string Kindergarten);

public sealed record TemplateReference(string Id, int Version);

/// <summary>
/// One page of a portfolio. Its own size rather than the document's, so a portfolio can mix A4 with, say, letter.
/// </summary>
public sealed class DocumentPage
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public string? Name { get; set; }

    /// <summary>
    /// New pages default to A4 portrait, and each page carries its own size.
    /// </summary>
    public double Width { get; set; } = PageSizes.A4Width;
    public double Height { get; set; } = PageSizes.A4Height;

    /// <summary>
    /// The template and its version for a page of its own.
    /// </summary>
    public TemplateReference? Template { get; set; }

    /// <summary>
    /// What kind of page this is, see <see cref="PageContext"/>.
    /// </summary>
    public PageContext Context { get; set; }
    /// <summary>
    /// A square page is not landscape: 842 by 842 gives false, and only a strictly greater width
    /// gives true.
    /// </summary>
    public bool IsLandscape => Width > Height;

    /// <summary>
    /// MediaHashes reads Background.Image on every page without a null check, so Background must
    /// stay non-null.
    /// </summary>
    public PageBackground Background { get; set; } = new();
    /// <summary>
    /// Only the ImageElement entries here contribute to MediaHashes.
    /// </summary>
    public List<PageElement> Elements { get; set; } = [];

    /// <summary>
    /// Text styles this page defines, by class name.
    /// </summary>
    public Dictionary<string, TextStyle> Styles { get; set; } = [];

    /// <summary>
    /// Colours this page defines, by name.
    /// </summary>
    public Dictionary<string, string> Colors { get; set; } = [];

    /// <summary>
    /// Values recorded with the page, by name.
    /// </summary>
    public Dictionary<string, string> Metadata { get; set; } = [];
}
