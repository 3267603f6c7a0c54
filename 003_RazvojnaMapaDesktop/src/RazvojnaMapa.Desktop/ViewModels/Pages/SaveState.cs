/*
 * Tracks save progress; an uninitialised value reads as Saved, not Unsaved.
 */
namespace RazvojnaMapa.Desktop.ViewModels.Pages;

public enum SaveState { Saved, Unsaved, Saving, Failed }
