/*
 * Holds one guardian contact for a child, linked through ChildId, with an ordinal position,
 * optional name and email, and audit timestamps.
 */
using System;

namespace RazvojnaMapa.Infrastructure.Workspaces;

internal sealed class GuardianContactRow
{
    public Guid Id { get; set; }

    public Guid ChildId { get; set; }

    public int Ordinal { get; set; }

    public string? DisplayName { get; set; }

    public string? Email { get; set; }

    /// <summary>
    /// Defaults to true, so notifications stay on unless set false.
    /// </summary>
    public bool NotificationsEnabled { get; set; } = true;

    public DateTimeOffset CreatedUtc { get; set; }

    public DateTimeOffset UpdatedUtc { get; set; }
}
