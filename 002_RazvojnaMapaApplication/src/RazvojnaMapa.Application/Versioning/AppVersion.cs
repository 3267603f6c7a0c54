/*
 * Parses version strings and orders versions. TryParse drops build metadata, splits off the
 * prerelease at the first dash, and reads one to four dotted numbers, keeping the first three.
 * CompareTo orders by major, minor and patch, then by prerelease. The operators go through
 * Compare, so a null version sorts below any other.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace RazvojnaMapa.Application.Versioning;

/// <summary>
/// Semantic version of the application (major.minor.patch[-prerelease][+build]).
/// Build metadata is ignored; a release sorts after its prereleases.
/// </summary>
public sealed record AppVersion(int Major, int Minor, int Patch, string? PreRelease = null)
    : IComparable<AppVersion>
{
    public static bool TryParse(string? value, [NotNullWhen(true)] out AppVersion? version)
    {
        version = null;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var text = value.Trim();
        var plus = text.IndexOf('+');
        if (plus >= 0)
        {
            text = text[..plus];
        }

        string? preRelease = null;
        // Only the first dash splits, so "1.2.3-rc-1" has the prerelease "rc-1", while "1.2.3-" is
        // rejected.
        var dash = text.IndexOf('-');
        if (dash >= 0)
        {
            preRelease = text[(dash + 1)..];
            text = text[..dash];
            if (preRelease.Length == 0)
            {
                return false;
            }
        }

        var parts = text.Split('.');
        if (parts.Length is < 1 or > 4)
        {
            return false;
        }

        var numbers = new int[3];
        for (var i = 0; i < parts.Length; i++)
        {
            // NumberStyles.None rejects signs and spaces, and an empty part such as the one in
            // "1..2" also fails.
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out var number))
            {
                return false;
            }

            if (i < 3)
            {
                numbers[i] = number;
            }
        }

        version = new AppVersion(numbers[0], numbers[1], numbers[2], preRelease);
        return true;
    }

    public int CompareTo(AppVersion? other)
    {
        if (other is null)
        {
            return 1;
        }

        var result = Major.CompareTo(other.Major);
        if (result == 0) result = Minor.CompareTo(other.Minor);
        if (result == 0) result = Patch.CompareTo(other.Patch);
        if (result != 0) return result;

        // With equal numbers, a release sorts after any prerelease: 1.0.0 is greater than
        // 1.0.0-beta.
        return (PreRelease, other.PreRelease) switch
        {
            (null, null) => 0,
            (null, _) => 1,
            (_, null) => -1,
            _ => ComparePreRelease(PreRelease, other.PreRelease),
        };
    }

    public override string ToString() =>
        PreRelease is null
            ? $"{Major}.{Minor}.{Patch}"
            : $"{Major}.{Minor}.{Patch}-{PreRelease}";

    public static bool operator <(AppVersion? left, AppVersion? right) => Compare(left, right) < 0;
    public static bool operator >(AppVersion? left, AppVersion? right) => Compare(left, right) > 0;
    public static bool operator <=(AppVersion? left, AppVersion? right) => Compare(left, right) <= 0;
    public static bool operator >=(AppVersion? left, AppVersion? right) => Compare(left, right) >= 0;

    /// <summary>
    /// Null equals null and is less than any version.
    /// </summary>
    private static int Compare(AppVersion? left, AppVersion? right) =>
        left is null ? (right is null ? 0 : -1) : left.CompareTo(right);

    private static int ComparePreRelease(string left, string right)
    {
        var a = left.Split('.');
        var b = right.Split('.');
        // Identifiers are compared pairwise. Two numeric identifiers compare as numbers, so "2" is
        // less than "10". A numeric identifier sorts before an alphanumeric one, and two
        // alphanumeric identifiers compare ordinally.
        for (var i = 0; i < Math.Min(a.Length, b.Length); i++)
        {
            var aNumeric = int.TryParse(a[i], NumberStyles.None, CultureInfo.InvariantCulture, out var x);
            var bNumeric = int.TryParse(b[i], NumberStyles.None, CultureInfo.InvariantCulture, out var y);
            var result = (aNumeric, bNumeric) switch
            {
                (true, true) => x.CompareTo(y),
                (true, false) => -1,
                (false, true) => 1,
                _ => string.CompareOrdinal(a[i], b[i]),
            };
            if (result != 0)
            {
                return result;
            }
        }

        // When every shared identifier is equal, the longer list is greater: "alpha" is less than
        // "alpha.1".
        return a.Length.CompareTo(b.Length);
    }
}
