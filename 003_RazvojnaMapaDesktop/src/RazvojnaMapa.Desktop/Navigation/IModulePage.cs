/*
 * Defines what a module page must offer: an awaited leave check that gets a decision host and
 * returns a bool, and a call to show its overview.
 */
namespace RazvojnaMapa.Desktop.Navigation;

public interface IModulePage
{
    Task<bool> PrepareLeaveAsync(IDecisionHost decisions);
    void ShowOverview();
}
