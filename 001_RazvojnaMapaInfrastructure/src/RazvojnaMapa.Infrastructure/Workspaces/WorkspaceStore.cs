using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using RazvojnaMapa.Application.Children;
using RazvojnaMapa.Application.Documentation;
using RazvojnaMapa.Application.Portfolios;
using RazvojnaMapa.Application.Workspaces;

namespace RazvojnaMapa.Infrastructure.Workspaces;

/// <summary>
/// A workspace — the local database that holds the educators, children and
/// materials of one kindergarten. Behind the <see cref="IMaterialLibrary"/>
/// boundary no caller sees the EF Core context.
/// </summary>
public sealed partial class WorkspaceStore : IMaterialLibrary, IIncomingCaptureStore, IFaceRegions, IPortfolioStore, IDisposable
{
    // --- mapping from a row to the application shape -----------------------------------

    internal static WorkspaceMasterData ToMasterData(
        WorkspaceRow row,
        IReadOnlyList<EducatorDetails> educators) =>
        new(
            row.WorkspaceId,
            new KindergartenDetails(
                row.KindergartenName,
                row.KindergartenShortName,
                row.Street,
                row.PostalCode,
                row.City,
                row.Country,
                row.Phone,
                row.Email,
                row.Website),
            row.GroupName,
            ToYear(row),
            educators,
            row.GroupTypeId is { } kind
                ? new GroupTypeDetails(kind, row.GroupTypeLabel)
                : null);

    /// <summary>Write a group type into a workspace row.</summary>
    internal static void ApplyGroupType(WorkspaceRow row, GroupTypeDetails? type)
    {
        // The label is only needed next to the "Ostalo" kind, so saving a named type
        // simply writes no label.
        row.GroupTypeId = type?.Kind;
        // A null type clears both the kind and the label. A Custom label is stored normalized
        // through MasterDataRules.
        row.GroupTypeLabel = type is { Kind: EducationalGroupKind.Custom }
            ? MasterDataRules.Normalize(type.Label)
            : null;
    }

    private static PedagogicalYearDetails ToYear(WorkspaceRow row) =>
        new(row.YearLabel, row.YearStart, row.YearEnd);

    private static EducatorDetails ToDetails(EducatorRow row) =>
        new(row.Id, row.FirstName, row.LastName, row.Title, row.DisplayOrder);

    /// <summary>
    /// The guardian list index follows the ordinal, so position stays stable when a middle guardian
    /// is missing.
    /// </summary>
    private static ChildDetails ToDetails(ChildRow row)
    {
        // Seed every ordinal up to the highest one present; a missing ordinal gets an
        // empty contact.
        var ordinals = row.Guardians.Count == 0
            ? 0
            : row.Guardians.Max(g => g.Ordinal);
        // Guardians are placed by 1-based ordinal, so with ordinals 1 and 3 the list has three
        // entries and the second is an empty contact with notifications on. Ordinals below 1 are
        // dropped, no guardians give an empty list, and two guardians sharing an ordinal make
        // SingleOrDefault throw.
        var guardians = Enumerable.Range(1, ordinals)
            .Select(ordinal => row.Guardians.SingleOrDefault(g => g.Ordinal == ordinal) is { } guardian
                ? new GuardianContactDetails(guardian.DisplayName, guardian.Email, guardian.NotificationsEnabled)
                : new GuardianContactDetails(null, null, true))
            .ToList();
        return new ChildDetails(
            row.Id,
            row.FirstName,
            row.LastName,
            row.BirthDate,
            row.AdmissionDate,
            row.WithdrawalDate,
            guardians);
    }
}
