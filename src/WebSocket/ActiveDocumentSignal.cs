namespace Dralelor.RevitPlugin.WebSocket;

/// <summary>
/// Wire-and-decision half of announcing to the server which model is focused.
/// Pure — no WebSocket, no Revit, no threads — so the message shape and the send decision
/// can be tested on their own.
/// </summary>
internal static class ActiveDocumentSignal
{
    /// <summary>The message type the server's proxy reads off the socket.</summary>
    internal const string MessageType = "active_document_changed";

    /// <summary>
    /// The signal's wire payload: the message type plus the focused model's identity.
    /// </summary>
    internal static Dictionary<string, object?> Message(Identity identity) => new()
    {
        ["type"] = MessageType,
        ["documentGuid"] = identity.DocumentGuid,
        ["documentKey"] = identity.DocumentKey,
        ["documentTitle"] = identity.DocumentTitle,
    };

    /// <summary>
    /// Should the focus identity just asked about be announced? The connection remembers
    /// what it last announced and announces only what differs, so a focus event that did
    /// not change the focus sends nothing. Reconnect sends unconditionally, which the
    /// caller expresses by resetting what it remembers.
    /// </summary>
    internal static bool ShouldSend(Identity lastSent, Identity next) => lastSent != next;

    /// <summary>
    /// The focused model's identity. <see cref="None"/> is what the connection remembers before
    /// anything has been announced.
    /// </summary>
    internal sealed record Identity(
        string? DocumentGuid, string? DocumentKey, string? DocumentTitle)
    {
        /// <summary>
        /// Record equality compares all three fields, so this differs from any identity with at
        /// least one non-null field. Resetting the remembered value to this makes the next
        /// ShouldSend true, unless the focused identity is itself all nulls.
        /// </summary>
        internal static readonly Identity None = new(null, null, null);
    }
}
