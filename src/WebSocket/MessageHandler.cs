using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.Json;
using System.Threading.Tasks;
using Dralelor.RevitPlugin.Logging;
using Dralelor.RevitPlugin.Models;
using Dralelor.RevitPlugin.Support;
using Dralelor.RevitPlugin.Transport;
using Dralelor.RevitPlugin.Update;

namespace Dralelor.RevitPlugin.WebSocket
{
    public partial class MessageHandler
    {
        public event Action<int, int, string>? OnProgress;

        /// <summary>
        /// Clear the cross-frame deduplicator and the cancel registry. Wire this to
        /// <c>PluginWebSocketClient.OnReconnected</c> in the app bootstrap so
        /// every fresh logical session (first connect, and each app re-pair) starts with a
        /// clean slate. The dedup guard is defense-in-depth against the fan-out
        /// dispatch race; resetting on session boundary keeps it from silently
        /// dropping requests on recycled GUIDs within a long-lived plugin
        /// process.
        /// </summary>
        public void OnSessionEnded()
        {
            // Takes no gate, so it can run while a frame is being handled under _messageGate.
            _deduplicator.Reset();
            _cancels.Reset();
        }

        /// <summary>
        /// The agent dispatch action. Kept as a constant so the write-gate check and the
        /// payload-action detection agree on the name.
        /// </summary>
        internal const string AgentDispatchAction = "agent_dispatch";

        /// <summary>
        /// The relay's per-frame arrival stamp context (batch timing plumbing). A frame's
        /// durable record — <c>dispatched_at</c> in the metrics and the <c>timings</c> event — must carry
        /// when THIS frame reached the host, not command completion. Held only while
        /// <see cref="HandleMessage"/> processes a frame; <c>null</c> for callers that enter
        /// <see cref="HandleMessageCore"/> directly.
        /// </summary>
        private FrameArrival? _arrival;

        /// <summary>
        /// Handle a single inbound JSON message from the desktop. Acquires the per-handler message gate so two
        /// near-simultaneous command frames (delivered through fan-out, when the relay forwards the same command
        /// to more than one model) are processed one at a time — see <see cref="_messageGate"/>. The gate is
        /// uncontended when frames don't overlap, so single-document hosts keep their straight-through latency.
        /// </summary>
        public async Task HandleMessage(string json)
        {
            // Stamped at receive-pump arrival, BEFORE the gate: a frame queued behind a concurrent one
            // must keep its true arrival time in dispatched_at/transitMs (superseded-frame exactness).
            var recvUtc = DateTime.UtcNow;
            // Ingress slot ①: origin → gate acquire (async dispatch + queue wait) — plus
            // the post-acquire registry transition (a few µs).
            var recvTimestamp = BatchTiming.Now();

            // Parsed here, outside the gate, only to route cancels and register the id.
            // HandleMessageCore parses the same text again under the gate. A malformed frame gives
            // (null, null) and still queues on the gate, to be logged and dropped there.
            var (peekedAction, envelopeRequestId) = PeekEnvelope(json);

            // agent_cancel is answered OVER THIS SAME HANDLER but does
            // none of the command frames' work. Three reasons it bypasses the gate and every
            // payload guard (the update gate, the unpaired policy, the write-gate refusal branch):
            //   1. Liveness. A cancel from the MCP server must get through a host that
            //      is busy. Awaiting _messageGate instead would queue it behind the very command
            //      it targets; the cancel must be answered while siblings run.
            //   2. Purity. Zero Revit touch — the gate exists only to serialise
            //      command frames against the Revit thread, and a cancel gains nothing
            //      by waiting for a batch boundary.
            //   3. Correctness. The registry outcome is the host's answer, and a bypass can never
            //      be a WRITE because the only work is flipping a cancel bit on a registered
            //      entry and answering.
            if (peekedAction == "agent_cancel")
            {
                // No _arrival is set on this path. The cancel holds no gate, so writing the shared
                // field here could overwrite the stamp of a frame that is being handled.
                await AnswerCancelAsync(envelopeRequestId);
                return;
            }

            // Register the in-flight command BEFORE queueing on the gate:
            // the cancel must be able to find a frame that sits in the gate
            // queue, otherwise a cancel racing its own command resolves not_found while the
            // command commits.
            _cancels.Received(envelopeRequestId ?? "");
            await _messageGate.WaitAsync();
            try
            {
                // A command cancelled while still queued is dropped here, before any work starts.
                if (!_cancels.TryStart(envelopeRequestId))
                {
                    Trace.TraceInformation(
                        $"[MessageHandler] evt=agent_cancel_dropped requestId={envelopeRequestId}: "
                        + "cancelled before it started");
                    // Returning here still runs the finally below, so the gate is released.
                    // _arrival is still null at this point.
                    return;
                }
                // Arrival anchor: the programme-clock (Stopwatch) timestamps and the measured
                // gate wait travel with the frame while it is handled.
                _arrival = new FrameArrival(recvUtc, recvTimestamp,
                    json, (long)Math.Round(BatchTiming.MsBetween(recvTimestamp, BatchTiming.Now())));
                await HandleMessageCore(json);
            }
            finally
            {
                // _arrival is one field shared by every frame. It is only valid because the gate
                // admits one frame at a time. It is cleared before Release so the next frame can
                // never observe this frame's arrival.
                _arrival = null;
                // Released in finally so a throw out of HandleMessageCore cannot leave later
                // frames waiting on the gate forever.
                _messageGate.Release();
            }
        }

        /// <summary>
        /// Lean routing peek: the envelope's action and request id — nothing else. Fan-out
        /// contract: the host never interprets a relayed
        /// command envelope to decide what it means or where it goes; it executes and
        /// answers. Missing fields or invalid JSON yield nulls.
        /// </summary>
        private static (string? action, string? requestId) PeekEnvelope(string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // The ValueKind checks matter here. TryGetProperty throws
                // InvalidOperationException on a non-object root such as an array, and GetString
                // throws on a number. Only JsonException is caught, so without the checks a frame
                // like [1] would escape this method. A numeric requestId such as 42 reads as null.
                var action = root.ValueKind == JsonValueKind.Object
                    && root.TryGetProperty("action", out var a)
                    && a.ValueKind == JsonValueKind.String
                    ? a.GetString()
                    : null;
                var requestId = root.ValueKind == JsonValueKind.Object
                    && root.TryGetProperty("requestId", out var r)
                    && r.ValueKind == JsonValueKind.String
                    ? r.GetString()
                    : null;
                return (action, requestId);
            }
            catch (JsonException)
            {
                return (null, null);
            }
        }

        /// <summary>
        /// Answers an inbound <c>agent_cancel</c> with a snake_case
        /// <c>cancel_result</c> echoing the TARGET request's id at the envelope. The verdict
        /// is the host's alone — the MCP server mirrors it without guessing. Reached only
        /// through the bypass in <see cref="HandleMessage"/>, which keeps this off the command
        /// gate and out of every payload guard.
        /// </summary>
        private async Task AnswerCancelAsync(string? targetRequestId)
        {
            if (string.IsNullOrEmpty(targetRequestId))
            {
                // No target id → nothing to name in the verdict. Dropped loudly: a cancel the
                // host cannot attribute is not an answerable frame.
                Trace.TraceWarning(
                    "[MessageHandler] agent_cancel without a requestId: dropped (nothing to name)");
                return;
            }

            // The registry is changed before the reply is attempted. A failed send below therefore
            // leaves the outcome applied; only the verdict is lost on the wire.
            var outcome = _cancels.Cancel(targetRequestId);
            Trace.TraceInformation(
                $"[MessageHandler] evt=agent_cancel requestId={targetRequestId} "
                + $"outcome={CancelRegistry.Wire(outcome)}");

            var result = new CancelResultResponse(targetRequestId, CancelRegistry.Wire(outcome));
            try
            {
                await PluginWebSocketClient.Instance.SendJsonAsync(result);
            }
            catch (Exception ex)
            {
                Trace.TraceError(
                    $"[MessageHandler] Failed to send cancel_result for {targetRequestId}: {ex.Message}");
            }
        }

        private async Task HandleMessageCore(string json)
        {
            string? action = null;
            string? requestId = null;
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // Unlike PeekEnvelope, there are no kind checks. A non-object root or a numeric
                // action throws InvalidOperationException, which the catch below logs as a parse
                // failure, and the frame gets no reply. A JSON null action reads as null and falls
                // to the no-action branch.
                if (root.TryGetProperty("action", out var actionEl)) action = actionEl.GetString();
                if (root.TryGetProperty("requestId", out var reqEl)) requestId = reqEl.GetString();
            }
            catch (Exception ex)
            {
                Trace.TraceError($"[MessageHandler] Failed to parse envelope: {ex.Message}");
                return;
            }

            if (action == null)
            {
                Trace.TraceWarning($"[MessageHandler] Unhandled message (no action field)");
                return;
            }

            // Capability handshake — pure metadata, no Revit state, no pipe work. Answered
            // BEFORE the mandatory-update refusal below: the answer tells the app whether to offer
            // payload work, i.e. the refusal decision's own input, so it cannot itself be refused.
            if (action == "get_capabilities")
            {
                // A missing requestId is answered with an empty id.
                await SendCapabilitiesAsync(requestId ?? "");
                return;
            }

            var plugin = PluginWebSocketClient.Instance;

            // Mandatory plugin-update gate: refuse every payload command while a
            // mandatory update awaits install — runs BEFORE the write-mode branch so it takes
            // precedence.
            var isPayloadAction = IsPayloadAction(action);
            // The guards run in a fixed order: update, write mode, pairing, Melnetro, principal,
            // then dedup. A frame that fails several is answered only by the first. For example,
            // create_batch with an update pending and writes locked gets update_required and never
            // read_only_mode. Only payload actions are refused here; other actions pass on to the
            // later gates even while an update is pending.
            if (isPayloadAction && !VersionGate.ShouldExecuteCommands(plugin.ActiveUpdateSeverity))
            {
                Trace.TraceWarning(
                    $"[MessageHandler] Refusing {action} {requestId ?? "(no id)"} — mandatory plugin "
                    + "update required; payload work is paused until the user updates.");
                try
                {
                    var refusal = new UpdateRequiredResponse(
                        requestId ?? "",
                        Status: "update_required",
                        Type: "update_required",
                        LatestVersion: plugin.LatestUpdateVersion,
                        UpdateUrl: plugin.UpdateUrl);
                    await plugin.SendJsonAsync(refusal);
                }
                catch (Exception ex)
                {
                    Trace.TraceError($"[MessageHandler] Failed to send update_required refusal: {ex.Message}");
                }
                return;
            }

            // Write-mode gate, evaluated per command at dispatch — a mode change
            // shows on the very next frame.
            var writeMode = LocalPipe.WriteGate.Current();
            // agent_dispatch is exempt from this refusal even if MutatingActions lists it. The
            // mode is read once above and used for both the check and the log line, so the two
            // cannot disagree within a frame.
            if (action != AgentDispatchAction
                && MutatingActions.Contains(action)
                && LocalPipe.WriteGate.WritesLocked(writeMode))
            {
                Trace.TraceWarning(
                    $"[MessageHandler] Refusing {action} {requestId ?? "(no id)"} — agent write mode is "
                    + $"{LocalPipe.WriteGate.WireName(writeMode)} (set in the Revit ribbon). Writes are blocked "
                    + "across every surface.");
                try
                {
                    // The reply must match the caller's expected shape or it drops on the floor
                    // (a batch awaits a batch-shaped answer and only exits through its timeout).
                    if (action == "create_batch")
                    {
                        await plugin.SendJsonAsync(new BatchAbortedResponse(
                            requestId ?? "", "batch_aborted", "read_only_mode", 0, new List<string>()));
                    }
                    else
                    {
                        await plugin.SendJsonAsync(new QueryRefusedResponse(
                            requestId ?? "", "query_refused", "read_only_mode"));
                    }
                }
                catch (Exception ex)
                {
                    Trace.TraceError($"[MessageHandler] Failed to send read-only refusal: {ex.Message}");
                }
                return;
            }

            // Unpaired dispatch policy: an unpaired host accepts a payload command only
            // when the policy allows that action. Non-payload actions are not refused here.
            if (isPayloadAction
                && string.IsNullOrEmpty(plugin.CurrentProjectId)
                && !UnpairedDispatchPolicy.Allows(action))
            {
                // An empty CurrentProjectId counts as unpaired, the same as null.
                Trace.TraceWarning(UnpairedDispatchPolicy.RefusalLogLine(action, requestId));
                try
                {
                    if (action == "create_batch")
                    {
                        await plugin.SendJsonAsync(new BatchAbortedResponse(
                            requestId ?? "", "batch_aborted", "no_active_project_pairing",
                            0, new List<string>()));
                    }
                    else
                    {
                        await plugin.SendJsonAsync(new QueryRefusedResponse(
                            requestId ?? "", "query_refused", "no_active_project_pairing"));
                    }
                }
                catch (Exception ex)
                {
                    Trace.TraceError($"[MessageHandler] Failed to send refusal: {ex.Message}");
                }
                return;
            }

            // Melnetro module gate: melnetro actions run only when the app's grant
            // (MelnetroEnabled, carried on the authenticated session) allows them.
            if (MelnetroGate.IsMelnetroAction(action)
                && !MelnetroGate.ShouldExecute(plugin.MelnetroEnabled))
            {
                Trace.TraceWarning(
                    $"[MessageHandler] Refusing {action} {requestId ?? "(no id)"} — " +
                    "the Melnetro module is not enabled for this organization.");
                PluginLogger.LogEvent("melnetro_refused",
                    new[] { ("action", action) });
                try
                {
                    await plugin.SendJsonAsync(new MelnetroRefusedResponse(
                        RequestId: requestId ?? "",
                        Type: "melnetro_refused",
                        Status: "melnetro_not_enabled",
                        Reason: "The Melnetro module is not enabled for this organization."));
                }
                catch (Exception ex)
                {
                    Trace.TraceError($"[MessageHandler] Failed to send melnetro refusal: {ex.Message}");
                }
                return;
            }

            // Agent dispatch guards: the relayed principal must name the very user
            // this host authenticated. Checked BEFORE the dedup below: a duplicate from a
            // re-authenticated socket must not be swallowed and answered by a stale claim.
            if (action == AgentDispatchAction)
            {
                var envelopePrincipalUserId = TryReadPrincipalUserId(json);
                var authenticatedUserId = plugin.ConnectedUserId;
                // Ordinal comparison, so a case difference is refused: "User1" against "user1"
                // fails. Two empty ids are also refused, because either side being empty refuses
                // before any comparison is made.
                if (string.IsNullOrEmpty(authenticatedUserId)
                    || string.IsNullOrEmpty(envelopePrincipalUserId)
                    || !string.Equals(envelopePrincipalUserId, authenticatedUserId,
                        StringComparison.Ordinal))
                {
                    Trace.TraceWarning(
                        $"[MessageHandler] Refusing {action} {requestId ?? "(no id)"} — the relayed " +
                        "principal is not this socket's authenticated user.");
                    PluginLogger.LogEvent("agent_dispatch_refused",
                        new[] { ("error", "principal_mismatch") });
                    try
                    {
                        await plugin.SendJsonAsync(new RefusedResponse(
                            requestId ?? "", "principal_mismatch"));
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceError($"[MessageHandler] Failed to send principal refusal: {ex.Message}");
                    }
                    return;
                }
            }

            // Fan-out guard, kept local: a relay-side double send must not execute twice.
            if (!_deduplicator.TryBeginFrame(action, json, requestId))
            {
                // Only frames that cleared every refusal above reach TryBeginFrame. A refused
                // frame is never recorded as begun here.
                Trace.TraceWarning($"[MessageHandler] Duplicate {action} {requestId} — already executed, dropping");
                PluginLogger.LogEvent("duplicate_frame_suppressed",
                    new[] { ("action", action), ("transport", plugin.ActiveTransportName ?? "?") });
                return;
            }

            try
            {
                if (action == "create_batch")
                {
                    var batch = JsonSerializer.Deserialize<BatchCommand>(json, JsonOptions);
                    if (batch != null)
                        await ProcessBatchAsync(batch, "workspaces", false);
                }
                else if (action == "create_levels")
                {
                    var cmd = JsonSerializer.Deserialize<QueryCommand>(json, JsonOptions);
                    if (cmd != null) await ProcessCreateLevelsAsync(cmd);
                }
                else if (action == "update_level")
                {
                    var cmd = JsonSerializer.Deserialize<QueryCommand>(json, JsonOptions);
                    if (cmd != null) await ProcessUpdateLevelsAsync(cmd);
                }
                else if (action == "create_grids")
                {
                    var cmd = JsonSerializer.Deserialize<QueryCommand>(json, JsonOptions);
                    if (cmd != null) await ProcessCreateGridsAsync(cmd);
                }
                else if (action == "create_cxr_column_host")
                {
                    var cmd = JsonSerializer.Deserialize<CreateCxrColumnHostCommand>(json, JsonOptions);
                    if (cmd != null) await ProcessCreateCxrColumnHostAsync(cmd);
                }
                else if (action == "bake_cxr_reinforcement")
                {
                    var cmd = JsonSerializer.Deserialize<BakeCxrReinforcementCommand>(json, JsonOptions);
                    if (cmd != null) await ProcessBakeCxrReinforcementAsync(cmd);
                }
                else if (action == "author_melnetro")
                {
                    await DispatchMelnetroAsync<AuthorMelnetroCommand>(json, action, requestId, ProcessAuthorMelnetroAsync);
                }
                else if (action == "readback_melnetro")
                {
                    await DispatchMelnetroAsync<ReadBackMelnetroCommand>(json, action, requestId, ProcessReadBackMelnetroAsync);
                }
                else if (action == "duplicate_type" || action == "load_family" || action == "set_parameters")
                {
                    // Door A1 agent-surface actions ride the generic query envelope; their handlers
                    // deserialize their own param shapes from it.
                    var cmd = JsonSerializer.Deserialize<QueryCommand>(json, JsonOptions);
                    if (cmd != null) await ProcessDoorAQueryWriteAsync(cmd);
                }
                else if (PayloadQueryActions.Contains(action))
                {
                    var query = JsonSerializer.Deserialize<QueryCommand>(json, JsonOptions);
                    if (query != null) await ProcessQueryAsync(query);
                }
                else if (action == "set_compound_structure")
                {
                    var cmd = JsonSerializer.Deserialize<SetCompoundStructureCommand>(json, JsonOptions);
                    if (cmd != null) await ProcessSetCompoundStructureAsync(cmd, "workspaces", false);
                }
                else if (action == AgentDispatchAction)
                {
                    // Agent toolkit v1 dispatch door.
                    await ProcessAgentDispatchAsync(json, requestId ?? "");
                }
                else
                {
                    Trace.TraceWarning($"[MessageHandler] Unknown action: {action}");
                    PluginLogger.LogEvent("action_refused",
                        new[] { ("error", "unknown_action"), ("action", action) });
                    // This send has no try of its own. A failed send falls to the generic catch
                    // below and is logged as an error handling the action.
                    await plugin.SendJsonAsync(new RefusedResponse(
                        requestId ?? "", "unknown_action"));
                }
            }
            catch (JsonException ex)
            {
                // Deserialize shape errors land here. Like every failure in this block, no reply
                // is sent to the desktop, and TryBeginFrame has already run for the frame.
                Trace.TraceError($"[MessageHandler] JSON parse error: {ex.Message}");
            }
            catch (Exception ex)
            {
                Trace.TraceError($"[MessageHandler] Error handling {action}: {ex.Message}");
            }
        }

        /// <summary>
        /// True for the batch actions: create_batch and set_compound_structure.
        /// </summary>
        internal static bool IsRelayBatchAction(string? action)
            => action is "create_batch" or "set_compound_structure";

        /// <summary>
        /// True for an action that does project work on the host: the batch actions, agent dispatch
        /// and the payload queries.
        /// </summary>
        internal static bool IsPayloadAction(string? action)
            => IsRelayBatchAction(action) || action == AgentDispatchAction
               || PayloadQueryActions.Contains(action!);
    }
}
