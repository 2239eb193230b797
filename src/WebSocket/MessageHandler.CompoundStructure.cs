using System.Collections.Concurrent;
using System.Text.Json;
using Autodesk.Revit.DB;
using Dralelor.RevitPlugin.LocalPipe;
using Dralelor.RevitPlugin.Models;
using Dralelor.RevitPlugin.Revit;
using Autodesk.Revit.UI;
using Revit.Async;

namespace Dralelor.RevitPlugin.WebSocket;

public partial class MessageHandler
{
    /// <summary>
    /// set_compound_structure: the read-only checks, then one gated, undoable write of the wall
    /// type's layers; the response is sent after the Revit turn.
    /// </summary>
    private async Task ProcessSetCompoundStructureAsync(
        SetCompoundStructureCommand cmd, string callerLabel, bool relayed, string? pairingId = null)
    {
        var client = PluginWebSocketClient.Instance;
        AnsweredFrom? answeredFrom = null;
        bool refusedBeforeGate = false;
        SetCompoundStructureResponse? response = null;
        // The shell counts and structural index as the command carries them; none sent is no
        // shell change.
        var shells = new CompoundStructurePlan.Shells(
            cmd.ExteriorShellCount, cmd.InteriorShellCount, cmd.StructuralMaterialIndex);
        // The refusal paths and the write path all run inside this callback. Each one
        // sets response, and the reply is sent only after the await. The "{}" returned
        // on a refusal is not what the caller receives.
        var gateReply = await RevitTask.RunAsync(app =>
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
            // exception then reaches the caller's catch.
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
                    // SetLayers runs its own transaction.
                    manageTransaction: false,
                    agentCaller: relayed));
            }
            finally
            {
                history?.Dispose();
            }
        });

        // A gate that refused or declined never ran the write; the answer names why.
        await client.SendJsonAsync(response ?? new SetCompoundStructureResponse(
            cmd.RequestId, Error: NotAppliedCode(WriteGateReply.Read(gateReply))));
    }
}
