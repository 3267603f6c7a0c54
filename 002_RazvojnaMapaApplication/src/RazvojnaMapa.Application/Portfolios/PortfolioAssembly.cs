using System.Text.RegularExpressions;
using RazvojnaMapa.Application.Children;
using RazvojnaMapa.Application.Documentation;

namespace RazvojnaMapa.Application.Portfolios;

/// <summary>
/// Fixed data paths and condition names available to the application. Paths follow the
/// fields declared by the template schema; they are constants of the application, not
/// part of a template, so a template cannot reach data the product does not define.
/// </summary>
public static partial class PortfolioBindings
{
    /// <summary>
    /// Ordinal comparison makes paths case-sensitive, so "Child.fullName" is not recognised.
    /// </summary>
    public static readonly IReadOnlySet<string> TextPaths = new HashSet<string>(StringComparer.Ordinal)
    {
        "child.fullName", "child.firstName", "child.lastName", "child.initials", "child.birthDate",
        "child.age", "child.admissionDate", "group.name", "group.type", "kindergarten.name",
        "year.label", "year.period", "educators.names", "portfolio.generatedDate", "photo.caption",
        "photo.date", "note.text", "note.date", "result.area", "result.statement", "result.level",
        "questionnaire.notice",
    };

    public static readonly IReadOnlySet<string> ImagePaths = new HashSet<string>(StringComparer.Ordinal)
    {
        "child.portrait", "photo",
    };

    /// <summary>
    /// "always" is the unconditional rule. The rest are data paths whose presence decides
    /// visibility.
    /// </summary>
    public static readonly IReadOnlySet<string> Conditions = new HashSet<string>(StringComparer.Ordinal)
    {
        "always",
        "child.portrait", "child.birthDate", "child.age", "child.admissionDate", "group.type",
        "educators.names", "photos.any", "photos.remaining", "notes.any",
        "questionnaire.hasResults", "questionnaire.illustrative",
        "photo", "note", "result",
    };

    public static bool IsText(string path) => TextPaths.Contains(path);

    public static bool IsImage(string path) => ImagePaths.Contains(path);

    /// <summary>
    /// One leading '!' negates a rule. Only one is stripped, so "!!always" is rejected, and "!"
    /// alone is unknown.
    /// </summary>
    public static bool IsCondition(string rule) => Conditions.Contains(rule.StartsWith('!') ? rule[1..] : rule);

    /// <summary>
    /// Only letters and dots between braces form a placeholder. "{child.age}" matches, while "{
    /// child.age }" or "{photo_1}" stay literal text.
    /// </summary>
    [GeneratedRegex(@"\{([a-zA-Z.]+)\}")]
    private static partial Regex Placeholder();

    /// <summary>Lists the placeholders a text contains, for the editor's bind picker.</summary>
    public static IEnumerable<string> Placeholders(string text) =>
        Placeholder().Matches(text).Select(match => match.Groups[1].Value);

    /// <summary>
    /// Every placeholder is replaced. A null from the value function becomes an empty string rather
    /// than leaving the braces.
    /// </summary>
    internal static string Expand(string text, Func<string, string> value) =>
        Placeholder().Replace(text, match => value(match.Groups[1].Value) ?? "");
}

/// <summary>
/// Selects the materials a portfolio uses, in a fixed, reproducible order. The same
/// archive and the same parameters always produce the same selection.
/// </summary>
public static class PortfolioMaterials
{
    /// <summary>Photographs chosen for the illustrations, individual shots first, returned in date order.</summary>
    public static IReadOnlyList<MaterialSummary> RankPhotos(
        IEnumerable<MaterialSummary> materials, Guid child, int count) =>
        materials
            .Where(item => item.Kind == MaterialKind.Photo && item.Children.Contains(child))
            .OrderBy(item => Rank(item.Composition))
            .ThenByDescending(item => item.Date)
            .ThenBy(item => item.Id)
            .Take(Math.Max(0, count))
            .OrderBy(item => item.Date)
            .ThenBy(item => item.CreatedAt)
            .ThenBy(item => item.Id)
            .ToList();

    /// <summary>The most recent notes, capped to the template's note slots, returned in date order.</summary>
    public static IReadOnlyList<MaterialSummary> Notes(
        IEnumerable<MaterialSummary> materials, Guid child, int count) =>
        materials
            .Where(item => item.Kind == MaterialKind.Note && item.Children.Contains(child))
            .OrderByDescending(item => item.Date)
            .ThenBy(item => item.Id)
            .Take(Math.Max(0, count))
            .OrderBy(item => item.Date)
            .ThenBy(item => item.Id)
            .ToList();

    /// <summary>
    /// Lower ranks are picked first. RankPhotos chooses by rank, then newest, then re-sorts the
    /// chosen ones by date. With a count of 2, an older individual shot beats a newer group shot,
    /// and the winners are shown oldest first.
    /// </summary>
    private static int Rank(PhotoComposition composition) => composition switch
    {
        PhotoComposition.Individual => 0,
        PhotoComposition.TwoPeople => 1,
        PhotoComposition.Group => 2,
        _ => 3,
    };

    /// <summary>Upper bounds the template's slots impose.</summary>
    public static (int Photos, int Notes) Slots(PortfolioTemplate template, TemplateLibrary library) =>
        (
            template.Pages.Sum(page => library.PageTemplates[page.Template].Elements
                .Count(element => element.Bind == "photo")),
            template.Pages.Sum(page => library.PageTemplates[page.Template].Elements
                .Count(element => element.Bind == "note.text")));
}

/// <summary>Everything a binding may read, gathered once for a portfolio.</summary>
public sealed record PortfolioData(
    PortfolioSubject Subject,
    ChildFacts Child,
    PeriodReference Period,
    string GroupType,
    IReadOnlyList<string> Educators,
    ImageSource? Portrait,
    IReadOnlyList<PortfolioPhoto> Photos,
    IReadOnlyList<PortfolioNote> Notes,
    IReadOnlyList<QuestionnaireResult> Questionnaire,
    DateOnly Today,
    bool Illustrative = false);

public sealed record PortfolioNote(Guid MaterialId, DateOnly Date, string Text);

public sealed record QuestionnaireResult(string Area, string Statement, string Level);
