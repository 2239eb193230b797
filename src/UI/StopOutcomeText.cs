using Dralelor.RevitPlugin.LocalPipe;

namespace Dralelor.RevitPlugin.UI;

/// <summary>
/// The words for Stop, told as what actually happened, keyed on the mode that was
/// in force before the transition.
/// </summary>
internal static class StopOutcomeText
{
    /// <summary>
    /// The Stop dialog's title and body, keyed on what was actually in force.
    /// Every mode gets an answer, so the mapping is total.
    /// </summary>
    internal static (string Title, string Body) For(WriteMode previous) => previous switch
    {
        WriteMode.Autonomous => (
            "Agent access is off",
            "Autonomous has ended, and agents can no longer read or change this model: every " +
            "request they make is refused. To let them back in, choose a mode in Agent Mode."),
        WriteMode.Off => (
            "Agent access was already off",
            "Nothing changed: agents still can neither read nor change this model. To let them " +
            "back in, choose a mode in Agent Mode."),
        _ => (
            "Agent access is off",
            "Agents can no longer read or change this model: every request they make is refused. " +
            "To let them back in, choose a mode in Agent Mode."),
    };
}
