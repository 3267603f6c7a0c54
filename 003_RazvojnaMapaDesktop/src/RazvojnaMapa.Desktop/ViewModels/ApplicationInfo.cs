/*
 * Carries the app version and an optional release channel for display.
 */
using RazvojnaMapa.Desktop.Localization;

namespace RazvojnaMapa.Desktop.ViewModels;

public sealed record ApplicationInfo(string Version, string? Channel)
{
    /// <summary>
    /// A null channel shows the current localized development-channel label instead.
    /// </summary>
    public string ChannelDisplay => Channel ?? LocalizationService.Current.DevelopmentChannel;
}
