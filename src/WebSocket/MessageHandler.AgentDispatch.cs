/*
 * Handles one agent frame relayed over the WebSocket, from parsing to the single reply sent back
 * on the same client. The frame passes four gates in a fixed order: parse, principal check,
 * agent-Off policy, then a write-gate claim followed by the Read-only policy. `create_batch` and
 * `set_compound_structure` are handed to their own processors. Any other action runs through the
 * pipe dispatcher with ambient relay slots set, and the reply is sorted into refused, failed or
 * done. Those slots are shared with the dispatcher and are set just before dispatch and cleared in
 * `finally`, so early returns leave nothing to undo.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dralelor.RevitPlugin.Models;
using Revit.Async;

namespace Dralelor.RevitPlugin.WebSocket;

public partial class MessageHandler
{
    /// <summary>
    /// Agent access through the relay: the shared <see cref="AgentDispatchCommand"/> contract. The
    /// relay carries the exact frame an agent harness would send over the local pipe; this runs it
    /// through the same <see cref="LocalPipe.PipeDispatcher"/> the local tools use, so every tool is
    /// reachable remotely without duplicating the dispatcher.
    ///
    /// The frame is refused when its principal is not the user this socket authenticated as, when
    /// agent access is Off, or when Read-only does not allow the action. Batches and compound
    /// structure edits take their own write paths; everything else is answered with the
    /// dispatcher's outcome: refused, failed or done.
    /// </summary>
    private async Task ProcessAgentDispatchAsync(string json, string requestId)
    {
        // Every reply below goes through this one client, and each carries `requestId` so the
        // relay can match the answer to its envelope.
        PluginWebSocketClient client = PluginWebSocketClient.Instance;

        AgentDispatchCommand command;
        try
        {
            // A payload of literal JSON `null` deserializes to a null command without throwing, so
            // that case is caught by the null check further down rather than here.
            command = JsonSerializer.Deserialize<AgentDispatchCommand>(json, JsonOptions);
        }
        catch (JsonException ex)
        {
            Trace.TraceError("[MessageHandler] agent_dispatch parse error: " + ex.Message);
            // Malformed JSON is answered as a query error rather than a refusal, because no policy
            // has been consulted yet.
            await client.SendJsonAsync(new QueryErrorResponse(requestId, Error: "malformed agent_dispatch frame"));
            return;
        }

        if (command?.Payload == null)
        {
            await client.SendJsonAsync(new QueryErrorResponse(requestId, Error: "agent_dispatch: missing payload"));
            return;
        }

        // An empty or missing principal is refused even when the socket's user is also empty, and
        // the comparison is ordinal, so "Ann" and "ann" do not match.
        string principalUserId = command.Principal?.UserId;
        string connectedUserId = client.ConnectedUserId;
        if (string.IsNullOrEmpty(principalUserId) || !string.Equals(principalUserId, connectedUserId, StringComparison.Ordinal))
        {
            Trace.TraceWarning("[MessageHandler] Refusing agent_dispatch " + requestId + " — principal does not match this socket's authenticated user.");
            Logging.PluginLogger.LogEvent("agent_dispatch_refused", new[] { ("error", "principal_mismatch") }, null, true, false, true);
            await client.SendJsonAsync(new RefusedResponse(requestId, "principal_mismatch", "result", "refused"));
            return;
        }

        // The label falls back to "relay" when the helper yields null; it names the caller in
        // logs, the gate claim and the downstream processors.
        string caller = FirstNonEmpty(new[] { command.CallerLabel, command.HarnessSession }) ?? "relay";
        // A missing `action` becomes "", which still passes through the policy checks below with
        // that empty name.
        string innerAction = command.Payload["action"]?.GetValue<string>() ?? "";
        Trace.TraceInformation($"[MessageHandler] agent_dispatch {requestId}: inner='{innerAction}', caller='{caller}'");
        Logging.PluginLogger.LogEvent(AgentDispatchAction, new[]
        {
            ("inner_action", innerAction),
            ("caller_label", caller),
            ("pairing_id", command.PairingId ?? "-"),
            ("idempotency_key", command.IdempotencyKey ?? "-"),
        }, null, true, false, true);

        // The Off check runs before the gate is claimed, so a frame refused here never arms the
        // write gate.
        if (LocalPipe.AgentOffPolicy.Refuses(LocalPipe.WriteGate.Current(), innerAction))
        {
            Trace.TraceWarning($"[MessageHandler] Refusing agent_dispatch {requestId} ('{innerAction}') — agent access is Off.");
            Logging.PluginLogger.LogEvent("agent_dispatch_refused", new[] { ("error", "agent_off") }, null, true, false, true);
            await client.SendJsonAsync(new RefusedResponse(requestId, "agent_off", "result", "refused"));
            return;
        }

        // The Read-only check below reads `WriteGate.Current()` again after this call, so it
        // judges the state left by this claim rather than the state seen by the Off check.
        LocalPipe.WriteGate.ClaimArmAndWaitGrantForRelay(command.PairingId, caller);

        if (LocalPipe.ReadOnlyPolicy.RefusesRelayed(LocalPipe.WriteGate.Current(), innerAction))
        {
            Trace.TraceWarning($"[MessageHandler] Refusing agent_dispatch {requestId} ('{innerAction}') — Read-only answers reads only.");
            Logging.PluginLogger.LogEvent("agent_dispatch_refused", new[] { ("error", "read_only") }, null, true, false, true);
            await client.SendJsonAsync(new RefusedResponse(requestId, "read_only", "result", "refused"));
            return;
        }

        if (innerAction == "create_batch")
        {
            // On failure the deserializer's error text is appended to the reply, so the agent sees
            // why its batch payload was rejected.
            BatchCommand batch = TryDeserializePayload<BatchCommand>(command.Payload, out string batchError);
            if (batch == null)
            {
                await client.SendJsonAsync(new QueryErrorResponse(requestId, Error: "agent_dispatch: bad create_batch payload — " + batchError));
                return;
            }
            // The envelope's `requestId` overwrites any id inside the payload, so the batch
            // processor's replies correlate with this relay request.
            batch.RequestId = requestId;
            await ProcessBatchAsync(batch, caller, true, command.PairingId);
            return;
        }

        if (innerAction == "set_compound_structure")
        {
            SetCompoundStructureCommand compound = TryDeserializePayload<SetCompoundStructureCommand>(command.Payload, out string compoundError);
            if (compound == null)
            {
                await client.SendJsonAsync(new QueryErrorResponse(requestId, Error: "agent_dispatch: bad set_compound_structure payload — " + compoundError));
                return;
            }
            // As with batches, the inner id is replaced by the envelope id before the compound
            // edit is processed with the pairing id.
            compound.RequestId = requestId;
            await ProcessSetCompoundStructureAsync(compound, caller, true, command.PairingId);
            return;
        }

        // These ambient slots are how the dispatcher learns it is serving a relayed call. They
        // must be set before `DispatchAsync`, and the `finally` block clears each one.
        LocalPipe.PipeConnections.CurrentRelayCaller.Value = caller;
        LocalPipe.PipeConnections.CurrentRelayEnvelopeId.Value = requestId;
        var answering = new LocalPipe.AnsweringDocumentRecorder();
        LocalPipe.AnsweringDocument.Current.Value = answering;
        // Confirmation announcements raised during dispatch are sent straight out on this socket,
        // tagged with this request's id.
        LocalPipe.ConfirmAnnouncement.Current.Value = new LocalPipe.ConfirmAnnouncementSink(
            requestId, frame => client.SendJsonAsync<object>(frame));
        // For example, pairing id "p7" gives the identity "relay:p7"; a frame with no pairing id
        // runs with a null relay identity.
        LocalPipe.PipeConnections.CurrentRelayIdentity.Value = string.IsNullOrEmpty(command.PairingId) ? null : "relay:" + command.PairingId;
        LocalPipe.RelayCallersSeen.Note(command.PairingId, caller);

        try
        {
            // The payload is re-serialized to the same text a local pipe client would send, so the
            // dispatcher cannot tell the two apart.
            string replyJson = await LocalPipe.PipeDispatcher.DispatchAsync(command.Payload.ToJsonString());
            LocalPipe.WriteGateReply reply = LocalPipe.WriteGateReply.Read(replyJson);
            // A refusal code carried in the parsed reply wins; otherwise the raw reply JSON is
            // searched for a pipe-level refusal code.
            string refusalCode = reply.RelayRefusalCode() ?? LocalPipe.WriteGateReply.PipeRefusalCode(replyJson);

            if (refusalCode != null)
            {
                Trace.TraceWarning("[MessageHandler] agent_dispatch " + requestId + " not applied: " + refusalCode);

                // Each extractor is given the refusal code and returns the detail fields relevant
                // to it, which feed the positional constructor below.
                var unit = LocalPipe.WriteGateReply.PipeRefusalDetail(replyJson, refusalCode);
                var owned = LocalPipe.WriteGateReply.PipeOwnedDetail(replyJson, refusalCode);
                var shape = LocalPipe.WriteGateReply.PipeShapeDetail(replyJson, refusalCode);
                var parameter = LocalPipe.WriteGateReply.PipeParameterDetail(replyJson, refusalCode);
                var family = LocalPipe.WriteGateReply.PipeFamilyDetail(replyJson, refusalCode);
                var category = LocalPipe.WriteGateReply.PipeCategoryDetail(replyJson, refusalCode);
                var type = LocalPipe.WriteGateReply.PipeTypeDetail(replyJson, refusalCode);
                var document = LocalPipe.WriteGateReply.PipeDocumentDetail(replyJson, refusalCode);
                var unreadable = LocalPipe.WriteGateReply.PipeUnreadableDetail(replyJson, refusalCode);
                var artifact = LocalPipe.WriteGateReply.PipeArtifactDetail(replyJson, refusalCode);
                var stale = LocalPipe.WriteGateReply.PipeStaleDetail(replyJson, refusalCode);
                var scopeRadius = LocalPipe.WriteGateReply.PipeScopeRadiusDetail(replyJson, refusalCode);

                // These four values are filled only for their own code. For example,
                // `family_unreadable` sets `familyLoadable` to false, while every other code
                // leaves it null.
                bool? familyLoadable = refusalCode == "family_unreadable" ? false : (bool?)null;
                ActiveDesignOptionWire activeDesignOption = refusalCode == "active_design_option" ? reply.ActiveDesignOption : null;
                string budgetLimit = refusalCode == "autonomous_limit_reached" ? reply.BudgetLimit : null;
                string why = refusalCode == "autonomous_needs_person" ? reply.Why : null;

                // The arguments are positional and must follow the RefusedResponse parameter order
                // exactly. Reason takes the first non-null of shape, family, unreadable and scopeRadius,
                // and the path falls back from family to unreadable.
                await client.SendJsonAsync(new RefusedResponse(
                    requestId, refusalCode, "result", "refused",
                    artifact.LimitBytes, null, reply.ConfirmReasonCode, reply.ConfirmReason,
                    owned.HostId, owned.SharedWith, null,
                    shape.NotOursIds, shape.ExistingBimElementIds, shape.ExistingTruncated,
                    unit.Parameter, unit.SpecTypeId, unit.Unit, unit.ValidUnits,
                    type.TypeToken, type.ValidTypes,
                    owned.OwnedCount, owned.ForeignCount, owned.DuplicateCount, unit.CandidateCount,
                    shape.Reason ?? family.Reason ?? unreadable.Reason ?? scopeRadius.Reason,
                    owned.Hosts, null, null, owned.ConfirmedNotOwned, null, null,
                    parameter.Name, parameter.ExistingKind, parameter.ExistingId, parameter.Guid, parameter.Mismatch,
                    family.Arg, family.Available, family.Path ?? unreadable.Path, parameter.DefinitionName,
                    document.ExpectedDocumentKey, document.ResolvedDocumentKey, document.ResolvedTitle, document.ExpectedTitle,
                    unreadable.Family, unreadable.Message, familyLoadable,
                    artifact.RelayStatus, artifact.RelayError,
                    stale.ExpectedTotal, stale.ActualTotal, stale.DigestMatches,
                    scopeRadius.Scope, scopeRadius.MismatchedIds, scopeRadius.MismatchedTruncated, scopeRadius.MaxRadiusFt,
                    category.Category, category.ValidCategories, category.AcceptsBuiltInCategory,
                    family.RootIndex,
                    null, null, null, null, null, null, null, null, null, null, null,
                    null, null, null, null, null, null, null, null, null, null, null,
                    null, null, null, null, null, null, null, null, null, null, null,
                    null, null, null, null, null, null, null, null, null, null, null,
                    null, null, null, null, null, null, null, null, null, null, null,
                    null, null, null, null, null, null, null, null, null, null, null,
                    null, null, null, null, null, null, null, null, null, null, null,
                    null, null, null, null, null, null, null, null, null, null, null,
                    activeDesignOption, budgetLimit, why));
                // A refusal ends the request here, so the failure and done replies are never sent
                // for it.
                return;
            }

            // A failure code means the action was attempted but did not hold, which is distinct
            // from being refused before it ran.
            string failureCode = reply.RelayFailureCode();
            if (failureCode != null)
            {
                Trace.TraceWarning("[MessageHandler] agent_dispatch " + requestId + " was attempted and did not hold: " + failureCode);
                // The full dispatcher reply goes back through `SafeParse`, together with the
                // identity the answering recorder captured during dispatch.
                await client.SendJsonAsync(new AgentDispatchResponse(
                    requestId, SafeParse(replyJson), "result", "failed", AgentDispatchAction, null, answering.Identity, failureCode));
                return;
            }

            // With neither a refusal nor a failure code, the reply is reported as done, and the
            // failure code is left null.
            await client.SendJsonAsync(new AgentDispatchResponse(
                requestId, SafeParse(replyJson), "result", "done", AgentDispatchAction, null, answering.Identity, null));
        }
        finally
        {
            // Clearing runs whether dispatch returns or throws, so a later frame on this path does
            // not inherit this caller, identity, envelope id, recorder or confirmation sink.
            LocalPipe.PipeConnections.CurrentRelayCaller.Value = null;
            LocalPipe.PipeConnections.CurrentRelayIdentity.Value = null;
            LocalPipe.PipeConnections.CurrentRelayEnvelopeId.Value = null;
            LocalPipe.AnsweringDocument.Current.Value = null;
            LocalPipe.ConfirmAnnouncement.Current.Value = null;
        }
    }
}
