using System.Reflection;
using RazvojnaMapa.Application.Storage;
using RazvojnaMapa.Application.Updates;
using RazvojnaMapa.Application.Versioning;
using RazvojnaMapa.Infrastructure.Updates;
using RazvojnaMapa.Infrastructure.Workspaces;

namespace RazvojnaMapa.Desktop.Startup;

/// <summary>
/// What the program knows about itself before any window opens: its version, whether Velopack
/// installed it, where this user's data lives and where updates come from. A build run from
/// source is the "Dev" instance: its own data folder, its own workspaces parent and its own
/// single-instance lock, so it never touches the installed copy.
/// </summary>
internal sealed class AppServices
{
    /// <summary>
    /// The update feed: an https address or an absolute folder holding Velopack's releases.
    /// Unset, the updater reports that no source is configured.
    /// </summary>
    public const string UpdateSourceVariable = "WELLEVEL_UPDATE_SOURCE";

    private readonly bool _installed;

    private AppServices(AppVersion version, IApplicationUpdater updater, bool installed, UserDataPaths? profile)
    {
        Version = version;
        Updater = updater;
        _installed = installed;
        Profile = profile;
    }

    public AppVersion Version { get; }

    public IApplicationUpdater Updater { get; }

    public string InstanceScope => _installed ? "Installed" : "Dev";

    /// <summary>Null when no user data folder can be used; the workspace then reports storage unavailable.</summary>
    public UserDataPaths? Profile { get; private set; }

    public static AppServices Create()
    {
        var version = ReadVersion();
        var updater = new VelopackApplicationUpdater(
            UpdateSource.Parse(Environment.GetEnvironmentVariable(UpdateSourceVariable)), version);
        var installed = updater.Environment.Availability != UpdateAvailability.NotInstalled;
        UserDataPaths? profile;
        try
        {
            profile = UserDataPaths.Resolve(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                    Environment.SpecialFolderOption.DoNotVerify),
                installed,
                ProtectedDirectories(updater.Environment));
        }
        catch (InvalidOperationException)
        {
            profile = null;
        }

        return new AppServices(version, updater, installed, profile);
    }

    /// <summary>Creates the user data and settings folders; a folder that cannot be created leaves no profile.</summary>
    public void InitializeUserData()
    {
        if (Profile is null) return;
        try
        {
            Directory.CreateDirectory(Profile.SettingsDirectory);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Profile = null;
        }
    }

    public WorkspaceManager? CreateWorkspaceManager() => Profile is null
        ? null
        : new WorkspaceManager(Profile, WorkspaceManager.DefaultParent(_installed), Version.ToString(),
            ProtectedDirectories(Updater.Environment));

    // The folders the program runs from: neither user data nor a workspace may overlap them.
    private static IEnumerable<string> ProtectedDirectories(UpdateEnvironment environment) =>
        new[] { AppContext.BaseDirectory, environment.InstallationDirectory }.OfType<string>();

    private static AppVersion ReadVersion()
    {
        var assembly = typeof(AppServices).Assembly;
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (AppVersion.TryParse(informational, out var version)) return version;
        var number = assembly.GetName().Version ?? new Version(0, 0);
        return new AppVersion(number.Major, number.Minor, Math.Max(number.Build, 0));
    }
}
