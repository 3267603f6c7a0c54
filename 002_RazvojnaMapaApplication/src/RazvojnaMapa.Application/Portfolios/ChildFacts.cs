/*
 * Child name and optional dates, with a trimmed full name and uppercase initials built from
 * non-empty name parts.
 */
namespace RazvojnaMapa.Application.Portfolios;

public sealed record ChildFacts(string FirstName, string LastName, DateOnly? BirthDate, DateOnly? AdmissionDate)
{
    public string FullName => $"{FirstName} {LastName}".Trim();
    public string Initials => string.Concat(new[] { FirstName, LastName }.Where(n => n.Length > 0).Select(n => char.ToUpperInvariant(n[0])));
}
