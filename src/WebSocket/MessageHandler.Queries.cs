/*
 * Answers query messages from the plugin's WebSocket client against the active Revit document, and
 * applies model-changing queries through a write gate. Read-only queries run on Revit's API
 * context through RevitTask. They dispatch on the action string to model services and send one
 * typed response, or a query_error envelope carrying the request id. Gated writes build a plan,
 * open one undo envelope and hand an apply callback to the gate; the response that callback builds
 * is sent only if the gate's reply reports no refusal or decline. The file also builds refusal
 * responses for a changed document and for the framing identity guard, and it applies licensed
 * identity writes in a single transaction.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Dralelor.RevitPlugin.Models;
using Dralelor.RevitPlugin.Revit;
using Dralelor.RevitPlugin.Support;
using Revit.Async;

namespace Dralelor.RevitPlugin.WebSocket;

public partial class MessageHandler
{
    // ---- Document identity guard --------------------------------------------

    /// <summary>
    /// Compare a pinned-document command's <c>open_document</c> key against the document the
    /// request would actually run on, via <see cref="DocumentTargetCheck"/>.
    /// </summary>
    private static DocumentTargetPlan.Mismatch? ActiveDocumentCheck(UIApplication app, string? expectedKey)
    {
        // The null-conditional passes a null document instead of throwing when no document is open
        // in the UI; the check receives it as is.
        return DocumentTargetCheck.Check(app, app.ActiveUIDocument?.Document, expectedKey);
    }

    /// <summary>
    /// The refusal from a target-check mismatch: both document keys and both titles.
    /// </summary>
    internal static RefusedResponse DocumentChangedRefusal(string requestId, DocumentTargetPlan.Mismatch m)
        => new(requestId, "document_changed", "result", "refused",
            ExpectedDocumentKey: m.ExpectedKey, ResolvedDocumentKey: m.ActiveKey,
            ResolvedTitle: m.ResolvedTitle, ExpectedTitle: m.ExpectedTitle);

    /// <summary>
    /// The framing identity guard's refusal: the full verdict list crosses the
    /// wire, and each host repeats its OWN status, co-hosts and finding.
    /// A decision without a status is not a refusal.
    /// </summary>
    internal static RefusedResponse GuardRefusal(string requestId, FramingIdentityGuard.Decision refused) => new(
        RequestId: requestId, Error: refused.Status ?? throw new ArgumentException("not a refusal", nameof(refused)),
        Type: "result", Status: "refused",
        HostId: refused.HostId,
        SharedWith: refused.SharedWith?.ToList(),
        Found: refused.Found,
        NotOursIds: refused.NotOursIds?.ToList(),
        ExistingBimElementIds: refused.ExistingBimElementIds?.ToList(),
        ExistingTruncated: refused.Status == "sync_id_exists" ? refused.ExistingTruncated : null,
        Hosts: refused.Hosts?.Select(h => new HostRefusal(
            h.HostId, h.Status, h.SharedWith?.ToList(), h.Found)).ToList(),
        Reason: refused.Reason, MemberIndex: refused.MemberIndex, OwnerRef: refused.OwnerRef);

    /// <summary>
    /// The identity move of a licensed batch in ONE transaction: each licensed
    /// host gets its Sync ID stamp, and the members the guard marked for
    /// replacement are deleted. A host without a stamp, a missing host or one
    /// already stamped aborts the move. When the commit does not succeed, the
    /// delete ledger is restored to its mark and the failure is thrown with the
    /// captured errors.
    /// </summary>
    private static void ApplyIdentityWrites(Document doc, BatchCommand batch,
        FramingIdentityGuard.Decision licensed)
    {
        // The stamp's host id is null when the batch has no host stamp. The list is materialized
        // so the count test and the loop see the same ids.
        var writeIds = licensed.HostsToWrite(batch.HostStamp?.HostId).ToList();
        // A null replacement list is treated as empty, so only stamps are written.
        var replaced = licensed.Replaced ?? Array.Empty<long>();
        // With no stamps and no deletes, it returns before any transaction is created, so no empty
        // transaction is started or committed.
        if (writeIds.Count == 0 && replaced.Count == 0) return;

        using var txn = new Transaction(doc, "Dralelor: Framing Identity");
        // The failure handler is installed before Start so that errors Revit raises at commit are
        // captured and can be put into the thrown message.
        var handler = FailureHandling.Install(txn);
        var ledger = LocalPipe.MeasuredDeletes.Current;
        // The ledger may be absent, which leaves the mark null. The mark is taken before any
        // delete, so a failed commit can roll the ledger back to its state before this batch.
        var mark = ledger?.Mark();
        txn.Start();
        foreach (var stampedId in writeIds)
        {
            // Any throw in this loop happens before the deletes below, so the ledger has not
            // changed yet. Leaving the using block disposes the uncommitted transaction.
            var stamp = batch.StampFor(stampedId)
                ?? throw new InvalidOperationException($"Host {stampedId} was licensed but carries no stamp.");
            var host = doc.GetElement(new ElementId(stampedId))
                       ?? throw new InvalidOperationException(
                           $"Host {stampedId} is gone or already stamped; its Sync ID was not written.");
            // A host that already has a non-empty Sync ID is refused with the same message as a
            // missing host, so an existing stamp is never overwritten.
            if (!string.IsNullOrEmpty(SharedParameterHelper.ReadSyncId(host)))
                throw new InvalidOperationException(
                    $"Host {stampedId} is gone or already stamped; its Sync ID was not written.");
            SharedParameterHelper.WriteSyncId(host, stamp.ElementRef);
        }
        // replace_element: the incumbent dies in the SAME transaction
        // as the stamps — one failure takes the stamps and the deletes back together.
        if (replaced.Count > 0)
        {
            LocalPipe.MeasuredDeletes.Delete(
                doc, replaced.Select(id => new ElementId(id)).ToList(), "framing_replace");
        }
        // The status starts as Error so that, if Commit itself throws, the finally block still
        // sees a non-committed status and restores the ledger.
        var status = TransactionStatus.Error;
        try
        {
            status = txn.Commit();
        }
        finally
        {
            // The restore needs both a ledger and a mark. Together with the transaction not
            // committing, this takes back the delete records made for this batch.
            if (status != TransactionStatus.Committed && ledger != null && mark != null)
                ledger.Restore(mark.Value);
        }
        // Reached only after the ledger restore. The caller gets the Revit errors captured by the
        // handler appended to the message.
        if (status != TransactionStatus.Committed)
            throw new InvalidOperationException(FailureHandling.WithErrors(
                $"Framing identity writes did not commit ({status}); no member was placed.",
                handler.CapturedErrors));
        Trace.TraceInformation(
            $"[MessageHandler] batch {batch.RequestId}: {writeIds.Count} host stamp(s) written, {replaced.Count} member(s) deleted for replacement");
    }

    /// <summary>
    /// The model is read inside RevitTask.RunAsync, on Revit's API context. The reply is sent after
    /// the await, outside that context.
    /// </summary>
    private async Task ProcessQueryAsync(QueryCommand query)
    {
        Trace.TraceInformation($"[MessageHandler] Processing query {query.RequestId}: {query.Action}");
        // The client is fetched before the try so the catch block can still send the error
        // envelope.
        var client = PluginWebSocketClient.Instance;

        // A failed query becomes a query_error envelope carrying the request_id.
        try
        {
            // The switch arms build different response records. The cast to object on the first
            // arm gives them a common type, and unknown actions yield null.
            var response = await RevitTask.RunAsync(app =>
            {
                // There is no null check on ActiveUIDocument. With no open document the access
                // throws, and the catch below turns that into a query_error.
                var doc = app.ActiveUIDocument.Document;
                // Missing inputs fall back to defaults. Families default to doors and windows, id
                // lists to empty, radius to 1.0 ft, and absent element ids to 0 through
                // GetValueOrDefault. query_by_ctai_id runs the same Sync ID lookup as
                // query_by_sync_id.
                return query.Action switch
                {
                    "query_levels" => (object)new LevelsResponse(query.RequestId, "levels_response",
                        ModelQueryService.GetLevels(doc)),
                    "query_wall_types" => new WallTypesResponse(query.RequestId, "wall_types_response",
                        ModelQueryService.GetWallTypes(doc)),
                    "query_families" => new FamiliesResponse(query.RequestId, "families_response",
                        ModelQueryService.GetFamilySymbols(doc, query.Categories ?? ["doors", "windows"])),
                    "query_view_info" => new ViewInfoResponse(query.RequestId, "view_info_response",
                        ModelQueryService.GetActiveViewInfo(doc)),
                    "query_elements" => new ElementsQueryResponse(query.RequestId, "elements_response",
                        ModelQueryService.QueryElements(doc, query.ElementIds ?? [])),
                    "query_by_sync_id" => new ElementsQueryResponse(
                        query.RequestId, "elements_response",
                        ModelQueryService.QueryBySyncId(doc, query.SyncIds ?? [])),
                    "query_by_ctai_id" => new ElementsQueryResponse(
                        query.RequestId, "elements_response",
                        ModelQueryService.QueryBySyncId(doc, query.SyncIds ?? [])),
                    "reconcile_elements" => new ElementsQueryResponse(
                        query.RequestId, "elements_response",
                        ModelQueryService.ReconcileBySyncId(doc, query.SyncIds ?? [])),
                    "query_document_info" => new DocumentInfoResponse(query.RequestId, "document_info_response",
                        ModelQueryService.GetDocumentInfo(doc)),
                    "query_materials" => new MaterialsResponse(query.RequestId, "materials_response",
                        MaterialService.GetMaterials(doc, query.Filter)),
                    "get_parameters" => new GetParametersResponse(query.RequestId, "get_parameters_response",
                        ParameterService.GetParameters(doc, query.TargetElementId.GetValueOrDefault())),
                    "query_wall_geometry" => new WallGeometryResponse(query.RequestId, "wall_geometry_response",
                        WallAnalyzer.Analyze(doc, query.WallElementId.GetValueOrDefault())),
                    "extract_walls_near" => new WallsNearResponse(query.RequestId, "walls_near_response",
                        WallSpatialQuery.FindWallsNear(doc, query.SelectedWallIds ?? [], query.RadiusFt ?? 1.0)),
                    _ => (object?)null,
                };
            });
            // An unrecognised action yields null and no reply is sent; the query is still logged
            // as completed. For example, action "foo" sends nothing.
            if (response != null)
                await client.SendJsonAsync(response);

            Trace.TraceInformation($"[MessageHandler] Query {query.RequestId} ({query.Action}) completed");
        }
        catch (Exception ex)
        {
            Trace.TraceError($"[MessageHandler] Query {query.RequestId} ({query.Action}) failed: {ex.Message}");
            // Any failure, whether from the Revit call or from sending, is reported with the
            // request id and the exception message only.
            await client.SendJsonAsync(new QueryErrorResponse(query.RequestId, "query_error", ex.Message));
        }
    }

    /// <summary>
    /// A model-changing query: <c>duplicate_type</c>, <c>load_family</c> and the
    /// <c>set_parameters</c> instance write. The write runs inside one undo
    /// envelope through the write gate's <c>CommitWrite</c>; the response built
    /// inside the write is sent afterwards. A refused or declined write gets a
    /// not-applied answer instead.
    ///
    /// <c>changed</c> is 1 when the operation succeeded; for
    /// <c>set_parameters</c> it also needs <c>set_count &gt; 0</c>.
    /// </summary>
    private async Task ProcessDoorAQueryWriteAsync(QueryCommand query)
    {
        Trace.TraceInformation(
            $"[MessageHandler] Processing gated query write {query.RequestId}: {query.Action}");
        var client = PluginWebSocketClient.Instance;
        try
        {
            // This is assigned only inside applyFn. It stays null if the gate never runs the
            // callback.
            object? response = null;
            // The value returned from the Revit context, which is the result of undo.Done, is
            // parsed into a gate reply after the await.
            var reply = LocalPipe.WriteGateReply.Read(await RevitTask.RunAsync(app =>
            {
                // The gate's dialog needs Revit's main window handed to it.
                // The instance count is asked only for set_parameters.
                LocalPipe.WriteGate.MainWindowHandle = app.MainWindowHandle;
                var doc = app.ActiveUIDocument.Document;
                // The instance count is computed only for set_parameters; the other actions pass
                // null. Absent target ids become 0.
                var plan = DoorAQueryWrite.For(query, "workspaces",
                    query.Action == "set_parameters"
                        ? ParameterService.InstanceCountIfType(doc, query.TargetElementId.GetValueOrDefault())
                        : null);
                // The undo envelope is named from the plan and disposed when the lambda returns,
                // after Done has wrapped the gate's result.
                using var undo = LocalPipe.SingleUndo.Begin(doc, plan.UndoName);
                // The gate receives the plan's title, summary, count and kind. It runs applyFn to
                // perform the operation, and touchedIds is null when the plan lists none.
                return undo.Done(LocalPipe.WriteGate.CommitWrite(
                    doc, query.RequestId, plan.ModalTitle, plan.Summary, plan.UndoName,
                    plan.AffectedCount, plan.Kind,
                    applyFn: () =>
                    {
                        bool changed;
                        // Any action other than duplicate_type and load_family falls through to
                        // the set_parameters branch.
                        if (query.Action == "duplicate_type")
                        {
                            // A missing source type id becomes 0 and a missing new name becomes an
                            // empty string before duplication.
                            var result = TypeDuplicator.Duplicate(
                                doc, query.SourceTypeId.GetValueOrDefault(), query.NewTypeName ?? "",
                                query.Parameters);
                            response = new DuplicateTypeResponse(
                                query.RequestId, "duplicate_type_response", result);
                            changed = result.Success;
                        }
                        else if (query.Action == "load_family")
                        {
                            var result = FamilyLoader.Load(doc, query.FamilyName ?? "", query.RfaPath ?? "");
                            response = new LoadFamilyResponse(
                                query.RequestId, "load_family_response", result);
                            changed = result.Success;
                        }
                        else
                        {
                            var result = ParameterService.SetParameters(
                                doc, query.TargetElementId.GetValueOrDefault(), query.ParameterValues ?? new());
                            response = new SetParametersResponse(
                                query.RequestId, "set_parameters_response", result);
                            // A successful call that set nothing counts as unchanged. For example,
                            // Success true with SetCount 0 gives changed 0.
                            changed = result.Success && result.SetCount > 0;
                        }
                        // The gate receives changed as an integer flag, 1 or 0, rather than a
                        // bool.
                        return new Dictionary<string, object?> { ["changed"] = changed ? 1 : 0 };
                    },
                    touchedIds: plan.TouchedIds?.Select(id => new ElementId(id)).ToList()));
            }));
            // Any one of the three signals counts as not applied. The response built inside
            // applyFn, if any, is not sent.
            if (reply.Refused || reply.Declined || reply.GateRefusalCode != null)
            {
                // Because ?? binds tighter than ?:, a refused write reports LockedRefusalCode.
                // Otherwise it reports the gate code, or "declined" when that is null; Declined
                // true with no gate code gives "declined".
                var refusal = reply.Refused ? reply.LockedRefusalCode : reply.GateRefusalCode ?? "declined";
                Trace.TraceWarning(
                    $"[MessageHandler] {query.Action} {query.RequestId} not applied: {refusal} ({reply.Reason})");
                await client.SendJsonAsync(DoorAQueryWrite.NotApplied(query, refusal));
                return;
            }
            // If the gate passed without setting a response, a not-applied answer with an
            // explanatory reason is sent instead of nothing.
            await client.SendJsonAsync(response
                ?? DoorAQueryWrite.NotApplied(query, "the write gate applied nothing and did not say why"));
            Trace.TraceInformation(
                $"[MessageHandler] Gated query write {query.RequestId} ({query.Action}) completed");
        }
        catch (Exception ex)
        {
            Trace.TraceError(
                $"[MessageHandler] Gated query write {query.RequestId} ({query.Action}) failed: {ex.Message}");
            // Exceptions from the Revit call, the reply parsing or the send all become a
            // query_error carrying the request id.
            await client.SendJsonAsync(
                new QueryErrorResponse(query.RequestId, "query_error", ex.Message));
        }
    }
}
