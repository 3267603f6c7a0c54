using Microsoft.EntityFrameworkCore;
using RazvojnaMapa.Application.Workspaces;
using RazvojnaMapa.Application.Children;
using RazvojnaMapa.Application.Documentation;
using RazvojnaMapa.Application.Portfolios;

namespace RazvojnaMapa.Infrastructure.Workspaces;

/// <summary>Reads and writes the technical workspace through EF Core packages.</summary>
public sealed partial class WorkspaceStore : IMaterialLibrary, IIncomingCaptureStore, IFaceRegions, IPortfolioStore, IDisposable
{
    /// <summary>
    /// Rejects the new year if any child's admission or withdrawal date would fall outside it. In
    /// that case nothing is written. On success it returns the reloaded master data.
    /// </summary>
    public Task<WorkspaceMasterData> SaveYearAsync(PedagogicalYearDetails year, CancellationToken ct = default)
        => Run(context =>
    {
        // Every child is checked, not only active ones. A null admission or withdrawal date never
        // blocks the change.
        if (context.Children.AsNoTracking().Any(c =>
            (c.AdmissionDate != null && (c.AdmissionDate < year.Start || c.AdmissionDate > year.End)) ||
            (c.WithdrawalDate != null && (c.WithdrawalDate < year.Start || c.WithdrawalDate > year.End))))
        {
            // The problem is reported under "YearEnd", even when the conflicting date lies before
            // the new start.
            var problem = new ValidationResult();
            problem.Add("YearEnd", ValidationProblem.ChildrenOutsideYear);
            throw new MasterDataValidationException(problem);
        }

        // Single() requires exactly one workspace row and throws on none or several.
        var work = context.Workspace.Single();
        work.YearLabel = MasterDataRules.Normalize(year.Label);
        work.YearStart = year.Start;
        work.YearEnd = year.End;
        work.UpdatedUtc = _time.GetUtcNow();
        context.SaveChanges();
        return Load(context);
    });

    /// <summary>Imports a whole roster in one try.</summary>
    /// <remarks>
    /// Validation comes first and rejects the roster as a unit: an admission outside the
    /// year, an invalid entry, or a duplicate writes nothing and answers why.
    /// </remarks>
    public Task<(ChildImportOutcome Outcome, int Imported)> ImportChildrenAsync(
        DateOnly? admission,
        IReadOnlyList<ChildImportEntry> entries,
        CancellationToken ct = default)
        => ChildrenChange(Run(context =>
    {
        // Reads and inserts share one transaction. An early return disposes it uncommitted, so a
        // rejected roster leaves no trace.
        using var transaction = context.Database.BeginTransaction();
        var window = ToYear(context.Workspace.AsNoTracking().Single());
        if (admission is { } date && !window.Contains(date))
            return (ChildImportOutcome.AdmissionOutsideYear, 0);

        // Read once so every entry is judged against the same day.
        var today = Today;
        // Each entry is validated as a new child with the shared admission, no withdrawal and no
        // guardians. One failing entry rejects the whole roster.
        if (entries.Any(entry => !MasterDataRules.ValidateChild(new ChildDetails(Guid.Empty, entry.FirstName, entry.LastName, entry.BirthDate, admission, null, Array.Empty<GuardianContactDetails>()), window, today).IsValid))
            return (ChildImportOutcome.Invalid, 0);

        var existing = context.Children.AsNoTracking()
            .Select(c => new { c.FirstName, c.LastName, c.BirthDate })
            .AsEnumerable()
            .ToLookup(c => ChildImport.NameKey(c.FirstName, c.LastName), c => c.BirthDate);
        // A roster reused within itself is treated like a duplicate of the roster:
        // without the explicit flag it stops here instead of filling one name class
        // with false twins.
        var batch = entries.ToLookup(e => ChildImport.NameKey(e.FirstName, e.LastName));
        // AllowDuplicate skips the check only for the flagged entry. A flagged entry still counts
        // as a twin for an unflagged one with the same name key and a matching birth.
        foreach (var entry in entries.Where(entry => !entry.AllowDuplicate))
        {
            var key = ChildImport.NameKey(entry.FirstName, entry.LastName);
            if (existing[key].Any(birth => ChildImport.MatchingBirth(birth, entry.BirthDate))
                || batch[key].Any(other => !ReferenceEquals(other, entry) && ChildImport.MatchingBirth(other.BirthDate, entry.BirthDate)))
                return (ChildImportOutcome.DuplicatesChanged, 0);
        }

        // One timestamp for all rows of the import.
        var now = _time.GetUtcNow();
        foreach (var entry in entries)
            context.Children.Add(new ChildRow
            {
                Id = Guid.NewGuid(),
                FirstName = MasterDataRules.Normalize(entry.FirstName),
                LastName = MasterDataRules.Normalize(entry.LastName),
                BirthDate = entry.BirthDate,
                AdmissionDate = admission,
                CreatedUtc = now,
                UpdatedUtc = now,
            });
        context.SaveChanges();
        transaction.Commit();
        // All entries are inserted or none, so the count is always entries.Count. An empty roster
        // reports Imported with 0.
        return (ChildImportOutcome.Imported, entries.Count);
    }));
}
