namespace Dralelor.RevitPlugin.WebSocket;

/// <summary>
/// Pins the rule that an unpaired (no active project) plugin socket refuses
/// <c>agent_dispatch</c> outright: an unpaired dispatch must at worst surface
/// a clean refusal and never reach the dispatcher.
///
/// Pure so a test can own the invariant without a WS connection or a Revit
/// host — same pattern as <see cref="ShutdownDisconnect"/>.
/// </summary>
internal static class UnpairedDispatchPolicy
{
    /// <summary>True only for the dispatch action, which the policy forbids on
    /// an unpaired socket. Every other action (authenticate, pairing, control)
    /// must keep flowing so the plugin can still pair.</summary>
    internal static bool Allows(string? action) =>
        action == "agent_dispatch";

    /// <summary>The refusal log line.</summary>
    internal static string RefusalLogLine(string? action, string? requestId) =>
        $"[MessageHandler] Refusing unpaired {action} {requestId ?? "(no id)"} " +
        $"— no active project pairing. Backend should not route to unpaired sockets.";
}
