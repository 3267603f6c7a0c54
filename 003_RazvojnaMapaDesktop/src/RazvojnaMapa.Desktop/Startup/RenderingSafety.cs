using Avalonia;

namespace RazvojnaMapa.Desktop.Startup;

/// <summary>
/// Keeps the window drawable on every graphics driver: GPU rendering first with the software
/// renderer as the fallback, and the software renderer alone when
/// <see cref="SoftwareRenderingVariable"/> is set, for a workstation whose driver draws a black or
/// broken window without failing outright.
/// </summary>
internal static class RenderingSafety
{
    public const string SoftwareRenderingVariable = "WELLEVEL_SOFTWARE_RENDERING";

    public static AppBuilder Apply(AppBuilder builder)
    {
        var software = !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(SoftwareRenderingVariable));
        return builder
            .With(new Win32PlatformOptions
            {
                RenderingMode = software
                    ? [Win32RenderingMode.Software]
                    : [Win32RenderingMode.AngleEgl, Win32RenderingMode.Software]
            })
            .With(new X11PlatformOptions
            {
                RenderingMode = software
                    ? [X11RenderingMode.Software]
                    : [X11RenderingMode.Glx, X11RenderingMode.Software]
            });
    }
}
