/*
 * Turns a configured update location into a kind and a normalized location. Blank input means
 * NotConfigured. Absolute URIs that are not files must be plain HTTPS, and anything else must be a
 * fully qualified local path. IsUsable accepts only the HTTPS and local directory kinds.
 */
namespace RazvojnaMapa.Application.Updates;

public sealed record UpdateSource(UpdateSourceKind Kind, string? Location)
{
    public static UpdateSource Parse(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return new UpdateSource(UpdateSourceKind.NotConfigured, null);
        }

        var trimmed = value.Trim();
        // Drive paths are kept out of the URI branch, so a value like C:/updates is judged as a
        // local path.
        if (Uri.TryCreate(trimmed, UriKind.Absolute, out var uri) &&
            !uri.IsFile &&
            !IsWindowsDrivePath(trimmed))
        {
            // A host is required; credentials, a query or a fragment make the source Invalid, as
            // does any scheme other than https.
            if (uri.Scheme != Uri.UriSchemeHttps || string.IsNullOrEmpty(uri.Host) ||
                !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) ||
                !string.IsNullOrEmpty(uri.Fragment))
            {
                return new UpdateSource(UpdateSourceKind.Invalid, trimmed);
            }

            // Trailing slashes are removed, so a URL ending in /feed/ is stored ending in /feed.
            return new UpdateSource(UpdateSourceKind.Https, trimmed.TrimEnd('/'));
        }

        // Relative paths are rejected, not resolved against the working directory.
        if (!Path.IsPathFullyQualified(trimmed))
        {
            return new UpdateSource(UpdateSourceKind.Invalid, trimmed);
        }

        return new UpdateSource(UpdateSourceKind.LocalDirectory, trimmed);
    }

    public bool IsUsable => Kind is UpdateSourceKind.Https or UpdateSourceKind.LocalDirectory;

    private static bool IsWindowsDrivePath(string value) =>
        value.Length >= 3 && char.IsAsciiLetter(value[0]) && value[1] == ':' &&
        value[2] is '\\' or '/';
}
