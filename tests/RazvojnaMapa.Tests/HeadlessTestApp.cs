using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(RazvojnaMapa.Tests.HeadlessTestApp))]

namespace RazvojnaMapa.Tests;

// The program's own App (themes, resources) on Avalonia's headless platform, for the [AvaloniaFact] tests.
public static class HeadlessTestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<RazvojnaMapa.Desktop.App>()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
