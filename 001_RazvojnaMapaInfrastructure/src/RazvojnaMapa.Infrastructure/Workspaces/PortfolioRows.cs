namespace RazvojnaMapa.Infrastructure.Workspaces;

// The portfolio table and its reference rows. Content is variable shape and lives in one JSON column;
// the page count and the hashes the store sweeps against are plain columns, so neither the
// reference discipline nor the integrity check needs to unpack the content to find media.
internal sealed class PortfolioRow
{
    public Guid Id { get; set; }
    public Guid? ChildId { get; set; }
    public string Title { get; set; } = "";
    public string Content { get; set; } = "";
    public string TemplateId { get; set; } = "";
    public int PageCount { get; set; }
    public bool IsDemonstration { get; set; }
    public int Schema { get; set; }
    public DateTimeOffset CreatedUtc { get; set; }
    public DateTimeOffset ModifiedUtc { get; set; }

    /// <summary>
    /// One row per media hash, so sweeps and integrity checks read references here without parsing
    /// Content.
    /// </summary>
    public List<PortfolioMediaRow> Media { get; set; } = [];
}

/// <summary>
/// A reference row tying one media hash to its portfolio.
/// </summary>
internal sealed class PortfolioMediaRow
{
    public Guid PortfolioId { get; set; }
    public string Hash { get; set; } = "";
}
