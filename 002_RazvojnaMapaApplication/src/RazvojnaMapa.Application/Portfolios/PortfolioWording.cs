/*
 * Produces localized wording for ages, dates and the illustrative-results notice. Most branches
 * pick a language by its first two letters and fall back to English.
 */
using System.Globalization;

namespace RazvojnaMapa.Application.Portfolios;

public static class PortfolioWording
{
    public static string Age(DateOnly birth, DateOnly at, string language)
    {
        // Counts whole months, dropping one when the day of the month is not reached yet. Example:
        // born on day 20 of month 3 and measured on day 10 of month 8 a year later gives 12 + 5 −
        // 1 = 16, so 1 year and 4 months.
        var total = (at.Year - birth.Year) * 12 + at.Month - birth.Month - (at.Day < birth.Day ? 1 : 0);
        // A birth after the reference date gives empty text.
        if (total < 0) return string.Empty;
        var years = total / 12;
        var months = total % 12;
        // The language tag must have at least two characters.
        var lang = language[..2];
        var conjunction = lang switch { "hr" or "sr" => "i", "sl" => "in", "it" => "e", "de" => "und", _ => "and" };
        // In hr and sr, counts ending in 2–4 use "godine" except 12–14; 3 gives "godine", 13 gives
        // "godina". In sl the form depends on count % 100.
        string Years(int count) => lang switch
        {
            "hr" => count % 10 is >= 2 and <= 4 && (count % 100 < 12 || count % 100 > 14) ? "godine" : "godina",
            "sr" => count % 10 is >= 2 and <= 4 && (count % 100 < 12 || count % 100 > 14) ? "godine" : "godina",
            "sl" => (count % 100) switch { 1 => "leto", 2 => "leti", 3 or 4 => "leta", _ => "let" },
            "it" => count == 1 ? "anno" : "anni",
            "de" => count == 1 ? "Jahr" : "Jahre",
            _ => count == 1 ? "year" : "years"
        };
        string Months(int count) => lang switch
        {
            "hr" or "sr" => count % 10 == 1 && count % 100 != 11 ? "mjesec" : count % 10 is >= 2 and <= 4 && (count % 100 < 12 || count % 100 > 14) ? "mjeseca" : "mjeseci",
            "sl" => (count % 100) switch { 1 => "mesec", 2 => "meseca", 3 or 4 => "mesece", _ => "mesecev" },
            "it" => count == 1 ? "mese" : "mesi",
            "de" => count == 1 ? "Monat" : "Monate",
            _ => count == 1 ? "month" : "months"
        };
        // In sr the month word drops the "j" (mesec, meseca, meseci).
        var month = lang == "sr" ? Months(months).Replace("mj", "m", StringComparison.Ordinal) : Months(months);
        // Zero years shows only months, including "0 months"; zero months shows only years.
        return years == 0 ? months + " " + month : months == 0 ? years + " " + Years(years) : $"{years} {Years(years)} {conjunction} {months} {month}";
    }

    /// <summary>
    /// The culture's long date pattern is used with the weekday part removed.
    /// </summary>
    public static string Date(DateOnly date, string language)
        => date.ToString(CultureInfo.GetCultureInfo(language).DateTimeFormat.LongDatePattern
            .Replace("dddd, ", "", StringComparison.Ordinal).Replace("dddd ", "", StringComparison.Ordinal),
            CultureInfo.GetCultureInfo(language));

    public static string ShortDate(DateOnly date, string language) => date.ToString("d", CultureInfo.GetCultureInfo(language));

    public static string QuestionnaireNotice(string language) => language[..2] switch
    {
        "hr" => "Ilustrativni primjer – ovo nisu stvarni rezultati procjene.",
        "sr" => "Ilustrativni primer – ovo nisu stvarni rezultati procene.",
        "sl" => "Ponazoritveni primer – to niso resnični rezultati ocenjevanja.",
        "it" => "Esempio illustrativo – non sono risultati reali di valutazione.",
        "de" => "Anschauliches Beispiel – keine echten Beobachtungsergebnisse.",
        _ => "Illustrative example – these are not real assessment results."
    };
}
