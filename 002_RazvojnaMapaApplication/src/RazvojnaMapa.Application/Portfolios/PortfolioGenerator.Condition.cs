namespace RazvojnaMapa.Application.Portfolios;

public sealed partial class PortfolioGenerator
{
    /// <summary>
    /// Whether a condition of <see cref="PortfolioBindings.Conditions"/> holds for the data; "!" negates.
    /// "photo", "note" and "result" ask whether the element's slot received one; "photos.remaining"
    /// whether an unused photo is left for the pages still to come. An unknown rule does not hold.
    /// </summary>
    private static bool Condition(string rule, PortfolioData data, Cursor cursor, string? slot)
    {
        if (rule.StartsWith('!')) return !Condition(rule[1..], data, cursor, slot);
        return rule switch
        {
            "always" => true,
            "child.portrait" => data.Portrait is not null,
            "child.birthDate" or "child.age" => data.Child.BirthDate is not null,
            "child.admissionDate" => data.Child.AdmissionDate is not null,
            "group.type" => !string.IsNullOrWhiteSpace(data.GroupType),
            "educators.names" => data.Educators.Count > 0,
            "photos.any" => data.Photos.Count > 0,
            "photos.remaining" => data.Photos.Skip(cursor.Photo)
                .Any(photo => photo.Source.Hash is not { } hash || !cursor.UsedPhotos.Contains(hash)),
            "notes.any" => data.Notes.Count > 0,
            "questionnaire.hasResults" => data.Questionnaire.Count > 0,
            "questionnaire.illustrative" => data.Illustrative,
            "photo" => slot is not null && cursor.PhotoSlots.GetValueOrDefault(slot) is not null,
            "note" => slot is not null && cursor.NoteSlots.GetValueOrDefault(slot) is not null,
            "result" => slot is not null && cursor.ResultSlots.GetValueOrDefault(slot) is not null,
            _ => false,
        };
    }
}
