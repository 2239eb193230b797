using Dralelor.RevitPlugin.Update;
using Dralelor.RevitPlugin.WebSocket;

namespace Dralelor.RevitPlugin.UI;

/// <summary>
/// Pure text construction for the ribbon's connect/disconnect affordance.
/// Splitting this out of RibbonStatus keeps the state-to-text mapping
/// reviewable and testable without Revit's UI assemblies, a Dispatcher, or a
/// live connection — the Revit-specific UI bindings live in RibbonStatus.
///
/// The button's text is the action it performs if clicked — "Connect" while
/// disconnected (click → connect), "Disconnect" once connected (click →
/// disconnect). The state itself is communicated through the badge's color
/// and the tooltip.
/// </summary>
internal static class RibbonStatusText
{
    /// <summary>
    /// The button's label. It reads as the next action — click to connect when
    /// disconnected, click to disconnect when connected. Paired and unpaired
    /// both read "Disconnect".
    /// </summary>
    /// <param name="cause">
    /// Disambiguates *why* the label says "Connect" — see <see cref="DisconnectCause"/>.
    /// Ignored whenever <paramref name="state"/> is anything but
    /// <see cref="RibbonState.Disconnected"/>.
    /// </param>
    internal static string Label(RibbonState state, DisconnectCause cause = DisconnectCause.None)
        => state switch
        {
            RibbonState.Disconnected => cause switch
            {
                DisconnectCause.SignInRequired => "Sign in again",
                DisconnectCause.UpdateRequired => "Update required",
                _ => "Connect",
            },
            RibbonState.ConnectedUnpaired or RibbonState.ConnectedPaired => "Disconnect",
            _ => "Connect",
        };

    /// <summary>
    /// The button's tooltip for the given state.
    /// </summary>
    /// <param name="cause">
    /// Disambiguates *why* this reads "Connect" rather than the plain
    /// "Click to connect to Axolotl BIM", so a user who didn't deliberately
    /// disconnect gets a specific explanation. Ignored on the Connected states.
    /// </param>
    internal static string ToolTip(
        RibbonState state,
        string? userEmail,
        DisconnectCause cause = DisconnectCause.None)
        => state switch
        {
            RibbonState.Disconnected => cause switch
            {
                DisconnectCause.SignInRequired =>
                    "Axolotl BIM didn't accept your sign-in: it expired or was revoked. Click to sign in again.",
                DisconnectCause.UpdateRequired =>
                    "Axolotl BIM needs a newer version of this plugin. Close Revit and install the update, then connect.",
                DisconnectCause.Refused =>
                    "Axolotl BIM refused the connection. Click to sign in again; if that doesn't help, update the plugin.",
                DisconnectCause.NetworkGaveUp =>
                    "Couldn't reach Axolotl BIM: every reconnect attempt failed. Check your network, then click to try again.",
                DisconnectCause.ServerError =>
                    "Axolotl BIM had a problem on its side finishing your sign-in. Your sign-in is kept. Click to try again.",
                _ => "Click to connect to Axolotl BIM",
            },
            RibbonState.ConnectedUnpaired or RibbonState.ConnectedPaired =>
                "Connected" + (userEmail is null ? "" : $" as {userEmail}") + ". Click to disconnect.",
            _ => string.Empty,
        };

    /// <summary>
    /// The one-liner appended to the tooltip when an update is available, required
    /// (mandatory) or informational (optional). Returns null when no version is known.
    /// The badge on the icon is the signal; the tooltip just names the fact.
    /// </summary>
    internal static string? UpdateTooltip(UpdateSeverity severity, string? latestVersion)
    {
        // A null, empty or whitespace-only version yields null, so callers append nothing even
        // when a severity is known. For example, (Optional, "2.4.1") gives "Update available:
        // v2.4.1", and (Mandatory, " ") gives null.
        if (string.IsNullOrWhiteSpace(latestVersion)) return null;
        // Every severity other than Mandatory gets the softer "available" wording, including any
        // severity value added later.
        return severity == UpdateSeverity.Mandatory
            ? $"Update required: v{latestVersion} — close Revit and install to continue"
            : $"Update available: v{latestVersion}";
    }
}
