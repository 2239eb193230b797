namespace Dralelor.RevitPlugin.WebSocket;

/// <summary>
/// Pins the rule for an unpaired (no active project) plugin socket: relayed
/// agent calls (<c>agent_dispatch</c>) need no pairing and pass, while every
/// other payload command gets a clean refusal and never reaches the dispatcher.
///
/// Pure so a test can own the invariant without a WS connection or a Revit
/// host — same pattern as <see cref="ShutdownDisconnect"/>.
/// </summary>
internal static class UnpairedDispatchPolicy
{
    /// <summary>True only for the dispatch action, the one payload action an
    /// unpaired socket lets through. Non-payload actions (authenticate, pairing,
    /// control) never meet this check, so the plugin can still pair.</summary>
    internal static bool Allows(string? action) =>
        action == "agent_dispatch";

    /// <summary>The refusal log line.</summary>
    internal static string RefusalLogLine(string? action, string? requestId) =>
        $"[MessageHandler] Refusing unpaired {action} {requestId ?? "(no id)"} " +
        $"— no active project pairing. Backend should not route to unpaired sockets.";
}
