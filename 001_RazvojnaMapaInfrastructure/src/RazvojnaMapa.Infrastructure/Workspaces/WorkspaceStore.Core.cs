using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using RazvojnaMapa.Application.Children;
using RazvojnaMapa.Application.Documentation;
using RazvojnaMapa.Application.Portfolios;
using RazvojnaMapa.Application.Workspaces;
using SkiaSharp;

namespace RazvojnaMapa.Infrastructure.Workspaces;

public sealed partial class WorkspaceStore : IMaterialLibrary, IIncomingCaptureStore, IFaceRegions, IPortfolioStore, IDisposable
{
    private readonly object _operations = new();

    private (int, int) PixelSize(string hash)
    {
        try
        {
            using FileStream stream = Media.Open(hash);
            using SKCodec? codec = SKCodec.Create(stream);
            if (codec is null) return (0, 0);
            bool rotated = codec.EncodedOrigin is >= SKEncodedOrigin.LeftTop and <= SKEncodedOrigin.LeftBottom;
            return rotated
                ? (codec.Info.Height, codec.Info.Width)
                : (codec.Info.Width, codec.Info.Height);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return (0, 0);
        }
    }

    internal WorkspaceStore(string folder, TimeProvider time, WorkspaceLock lease)
    {
        Folder = folder;
        _databaseFile = WorkspaceLayout.DatabaseFile(folder);
        _time = time;
        _lease = lease;
    }

    public void Dispose()
    {
        lock (_operations) { _disposed = true; _lease.Dispose(); }
    }


    public async Task SuspendAsync(CancellationToken token = default)
    {
        _suspended = true;
        await Task.Run(() =>
        {
            lock (_operations) { token.ThrowIfCancellationRequested(); }
        }, token).ConfigureAwait(false);
    }

    public void Resume() => _suspended = false;

    public string Folder { get; }
    private DateOnly Today => DateOnly.FromDateTime(_time.GetLocalNow().DateTime);

    public Task<WorkspaceMasterData> GetMasterDataAsync()
        => Run(Load);

    public Task<WorkspaceMasterData> SaveKindergartenAsync(KindergartenDetails value)
    {
        ArgumentNullException.ThrowIfNull(value);
        Ensure(MasterDataRules.ValidateKindergarten(value));
        return Update(row =>
        {
            row.KindergartenName = MasterDataRules.Normalize(value.Name);
            row.KindergartenShortName = MasterDataRules.Normalize(value.ShortName);
            row.Street = MasterDataRules.Normalize(value.Street);
            row.PostalCode = MasterDataRules.Normalize(value.PostalCode);
            row.City = MasterDataRules.Normalize(value.City);
            row.Country = MasterDataRules.Normalize(value.Country);
            row.Phone = MasterDataRules.Normalize(value.Phone);
            row.Email = MasterDataRules.Normalize(value.Email);
            row.Website = MasterDataRules.Normalize(value.Website);
        });
    }

    public Task<WorkspaceMasterData> SaveGroupNameAsync(string name)
        => SaveGroupAsync(name, null, false);

    public Task<WorkspaceMasterData> SaveGroupAsync(string name, GroupTypeDetails? type, bool updateType = true)
    {
        Ensure(MasterDataRules.ValidateGroupName(name, type));
        return Update(row =>
        {
            row.GroupName = MasterDataRules.Normalize(name);
            if (updateType) ApplyGroupType(row, type);
        });
    }

#if WORKSPACE_STORE_OLDER_YEAR_MODEL // older year model (StartDate, AdmissionCutOffDate, entry.Child); the current ones are in app/.../WorkspaceStore.cs
    public Task<WorkspaceMasterData> SaveYearAsync(PedagogicalYearDetails year)
    {
        ArgumentNullException.ThrowIfNull(year);
        Ensure(MasterDataRules.ValidateYear(year));
        return ChildrenChange(Run(context =>
        {
            WorkspaceRow row = context.Workspace.Single();
            PedagogicalYearDetails old = ToYear(row);
            bool changed = old == null
                ? year.StartDate != default && year.EndDate != default
                : !year.ApplySuccessfulYearChanges(old).Equals(year);
            row.AdmissionCutOffDate = year.AdmissionCutOffDate;
            if (changed || old == null) row.PedagogicalYear++;
            row.PlanningStartDate = year.PlanningStartDate;
            row.PlanningEndDate = year.PlanningEndDate;
            ApplyGroupType(row, year.Type);
            row.StartDate = year.StartDate;
            row.EndDate = year.EndDate;
            row.UpdatedUtc = _time.GetUtcNow();
            context.SaveChanges();
            return Load(context);
        }));
    }


#endif
    public Task<EducatorDetails> AddEducatorAsync(string firstName, string lastName, string title)
    {
        Ensure(MasterDataRules.ValidateEducator(firstName, lastName, title));
        return Run(context =>
        {
            DateTimeOffset now = _time.GetUtcNow();
            int order = context.Educators.Max(e => (int?)e.DisplayOrder) ?? -1;
            var row = new EducatorRow
            {
                Id = Guid.NewGuid(),
                FirstName = MasterDataRules.Normalize(firstName),
                LastName = MasterDataRules.Normalize(lastName),
                Title = MasterDataRules.Normalize(title),
                DisplayOrder = order + 1,
                CreatedUtc = now,
                UpdatedUtc = now
            };
            context.Educators.Add(row);
            context.SaveChanges();
            return ToDetails(row);
        });
    }

    public Task DeleteEducatorAsync(Guid id)
        => Run(context => context.Educators.Where(e => e.Id == id).ExecuteDelete());

    public Task<IReadOnlyList<ChildDetails>> GetChildrenAsync()
        => Run<IReadOnlyList<ChildDetails>>(context =>
            context.Children.AsNoTracking().Include(c => c.Guardians).ToList()
                .Select(ToDetails)
                .OrderBy(c => c.LastName, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(c => c.FirstName, StringComparer.CurrentCultureIgnoreCase)
                .ToList());

    public Task<ChildDetails> SaveChildAsync(ChildDetails child)
    {
        ArgumentNullException.ThrowIfNull(child);
        return ChildrenChange(Run(context =>
        {
            PedagogicalYearDetails? kindergartenYear = ToYear(context.Workspace.AsNoTracking().Single());
            Ensure(MasterDataRules.ValidateChild(child, kindergartenYear, Today));
            DateTimeOffset now = _time.GetUtcNow();
            ChildRow row;
            if (child.Id == Guid.Empty)
            {
                row = new ChildRow { Id = Guid.NewGuid(), CreatedUtc = now };
                context.Children.Add(row);
            }
            else
            {
                row = context.Children.Include(c => c.Guardians).Single(c => c.Id == child.Id);
            }

            row.FirstName = MasterDataRules.Normalize(child.FirstName);
            row.LastName = MasterDataRules.Normalize(child.LastName);
            row.BirthDate = child.BirthDate;
            row.AdmissionDate = child.AdmissionDate;
            row.WithdrawalDate = child.WithdrawalDate;
            row.UpdatedUtc = now;
            for (int ordinal = 1; ordinal <= Math.Max(child.Guardians.Count, row.Guardians.Count); ordinal++)
            {
                GuardianContactDetails? value = ordinal <= child.Guardians.Count
                    ? child.Guardians[ordinal - 1]
                    : null;
                GuardianContactRow? existing = row.Guardians.SingleOrDefault(
                    guardian => guardian.Ordinal == ordinal);
                if (value is null || value.IsEmpty)
                {
                    if (existing is not null) context.GuardianContacts.Remove(existing);
                    continue;
                }
                if (existing is null)
                {
                    existing = new GuardianContactRow
                    {
                        Id = Guid.NewGuid(),
                        ChildId = row.Id,
                        Ordinal = ordinal,
                        CreatedUtc = now
                    };
                    context.GuardianContacts.Add(existing);
                }
                existing.DisplayName = MasterDataRules.Normalize(value.DisplayName);
                existing.Email = MasterDataRules.Normalize(value.Email);
                existing.NotificationsEnabled = value.NotificationsEnabled;
                existing.UpdatedUtc = now;
            }
            context.SaveChanges();
            return ToDetails(context.Children.AsNoTracking().Include(c => c.Guardians)
                .Single(c => c.Id == row.Id));
        }));
    }

    public Task<int> GetChildPortfolioCountAsync(Guid id)
        => Run(context => context.Portfolios.Count(row => row.ChildId == id && !row.IsDemonstration));

    public async Task<bool> DeleteChildAsync(Guid id, bool deletePortfolios)
    {
        bool deleted = await Run(context => DeleteChild(context, id, deletePortfolios));
        if (deleted) ChildrenChanged?.Invoke(this, EventArgs.Empty);
        return deleted;
    }

    private bool DeleteChild(WorkspaceDbContext context, Guid id, bool deletePortfolios)
    {
        using var transaction = context.Database.BeginTransaction();
        if (!context.Children.Any(child => child.Id == id)) return false;
        context.MaterialChildren.Where(row => row.ChildId == id).ExecuteDelete();
        context.Faces.Where(row => row.ChildId == id).ExecuteUpdate(set => set
            .SetProperty(row => row.ChildId, (Guid?)null));
        context.Portraits.Where(row => row.ChildId == id).ExecuteDelete();
        context.GuardianContacts.Where(row => row.ChildId == id).ExecuteDelete();

        if (deletePortfolios)
        {
            context.PortfolioMedia
                .Where(media => context.Portfolios.Any(row => row.Id == media.PortfolioId
                                                              && row.ChildId == id))
                .ExecuteDelete();
            context.Portfolios.Where(row => row.ChildId == id).ExecuteDelete();
        }
        else
        {
            var portfolios = context.Portfolios.Where(row => row.ChildId == id).ToList();
            foreach (PortfolioRow portfolio in portfolios)
            {
                PortfolioDocument document = PortfolioJson.Deserialize(portfolio.Content);
                if (document.Subject is not null)
                    document.Subject = document.Subject with { ChildId = null };
                portfolio.Content = PortfolioJson.Serialize(document);
                portfolio.ChildId = null;
            }
            context.SaveChanges();
        }

        bool result = context.Children.Where(child => child.Id == id).ExecuteDelete() == 1;
        transaction.Commit();
        TryCleanFiles(context);
        return result;
    }

#if WORKSPACE_STORE_OLDER_YEAR_MODEL // older year model (StartDate, AdmissionCutOffDate, entry.Child); the current ones are in app/.../WorkspaceStore.cs
    public Task<(ChildImportOutcome Outcome, int Count)> ImportChildrenAsync(
        DateOnly? admission, IReadOnlyList<ChildImportEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        return ChildrenChange(Run(context =>
        {
            WorkspaceRow workspace = context.Workspace.Single();
            PedagogicalYearDetails current = ToYear(workspace)
                ?? throw new MasterDataValidationException(ValidationResult.Failure("Pedagoška leta"));
            if (current.StartDate is null || current.EndDate is null)
                throw new MasterDataValidationException(ValidationResult.Failure("Pedagoška leta"));
            bool admissionPeriod = current.AdmissionCutOffDate.HasValue
                && current.AdmissionCutOffDate <= Today
                && current.EndDate > Today;
            if (!admissionPeriod) return (ChildImportOutcome.AdmissionPeriod, 0);
            if (current.EndDate <= Today) return (ChildImportOutcome.YearEnded, 0);
            PedagogicalYearDetails kindergartenYear = current
                .WithAdmissionCutOffDate(admission == current.AdmissionCutOffDate
                    ? current.AdmissionCutOffDate
                    : default);

            int saved = 0;
            foreach (ChildImportEntry entry in entries)
            {
                Ensure(MasterDataRules.ValidateChild(entry.Child, kindergartenYear, Today));
                DateTimeOffset now = _time.GetUtcNow();
                var candidates = context.Children
                    .Where(child => child.FirstName == MasterDataRules.Normalize(entry.Child.FirstName)
                                 && child.LastName == MasterDataRules.Normalize(entry.Child.LastName)
                                 && child.BirthDate == entry.Child.BirthDate)
                    .ToList();
                if (candidates.Count > 1)
                    throw new MasterDataValidationException(ValidationResult.Failure("Otrok"));
                ChildRow? existing = candidates.SingleOrDefault();
                var child = existing == null
                    ? new ChildRow { Id = Guid.NewGuid(), CreatedUtc = now }
                    : context.Children.Include(row => row.Guardians).Single(row => row.Id == existing.Id);

                if (kindergartenYear.IsCurrent(Today) && entry.Child.AdmissionDate == null)
                    child.AdmissionDate = Today;
                else if (entry.Child.AdmissionDate != null
                    && kindergartenYear.Admits(entry.Child.AdmissionDate.Value))
                    child.AdmissionDate = entry.Child.AdmissionDate;
                child.FirstName = MasterDataRules.Normalize(child.FirstName ?? entry.Child.FirstName);
                child.LastName = MasterDataRules.Normalize(child.LastName ?? entry.Child.LastName);
                if (child.BirthDate == null && entry.Child.BirthDate != null)
                    child.BirthDate = entry.Child.BirthDate;
                child.WithdrawalDate = entry.Child.WithdrawalDate;
                child.UpdatedUtc = now;

                for (int ordinal = 1; ordinal <= entry.Child.Guardians.Count; ordinal++)
                {
                    GuardianContactDetails value = entry.Child.Guardians[ordinal - 1];
                    if (existing is not null
                        && (string.IsNullOrWhiteSpace(value.DisplayName)
                            || string.IsNullOrWhiteSpace(value.Email)))
                        continue;
                    GuardianContactRow guardian = child.Guardians.SingleOrDefault(
                        guardian => guardian.Ordinal == ordinal)
                        ?? new GuardianContactRow
                        {
                            Id = Guid.NewGuid(),
                            ChildId = child.Id,
                            Ordinal = ordinal,
                            CreatedUtc = now
                        };
                    if (guardian.DisplayName == null) guardian.DisplayName = MasterDataRules.Normalize(value.DisplayName);
                    if (guardian.Email == null) guardian.Email = MasterDataRules.Normalize(value.Email);
                    guardian.NotificationsEnabled = value.NotificationsEnabled;
                    guardian.UpdatedUtc = now;
                    if (guardian.Id != Guid.Empty && context.Entry(guardian).State == EntityState.Detached)
                        context.GuardianContacts.Add(guardian);
                }
                if (existing == null) context.Children.Add(child);
                saved++;
            }
            context.SaveChanges();
            return (ChildImportOutcome.Imported, saved);
        }));
    }

#endif
    private Task<WorkspaceMasterData> Update(Action<WorkspaceRow> change)
        => Run(context =>
        {
            WorkspaceRow row = context.Workspace.Single();
            change(row);
            row.UpdatedUtc = _time.GetUtcNow();
            context.SaveChanges();
            return Load(context);
        });

    private static WorkspaceMasterData Load(WorkspaceDbContext context)
    {
        WorkspaceRow workspace = context.Workspace.AsNoTracking().Single();
        List<EducatorDetails> educators = context.Educators.AsNoTracking()
            .Where(e => e.ArchivedUtc == null)
            .OrderBy(e => e.DisplayOrder)
            .ToList()
            .Select(ToDetails)
            .ToList();
        return ToMasterData(workspace, educators);
    }

    private Task<T> Run<T>(Func<WorkspaceDbContext, T> operation)
        => Task.Run(() =>
        {
            lock (_operations)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                if (_suspended) throw new InvalidOperationException("Workspace storage is suspended.");
                using var context = new WorkspaceDbContext(
                    WorkspaceDbContext.CreateOptions(_databaseFile));
                return operation(context);
            }
        });

    public event EventHandler? ChildrenChanged;

    private async Task<T> ChildrenChange<T>(Task<T> operation)
    {
        T result = await operation.ConfigureAwait(false);
        ChildrenChanged?.Invoke(this, EventArgs.Empty);
        return result;
    }

    private static void Ensure(ValidationResult result)
    {
        if (!result.IsValid) throw new MasterDataValidationException(result);
    }

}
