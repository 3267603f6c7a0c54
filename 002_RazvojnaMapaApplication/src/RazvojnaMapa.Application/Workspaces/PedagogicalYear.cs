namespace RazvojnaMapa.Application.Workspaces;

/// <summary>Pedagoška godina kao trajni radni raspon, a nikako život jednog djeteta.</summary>
public sealed record PedagogicalYearDetails(string Label, DateOnly Start, DateOnly End)
{
    /// <summary>Školska godina koja sadrži današnji dan: od 1. rujna do 31. kolovoza sljedeće godine.</summary>
    public static PedagogicalYearDetails Suggest(DateOnly today)
    {
        var first = today.Month >= 9 ? today.Year : today.Year - 1;
        return new PedagogicalYearDetails(
            $"{first}/{first + 1}",
            new DateOnly(first, 9, 1),
            new DateOnly(first + 1, 8, 31));
    }

    public bool Contains(DateOnly date) => date >= Start && date <= End;
}
