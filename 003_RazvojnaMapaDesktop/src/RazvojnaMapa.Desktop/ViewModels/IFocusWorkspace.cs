using System.ComponentModel;

namespace RazvojnaMapa.Desktop.ViewModels;

/// <summary>
/// Workspace koji traži zasebni focus prostor bez obzira na trenutno
/// logičko stablo sekcije u kojoj se ekran nalazi.
/// </summary>
public interface IFocusWorkspace : INotifyPropertyChanged
{
    bool IsFocusWorkspace { get; }

    /// <summary>
    /// Default implementation: a workspace is not full screen unless it overrides this.
    /// </summary>
    bool IsFullScreen => false;
}
