/*
 * Shows an introduction page for a navigation entry that has no data yet. It displays the entry's
 * label and description and an introduction text looked up by key, and offers a command that calls
 * the supplied action to open materials.
 */
using CommunityToolkit.Mvvm.Input;
using RazvojnaMapa.Desktop.Navigation;
namespace RazvojnaMapa.Desktop.ViewModels.Pages;
/// <summary>An entry without a repository: where the data will live.</summary>
public sealed partial class IntroPageViewModel : ViewModelBase
{
    private readonly string _introKey;
    private readonly Action _openMaterials;

    public IntroPageViewModel(NavigationEntry entry, string introKey, Action openMaterials)
    {
        _introKey = introKey;
        _openMaterials = openMaterials;
        Entry = entry;
    }

    public NavigationEntry Entry { get; }
    public string Title => Entry.Label;
    public string Subtitle => Entry.Description;
    /// <summary>
    /// Resolved by key on every read rather than stored.
    /// </summary>
    public string Introduction => Text.Get(_introKey);

    [RelayCommand]
    private void OpenMaterials() => _openMaterials();
}
