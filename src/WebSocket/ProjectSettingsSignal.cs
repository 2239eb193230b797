using System.Text.Json.Nodes;
using Dralelor.RevitPlugin.Settings;

namespace Dralelor.RevitPlugin.WebSocket;

/// <summary>The plugin-originated project-settings signal: after a local
/// save, the bound document's current settings, change authority and document
/// identity, so the backend can pass the current settings on.
///
/// Raw framing, not a versioned command; the identity comes from
/// ActiveDocumentSignal.Identity.</summary>
internal static class ProjectSettingsSignal
{
    internal const string MessageType = "project_settings_changed";

    /// <summary>Builds the signal frame. <paramref name="sideHolds"/> is the
    /// saved settings in wire form; <paramref name="role"/> is the project's
    /// role — <c>changeAuthority</c> is omitted when it is unavailable.</summary>
    internal static JsonObject Message(
        ActiveDocumentSignal.Identity identity,
        SideHoldSettings sideHolds,
        ProjectRole.Read? role)
    {
        // Wire form of the saved settings. changeAuthority is added into this same object, so it
        // travels inside "settings" rather than beside the document fields.
        JsonObject settings = SideHoldSettings.ToWire(sideHolds);

        // With no role the key is left out entirely rather than sent as null.
        if (role is not null)
            settings["changeAuthority"] = role.ChangeAuthority;

        return new JsonObject
        {
            ["type"] = MessageType,
            ["documentKey"] = identity.DocumentKey,
            ["documentGuid"] = identity.DocumentGuid,
            ["documentTitle"] = identity.DocumentTitle,
            ["settings"] = settings,
        };
    }
}
