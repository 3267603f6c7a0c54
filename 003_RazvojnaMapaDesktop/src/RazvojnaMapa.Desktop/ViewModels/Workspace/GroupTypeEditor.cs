using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using RazvojnaMapa.Application.Workspaces;

namespace RazvojnaMapa.Desktop.ViewModels.Workspace;

/// <summary>
/// Izbor vrste grupe: bez oznake ili jedna od stalnih vrsta, od kojih
/// korisničku imenuje korisnik. Prikaz mapira svaku na odgovarajuću
/// oznaku prevodioca.
/// </summary>
public sealed partial class GroupTypeEditor : ViewModelBase
{
    /// <summary>
    /// The first choice is always "no type"; then one choice per enum value, in declaration order.
    /// </summary>
    public IReadOnlyList<GroupTypeChoice> Choices { get; } =
    [
        new GroupTypeChoice(null),
        .. System.Enum.GetValues<EducationalGroupKind>().Select(kind => new GroupTypeChoice(kind)),
    ];

    /// <summary>
    /// A new editor starts with no type selected.
    /// </summary>
    public GroupTypeEditor() => Selected = Choices[0];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCustom))]
    private GroupTypeChoice? selected;

    [ObservableProperty]
    private string? customLabel;

    public bool IsCustom => Selected?.Kind == EducationalGroupKind.Custom;

    /// <summary>
    /// Vrsta koju je izbor predstavljao, ili null bez oznake. Za korisničku
    /// vrstu nosi korisnikov naziv.
    /// </summary>
    public GroupTypeDetails? Value => Selected?.Kind is { } kind
        ? new GroupTypeDetails(kind, IsCustom ? CustomLabel : null)
        : null;

    internal void Load(GroupTypeDetails? type)
    {
        // A null type matches the first choice. First throws if the kind has no choice, which
        // happens only for a value outside the enum.
        Selected = Choices.First(choice => choice.Kind == type?.Kind);
        // The label is kept even for fixed kinds, but Value drops it unless the kind is Custom.
        CustomLabel = type?.Label;
    }
}

/// <summary>
/// Jedna ponuđena vrsta grupe.
/// </summary>
public sealed class GroupTypeChoice : ViewModelBase
{
    public GroupTypeChoice(EducationalGroupKind? kind) => Kind = kind;

    /// <summary>
    /// Null predstavlja grupu bez stalne vrste.
    /// </summary>
    public EducationalGroupKind? Kind { get; }

    /// <summary>
    /// Resource key from the enum name: Custom gives "GroupKindCustom", null gives "GroupKindNone".
    /// </summary>
    public string Label => Text.Get("GroupKind" + (Kind?.ToString() ?? "None"));
}
