namespace RazvojnaMapa.Application.Storage;

/// <summary>
/// Resolves where a build keeps everything it writes. An installed build puts it in one folder
/// under the local application data directory; a source build gets a separate one, so running
/// from source never touches the installed copy's data.
/// </summary>
public sealed class UserDataPaths
{
    public const string InstalledDataFolderName = "RazvojnaMapaNext.Data";
    public const string DevelopmentDataFolderName = "RazvojnaMapaNext.Data.Dev";

    /// <summary>
    /// Only Resolve constructs this, so RootDirectory is always a full path that passed the overlap
    /// check.
    /// </summary>
    private UserDataPaths(string rootDirectory) => RootDirectory = rootDirectory;

    /// <summary>
    /// Folder names this application used under the local application data directory
    /// before builds got their own ones.
    /// </summary>
    public static IReadOnlyList<string> ClassicDataFolderNames { get; } =
    [
        "RazvojnaMapa",
        "RazvojnaMapa.Data",
        "RazvojnaMapa.Data.Dev",
        "RazvojnaMapa.Workspaces",
        "RazvojnaMapa.Workspaces.Dev"
    ];

    /// <summary>Everything of this user's, settings included.</summary>
    public string RootDirectory { get; }

    public string SettingsDirectory => Path.Combine(RootDirectory, "Settings");
    public string LanguagePreferenceFile => Path.Combine(SettingsDirectory, "ui-language.txt");

    /// <summary>
    /// Chooses this build's data folder under <paramref name="localApplicationDataDirectory"/>
    /// and makes sure it stays out of every folder the application runs from, in either
    /// direction: a data folder overlapping the running folder would either pollute it or be
    /// destroyed by an update, and a running folder inside the data folder would destroy the
    /// data on an update. The check is purely textual; it rejects a bad configuration early
    /// rather than guarding against one that actively creates symbolic links to trick it.
    /// </summary>
    public static UserDataPaths Resolve(
        string localApplicationDataDirectory,
        bool isInstalledBuild,
        IEnumerable<string> protectedDirectories)
    {
        ArgumentNullException.ThrowIfNull(protectedDirectories);

        // A relative path would resolve against the current directory, and drive-relative forms
        // such as 'C:data' are rejected too.
        if (string.IsNullOrWhiteSpace(localApplicationDataDirectory) ||
            !Path.IsPathFullyQualified(localApplicationDataDirectory))
        {
            throw new InvalidOperationException(
                $"The local application data directory must be an absolute path, but was '{localApplicationDataDirectory}'.");
        }

        var folderName = isInstalledBuild ? InstalledDataFolderName : DevelopmentDataFolderName;
        // GetFullPath collapses '..' segments, so the overlap check compares normalized paths.
        var rootDirectory = Path.GetFullPath(Path.Combine(localApplicationDataDirectory, folderName));

        // Blank entries are skipped rather than handed to Path.GetFullPath, which rejects an empty
        // path.
        foreach (var protectedDirectory in protectedDirectories.Where(directory => !string.IsNullOrWhiteSpace(directory)))
        {
            // Both directions are checked: data inside the application folder, and the application
            // folder inside the data folder.
            if (IsSameOrInside(rootDirectory, protectedDirectory) ||
                IsSameOrInside(protectedDirectory, rootDirectory))
            {
                throw new InvalidOperationException(
                    $"The user data directory '{rootDirectory}' must not overlap with the application directory '{protectedDirectory}'.");
            }
        }

        return new UserDataPaths(rootDirectory);
    }

    public static bool IsSameOrInside(string path, string directory)
    {
        // Whole path segments must match; a prefix test on the raw strings would
        // let 'RazvojnaMapaNext.Data' reach into 'RazvojnaMapaNext.Data.Dev'.
        var comparison = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        // Appending a separator to both sides makes equal paths match: 'C:\App' and 'C:\App\' both
        // become 'C:\App\'.
        return WithTrailingSeparator(Path.GetFullPath(path))
            .StartsWith(WithTrailingSeparator(Path.GetFullPath(directory)), comparison);
    }

    /// <summary>
    /// A root such as 'C:\' already ends in a separator and is left as is, so it contains every
    /// path on that drive.
    /// </summary>
    private static string WithTrailingSeparator(string path) =>
        Path.EndsInDirectorySeparator(path) ? path : path + Path.DirectorySeparatorChar;
}
