/*
 * Drives the desktop program through its own services and view models. The start-up test checks
 * that a fresh start with a redirected home folder lands on the workspace setup view. Other tests
 * cover the setup form's validation and folder creation, saving master data through the settings
 * view model, and a language choice that persists across service instances. Every test except the
 * start-up one works on the TestWorkspace field, which xUnit builds anew for each test and
 * disposes afterwards, deleting its temporary folder.
 */
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using RazvojnaMapa.Application.Workspaces;
using RazvojnaMapa.Desktop;
using RazvojnaMapa.Desktop.Localization;
using RazvojnaMapa.Desktop.Startup;
using RazvojnaMapa.Desktop.ViewModels;
using RazvojnaMapa.Desktop.ViewModels.Workspace;
using RazvojnaMapa.Desktop.Views.Controls;

namespace RazvojnaMapa.Tests;

// The start, the workspace setup, the master data and the language, as the program joins them.
// Not parallel: the start-up test points HOME and the XDG folders at its temporary folder.
[CollectionDefinition(nameof(ShellTests), DisableParallelization = true)]
public sealed class ShellCollection;

/// <summary>
/// Joining the non-parallel collection defined above keeps other tests in it from running while
/// this class changes process-wide environment variables.
/// </summary>
[Collection(nameof(ShellTests))]
public sealed class ShellTests : IDisposable
{
    /// <summary>
    /// The WorkspaceViewModel is handed this fixed date instead of the real day, so the year shown
    /// in ContextText and the proposed SetupFolder do not depend on when the tests run.
    /// </summary>
    private readonly TestWorkspace _test = new("shell", () => new DateOnly(2026, 3, 16));

    private string Root => _test.Root;

    private WorkspaceViewModel Workspace => _test.Workspace;

    public void Dispose() => _test.Dispose();

    [AvaloniaFact]
    public async Task TheProgramStartsOnTheWorkspaceSetupWhenNoWorkspaceIsRemembered()
    {
        string[] variables = ["HOME", "XDG_DATA_HOME", "XDG_CONFIG_HOME"];
        // Each variable's current value is kept, null when it is unset, so the finally block can
        // put it back; setting a variable to null removes it, so unset variables return to being
        // unset.
        var saved = variables.ToDictionary(name => name, Environment.GetEnvironmentVariable);
        Environment.SetEnvironmentVariable("HOME", Path.Combine(Root, "home"));
        // With both XDG variables cleared, the paths the services resolve have only HOME to come
        // from, which is what the StartsWith checks below expect.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        // With OnExplicitShutdown the lifetime does not end when a window closes; it ends only
        // through the explicit Shutdown call at the end of the try block.
        using var desktop = new ClassicDesktopStyleApplicationLifetime { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        try
        {
            var services = AppServices.Create();
            services.InitializeUserData();
            // Services and lifetime are assigned before OnFrameworkInitializationCompleted runs,
            // because that call is what gives the lifetime the MainWindow read on the next line.
            new App { Services = services, ApplicationLifetime = desktop }.OnFrameworkInitializationCompleted();
            var window = Assert.IsAssignableFrom<Window>(desktop.MainWindow);
            window.Show();
            var shell = Assert.IsType<MainWindowViewModel>(window.DataContext);
            // The view model reaches the setup state asynchronously, so this polls up to 200 times
            // at 25 ms, about five seconds in all, before the assertion below decides.
            for (var wait = 0; !shell.Workspace.IsSetup && wait < 200; wait++)
                await Task.Delay(25);

            Assert.True(shell.Workspace.IsSetup);
            // Running the queued dispatcher jobs applies the bindings and layout that follow
            // IsSetup before the visual tree is searched.
            Dispatcher.UIThread.RunJobs();
            // Single fails if the setup view is missing or appears more than once, and
            // IsEffectivelyVisible also requires every ancestor to be visible.
            Assert.True(window.GetVisualDescendants().OfType<WorkspaceSetupView>().Single().IsEffectivelyVisible);
            Assert.StartsWith(Path.Combine(Root, "home"), services.Profile!.SettingsDirectory);
            Assert.StartsWith(Path.Combine(Root, "home", "Documents", "Wellevel Dev"), shell.Workspace.SetupFolder);
            desktop.Shutdown();
        }
        finally
        {
            // This runs even when an assertion fails, so a failed run does not leave HOME pointing
            // at a deleted folder for later tests.
            foreach (var (name, value) in saved) Environment.SetEnvironmentVariable(name, value);
        }
    }

    [Fact]
    public async Task AWorkspaceIsCreatedOnlyWhenEveryFieldIsFilled()
    {
        Workspace.SetupKindergartenName = "Dječji vrtić Sunce";
        // Only the kindergarten name is filled in, so the command must report Required on the
        // group field alone and must create neither the folder nor the store.
        await Workspace.CompleteSetupCommand.ExecuteAsync(null);

        Assert.Equal(LocalizationService.Current.Problem(ValidationProblem.Required), Workspace.SetupGroupError);
        Assert.Null(Workspace.SetupKindergartenError);
        Assert.False(Directory.Exists(Workspace.SetupFolder));
        Assert.Null(Workspace.Store);

        Workspace.SetupGroupName = "Leptirići";
        // The group kind is chosen from the editor's own Choices; Single throws if no choice of
        // that kind exists.
        Workspace.GroupType.Selected = Workspace.GroupType.Choices.Single(choice => choice.Kind == EducationalGroupKind.Preschool);
        await Workspace.CompleteSetupCommand.ExecuteAsync(null);

        Assert.True(Workspace.IsReady);
        Assert.Null(Workspace.SetupGroupError);
        Assert.Equal("Dječji vrtić Sunce · Leptirići · 2025/2026", Workspace.ContextText);
        Assert.Equal(EducationalGroupKind.Preschool, Workspace.MasterData!.GroupType!.Kind);
        // Completing setup writes workspace.json into the proposed folder, and that folder lies
        // under the Documents folder TestWorkspace passed to the WorkspaceManager.
        Assert.True(File.Exists(Path.Combine(Workspace.SetupFolder, "workspace.json")));
        Assert.Equal(Path.Combine(Root, "Documents", "2025-2026"), Workspace.SetupFolder);
    }

    [Fact]
    public async Task MasterDataIsSavedOnlyWithoutFieldErrors()
    {
        Workspace.SetupKindergartenName = "Dječji vrtić Sunce";
        Workspace.SetupGroupName = "Leptirići";
        // Setup with both names creates the store that the settings view model below reads and
        // writes.
        await Workspace.CompleteSetupCommand.ExecuteAsync(null);
        var settings = new MasterDataSettingsViewModel(Workspace);

        settings.KgCity = "Zagreb";
        // An email without an @ part fails validation. The save then stores nothing: the status
        // stays null, and even the valid city is still null in the store.
        settings.KgEmail = "vrtic-sunce";
        await settings.SaveKindergartenCommand.ExecuteAsync(null);
        Assert.Equal(LocalizationService.Current.Problem(ValidationProblem.InvalidEmail), settings.KgEmailError);
        Assert.Null(settings.KgStatus);
        Assert.Null((await Workspace.Store!.GetMasterDataAsync()).Kindergarten.City);

        settings.KgEmail = "info@sunce.hr";
        settings.GroupName = "Sovice";
        // One save writes both the kindergarten fields and the new group name.
        await settings.SaveKindergartenCommand.ExecuteAsync(null);
        Assert.Equal("Sovice", settings.GroupName);
        settings.NewEducatorFirstName = "Maja";
        settings.NewEducatorLastName = "Kovač";
        await settings.AddEducatorCommand.ExecuteAsync(null);
        settings.NewEducatorFirstName = "Ivana";
        settings.NewEducatorLastName = "Horvat";
        await settings.AddEducatorCommand.ExecuteAsync(null);
        // Deleting the first educator added leaves exactly one in the store, the second, which
        // Assert.Single checks.
        await settings.Educators[0].DeleteCommand.ExecuteAsync(null);

        Assert.Null(settings.KgEmailError);
        Assert.Equal(LocalizationService.Current.CommonSaved, settings.KgStatus);
        var stored = await Workspace.Store.GetMasterDataAsync();
        Assert.Equal(("Zagreb", "info@sunce.hr"), (stored.Kindergarten.City, stored.Kindergarten.Email));
        Assert.Equal("Ivana Horvat", Assert.Single(stored.Educators).FullName);
    }

    [Fact]
    public void TheChosenLanguageIsSavedAndReadAtTheNextStart()
    {
        // The settings file does not exist yet, so LoadPreference keeps the culture given to the
        // constructor.
        var file = Path.Combine(Root, "Settings", "ui-language.txt");
        var text = new LocalizationService(CultureInfo.GetCultureInfo("en-GB"));
        text.LoadPreference(file);
        Assert.Equal("en-GB", text.Culture.Name);

        // Assigning SelectedLanguage writes its preference id to the file at once, with no
        // separate save call.
        text.SelectedLanguage = text.AvailableLanguages.Single(language => language.CultureName == "sl-SI");
        Assert.Equal("sl-SI", File.ReadAllText(file));
        var next = new LocalizationService(CultureInfo.GetCultureInfo("en-GB"));
        next.LoadPreference(file);
        Assert.Equal("sl-SI", next.SelectedLanguage.PreferenceId);
        Assert.Equal("sl-SI", next.Culture.Name);

        // Choosing the first available entry writes an empty preference, and the culture returns
        // to the one the service was constructed with.
        next.SelectedLanguage = next.AvailableLanguages[0];
        Assert.Equal("", File.ReadAllText(file));
        Assert.Equal("en-GB", next.Culture.Name);
    }
}
