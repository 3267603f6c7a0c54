/*
 * Chooses what an export covers; an unset scope means All.
 */
namespace RazvojnaMapa.Desktop.ViewModels.Pages;

public enum ExportScope { All, Current, Range }
