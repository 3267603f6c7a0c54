namespace RazvojnaMapa.Desktop.Navigation;

// Host that answers at once with the primary option, or with the last option when none is primary.
internal sealed class ImmediateDecisions : IDecisionHost
{
    public static readonly ImmediateDecisions Instance = new();

    /// <summary>
    /// Title and message are unused; an empty options list throws at the index.
    /// </summary>
    public Task<string?> AskAsync(string title, string message, IReadOnlyList<DecisionOption> options) =>
        Task.FromResult<string?>((options.FirstOrDefault(option => option.Primary) ?? options[options.Count - 1]).Id);
}
