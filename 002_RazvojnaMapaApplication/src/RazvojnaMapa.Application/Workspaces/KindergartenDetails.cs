namespace RazvojnaMapa.Application.Workspaces;

/// <summary>Posebni podatci dječjeg vrtića; prikazano ime ne mijenja ime kao granicu podataka.</summary>
public sealed record KindergartenDetails(
    string Name,
    string? ShortName = null,
    string? Street = null,
    string? PostalCode = null,
    string? City = null,
    string? Country = null,
    string? Phone = null,
    string? Email = null,
    string? Website = null)
{
    public string DisplayName => string.IsNullOrWhiteSpace(ShortName) ? Name : ShortName;
}
