using System.Collections.Concurrent;
using System.Text.Json;
using Autodesk.Revit.DB;
using Dralelor.RevitPlugin.LocalPipe;
using Dralelor.RevitPlugin.Models;
using Dralelor.RevitPlugin.Revit;
using Autodesk.Revit.UI;

namespace Dralelor.RevitPlugin.WebSocket;

public partial class MessageHandler
{
    public async Task Handle(PluginWebSocketClient client, string json)
    {
        try
        {
            // Malformed JSON throws here and is answered by the catch below.
            using var document = JsonDocument.Parse(json);
            // A missing "type" gives null. Like an unknown type, it matches no case, and nothing
            // is sent back.
            var type = document.RootElement.TryGetProperty("type", out var t) ? t.GetString() : null;

            switch (type)
            {
                case "export_schedule":
                    await HandleExportSchedule(client, document.RootElement);
                    break;

                case "get_warnings":
                    await HandleGetWarnings(client, document.RootElement);
                    break;

                case "repair_link":
                    await HandleRepairLink(client, document.RootElement);
                    break;

                case "dedupe_materials":
                    await HandleDedupeMaterials(client, document.RootElement);
                    break;

                case "dedupe_links":
                    await HandleDedupeLinks(client, document.RootElement);
                    break;

                case "set_element_parameters":
                    await HandleSetElementParameters(client, document.RootElement);
                    break;

                case "prepare_moves":
                    await HandlePrepareMoves(client, document.RootElement);
                    break;

                case "prepare_tags":
                    await HandlePrepareTags(client, document.RootElement);
                    break;

                case "prepare_walls":
                    await HandlePrepareWalls(client, document.RootElement);
                    break;

                case "prepare_floors":
                    await HandlePrepareFloors(client, document.RootElement);
                    break;

                case "commit_move_preview":
                    await HandleCommitMovePreview(client, document.RootElement);
                    break;

                case "cancel_move_preview":
                    await HandleCancelMovePreview(client, document.RootElement);
                    break;

                case "intelligence_check":
                    await HandleIntelligenceCheck(client, document.RootElement);
                    break;

                case "set_compound_structure":
                {
                    var cmd = CompoundStructureService.TryParse(document.RootElement);
                    if (cmd == null)
                    {
                        // No id a reply could be about — nothing to answer.
                        return;
                    }

                    var relayed = RelayClient.IsRelayed(document.RootElement, out var callerLabel);

                    AnsweredFrom? answeredFrom = null;
                    bool refusedBeforeGate = false;
                    SetCompoundStructureResponse? response = null;
                    // Shells are parsed before the call into the app. A parse failure here skips
                    // the model entirely and is answered as handler_error.
                    var shells =
                        CompoundStructurePlan.Shells.FromJson(cmd.Shells);

                    // pairingId counts only when it is a JSON string. Any other kind, or a missing
                    // property, leaves it null.
                    var pairingId = document.RootElement.TryGetProperty("pairingId",
                        out var p) && p.ValueKind == JsonValueKind.String
                        ? p.GetString()
                        : null;
                    // The refusal paths and the write path all run inside this callback. Each one
                    // sets response, and the reply is sent only after the await. The "{}" returned
                    // on a refusal is not what the caller receives.
                    await PipeBridge.Run(app =>
                    {
                        WriteGate.MainWindowHandle = app.MainWindowHandle;
                        // Relay-only: a local caller's confirm notice belongs to
                        // the local model and is not forwarded.
                        ConfirmAnnouncementSink? announcements =
                            relayed
                                ? new ConfirmAnnouncementSink(
                                    cmd.RequestId,
                                    frame => client.SendJsonAsync(frame))
                                : null;
                        // The sink is bound only while this callback runs and is unbound when it
                        // returns. For a local caller the sink is null, so nothing is forwarded.
                        using var announcementScope =
                            ConfirmAnnouncement.Bind(announcements);
                    
                        var doc = app.ActiveUIDocument.Document;
                        answeredFrom = AnsweringDocument.Identify(doc);

                        // The read-only part: may the type be changed, and which walls
                        // hold it. A refusal here is answered to the caller.
                        //
                        // The wall count is taken live from this model's own walls.
                        var gate = CompoundStructurePlan.Classify(
                            doc.GetElement(new ElementId(cmd.WallTypeId))?.Name,
                            CompoundStructureService.CountWallsOfType(doc, cmd.WallTypeId));
                        // All read-only checks come before SingleUndo.Begin and the confirm step,
                        // so a refused request never opens an undo step and never prompts the
                        // user.
                        if (gate.Refusal != null)
                        {
                            refusedBeforeGate = true;
                            response = new SetCompoundStructureResponse(
                                cmd.RequestId,
                                false,
                                "set_compound_structure_result",
                                false,
                                null,
                                null,
                                gate.Refusal);
                            return "{}";
                        }

                        // The shell check runs only when shells were sent, and it is checked
                        // against the number of requested layers.
                        if (shells.Any)
                        {
                            var shellError = CompoundStructurePlan.ShellError(
                                cmd.Layers.Count, shells);
                            if (shellError != null)
                            {
                                refusedBeforeGate = true;
                                response = new SetCompoundStructureResponse(
                                    cmd.RequestId,
                                    false,
                                    "set_compound_structure_result",
                                    false,
                                    null,
                                    null,
                                    shellError);
                                return "{}";
                            }
                        }

                        // Fair with a relayed caller, like the other refusals: a
                        // no-match is named for the caller to correct.
                        
                        var (materials, materialReason) =
                                CompoundStructureService.ResolveMaterials(doc, cmd.Layers);
                        // A null materials result means some layer found no match. materialReason
                        // then names it for the caller.
                        if (materials == null)
                        {
                            refusedBeforeGate = true;
                            response = new SetCompoundStructureResponse(
                                cmd.RequestId,
                                false,
                                "set_compound_structure_result",
                                false,
                                null,
                                null,
                                materialReason);
                            return "{}";
                        }

                        var history = SingleUndo.Begin(
                            doc,
                            "Dralelor: Set Compound Structure");
                        // The finally disposes the undo history even if CommitWrite throws. The
                        // exception then reaches the outer catch and becomes a handler_error
                        // reply.
                        try
                        {
                            
                            return history.Done(WriteGate.CommitWrite(
                                doc, cmd.RequestId,
                                "Change wall structure",
                                // A confirm notice names what is about to happen.
                                $"{cmd.Layers.Count} layers on wall type {cmd.WallTypeId}" +
                                    $"{(relayed ? $" from {callerLabel}" : "")} " +
                                    $"(changes {gate.AffectedCount} wall" +
                                    $"{(gate.AffectedCount == 1 ? "" : "s")})" +
                                    "\n" + $"{MaterialResolutionPlan.Summary(materials, CompoundStructureService.Requests(cmd.Layers))}",
                                "Dralelor: Set Compound Structure",
                                gate.AffectedCount,
                                gate.Kind,
                                () =>
                                {
                                    response = CompoundStructureService.SetLayers(
                                        doc, cmd.WallTypeId, cmd.Layers, cmd.RequestId,
                                        materials, shells);
                                    // "changed" is 1 only for a successful call that altered the
                                    // type. A successful call that left the structure as it was
                                    // reports 0.
                                    return new Dictionary<string, object>
                                    {
                                        ["changed"] = response.Success && !response.Unchanged ? 1 : 0
                                    };
                                },
                                relayCaller: relayed ? callerLabel : null,
                                relayIdentity: relayed && !string.IsNullOrEmpty(pairingId)
                                    ? "relay:" + pairingId
                                    : null,
                                agentCaller: relayed));
                        }
                        finally
                        {
                            history?.Dispose();
                        }
                    });

                    await client.SendJsonAsync(response!);
                    break;
                }
            }
        }
        catch (Exception e)
        {
            // Errors are not swallowed (Dralelor's own rule for this plugin).
            // Answer the door-knocker so it sees, in chat, what failed.
            try
            {
                await client.SendJsonAsync(new { type = "handler_error", message = e.Message });
            }
            catch { /* the socket may already be gone */ }
        }
    }
}
