/*
 * Turns a child's stored workspace materials, or a bundled demonstration file, into the
 * PortfolioData that the generator plans pages from. For a real child it queries the child's
 * photos and notes, lets PortfolioMaterials rank and pick them, and loads media and text for each
 * pick. It then adds the child's facts, the pedagogical year and group, the educators and the
 * portrait. Demonstration builds the same shape from demo.json and bundled resources, dated
 * relative to today, and EnrichDemonstration later places that file's extra texts on specific
 * pages of a generated demonstration document.
 */
using System.Text.Json;
using Avalonia.Media.Imaging;
using RazvojnaMapa.Application.Documentation;
using RazvojnaMapa.Application.Portfolios;
using RazvojnaMapa.Application.Workspaces;
using RazvojnaMapa.Infrastructure.Workspaces;

namespace RazvojnaMapa.Desktop.Portfolio;

/// <summary>Gathers published facts and active selected-work photos for the portfolio generator.</summary>
internal static class PortfolioDataBuilder
{
    private const int CaptionLength = 140, NoteLength = 650;
    private const double SegoeUiSpacing = 0.954, SegoePrintSpacing = 1.077;

    /// <summary>Uses the portfolio's own photo and note limits.</summary>
    public static Task<PortfolioData> BuildAsync(WorkspaceStore store, WorkspaceMasterData master,
        ChildDetails child, PortfolioTemplate template, string language, DateOnly today)
    {
        (int photos, int notes) = PortfolioMaterials.Slots(template, PortfolioContent.Library);
        // The ranking is given twelve more photo slots than the template holds, so a template with
        // 8 photo slots passes 20; notes keep the template's own count.
        return BuildAsync(store, master, child, photos + 12, notes, language, today);
    }


    public static async Task<PortfolioData> BuildAsync(WorkspaceStore store, WorkspaceMasterData master, ChildDetails child, int photoSlots, int noteSlots, string language, DateOnly today)
    {
        // One query fetches both the photos and the notes of the child, and the same list feeds
        // both the photo ranking and the note selection.
        MaterialResult result = await store.Materials.QueryAsync(new MaterialQuery { Children = [child.Id],
            Kinds = [MaterialKind.Photo, MaterialKind.Note] }); IReadOnlyList<MaterialSummary> materials = result.Items;
        IReadOnlyList<MaterialSummary> chosen = PortfolioMaterials.RankPhotos(materials, child.Id, photoSlots);
        // Media for all chosen ids comes back in one call and is indexed by material id, so a
        // chosen photo with no media record is skipped in the loop below; two records for one
        // material would make ToDictionary throw.
        IReadOnlyList<MediaInfo> media = await store.Portfolios.GetPhotoMediaAsync(chosen.Select(x => x.Id).ToList());
        var byMaterial = media.ToDictionary(x => x.MaterialId);
        List<PortfolioPhoto> photos = [];
        foreach (MaterialSummary item in chosen)
        {
            if (!byMaterial.TryGetValue(item.Id, out MediaInfo? file)) continue;
            // Each kept photo costs one more lookup for its details; the caption is the submission
            // text cut to 140 characters, or null when there is none.
            MaterialDetails? details = await store.Materials.GetAsync(item.Id);
            photos.Add(new(new(ImageSourceKind.Material, file.Hash, item.Id, null, file.Width, file.Height), item.Date, Shorten(details?.SubmissionText, CaptionLength)));
        }
        List<PortfolioNote> notes = [];
        foreach (MaterialSummary item in PortfolioMaterials.Notes(materials, child.Id, noteSlots))
        {
            // Notes whose text is missing or empty are dropped, so fewer notes than slots may come
            // back.
            string? text = (await store.Materials.GetAsync(item.Id))?.Text;
            if (!string.IsNullOrEmpty(text)) notes.Add(new(item.Id, item.Date, Shorten(text, NoteLength)!));
        }
        PortfolioSubject subject = new(child.Id, child.FullName);
        ChildFacts facts = new(child.FirstName, child.LastName, child.BirthDate, child.AdmissionDate);
        PeriodReference period = Period(master, language);
        string? groupType = PortfolioContent.GroupType(master.GroupType, language);
        IReadOnlyList<string> educators = master.Educators.Select(educator => educator.FullName).ToList();
        ImageSource? photo = await store.Portfolios.GetPortraitSourceAsync(child.Id);
        // The empty list is the questionnaire results, which are left empty for a real child; only
        // Demonstration supplies them.
        return new(subject, facts, period, groupType, educators, photo, photos, notes, [], today);
    }

    public static PeriodReference Period(WorkspaceMasterData master, string language)
    {
        // The group type is localized through PortfolioContent.GroupType, so it is null when the
        // workspace has no group type.
        return new(master.WorkspaceId, master.Year.Label, master.Year.Start, master.Year.End,
            master.GroupName, PortfolioContent.GroupType(master.GroupType, language),
            master.Kindergarten.DisplayName);
    }
    /// <summary>
    /// Null or whitespace-only text gives null. Longer text keeps length - 1 characters plus an
    /// ellipsis: a 200-character note under the 650 limit stays whole, while a 200-character
    /// caption under the 140 limit becomes 139 characters, trailing spaces trimmed, then "…".
    /// </summary>
    private static string? Shorten(string? text, int length)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        text = text.Trim();
        return text.Length <= length ? text : text[..(length - 1)].TrimEnd() + "…";
    }

    /// <summary>Relocates the demonstration text that belongs to the resource shown on its page.</summary>
    public static void EnrichDemonstration(PortfolioDocument document, string language)
    {
        // Only demonstration documents are changed, and demo.json is read again on every call.
        if (!document.IsDemonstration) return;
        DemoFile demo = JsonSerializer.Deserialize<DemoFile>(File.ReadAllText(
            Path.Combine(PortfolioContent.BuiltInRoot, "demo.json")), PortfolioJson.Options)!;
        // A key missing from the file gives an empty string, which DemoText then skips, so the
        // page is left without that text.
        string Text(string key) => demo.Texts.TryGetValue(key, out LocalizedText? text) ? text.Resolve(language) : "";
        // Pages are matched by template id, and pages with other templates or none are left alone;
        // the positions, sizes and line heights are fixed values for those two layouts.
        foreach (DocumentPage page in document.Pages) switch (page.Template?.Id)
        {
            case "mraz.story.about":
                DemoText(page, Text("likes"), 27, 145.9, 156, 36, "body", 2.4310854796666717);
                DemoText(page, Text("friends"), 26, 214.4, 68, 50, "body", 2.701206088518524);
                DemoText(page, Text("game"), 116, 214.4, 68, 50, "body", 2.701206088518524); break;
            case "mraz.story.closing": DemoText(page, Text("message"), 38, 152.15, 134, 52, "accent", 2.024602292187229); break;
        }
    }
    /// <summary>
    /// Mirrors demo.json; the defaults turn missing properties into empty strings and collections
    /// rather than null.
    /// </summary>
    private sealed class DemoFile
    {
        public string FirstName { get; set; } = "";
        public LocalizedText LastName { get; set; } = new();
        public LocalizedText Title { get; set; } = new();
        public string? Portrait { get; set; }
        public int AgeMonths { get; set; }
        public List<DemoPhoto> Photos { get; set; } = [];
        public List<DemoNote> Notes { get; set; } = [];
        public List<DemoResult> Questionnaire { get; set; } = [];
        public Dictionary<string, LocalizedText> Texts { get; set; } = new();
    }
    private sealed class DemoPhoto
    {
        public string Resource { get; set; } = "";
        public int DaysAgo { get; set; }
        public LocalizedText Caption { get; set; } = new();
    }
    private sealed class DemoNote
    {
        public int DaysAgo { get; set; }
        public LocalizedText Text { get; set; } = new();
    }
    private sealed class DemoResult
    {
        public LocalizedText Area { get; set; } = new();
        public LocalizedText Statement { get; set; } = new();
        public LocalizedText Level { get; set; } = new();
    }

    public static (PortfolioData, string Title) Demonstration( WorkspaceMasterData? master, string language, DateOnly today)
    {
        DemoFile file = JsonSerializer.Deserialize<DemoFile>(File.ReadAllText(Path.Combine
            (PortfolioContent.BuiltInRoot, "demo.json")), PortfolioJson.Options)!;
        // Without a workspace the year is suggested from today, and the period gets an empty id
        // and dashes for the group and kindergarten names.
        PedagogicalYearDetails year = master?.Year ?? PedagogicalYearDetails.Suggest(today);
        // The birth date is AgeMonths before today, so 54 months counted back from 1 March lands
        // on 1 September four and a half years earlier.
        DateOnly born = today.AddMonths(-file.AgeMonths);
        TemplateLibrary library = PortfolioContent.Library;
        List<PortfolioPhoto> photos = [.. file.Photos.Select(photo =>
        {
            DesignResource? resource = library.Resources.GetValueOrDefault(photo.Resource);
            // A photo whose resource is not in the library still appears, with a width and height
            // of 0.
            return new PortfolioPhoto(new(ImageSourceKind.Resource, null, null, photo.Resource, resource?.Width ?? 0,
                resource?.Height ?? 0), today.AddDays(-photo.DaysAgo), photo.Caption.Resolve(language));
        })];
        // Demo notes have no stored material, so each gets an identifier numbered by its position,
        // starting at 1.
        List<PortfolioNote> notes = [.. file.Notes.Select((note, index) => new PortfolioNote(new(index + 1, 0, 0, new byte[8]),
            today.AddDays(-note.DaysAgo), note.Text.Resolve(language)))];
        List<QuestionnaireResult> results = [.. file.Questionnaire.Select(result => new QuestionnaireResult
            (result.Area.Resolve(language), result.Statement.Resolve(language), result.Level.Resolve(language)))];
        string name = $"{file.FirstName} {file.LastName.Resolve(language)}";
        PeriodReference period = master is null ? new(Guid.Empty, year.Label, year.Start, year.End, "—", null, "—")
            : Period(master, language);
        PortfolioSubject subject = new(null, name);
        // The admission date is set one year before the pedagogical year starts.
        ChildFacts facts = new(file.FirstName, file.LastName.Resolve(language), born, year.Start.AddYears(-1));
        string? groupType = period.GroupType;
        List<string>? educators = [.. master?.Educators.Select(e => e.FullName) ?? []];
        string? portrait = file.Portrait;
        // The portrait is left out when the file names none or when the library lacks that
        // resource.
        var portraitResource = portrait is null ? null : library.Resources.GetValueOrDefault(portrait);
        ImageSource? portraitImage = portrait is null || portraitResource is null ? null : new(ImageSourceKind.Resource, 
            null, null, portrait, portraitResource.Width, portraitResource.Height);
        PortfolioData data = new( subject, facts, period, groupType, educators, portraitImage, photos, notes, results, today, true);
        // The title is the file's localized title, then an en dash, then the child's name.
        return (data, file.Title.Resolve(language) + " – " + name);
    }
    internal static void DemoText(DocumentPage page, string text, double x, double y, double width, double height, string style, double lineHeight)
    {
        // Empty text adds no element, so a missing demo text leaves the page unchanged.
        if (text.Length > 0) page.Elements.Add(new TextElement { Text = text, X = x, Y = y,
        Width = width, Height = height, Style = style, LineHeight = lineHeight}); 
    }
}
