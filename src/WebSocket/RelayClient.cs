using System.Text.Json;

namespace Dralelor.RevitPlugin.WebSocket;

/// <summary>
/// Reads from a frame whether it came through the relay on behalf of a named caller.
/// </summary>
internal static class RelayClient
{
    /// <summary>
    /// True when the frame names a relaying caller (<c>callerLabel</c>, <c>harnessSession</c>) or a
    /// pairing (<c>pairingId</c>). The label is the first non-empty of the two names, "relay" for a
    /// relayed frame without one, and "workspaces" for a frame from the app itself.
    /// </summary>
    internal static bool IsRelayed(JsonElement root, out string callerLabel)
    {
        var named = StringOf(root, "callerLabel") ?? StringOf(root, "harnessSession");
        var relayed = named is not null || StringOf(root, "pairingId") is not null;
        callerLabel = named ?? (relayed ? "relay" : "workspaces");
        return relayed;
    }

    // Only a non-empty JSON string counts; any other kind, or a missing property, gives null.
    private static string? StringOf(JsonElement root, string name) =>
        root.ValueKind == JsonValueKind.Object
        && root.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.String
        && !string.IsNullOrEmpty(value.GetString())
            ? value.GetString()
            : null;
}
