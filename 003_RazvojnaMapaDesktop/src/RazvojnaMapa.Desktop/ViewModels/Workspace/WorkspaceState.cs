/*
 * Names four workspace states; a fresh value starts at Loading.
 */
namespace RazvojnaMapa.Desktop.ViewModels.Workspace;

public enum WorkspaceState { Loading, Setup, Recovery, Ready }
