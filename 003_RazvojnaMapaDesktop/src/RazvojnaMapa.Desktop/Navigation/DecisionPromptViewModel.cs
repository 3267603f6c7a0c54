using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;

namespace RazvojnaMapa.Desktop.Navigation;

/// <summary>One inline answer offered by a decision prompt.</summary>
public sealed record DecisionOption(string Id, string Label, bool Primary = false, bool Danger = false);

/// <summary>A desktop decision answered inside the owning editor shell. The first choice made
/// becomes the answer.</summary>
public sealed class DecisionPromptViewModel : ObservableObject
{
    /// <summary>
    /// Continuations run asynchronously, so code awaiting the answer never runs inline inside the
    /// Choose call.
    /// </summary>
    private readonly TaskCompletionSource<string> _answer =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Options should be non-empty, because Dismiss answers with the last one.
    /// </summary>
    internal DecisionPromptViewModel(string title, string message, IReadOnlyList<DecisionOption> options)
    {
        Title = title;
        Message = message;
        Options = options.Select(option => new DecisionChoice(option, this)).ToList();
    }

    public string Title { get; }
    public string Message { get; }
    public IReadOnlyList<DecisionChoice> Options { get; }
    internal Task<string> Answer => _answer.Task;

    /// <summary>Dismissing the prompt answers it with its last option.</summary>
    public void Dismiss() => Choose(Options[^1].Option.Id);

    /// <summary>
    /// TrySetResult ignores every call after the first, so later choices or a dismissal cannot
    /// change the answer.
    /// </summary>
    internal void Choose(string id) => _answer.TrySetResult(id);
}
