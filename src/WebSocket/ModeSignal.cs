using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Dralelor.RevitPlugin.LocalPipe;

namespace Dralelor.RevitPlugin.WebSocket;

/// <summary>
/// Puts the local write <see cref="WriteMode"/> on the wire so the server tracks what mode this plugin is running.
///
/// WIRING: <see cref="WriteGate.ModeChanged"/> -> <see cref="Frame"/> -> <c>PluginWebSocketClient.SendJsonAsync</c>.
/// The values written are the <see cref="WriteGate.WireName"/>s of the modes.
/// </summary>
internal static class ModeSignal
{
    /// <summary>
    /// Whether the <c>mode_changed</c> frame and the document re-report are sent at all.
    /// </summary>
    internal static readonly bool EmitOnWire = true;

    private static readonly object Lock = new();

    /// <summary>
    /// The mode last reported upstream; null means nothing has been recorded yet this session.
    /// </summary>
    private static WriteMode? _lastSignalled;

    /// <summary>What <see cref="OnModeChangedAsync"/> must do for a transition. A value, so the decision is testable
    /// without Revit, a websocket, or a pipe.</summary>
    internal readonly record struct Plan(bool SendFrame, bool ReReportDocument);

    /// <summary>
    /// The wire rule for a transition from <paramref name="previous"/> to <paramref name="next"/>: the frame is
    /// always sent, and the document is re-reported when leaving Off (or no recorded mode) for a mode other than Off.
    /// </summary>
    internal static Plan PlanFor(WriteMode? previous, WriteMode next)
    {
        // A null previous becomes the enum's default value here, so "no recorded mode" counts as
        // Off only if Off is that default value.
        return new Plan(
            SendFrame: true,
            ReReportDocument: previous.GetValueOrDefault() == WriteMode.Off && next != WriteMode.Off);
    }

    /// <summary>The wire payload. Pure so it is unit-testable without a websocket.</summary>
    internal static Dictionary<string, object> Frame(WriteMode mode) => new()
    {
        ["type"] = "mode_changed",
        ["mode"] = WriteGate.WireName(mode),
    };

    /// <summary>
    /// Subscribes to the gate's mode change and to the client's connect event.
    /// </summary>
    internal static void Wire(PluginWebSocketClient client, Action reReportDocument)
    {
        // Seed the comparison cell from the current mode before subscribing.
        lock (Lock) { _lastSignalled = WriteGate.Current(); }
        // Seeding happens first, so the first change is compared against the starting mode rather
        // than null.
        WriteGate.ModeChanged += mode => OnModeChangedAsync(client, mode, reReportDocument);
        client.OnConnected += () => OnConnectedAsync(client);
    }

    /// <summary>
    /// Executes the wire rule for an effective-mode change: sends the frame and re-reports the document as
    /// <see cref="PlanFor"/> decides.
    /// </summary>
    private static async Task OnModeChangedAsync(PluginWebSocketClient client, WriteMode mode,
        Action reReportDocument)
    {
        WriteMode? prior;
        // The recorded mode advances before the emit and connection checks, so a change made while
        // disconnected still counts as signalled, and later transitions compare against it.
        lock (Lock) { prior = _lastSignalled; _lastSignalled = mode; }
        Plan plan = PlanFor(prior, mode);
        if (!EmitOnWire) return;
        // While disconnected, both the frame and the re-report are dropped; on reconnect only Off
        // is resent.
        if (!client.IsConnected) return;
        try
        {
            if (plan.SendFrame)
                await client.SendJsonAsync(Frame(mode));
            // After the mode frame, so the server already knows the new mode when the re-report arrives.
            if (plan.ReReportDocument)
                reReportDocument();
        }
        catch (Exception e)
        {
            // A re-report that throws also ends up here and is logged under the same frame
            // message.
            Trace.TraceWarning($"[ModeSignal] mode_changed({WriteGate.WireName(mode)}) not sent: {e.Message}");
        }
    }

    /// <summary>
    /// On every connect, tells the server when the plugin is running in Off mode.
    /// </summary>
    private static async Task OnConnectedAsync(PluginWebSocketClient client)
    {
        // Only the Off case; other modes are reported through OnModeChangedAsync.
        if (!EmitOnWire || WriteGate.Current() != WriteMode.Off) return;
        // A failed send is only traced and is not retried.
        try { await client.SendJsonAsync(Frame(WriteMode.Off)); }
        catch (Exception e)
        {
            Trace.TraceWarning($"[ModeSignal] mode_changed(off) after auth not sent: {e.Message}");
        }
    }
}
