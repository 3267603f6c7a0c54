/*
 * Offers three thumbnail sizes; an unset size is Small.
 */
namespace RazvojnaMapa.Desktop.ViewModels.Pages;

public enum ThumbnailSize { Small, Medium, Large }
