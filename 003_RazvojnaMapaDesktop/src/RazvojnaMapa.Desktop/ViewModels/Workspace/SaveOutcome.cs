/*
 * Records the result of a save; None is the default.
 */
namespace RazvojnaMapa.Desktop.ViewModels.Workspace;

public enum SaveOutcome { None, Saved, Failed }
