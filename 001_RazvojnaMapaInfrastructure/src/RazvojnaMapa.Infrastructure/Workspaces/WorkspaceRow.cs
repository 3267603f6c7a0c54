/*
 * Entity classes for workspace settings: the single row of kindergarten, group and school-year
 * details with its options, and one row per educator. Educators are ordered by DisplayOrder and
 * have a nullable ArchivedUtc.
 */
using RazvojnaMapa.Application.Workspaces;

namespace RazvojnaMapa.Infrastructure.Workspaces;

// The single row of the Workspace table: a CHECK constraint keeps its Id at 1.
internal sealed class WorkspaceRow
{
    /// <summary>
    /// Defaulting to 1 means a newly built row already satisfies the constraint.
    /// </summary>
    public int Id { get; set; } = 1;
    public Guid WorkspaceId { get; set; }
    public string KindergartenName { get; set; } = "";
    public string? KindergartenShortName { get; set; }
    public string? Street { get; set; }
    public string? PostalCode { get; set; }
    public string? City { get; set; }
    public string? Country { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Website { get; set; }
    public string GroupName { get; set; } = "";
    public EducationalGroupKind? GroupTypeId { get; set; }
    public string? GroupTypeLabel { get; set; }
    public string YearLabel { get; set; } = "";
    public DateOnly YearStart { get; set; }
    public DateOnly YearEnd { get; set; }
    /// <summary>
    /// Turning this off through KeepNewUpdate restamps every still-new material's NewSince with the
    /// current time.
    /// </summary>
    public bool KeepNewUntilCleared { get; set; }
    public long? AutomaticFacesSince { get; set; }
    public string? CreationRequest { get; set; }
    public DateTimeOffset CreatedUtc { get; set; }
    public DateTimeOffset UpdatedUtc { get; set; }
}

internal sealed class EducatorRow
{
    public Guid Id { get; set; }
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string? Title { get; set; }
    public int DisplayOrder { get; set; }
    public DateTimeOffset CreatedUtc { get; set; }
    public DateTimeOffset UpdatedUtc { get; set; }
    public DateTimeOffset? ArchivedUtc { get; set; }
}
