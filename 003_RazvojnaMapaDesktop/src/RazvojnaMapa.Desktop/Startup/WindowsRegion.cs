using Microsoft.Win32;

namespace RazvojnaMapa.Desktop.Startup;

/// <summary>
/// The region chosen in Windows' settings (Region > Country or region). It can differ from the
/// formats culture, and it helps pick the display language when neither culture matches one.
/// </summary>
internal static class WindowsRegion
{
    /// <summary>The two-letter region, or null off Windows or when it cannot be read.</summary>
    public static string? Read()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Control Panel\International\Geo");
            return key?.GetValue("Name") is string { Length: 2 } name && name.All(char.IsAsciiLetter)
                ? name.ToUpperInvariant()
                : null;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
