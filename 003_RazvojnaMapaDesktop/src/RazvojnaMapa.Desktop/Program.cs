/*
 * The entry point lets Velopack run without applying pending updates at startup and sends a
 * Windows-only helper argument to a cleanup routine. It then makes sure only one instance runs,
 * loads user data, language and UI preferences, and starts Avalonia with the services and the
 * instance guard.
 */
using Avalonia;
using System.Globalization;
using RazvojnaMapa.Application.Storage;
using RazvojnaMapa.Desktop.Localization;
using RazvojnaMapa.Desktop.Online;
using RazvojnaMapa.Desktop.Portfolio;
using RazvojnaMapa.Desktop.Startup;
using RazvojnaMapa.Desktop.ViewModels.Pages;
using RazvojnaMapa.Desktop.Views.Controls;
using Velopack;

namespace RazvojnaMapa.Desktop;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        VelopackApp.Build().SetAutoApplyOnStartup(false).Run();
        if (OperatingSystem.IsWindows() && args.Length > 0 && args[0] == "--mraz-firewall")
            return LegacyLocalCleanup.RunHelper(args);
        // The system cultures and region are read before any stored language preference is loaded,
        // and LoadPreference receives them together with that preference.
        var uiCulture = CultureInfo.CurrentUICulture;
        var culture = CultureInfo.CurrentCulture;
        var region = WindowsRegion.Read();
        var services = AppServices.Create();
        using var instance = SingleInstanceGuard.TryAcquire(services.InstanceScope);
        // Another instance already holds the guard, so this process exits with code 0 without
        // showing a window.
        if (instance is null) return 0;
        services.InitializeUserData();
        LocalizationService.Current.LoadPreference(services.Profile?.LanguagePreferenceFile, uiCulture, culture, region);
        GalleryPreferences.Load(services.Profile?.SettingsDirectory);
        ToolPanelPreferences.Load(services.Profile?.SettingsDirectory);
        EditorPreferences.Load(services.Profile?.SettingsDirectory);
        PortfolioContent.UserRoot = services.Profile is { } profile
            ? Path.Combine(profile.RootDirectory, "PortfolioContent")
            : null;
        return BuildAvaloniaApp(services, instance).StartWithClassicDesktopLifetime(args);
    }

    /// <summary>
    /// Without services the App skips all window setup in OnFrameworkInitializationCompleted.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => BuildAvaloniaApp(null, null);

    private static AppBuilder BuildAvaloniaApp(AppServices? services, SingleInstanceGuard? instance)
        => RenderingSafety.Apply(AppBuilder.Configure(() => new App
        {
            Services = services,
            Instance = instance
        })
        .UsePlatformDetect());
}
