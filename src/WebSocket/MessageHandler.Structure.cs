/*
 * Handles structural and Melnetro commands. Each handler logs the request, runs its document work
 * on Revit's API context through RevitTask.RunAsync, and sends the result through the shared
 * PluginWebSocketClient instance. If anything throws, the handler sends a query_error carrying the
 * request id and the exception message instead. Both CXR handlers first ensure shared parameters
 * in their own transaction, and a failure there is only logged. They then open a FamilyEnsurer
 * batch so the reply can list the families loaded by that call. Level and grid commands go through
 * ProcessDatumsAsync, and Melnetro frames are deserialized by DispatchMelnetroAsync before their
 * handler runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Dralelor.RevitPlugin.Models;
using Dralelor.RevitPlugin.Revit;
using Dralelor.RevitPlugin.Support;
using Dralelor.RevitPlugin.Transport;
using Dralelor.RevitPlugin.LocalPipe;
using Revit.Async;

namespace Dralelor.RevitPlugin.WebSocket
{
    public partial class MessageHandler
    {
        /// <summary>
        /// A semaphore with a single slot, so at most one caller holds it at a time.
        /// </summary>
        private readonly SemaphoreSlim _messageGate = new SemaphoreSlim(1, 1);
        private readonly CommandDeduplicator _deduplicator = new CommandDeduplicator();
        private readonly CancelRegistry _cancels = new CancelRegistry();

        public MessageHandler() {}

        private static readonly int ProgressInterval = 5;

        /// <summary>
        /// Refers to the catalogue's own set object rather than a copy, so both names see the same
        /// contents.
        /// </summary>
        internal static readonly HashSet<string> PayloadQueryActions = ActionCatalogue.PayloadQueryActions;

        /// <summary>
        /// Same set instance as ActionCatalogue.MutatingActions, not a copy.
        /// </summary>
        internal static readonly HashSet<string> MutatingActions = ActionCatalogue.MutatingActions;

        // Accept the wire form (camelCase) as well as the PascalCase names.
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        /// <summary>
        /// Value-type record holding a raw frame with its arrival time and gate wait. It gets value
        /// equality and a with-copy from the record struct form.
        /// </summary>
        private readonly record struct FrameArrival(
            DateTime Utc,
            long Timestamp,
            string Frame,
            long GateWaitMs
        );

        /// <summary>
        /// create_cxr_column_host: builds the column host and, depending on the command, its
        /// reinforcement. Replies with a CreateCxrColumnHost response whose LoadedFamilies is added
        /// afterwards.
        /// </summary>
        private async Task ProcessCreateCxrColumnHostAsync(CreateCxrColumnHostCommand cmd)
        {
            Trace.TraceInformation(
                $"[MessageHandler] Processing create_cxr_column_host {cmd.RequestId}: " +
                $"columnId='{cmd.ColumnId}', solids={cmd.Bundle?.ConcreteSolids.Count ?? 0}, " +
                $"rebar={cmd.Bundle?.Rebar.Count ?? 0}, includeReinforcement={cmd.IncludeReinforcement}");

            PluginWebSocketClient client = PluginWebSocketClient.Instance;

            try
            {
                // Exceptions thrown inside the lambda surface at this await and are answered by
                // the catch below with a query_error.
                var response = await RevitTask.RunAsync(app =>
                {
                    Document doc = app.ActiveUIDocument.Document;

                    // Kept inside its own try so that failing to ensure shared parameters is
                    // logged and creation still goes ahead.
                    try
                    {
                        using (var ensureTx = new Transaction(doc, "Dralelor: Ensure Shared Parameters"))
                        {
                            // Installed before Start so the transaction's failures are captured
                            // for the check after Commit.
                            var failures = FailureHandling.Install(ensureTx);
                            ensureTx.Start();
                            SharedParameterHelper.EnsureSharedParameters(doc);
                            // Returns a message only when the commit result and captured errors
                            // call for one; null means there is nothing to warn about.
                            string? paramsCleared = FailureHandling.EnsureParamsRolledBackLine(ensureTx.Commit(), failures.CapturedErrors);
                            if (paramsCleared != null)
                                Trace.TraceWarning("[MessageHandler] " + paramsCleared);
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceWarning($"[MessageHandler] Failed to ensure shared parameters: {ex.Message}");
                    }

                    // Starts a fresh batch right before creation, so LoadedFamilies afterwards
                    // reflects only families loaded by this command.
                    FamilyEnsurer.BeginBatch();
                    return CxrColumnHostCreator.Create(doc, cmd);
                });

                // Report the families loaded during this call in the response.
                var loaded = FamilyEnsurer.LoadedFamilies();
                // The response is replaced only when something was loaded. The with expression
                // makes a modified copy, and otherwise LoadedFamilies stays as the creator set it.
                if (loaded.Count > 0)
                    response = response with { LoadedFamilies = loaded.ToList() };

                await client.SendJsonAsync(response);

                Trace.TraceInformation(
                    $"[MessageHandler] create_cxr_column_host {cmd.RequestId} completed: " +
                    $"host={response.HostElementId}, tier={response.Tier}, " +
                    $"rebar={response.CreatedRebarIds?.Count ?? 0}, " +
                    $"warnings={response.Warnings?.Count ?? 0}, failures={response.Failures?.Count ?? 0}");
            }
            catch (Exception ex)
            {
                Trace.TraceError($"[MessageHandler] create_cxr_column_host {cmd.RequestId} error: {ex.Message}");

                // The error reply reuses the request id so the client can match it to the failed
                // command.
                await client.SendJsonAsync(new QueryErrorResponse(
                    cmd.RequestId,
                    "query_error",
                    ex.Message));
            }
        }

        /// <summary>
        /// bake_cxr_reinforcement: places the given rebar on an existing column. Unlike the create
        /// path, it builds its response inside the Revit call.
        /// </summary>
        private async Task ProcessBakeCxrReinforcementAsync(BakeCxrReinforcementCommand cmd)
        {
            Trace.TraceInformation(
                $"[MessageHandler] Processing bake_cxr_reinforcement {cmd.RequestId}: " +
                $"columnId='{cmd.ColumnId}', rebar={cmd.Rebar.Count}");

            PluginWebSocketClient client = PluginWebSocketClient.Instance;

            try
            {
                var response = await RevitTask.RunAsync(app =>
                {
                    Document doc = app.ActiveUIDocument.Document;

                    try
                    {
                        using (var ensureTx = new Transaction(doc, "Dralelor: Ensure Shared Parameters"))
                        {
                            var failures = FailureHandling.Install(ensureTx);
                            ensureTx.Start();
                            SharedParameterHelper.EnsureSharedParameters(doc);
                            string? paramsCleared = FailureHandling.EnsureParamsRolledBackLine(ensureTx.Commit(), failures.CapturedErrors);
                            if (paramsCleared != null)
                                Trace.TraceWarning("[MessageHandler] " + paramsCleared);
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceWarning($"[MessageHandler] Failed to ensure shared parameters: {ex.Message}");
                    }

                    FamilyEnsurer.BeginBatch();
                    // A missing RotationDeg is treated as 0. The four nulls leave those optional
                    // baker inputs unset, and BarTypes is passed last.
                    var result = ReinforcementBaker.Bake(
                        doc,
                        cmd.ColumnId,
                        cmd.Rebar,
                        cmd.RotationDeg ?? 0,
                        null,
                        null,
                        null,
                        null,
                        cmd.BarTypes);

                    // Read while still inside the batch on Revit's context, so it covers families
                    // loaded by Bake.
                    var loaded = FamilyEnsurer.LoadedFamilies();
                    // Empty lists are sent as null. For example, a bake with no warnings gives
                    // Warnings = null, which is why the log line below counts with ?.Count ?? 0.
                    return new BakeCxrReinforcementResponse(
                        cmd.RequestId,
                        "bake_cxr_reinforcement_response",
                        cmd.ColumnId,
                        result.CreatedRebarIds.Count > 0 ? result.CreatedRebarIds : null,
                        result.Warnings.Count > 0 ? result.Warnings : null,
                        result.Failures.Count > 0 ? result.Failures : null,
                        loaded.Count > 0 ? loaded.ToList() : null);
                });

                await client.SendJsonAsync(response);

                Trace.TraceInformation(
                    $"[MessageHandler] bake_cxr_reinforcement {cmd.RequestId} completed: " +
                    $"rebar={response.CreatedRebarIds?.Count ?? 0}, " +
                    $"warnings={response.Warnings?.Count ?? 0}, failures={response.Failures?.Count ?? 0}");
            }
            catch (Exception ex)
            {
                Trace.TraceError($"[MessageHandler] bake_cxr_reinforcement {cmd.RequestId} error: {ex.Message}");

                await client.SendJsonAsync(new QueryErrorResponse(
                    cmd.RequestId,
                    "query_error",
                    ex.Message));
            }
        }

        /// <summary>create_levels: creates or reuses each requested level on the active document.</summary>
        private Task ProcessCreateLevelsAsync(QueryCommand cmd) =>
            ProcessDatumsAsync(cmd, "create_levels", doc => LevelCreator.Create(doc, cmd.RequestId, cmd.Levels ?? []));

        /// <summary>update_level: renames or moves each requested level on the active document.</summary>
        private Task ProcessUpdateLevelsAsync(QueryCommand cmd) =>
            ProcessDatumsAsync(cmd, "update_level", doc => LevelCreator.Update(doc, cmd.RequestId, cmd.Levels ?? []));

        /// <summary>create_grids: creates, reuses or overwrites each requested grid on the active document.</summary>
        private Task ProcessCreateGridsAsync(QueryCommand cmd) =>
            ProcessDatumsAsync(cmd, "create_grids", doc => GridCreator.Create(doc, cmd.RequestId, cmd.Grids ?? []));

        /// <summary>
        /// Runs one datum command on Revit's thread (the creator owns its transaction) and replies
        /// its response, or a query_error if anything throws.
        /// </summary>
        private static async Task ProcessDatumsAsync<TResponse>(QueryCommand cmd, string action, Func<Document, TResponse> run)
        {
            // Logs both counts because one QueryCommand shape serves level and grid actions, and
            // the unused list is typically absent.
            Trace.TraceInformation(
                $"[MessageHandler] Processing {action} {cmd.RequestId}: levels={cmd.Levels?.Count ?? 0}, grids={cmd.Grids?.Count ?? 0}");
            PluginWebSocketClient client = PluginWebSocketClient.Instance;
            try
            {
                // The creator delegate starts and commits its own transaction, so no transaction
                // is opened here.
                var response = await RevitTask.RunAsync(app => run(app.ActiveUIDocument.Document));
                await client.SendJsonAsync(response);
                Trace.TraceInformation($"[MessageHandler] {action} {cmd.RequestId} completed");
            }
            catch (Exception ex)
            {
                Trace.TraceError($"[MessageHandler] {action} {cmd.RequestId} error: {ex.Message}");
                // Any failure, whether from Revit or from sending, ends in a query_error for the
                // same request id.
                await client.SendJsonAsync(new QueryErrorResponse(cmd.RequestId, "query_error", ex.Message));
            }
        }

        /// <summary>
        /// Reads a Melnetro frame as its command and hands it on; a frame that does not read as one
        /// is answered with a query_error. The Melnetro gate has already let the action through.
        /// </summary>
        private static async Task DispatchMelnetroAsync<TCommand>(
            string json, string action, string? requestId, Func<TCommand, Task> process)
            where TCommand : class
        {
            // A null result and a JsonException both lead to the same malformed-command reply.
            TCommand? cmd;
            try
            {
                // Case-insensitive matching lets camelCase wire names bind to PascalCase
                // properties. A frame that is literally null deserializes to null without
                // throwing.
                cmd = JsonSerializer.Deserialize<TCommand>(json, JsonOptions);
            }
            catch (JsonException ex)
            {
                // Only JSON errors are caught here; other exceptions propagate to the caller.
                Trace.TraceWarning($"[MessageHandler] {action} {requestId}: malformed command: {ex.Message}");
                cmd = null;
            }
            if (cmd is null)
            {
                // Falls back to an empty request id when the frame carried none, and names the
                // action in the error text.
                await PluginWebSocketClient.Instance.SendJsonAsync(
                    new QueryErrorResponse(requestId ?? "", Error: $"{action}: malformed command"));
                return;
            }
            // Reached only with a non-null command; the processor handles its own errors and
            // replies.
            await process(cmd);
        }

        /// <summary>author_melnetro: authors the detections on the active document in one transaction.</summary>
        private async Task ProcessAuthorMelnetroAsync(AuthorMelnetroCommand cmd)
        {
            Trace.TraceInformation($"[MessageHandler] Processing author_melnetro {cmd.RequestId}");
            PluginWebSocketClient client = PluginWebSocketClient.Instance;
            try
            {
                // The whole authoring call runs on Revit's context, and its response is sent
                // unchanged.
                var response = await RevitTask.RunAsync(app =>
                    MelnetroAuthoringService.Author(app.ActiveUIDocument.Document, cmd));
                await client.SendJsonAsync(response);
                // Status and failure count come from the authoring response; Failures may be null,
                // hence the fallback to 0.
                Trace.TraceInformation(
                    $"[MessageHandler] author_melnetro {cmd.RequestId} completed: status={response.Status}, " +
                    $"failures={response.Failures?.Count ?? 0}");
            }
            catch (Exception ex)
            {
                Trace.TraceError($"[MessageHandler] author_melnetro {cmd.RequestId} error: {ex.Message}");
                await client.SendJsonAsync(new QueryErrorResponse(cmd.RequestId, "query_error", ex.Message));
            }
        }

        /// <summary>
        /// readback_melnetro: reads the Melnetro baselines of the active document, or of the model at
        /// DocumentPath through a detached copy.
        /// </summary>
        private async Task ProcessReadBackMelnetroAsync(ReadBackMelnetroCommand cmd)
        {
            Trace.TraceInformation(
                $"[MessageHandler] Processing readback_melnetro {cmd.RequestId}: path='{cmd.DocumentPath ?? "(active)"}'");
            PluginWebSocketClient client = PluginWebSocketClient.Instance;
            try
            {
                var response = await RevitTask.RunAsync(app =>
                {
                    // A null, empty or whitespace-only path means the active document; any other
                    // value is opened as a separate model.
                    if (string.IsNullOrWhiteSpace(cmd.DocumentPath))
                    {
                        var doc = app.ActiveUIDocument.Document;
                        return new ReadBackMelnetroResponse(cmd.RequestId, DocumentTitle: doc.Title,
                            Baselines: MelnetroReadbackService.Read(doc));
                    }
                    // The reader callback runs against the opened document and returns its title
                    // and baselines. The out flag reports whether it was opened detached and is
                    // echoed as OpenedDetached.
                    var (title, baselines) = MelnetroDocumentOpener.OpenDetachedAndRead(
                        app.Application, cmd.DocumentPath, d => (d.Title, MelnetroReadbackService.Read(d)),
                        out var detached);
                    return new ReadBackMelnetroResponse(cmd.RequestId, DocumentTitle: title,
                        OpenedDetached: detached, Baselines: baselines);
                });
                await client.SendJsonAsync(response);
                // Baselines may be null in the response, so the count falls back to 0.
                Trace.TraceInformation(
                    $"[MessageHandler] readback_melnetro {cmd.RequestId} completed: baselines={response.Baselines?.Count ?? 0}");
            }
            catch (Exception ex)
            {
                // Open or read failures for a given path reach this catch and are answered as
                // query_error.
                Trace.TraceError($"[MessageHandler] readback_melnetro {cmd.RequestId} error: {ex.Message}");
                await client.SendJsonAsync(new QueryErrorResponse(cmd.RequestId, "query_error", ex.Message));
            }
        }
    }
}
