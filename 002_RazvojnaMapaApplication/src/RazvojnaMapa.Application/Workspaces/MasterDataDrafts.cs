/*
 * Checks the master data entered for a kindergarten workspace (setup, kindergarten details, group
 * names and types, pedagogical years, educators and children) and collects one problem per field
 * into a ValidationResult. Each public Validate method creates a fresh result and sends every text
 * field through Required, Optional or Email. These trim the text, treat blank text as absent, and
 * check that it is well formed before they check its length. The result keeps only the first
 * problem recorded for a field, so the order of the checks decides what gets reported.
 */
namespace RazvojnaMapa.Application.Workspaces;

/// <summary>
/// NextYear moves one step along YoungerNursery, OlderNursery, YoungerKindergarten,
/// MiddleKindergarten and OlderKindergarten, and the new value has no Label. OlderKindergarten,
/// Custom and any other kind return this same instance, with its label unchanged.
/// </summary>
public sealed record GroupTypeDetails(
    EducationalGroupKind Kind,
    string? Label = null)
{
    /// <summary>Slijedeća predškolska skupina po razvojnoj logici.</summary>
    public GroupTypeDetails NextYear() => Kind switch
    {
        EducationalGroupKind.YoungerNursery => new(EducationalGroupKind.OlderNursery),
        EducationalGroupKind.OlderNursery => new(EducationalGroupKind.YoungerKindergarten),
        EducationalGroupKind.YoungerKindergarten => new(EducationalGroupKind.MiddleKindergarten),
        EducationalGroupKind.MiddleKindergarten => new(EducationalGroupKind.OlderKindergarten),
        _ => this
    };
}

public sealed class ValidationResult
{
    /// <summary>
    /// Field keys are compared ordinally, so "YearLabel" and "yearlabel" count as two different
    /// fields.
    /// </summary>
    private readonly Dictionary<string, ValidationProblem> _problems =
        new(StringComparer.Ordinal);

    public IReadOnlyDictionary<string, ValidationProblem> Problems => _problems;
    public bool IsValid => _problems.Count == 0;

    /// <summary>
    /// Returns null when the field has no recorded problem.
    /// </summary>
    public ValidationProblem? this[string field]
        => _problems.TryGetValue(field, out var problem) ? problem : null;

    public void Add(string field, ValidationProblem problem)
    {
        // TryAdd keeps the first problem for a field and silently drops any later one for the same
        // key.
        _problems.TryAdd(field, problem);
    }
}

/// <summary>
/// The message is built once, from the problems present at construction. Problems added to the same
/// result afterwards appear in Result but not in Message.
/// </summary>
public sealed class MasterDataValidationException(ValidationResult result) : Exception(
    "Unos na svijetu polaznika nije valjan: " +
    string.Join(", ", result.Problems.Select(p => $"{p.Key}={p.Value}")))
{
    public ValidationResult Result { get; } = result;
}

public static class MasterDataRules
{
    public const int OrganizationNameMax = 200;
    public const int GroupNameMax = 100;
    public const int YearLabelMax = 50;
    public const int PersonNameMax = 100;
    public const int OptionalTextMax = 200;
    public const int EmailMax = 254;
    public const int GuardianNameMax = 150;
    public const int MaxGuardians = 10;
    /// <summary>Koliko kontakata formular pokazuje; podatak i dalje može imati više do <see cref="MaxGuardians"/>.</summary>
    public const int GuardiansInUi = 2;

    /// <summary>
    /// For example, " Ana " becomes "Ana", while null, "" and "   " all become null.
    /// </summary>
    public static string? Normalize(string? value)
    {
        var trimmed = value?.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }

    /// <summary>
    /// Field keys are the property names taken through nameof, so a UI can match problems to inputs
    /// by name.
    /// </summary>
    public static ValidationResult ValidateSetup(WorkspaceSetup setup)
    {
        ArgumentNullException.ThrowIfNull(setup);
        var result = new ValidationResult();
        Required(result, nameof(setup.KindergartenName),
            setup.KindergartenName, OrganizationNameMax);
        Required(result, nameof(setup.GroupName), setup.GroupName, GroupNameMax);
        // A null group type is accepted here. Only a defined kind and, for Custom, the label are
        // checked.
        ValidateGroupType(result, setup.GroupType);
        ValidateYear(result, setup.Year);
        return result;
    }

    public static ValidationResult ValidateKindergarten(
        KindergartenDetails value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var result = new ValidationResult();
        Required(result, nameof(value.Name), value.Name, OrganizationNameMax);
        Optional(result, nameof(value.ShortName), value.ShortName, OrganizationNameMax);
        Optional(result, nameof(value.Street), value.Street, OptionalTextMax);
        // Postal code is limited to 20 characters, and the phone number reuses YearLabelMax, which
        // is 50.
        Optional(result, nameof(value.PostalCode), value.PostalCode, 20);
        Optional(result, nameof(value.City), value.City, OrganizationNameMax);
        Optional(result, nameof(value.Country), value.Country, OrganizationNameMax);
        Optional(result, nameof(value.Phone), value.Phone, YearLabelMax);
        Email(result, nameof(value.Email), value.Email);
        Optional(result, nameof(value.Website), value.Website, OrganizationNameMax);
        return result;
    }

    /// <summary>
    /// A null or blank name is reported as Required under the key "GroupName".
    /// </summary>
    public static ValidationResult ValidateGroupName(string? name, GroupTypeDetails? type = null)
    {
        var result = new ValidationResult();
        Required(result, nameof(WorkspaceSetup.GroupName), name, GroupNameMax);
        ValidateGroupType(result, type);
        return result;
    }

    private static void ValidateGroupType(ValidationResult result, GroupTypeDetails? type)
    {
        if (type is null) return;
        // Catches integers cast to EducationalGroupKind that match no named member. Such a value
        // is reported as InvalidText, and the label check is skipped.
        if (!Enum.IsDefined(type.Kind))
        {
            result.Add(nameof(WorkspaceSetup.GroupType), ValidationProblem.InvalidText);
            return;
        }
        // Only Custom looks at Label, and even then the label may be left empty.
        if (type.Kind == EducationalGroupKind.Custom)
            Optional(result, nameof(WorkspaceSetup.GroupType), type.Label, GroupNameMax);
    }

    public static ValidationResult ValidateYear(PedagogicalYearDetails? year)
    {
        var result = new ValidationResult();
        ValidateYear(result, year);
        return result;
    }

    public static ValidationResult ValidateEducator(
        string firstName,
        string lastName,
        string? title)
    {
        var result = new ValidationResult();
        Required(result, "FirstName", firstName, PersonNameMax);
        Required(result, "LastName", lastName, PersonNameMax);
        Optional(result, "Title", title, PersonNameMax);
        return result;
    }

    public static ValidationResult ValidateChild(
        ChildDetails child,
        PedagogicalYearDetails year,
        DateOnly today)
    {
        ArgumentNullException.ThrowIfNull(child);
        ArgumentNullException.ThrowIfNull(year);
        var result = new ValidationResult();
        Required(result, nameof(child.FirstName), child.FirstName, PersonNameMax);
        Required(result, nameof(child.LastName), child.LastName, PersonNameMax);
        // A birth date equal to today is accepted. Only dates after today are reported.
        if (child.BirthDate is { } birth && birth > today)
            result.Add(nameof(child.BirthDate), ValidationProblem.InFuture);
        if (child.AdmissionDate is { } admission && !year.Contains(admission))
            result.Add(nameof(child.AdmissionDate), ValidationProblem.OutsideYear);
        if (child.WithdrawalDate is { } withdrawal)
        {
            // The order check only runs once the withdrawal date lies inside the year, so a
            // withdrawal that is both outside the year and before admission is reported as
            // OutsideYear.
            if (!year.Contains(withdrawal))
                result.Add(nameof(child.WithdrawalDate), ValidationProblem.OutsideYear);
            else if (child.AdmissionDate is { } start && withdrawal < start)
                result.Add(nameof(child.WithdrawalDate), ValidationProblem.InvalidDateRange);
        }
        // A null guardian list is treated as empty, which adds no problem.
        var guardians = child.Guardians ?? [];
        if (guardians.Count > MaxGuardians)
            result.Add(nameof(child.Guardians), ValidationProblem.TooManyGuardians);
        // Guardians past MaxGuardians are not checked one by one. Keys are numbered from 1, for
        // example "Guardian1Name" and "Guardian1Email".
        for (var i = 0; i < Math.Min(guardians.Count, MaxGuardians); i++)
        {
            Optional(result, $"Guardian{i + 1}Name", guardians[i].DisplayName, GuardianNameMax);
            Email(result, $"Guardian{i + 1}Email", guardians[i].Email);
        }
        return result;
    }

    public static bool IsPlausibleEmail(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var at = value.IndexOf('@', StringComparison.Ordinal);
        if (at <= 0 || at != value.LastIndexOf('@') || at == value.Length - 1
            || value.Length > EmailMax)
            return false;
        var domain = value[(at + 1)..];
        // The whitespace and control-character check covers the local part as well as the domain.
        return !value.Any(c => char.IsWhiteSpace(c) || char.IsControl(c))
            && domain.Contains('.', StringComparison.Ordinal)
            && !domain.StartsWith('.')
            && !domain.EndsWith('.')
            && !domain.Contains("..", StringComparison.Ordinal);
    }

    private static void ValidateYear(ValidationResult result, PedagogicalYearDetails? year)
    {
        if (year is null)
        {
            // A missing year is reported under "YearLabel", the same key used for a blank label.
            result.Add("YearLabel", ValidationProblem.Required);
            return;
        }
        Required(result, "YearLabel", year.Label, YearLabelMax);
        // End must fall strictly after Start and no more than 731 days later. For example, 1
        // September 2024 to 31 August 2025 spans 364 days and passes, while equal dates fail.
        if (year.End <= year.Start || year.End.DayNumber - year.Start.DayNumber > 731)
            result.Add("YearEnd", ValidationProblem.InvalidDateRange);
    }

    private static void Required(
        ValidationResult result,
        string field,
        string? value,
        int max)
    {
        var normalized = Normalize(value);
        if (normalized is null)
        {
            result.Add(field, ValidationProblem.Required);
            return;
        }
        // The value is already normalized here, so the second Normalize call inside Optional
        // changes nothing.
        Optional(result, field, normalized, max);
    }

    private static void Optional(
        ValidationResult result,
        string field,
        string? value,
        int max)
    {
        var normalized = Normalize(value);
        if (normalized is null) return;
        // Well-formedness is checked before length, so text that is both malformed and too long is
        // reported only as InvalidText.
        if (!IsWellFormed(normalized))
        {
            result.Add(field, ValidationProblem.InvalidText);
            return;
        }
        // Length counts UTF-16 code units, so a character written as a surrogate pair uses two of
        // the allowed max.
        if (normalized.Length > max)
            result.Add(field, ValidationProblem.TooLong);
    }

    private static void Email(ValidationResult result, string field, string? value)
    {
        var normalized = Normalize(value);
        // Blank or missing email is allowed. Only text that is present gets the plausibility
        // check.
        if (normalized is not null && !IsPlausibleEmail(normalized))
            result.Add(field, ValidationProblem.InvalidEmail);
    }

    /// <summary>
    /// Rejects control characters and any surrogate that is not part of a high-then-low pair. When
    /// a valid pair is found, the index skips past the low half.
    /// </summary>
    private static bool IsWellFormed(string value)
    {
        for (var i = 0; i < value.Length; i++)
        {
            var item = value[i];
            if (char.IsControl(item)) return false;
            if (char.IsHighSurrogate(item))
            {
                if (i + 1 >= value.Length || !char.IsLowSurrogate(value[i + 1]))
                    return false;
                i++;
            }
            else if (char.IsLowSurrogate(item))
                return false;
        }
        return true;
    }
}
