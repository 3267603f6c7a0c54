/*
 * Picks a material ordering; the default is Newest.
 */
namespace RazvojnaMapa.Desktop.ViewModels.Pages;

public enum MaterialSort { Newest, Oldest, Name }
