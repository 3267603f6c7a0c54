using Avalonia;
using Avalonia.Headless;
using RazvojnaMapa.Desktop;

[assembly: AvaloniaTestApplication(typeof(RazvojnaMapa.Tests.TestApp))]

namespace RazvojnaMapa.Tests;

// The program's own App (themes, strings) on the headless platform with Skia, for the
// [AvaloniaFact] tests that decode images or show views.
public static class TestApp
{
    /// <summary>
    /// UseHeadlessDrawing = false keeps real Skia rendering, so images decode and views draw as in
    /// the program.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
