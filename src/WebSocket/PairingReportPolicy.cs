namespace Dralelor.RevitPlugin.WebSocket;

public partial class MessageHandler
{
}

/// <summary>
/// Decides when the plugin reports the loaded document's pairing status.
/// </summary>
internal static class PairingReportPolicy
{
    /// <summary>
    /// True when a document-event pairing report should fire: the event belongs to a project, not a family
    /// document, and it comes from the active document.
    /// </summary>
    internal static bool ShouldReportFromDocumentEvent(bool isFamilyDocument, bool isActiveDocument)
        => !isFamilyDocument && isActiveDocument;
}
