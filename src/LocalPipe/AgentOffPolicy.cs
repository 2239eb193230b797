using System;
using System.Collections.Generic;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>The "off" write mode's policy: which agent actions are refused and with which words.</summary>
/// <remarks>
/// Off refuses every agent action except the handshake surface listed in
/// <see cref="AnsweredInOff"/>.
/// </remarks>
internal static class AgentOffPolicy
{
    /// <summary>
    /// The refusal's text, shared by every refusal site so the words never fork.
    /// </summary>
    internal const string Message =
        "Agent access is Off in Revit. The user turned it off from the Axolotl BIM ribbon, and only " +
        "they can turn it back on. Nothing was read or changed.";

    /// <summary>
    /// The reply's words for a request made while access is off: nothing was recorded.
    /// </summary>
    internal const string AutonomousRequestNote =
        "Agent access is Off in Revit. Nothing was recorded; ask again after the user turns agent access " +
        "back on from the Axolotl BIM ribbon.";

    /// <summary>Whether the given action is refused in the given mode.</summary>
    internal static bool Refuses(WriteMode mode, string action) =>
        mode == WriteMode.Off && !AnsweredInOff.Contains(action);

    /// <summary>
    /// The handshake surface off still answers: these do not change the model, and refusing them
    /// would cut the host off from the channel.
    /// </summary>
    internal static readonly IReadOnlySet<string> AnsweredInOff = new HashSet<string>(StringComparer.Ordinal)
    {
        "get_capabilities", "get_mode", "probe", "client_hello",
    };
}
