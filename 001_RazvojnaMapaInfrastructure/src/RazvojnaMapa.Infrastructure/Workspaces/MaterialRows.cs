/*
 * Entity classes for the material tables. A submission holds what arrived together (text, sender,
 * capture and receive times). A material may point back to a submission and links to children and
 * tags through the join rows MaterialChildRow and MaterialTagRow.
 */
using RazvojnaMapa.Application.Documentation;

namespace RazvojnaMapa.Infrastructure.Workspaces;

// The materials tables. Instants are Unix milliseconds; NewSince is null once seen and -1
// while a material waits for its first mark as new.
internal sealed class SubmissionRow
{
    public Guid Id { get; set; }
    public Guid? Batch { get; set; }
    public CaptureSource Source { get; set; }
    public long CapturedAt { get; set; }
    public long ReceivedAt { get; set; }
    public string Text { get; set; } = "";
    public string? Sender { get; set; }
    public string? Context { get; set; }
    public bool Group { get; set; }
}

internal sealed class MaterialRow
{
    public Guid Id { get; set; }
    public Guid? SubmissionId { get; set; }
    public MaterialKind Kind { get; set; }
    public CaptureSource Source { get; set; }
    public string? Text { get; set; }
    public string? FileName { get; set; }
    public string? Hash { get; set; }
    public long Size { get; set; }
    public DateOnly Date { get; set; }
    public long? CapturedAt { get; set; }
    public long CreatedAt { get; set; }
    /// <summary>
    /// KeepNewUpdate sets NewSince to the current time on every row where it is still non-null when
    /// keep-new is switched off.
    /// </summary>
    public long? NewSince { get; set; }
    public string? SearchKey { get; set; }

    /// <summary>
    /// Both lists start empty, so code can add links to a fresh row without a null check.
    /// </summary>
    public List<MaterialChildRow> Children { get; set; } = [];
    public List<MaterialTagRow> Tags { get; set; } = [];
}

internal sealed class MaterialChildRow
{
    public Guid MaterialId { get; set; }
    public Guid ChildId { get; set; }
}

internal sealed class TagRow
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string NameKey { get; set; } = "";
    public long CreatedAt { get; set; }
}

internal sealed class MaterialTagRow
{
    public Guid MaterialId { get; set; }
    public Guid TagId { get; set; }
}

internal sealed class PortraitRow
{
    public Guid ChildId { get; set; }
    public string Hash { get; set; } = "";
}

internal sealed class ImportedCaptureRow
{
    public Guid InstallationId { get; set; }
    public Guid PackageId { get; set; }
    public string Digest { get; set; } = "";
}
