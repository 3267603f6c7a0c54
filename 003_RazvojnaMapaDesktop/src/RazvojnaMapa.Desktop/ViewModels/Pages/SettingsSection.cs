/*
 * Names three settings sections for use inside this assembly; MobileUpload is the default.
 */
namespace RazvojnaMapa.Desktop.ViewModels.Pages;

internal enum SettingsSection { MobileUpload, Updates, Top }
