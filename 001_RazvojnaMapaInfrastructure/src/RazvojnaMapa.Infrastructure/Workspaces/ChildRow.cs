/*
 * Holds one child's stored record: names, optional birth, admission and withdrawal dates, audit
 * timestamps, and the guardian contact rows attached to it.
 */
using System;
using System.Collections.Generic;

namespace RazvojnaMapa.Infrastructure.Workspaces;

internal sealed class ChildRow
{
    public Guid Id { get; set; }

    public string FirstName { get; set; } = string.Empty;

    public string LastName { get; set; } = string.Empty;

    public DateOnly? BirthDate { get; set; }

    public DateOnly? AdmissionDate { get; set; }

    public DateOnly? WithdrawalDate { get; set; }

    public DateTimeOffset CreatedUtc { get; set; }

    public DateTimeOffset UpdatedUtc { get; set; }

    /// <summary>
    /// Starts as an empty list, so guardians can be added without a null check.
    /// </summary>
    public List<GuardianContactRow> Guardians { get; set; } = new();
}
