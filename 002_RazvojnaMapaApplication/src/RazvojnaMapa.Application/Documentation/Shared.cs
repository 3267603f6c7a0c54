
/*
 * Immutable data records for documentation use cases: an authenticated capture with its
 * installation and imported packages, the filter set for material queries, and a summary row for
 * materials with face and composition details.
 */
namespace RazvojnaMapa.Application.Documentation;

public sealed record ImportedPackage(Guid Id, string Digest);

public sealed record AuthenticatedCapture(
    Guid InstallationId, IReadOnlyList<ImportedPackage> Packages, IncomingCapture Capture);

public sealed record MaterialQuery
{
    public bool NewOnly { get; init; }
    public bool UntaggedOnly { get; init; }
    /// <summary>
    /// Collection filters default to empty arrays, so they can be enumerated without a null check
    /// unless a caller sets null explicitly.
    /// </summary>
    public IReadOnlyCollection<Guid> Children { get; init; } = Array.Empty<Guid>();
    public IReadOnlyCollection<Guid> Tags { get; init; } = Array.Empty<Guid>();
    public TagMatch Match { get; init; }
    public IReadOnlyCollection<MaterialKind> Kinds { get; init; } = Array.Empty<MaterialKind>();
    public DateOnly? From { get; init; }
    public DateOnly? To { get; init; }
    public string? Search { get; init; }
    public IReadOnlyCollection<PhotoComposition> Compositions { get; init; } =
        Array.Empty<PhotoComposition>();
}

public sealed record MaterialSummary(
    Guid Id, MaterialKind Kind, string FileName, long Size, string Preview, DateOnly Date,
    DateTimeOffset CreatedAt, bool IsNew, IReadOnlyList<Guid> Children,
    IReadOnlyList<Guid> Tags)
{
    /// <summary>
    /// These init-only properties sit outside the positional constructor, so they stay 0, default
    /// or false unless set in an object initializer.
    /// </summary>
    public int Faces { get; init; }
    public int PendingFaces { get; init; }

    public PhotoComposition Composition { get; init; }

    public int People { get; init; }

    public bool CompositionIsManual { get; init; }
}
