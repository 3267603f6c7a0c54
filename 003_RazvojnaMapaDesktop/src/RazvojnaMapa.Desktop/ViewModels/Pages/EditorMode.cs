/*
 * Picks an editor mode; Edit is the default.
 */
namespace RazvojnaMapa.Desktop.ViewModels.Pages;

public enum EditorMode { Edit, Preview, Present }
