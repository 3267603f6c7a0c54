/*
 * Wraps one educator's details for list display and sends its delete command to the owning
 * settings view model, which does the removal.
 */
using System;
using System.Threading.Tasks;
using RazvojnaMapa.Application.Workspaces;
using CommunityToolkit.Mvvm.Input;

namespace RazvojnaMapa.Desktop.ViewModels.Workspace;

public sealed partial class EducatorItemViewModel : ViewModelBase
{
    private readonly MasterDataSettingsViewModel _owner;
    public EducatorItemViewModel(EducatorDetails details, MasterDataSettingsViewModel owner) { _owner = owner; Details = details; }
    public EducatorDetails Details { get; }
    public Guid Id => Details.Id;
    public string FullName => Details.FullName;
    public string Title => Details.Title;
    public string DeleteLabel => string.Format(Text.Culture, Text.EducatorDeleteFormat, Details.FullName);
    /// <summary>
    /// The toolkit generates DeleteCommand from this method; the item passes itself so the owner
    /// knows which entry to delete.
    /// </summary>
    [RelayCommand] private Task DeleteAsync() => _owner.DeleteAsync(this);
}
