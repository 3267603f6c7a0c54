/*
 * Wraps a child's details with a selectable flag and reports each selection change to a callback.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using RazvojnaMapa.Application.Workspaces;

namespace RazvojnaMapa.Desktop.ViewModels.Workspace;

public sealed partial class ChildTransferChoice : ObservableObject
{
    private readonly Action _changed;

    public ChildTransferChoice(ChildDetails child, bool selected, Action changed)
    {
        // This is assigned before Selected because setting Selected to true fires
        // OnSelectedChanged, which calls this callback.
        _changed = changed;
        Child = child;
        Selected = selected;
    }

    public ChildDetails Child { get; }
    public string Name => Child.FullName;

    [ObservableProperty]
    private bool selected;

    partial void OnSelectedChanged(bool value) => _changed();
}
