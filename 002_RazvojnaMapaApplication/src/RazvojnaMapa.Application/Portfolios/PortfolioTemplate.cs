namespace RazvojnaMapa.Application.Portfolios;

/// <summary>
/// A whole portfolio: its title (may hold placeholders such as {child.fullName}), its default
/// theme and the page templates it is made of, in order.
/// </summary>
public sealed class PortfolioTemplate
{
    public string Id { get; set; } = "";
    public int Version { get; set; } = 1;
    public int Order { get; set; }
    public LocalizedText Name { get; set; } = new();
    public LocalizedText Description { get; set; } = new();
    public LocalizedText Title { get; set; } = new();
    public string Theme { get; set; } = "";
    public List<PortfolioTemplatePage> Pages { get; set; } = [];
}

/// <summary>One page of a portfolio template: the page template's id and an optional condition (see <see cref="PortfolioBindings.Conditions"/>).</summary>
public sealed class PortfolioTemplatePage
{
    public string Template { get; set; } = "";
    public string? Include { get; set; }
}
