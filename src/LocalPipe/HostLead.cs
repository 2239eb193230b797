namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// The refusal for a single-element write whose element is hosted: the change belongs on the host,
/// so the agent is led there instead.
/// </summary>
internal static class HostLead
{
    /// <summary>
    /// The complete error reply: the preview's summary, the hosting code the preview gave, and the
    /// lead to act on the host element instead.
    /// </summary>
    internal static Dictionary<string, object> RefusalPayload(string requestId, string hostingCode, string summary) => new()
    {
        ["type"] = "error_response",
        ["requestId"] = requestId,
        ["message"] = $"{summary} The element is hosted: act on its host element instead. Nothing was changed.",
        ["code"] = hostingCode,
        ["actOn"] = "host",
    };
}
