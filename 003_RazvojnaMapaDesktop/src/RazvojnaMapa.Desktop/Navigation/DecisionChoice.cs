/*
 * Wraps one DecisionOption as a bindable answer; Label, Primary and Danger pass straight through,
 * and the generated ChooseCommand hands the option's Id back to the owning prompt.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace RazvojnaMapa.Desktop.Navigation;

// One actionable answer in a decision prompt.
public sealed partial class DecisionChoice : ObservableObject
{
    private readonly DecisionPromptViewModel _owner;

    public DecisionChoice(DecisionOption option, DecisionPromptViewModel owner)
    {
        _owner = owner;
        Option = option;
    }

    public DecisionOption Option { get; }

    public string Label => Option.Label;

    public bool Primary => Option.Primary;

    public bool Danger => Option.Danger;

    /// <summary>
    /// An option with Id "cancel" yields "Decision.cancel".
    /// </summary>
    public string AutomationId => $"Decision.{Option.Id}";

    /// <summary>
    /// The toolkit generates ChooseCommand from this method.
    /// </summary>
    [RelayCommand]
    private void Choose() => _owner.Choose(Option.Id);
}
