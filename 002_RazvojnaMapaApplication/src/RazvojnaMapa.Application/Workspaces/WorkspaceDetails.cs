namespace RazvojnaMapa.Application.Workspaces;

/// <summary>
/// Presentation-facing representation of one educator of a workspace. These records
/// are the immutable carriers the Avalonia UI binds against — they cross the
/// Application → Presentation boundary, so only primitives, Domain enums/value objects
/// and other Application records appear here; never an EF Core entity.
/// </summary>
public sealed record EducatorDetails(Guid Id, string FirstName, string LastName, string Title, int Order)
{
    public string FullName => $"{FirstName} {LastName}";
}

/// <summary>
/// User-entered setup data a new workspace is created from: the free-text kindergarten
/// and group names, the chosen pedagogical year, and an optional group type. The
/// kindergarten may be typed free text or come from the registry — either way it flows
/// in by name, never as an entity reference. The educator roster is collected by the
/// setup wizard and committed in the same use case.
/// </summary>
public sealed record WorkspaceSetup(
    string KindergartenName,
    string GroupName,
    PedagogicalYearDetails Year,
    GroupTypeDetails? GroupType = null);

/// <summary>
/// Everything the workspace shell needs to render its masthead and scope every page:
/// the workspace itself plus the fields surfaced from its related registry data. This
/// is the read model behind the workspace-scoped session.
/// </summary>
public sealed record WorkspaceMasterData(
    Guid WorkspaceId,
    KindergartenDetails Kindergarten,
    string GroupName,
    PedagogicalYearDetails Year,
    IReadOnlyList<EducatorDetails> Educators,
    GroupTypeDetails? GroupType = null);

/// <summary>
/// A guardian's contact details as the presentation layer views and edits them — the
/// display name, the guardian email that email notifications target, and the
/// per-guardian notification opt-in. A pure value (no identity): the guardian row it
/// belongs to is recognised later by matching <see cref="DisplayName"/>, mirroring how
/// the registry matches rows.
/// </summary>
public sealed record GuardianContactDetails(string DisplayName, string Email, bool NotificationsEnabled = true)
{
    /// <summary>True when the guardian block carries neither a name nor an email.</summary>
    public bool IsEmpty => string.IsNullOrWhiteSpace(DisplayName) && string.IsNullOrWhiteSpace(Email);
}

/// <summary>
/// A child of the workspace as the presentation layer views and edits them: identity,
/// the three enrolment dates that define registry membership, and the linked
/// guardian(s) — the one or two adults shown together with the child.
/// </summary>
public sealed record ChildDetails(
    Guid Id,
    string FirstName,
    string LastName,
    DateOnly? BirthDate,
    DateOnly? AdmissionDate,
    DateOnly? WithdrawalDate,
    IReadOnlyList<GuardianContactDetails> Guardians)
{
    public string FullName => $"{FirstName} {LastName}";

    /// <summary>
    /// True when <paramref name="date"/> falls on or after the admission date (or the
    /// admission date is unset) and the child was not yet withdrawn — i.e. the child is
    /// a registry member on that date.
    /// </summary>
    public bool IsMemberOn(DateOnly date) =>
        (AdmissionDate is null || AdmissionDate <= date) && !IsWithdrawn(date);

    /// <summary>True when the child has been withdrawn strictly before <paramref name="today"/>.</summary>
    public bool IsWithdrawn(DateOnly today) => WithdrawalDate is { } d && d < today;
}
