namespace Dralelor.RevitPlugin.WebSocket;

/// <summary>
/// Decides whether a Melnetro action may run, and names the actions and wording involved.
/// </summary>
public static class MelnetroGate
{
    /// <summary>Auth-response field naming the org's melnetro entitlement.</summary>
    public const string AuthOkField = "melnetroEnabled";

    /// <summary>The two dispatcher actions that carry Melnetro intent: an authored publish (<c>author_melnetro</c>)
    /// and a read-back of it (<c>readback_melnetro</c>).</summary>
    public const string AuthorAction = "author_melnetro";
    /// <summary>
    /// Action matching is exact, case-sensitive string equality, so any other spelling, or a null
    /// action, is never treated as a Melnetro action.
    /// </summary>
    public const string ReadBackAction = "readback_melnetro";

    /// <summary>Refusal wording used when the module is not enabled.</summary>
    public const string RefusalReason =
        "The Melnetro module is not enabled for this organization.";

    /// <summary>True when this dispatcher action is one of the two Melnetro-facing actions the gate covers.</summary>
    public static bool IsMelnetroAction(string action) =>
        action == AuthorAction || action == ReadBackAction;

    /// <summary>
    /// True when Melnetro work may proceed.
    /// </summary>
    /// <param name="melnetroEnabled">Whether the Melnetro module is enabled.</param>
    public static bool ShouldExecute(bool melnetroEnabled) => melnetroEnabled;
}
