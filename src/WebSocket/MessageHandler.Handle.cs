/*
 * Takes one JSON text from the plugin client, reads its "type" and awaits the matching handler
 * with the parsed root element. Most types pass straight to a Handle… method.
 * set_compound_structure is unpacked here: it passes the parsed command, the relay flag, caller
 * label and pairing id on. Any exception raised while parsing or handling, including malformed
 * JSON, is turned into a handler_error frame sent back on the same client.
 */
using System.Text.Json;
using Dralelor.RevitPlugin.Revit;

namespace Dralelor.RevitPlugin.WebSocket;

public partial class MessageHandler
{
    public async Task Handle(PluginWebSocketClient client, string json)
    {
        try
        {
            // The document is disposed when Handle returns, and JsonElement values taken from it
            // become unusable then. So each handler is awaited inside this scope and must not keep
            // the root element for use after its task completes.
            using var document = JsonDocument.Parse(json);
            // A "type" that is a JSON string or null works here; any other kind, such as a number,
            // makes GetString throw and ends in handler_error.
            var type = document.RootElement.TryGetProperty("type", out var t) ? t.GetString() : null;

            // There is no default branch, so a missing or unknown type sends no reply at all.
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

                    // Only a string value is taken; a number, null or any other kind gives a null
                    // pairing id instead of throwing.
                    var pairingId = document.RootElement.TryGetProperty("pairingId",
                        out var p) && p.ValueKind == JsonValueKind.String
                        ? p.GetString()
                        : null;
                    await ProcessSetCompoundStructureAsync(cmd, callerLabel, relayed, pairingId);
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
                // Only the exception message is sent, not its type or stack.
                await client.SendJsonAsync(new { type = "handler_error", message = e.Message });
            }
            catch { /* the socket may already be gone */ }
        }
    }
}
