/*
 * Lets a caller ask a titled question with a set of options and await a nullable string answer.
 */
namespace RazvojnaMapa.Desktop.Navigation;

public interface IDecisionHost
{
    Task<string?> AskAsync(string title, string message, IReadOnlyList<DecisionOption> options);
}
