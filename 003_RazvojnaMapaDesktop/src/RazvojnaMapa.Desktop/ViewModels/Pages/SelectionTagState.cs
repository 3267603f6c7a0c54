/*
 * Describes a selection as covering none, some, or all items.
 */
namespace RazvojnaMapa.Desktop.ViewModels.Pages;

public enum SelectionTagState { None, Some, All }
