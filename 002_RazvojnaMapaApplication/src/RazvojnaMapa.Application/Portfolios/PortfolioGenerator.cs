/*
 * Builds editable portfolio documents from page templates and one child's data. Generate creates
 * every included page in order with a single Cursor, so each photo, note and questionnaire result
 * advances through the data once across the whole document. The public CreatePage builds one extra
 * page and first marks the photos and notes already placed in the document, so they are not
 * repeated. For each page, the slot-to-item maps are filled before any element is built, so every
 * element that shares a slot resolves against the same photo, note or result. Text maps binding
 * paths to display strings for both element text and the title.
 */
namespace RazvojnaMapa.Application.Portfolios;

public sealed partial class PortfolioGenerator(TemplateLibrary library)
{
    public PortfolioDocument Generate(PortfolioTemplate template, string themeId, PortfolioData data, string language, DateTimeOffset now)
    {
        // The requested theme is used when the library has it; otherwise the template's own theme
        // is looked up.
        var theme = (library.Themes.GetValueOrDefault(themeId) ?? library.Themes[template.Theme]).ToDocumentTheme(language);
        // The title is expanded with a fresh cursor and no slot, so slot-bound paths such as
        // photo.caption give empty text here and nothing is consumed from the shared cursor.
        var title = PortfolioBindings.Expand(template.Title.Resolve(language), path => Text(path, data, language, new(), null)).Trim();
        var document = new PortfolioDocument { Title = title, Language = language, Created = now, Modified = now, Periods = [data.Period], Theme = theme, Template = new(template.Id, template.Version), IsDemonstration = data.Illustrative, Subject = data.Subject };
        // This one cursor is shared by every page, so each page continues from where the previous
        // page stopped in the photo, note and result lists.
        var cursor = new Cursor();
        foreach (var item in template.Pages)
            if (item.Include is null || Condition(item.Include, data, cursor, null))
                document.Pages.Add(CreatePage(library.PageTemplates[item.Template], theme, data, language, cursor));
        return document;
    }

    /// <summary>
    /// Seeds a fresh cursor from the existing document, so the new page skips photo hashes and note
    /// ids that are already placed. Questionnaire results are not seeded, so the result index
    /// starts again at zero.
    /// </summary>
    public static DocumentPage CreatePage(PageTemplate template, PortfolioDocument document, PortfolioData data)
    {
        var cursor = new Cursor();
        foreach (var image in document.Pages.SelectMany(page => page.Elements.OfType<ImageElement>()))
            if (image.Source?.Hash is { } hash) cursor.UsedPhotos.Add(hash);
        foreach (var text in document.Pages.SelectMany(page => page.Elements.OfType<TextElement>()))
            if (text.Binding?.Path == "note.text" && text.Label is { } id) cursor.UsedNotes.Add(id);
        return CreatePage(template, document.Theme, data, document.Language, cursor);
    }

    public static DocumentPage BlankPage(PortfolioDocument document, bool landscape = false)
        => new()
        {
            Width = landscape ? PageSizes.A4Height : PageSizes.A4Width, Height = landscape ? PageSizes.A4Width : PageSizes.A4Height,
            Background = new() { Color = "@paper", Image = new(ImageSourceKind.Resource, null, null, "@theme:background.page") }
        };

    /// <summary>
    /// Per-generation state: Photo, Note and Result are read positions in the data lists, the Used
    /// sets hold photo hashes and note ids already placed, and the Slot maps tie slot names on the
    /// current page to their items.
    /// </summary>
    private sealed class Cursor
    {
        public int Photo, Note, Result;
        public HashSet<string> UsedPhotos { get; } = new(StringComparer.Ordinal);
        public HashSet<string> UsedNotes { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, PortfolioPhoto> PhotoSlots { get; } = [];
        public Dictionary<string, PortfolioNote> NoteSlots { get; } = [];
        public Dictionary<string, QuestionnaireResult> ResultSlots { get; } = [];
    }

    private static DocumentPage CreatePage(PageTemplate template, DocumentTheme theme, PortfolioData data, string language, Cursor cursor)
    {
        // Slots are page-local, so a slot name reused on a later page must not see the previous
        // page's item.
        cursor.PhotoSlots.Clear(); cursor.NoteSlots.Clear(); cursor.ResultSlots.Clear();
        var page = new DocumentPage { Width = template.Width, Height = template.Height, Background = new() { Color = template.Background.Color, Image = ResourceSource(template.Background.Image) }, Styles = new(template.Styles), Template = new(template.Id, template.Version), Context = data is null ? null : new(data.Period.YearLabel, data.Period.GroupName, data.GroupType, Text("child.age", data, language, cursor, null), data.Today) };
        // First pass: assigns items to slots before any element is built, so a caption or date
        // element can come before its photo in template order and still resolve.
        foreach (var source in template.Elements) if (data is not null && source.Slot is not null)
        {
            if (source.Bind == "photo") cursor.PhotoSlots[source.Slot] = NextPhoto(data, cursor);
            if (source.Bind == "note.text") cursor.NoteSlots[source.Slot] = NextNote(data, cursor);
            // A result slot is filled only once per page, so area, statement and level elements
            // sharing a slot show the same entry. Example: with three results, slots r1 and r2 get
            // entries 0 and 1; on the next page r1 gets 2 and r2 gets null, which renders as empty
            // text.
            if (source.Bind == "result.area" && !cursor.ResultSlots.ContainsKey(source.Slot))
                cursor.ResultSlots[source.Slot] = cursor.Result < data.Questionnaire.Count ? data.Questionnaire[cursor.Result++] : null!;
        }
        foreach (var source in template.Elements)
        {
            var element = Create(source, data, language, cursor);
            // Without data, an element with a condition stays visible only when the condition is
            // negated or "always". With data, the condition is evaluated against this element's
            // slot. Hidden elements are still added to the page.
            if (source.ShowIf is { } condition && (data is null ? !condition.StartsWith('!') && condition != "always" : !Condition(condition, data, cursor, source.Slot))) element.Visible = false;
            page.Elements.Add(element);
        }
        return page;
    }

    /// <summary>
    /// Advances past photos whose hash is already used; photos without a hash are always accepted.
    /// Example: hashes [a, a, b] give a to the first slot and b to the second. Returns null once
    /// the list is exhausted.
    /// </summary>
    private static PortfolioPhoto? NextPhoto(PortfolioData data, Cursor cursor)
    {
        while (cursor.Photo < data.Photos.Count)
        {
            var photo = data.Photos[cursor.Photo++];
            if (photo.Source.Hash is not { } hash || cursor.UsedPhotos.Add(hash)) return photo;
        }
        return null;
    }
    private static PortfolioNote? NextNote(PortfolioData data, Cursor cursor)
    {
        while (cursor.Note < data.Notes.Count)
        {
            var note = data.Notes[cursor.Note++];
            // Notes are keyed by MaterialId in "N" format, which matches the labels written in
            // CreateText and the seeding in the public CreatePage.
            if (cursor.UsedNotes.Add(note.MaterialId.ToString("N"))) return note;
        }
        return null;
    }

    private static ImageSource? ResourceSource(string? reference) => reference is null ? null : new(ImageSourceKind.Resource, null, null, reference);

    /// <summary>
    /// Unknown kinds fall through to a shape element. Position, size, rotation and opacity are
    /// copied afterwards, so every kind shares the same placement code.
    /// </summary>
    private static PageElement Create(TemplateElement element, PortfolioData? data, string language, Cursor cursor)
    {
        PageElement result = element.Kind switch
        {
            "text" => CreateText(element, data, language, cursor),
            "image" => CreateImage(element, data, language, cursor),
            _ => new ShapeElement { Shape = element.Shape, Fill = element.Fill, Stroke = element.Stroke, StrokeWidth = element.StrokeWidth, CornerRadius = element.CornerRadius, Dash = element.Dash?.ToList() }
        };
        result.X = element.X; result.Y = element.Y; result.Width = element.Width; result.Height = element.Height;
        result.Rotation = element.Rotation; result.Opacity = element.Opacity;
        // ??= keeps a label already set by CreateText, such as a note's MaterialId, over the
        // template label.
        result.Label ??= element.Label;
        return result;
    }

    private static TextElement CreateText(TemplateElement element, PortfolioData? data, string language, Cursor cursor)
    {
        var result = new TextElement { Style = element.Style ?? "body", FontFamily = element.FontFamily, FontSize = element.FontSize, Bold = element.Bold, Italic = element.Italic, Color = element.Color, Align = element.Align, VerticalAlign = element.VerticalAlign, LineHeight = element.LineHeight };
        if (element.Bind is not null)
        {
            // With no data, or a path that Text does not know (null), the text is empty. The
            // binding records both the path and the resolved value.
            var value = data is null ? "" : Text(element.Bind, data, language, cursor, element.Slot) ?? "";
            result.Text = value;
            result.Binding = new(element.Bind, value);
            // Tags the element with its note's id so that a later page added through the public
            // CreatePage skips this note.
            if (element.Bind == "note.text" && element.Slot is { } slot && cursor.NoteSlots.GetValueOrDefault(slot) is { } note) result.Label = note.MaterialId.ToString("N");
            return result;
        }
        if (element.Text is { } localized)
        {
            var template = localized.Resolve(language);
            var placeholders = PortfolioBindings.Placeholders(template).ToList();
            // Without data, every placeholder expands to an empty string.
            result.Text = data is null ? PortfolioBindings.Expand(template, _ => "") : PortfolioBindings.Expand(template, path => Text(path, data, language, cursor, element.Slot));
            // Only text that contains placeholders gets a binding, stored as "text:" plus the
            // unexpanded template; static text has none.
            if (placeholders.Count > 0) result.Binding = new("text:" + template, result.Text);
        }
        return result;
    }

    private static ImageElement CreateImage(TemplateElement element, PortfolioData? data, string language, Cursor cursor)
    {
        var result = new ImageElement { Fit = element.Fit, Frame = element.Frame, CornerRadius = element.CornerRadius, Placeholder = element.Placeholder?.Resolve(language) };
        // A fixed resource wins over any binding.
        if (element.Resource is { } resource) result.Source = ResourceSource(resource);
        else if (element.Bind == "child.portrait") { result.Source = data?.Portrait; result.Fallback = data?.Child.Initials; result.Binding = new("child.portrait", data?.Portrait?.Hash); }
        else if (element.Bind == "photo")
        {
            // Uses the photo that the first pass in CreatePage put in this slot; with no slot or
            // no photo, the source is null but a "photo" binding is still recorded.
            var photo = element.Slot is not null && data is not null ? cursor.PhotoSlots.GetValueOrDefault(element.Slot) : null;
            result.Source = photo?.Source; result.Binding = new("photo", photo?.Source.Hash);
        }
        return result;
    }

    /// <summary>
    /// Returns "" for known paths whose value is missing and null for unknown paths. Slot-bound
    /// paths read the current page's slot maps.
    /// </summary>
    private static string? Text(string path, PortfolioData data, string language, Cursor cursor, string? slot)
    {
        var child = data.Child;
        // Age is measured at the earlier of today and the period end, so a period that has already
        // ended shows the child's age at its end.
        var refDate = data.Today < data.Period.End ? data.Today : data.Period.End;
        var photo = slot is null ? null : cursor.PhotoSlots.GetValueOrDefault(slot);
        var note = slot is null ? null : cursor.NoteSlots.GetValueOrDefault(slot);
        var result = slot is null ? null : cursor.ResultSlots.GetValueOrDefault(slot);
        return path switch
        {
            "child.fullName" => child.FullName, "child.firstName" => child.FirstName, "child.lastName" => child.LastName, "child.initials" => child.Initials,
            "child.birthDate" => child.BirthDate is { } birth ? PortfolioWording.Date(birth, language) : "",
            "child.age" => child.BirthDate is { } birthAge ? PortfolioWording.Age(birthAge, refDate, language) : "",
            "child.admissionDate" => child.AdmissionDate is { } admitted ? PortfolioWording.Date(admitted, language) : "",
            "group.name" => data.Period.GroupName, "group.type" => data.GroupType ?? "", "kindergarten.name" => data.Period.Kindergarten,
            "year.label" => data.Period.YearLabel,
            "year.period" => PortfolioWording.ShortDate(data.Period.Start, language) + " – " + PortfolioWording.ShortDate(data.Period.End, language),
            "educators.names" => string.Join(", ", data.Educators),
            "portfolio.generatedDate" => PortfolioWording.Date(data.Today, language),
            "photo.caption" => photo?.Caption ?? "", "photo.date" => photo is null ? "" : PortfolioWording.Date(photo.Date, language),
            "note.text" => note?.Text ?? "", "note.date" => note is null ? "" : PortfolioWording.Date(note.Date, language),
            "result.area" => result?.Area ?? "", "result.statement" => result?.Statement ?? "", "result.level" => result?.Level ?? "",
            "questionnaire.notice" => data.Illustrative ? PortfolioWording.QuestionnaireNotice(language) : "",
            _ => null
        };
    }
}
