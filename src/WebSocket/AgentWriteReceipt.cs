namespace Dralelor.RevitPlugin.WebSocket;

/// <summary>
/// Action names of the agent-write receipt pseudo-rows of a batch reply: rows that make no model
/// element and so carry no provenance stamp.
/// </summary>
internal static class AgentWriteReceipt
{
    /// <summary>The receipt row of a convenience room auto-plan.</summary>
    internal const string ConvenienceRoomAutoplanAction = "convenience_room_autoplan";
}
