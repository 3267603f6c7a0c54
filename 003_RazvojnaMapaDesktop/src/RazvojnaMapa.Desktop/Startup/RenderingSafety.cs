using Avalonia;

namespace RazvojnaMapa.Desktop.Startup;

/// <summary>
/// Keeps the window drawable on every graphics driver: GPU rendering first, with the software
/// renderer as the fallback.
/// </summary>
internal static class RenderingSafety
{
    public static AppBuilder Apply(AppBuilder builder) => builder
        .With(new Win32PlatformOptions
        {
            RenderingMode = [Win32RenderingMode.AngleEgl, Win32RenderingMode.Software]
        })
        .With(new X11PlatformOptions
        {
            RenderingMode = [X11RenderingMode.Glx, X11RenderingMode.Software]
        });
}
