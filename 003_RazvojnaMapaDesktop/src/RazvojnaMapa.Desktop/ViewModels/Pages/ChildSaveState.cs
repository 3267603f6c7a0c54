/*
 * Tracks six child save states; a fresh value starts at None.
 */
namespace RazvojnaMapa.Desktop.ViewModels.Pages;

public enum ChildSaveState { None, Saving, Saved, Failed, Invalid, FinishAdding }
