/*
 * Sets how a preview fits; an unset value is Page.
 */
namespace RazvojnaMapa.Desktop.ViewModels.Pages;

public enum PreviewFit { Page, Width, Zoom }
