/*
 * Handles one create_batch command, or one chunk of it, from receipt to reply. A chain of checks
 * runs first: unnamed footprint rows, document drift, chunk bounds and unresolved outside hosts,
 * and the preflight verdict. Each failing check sends its own refusal or abort and returns before
 * anything is written. The surviving batch runs through RunGatedCreate on Revit's thread, which
 * fills the method's locals through ref parameters and shared lists that the code after the await
 * reads back. What follows turns the gate reply and those locals into a not-applied reply or a
 * result, saves chunk ids to ApplyMapStore, and logs timing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Dralelor.RevitPlugin.Logging;
using Dralelor.RevitPlugin.Models;
using Dralelor.RevitPlugin.Revit;
using Dralelor.RevitPlugin.LocalPipe;
using Dralelor.RevitPlugin.Support;
using Revit.Async;

namespace Dralelor.RevitPlugin.WebSocket
{
    /// <summary>
    /// Executes create/update/delete commands inside a Revit transaction.
    /// </summary>
    public partial class MessageHandler
    {
// Region: resumable create chunks

        /// <summary>Execute one slice of a `create_batch`, then reply the numbered partial.</summary>
        /// <param name="batch">The relayed batch; <see cref="BatchCommand.Chunk"/> may be set.</param>
        /// <param name="callerLabel">The commanding client's display label.</param>
        /// <param name="relayed">Whether the batch arrived over the relayed server path.</param>
        /// <param name="pairingId">The relaying peer's pairing id, null on single-peer sockets.</param>
        public async Task ProcessBatchAsync(
            BatchCommand batch,
            string callerLabel,
            bool relayed,
            string? pairingId = null)
        {
            // The count logged here is the whole batch; chunk slicing only happens further down.
            System.Diagnostics.Trace.TraceInformation(
                $"[MessageHandler] Processing batch {batch.RequestId}: {batch.Elements.Count} elements");

            // A `footprint` row without a usable name is refused whole, before lifecycle.
            var unnamed = FootprintRowNaming.Unnamed(batch);
            // The property pattern lets both a null and an empty result fall through, so only a
            // non-empty list of unnamed rows refuses; each pair is logged as first:second, joined
            // by semicolons.
            if (unnamed is { Count: > 0 })
            {
                System.Diagnostics.Trace.TraceWarning($"[MessageHandler] batch {batch.RequestId} refused: "
                    + "footprint_row_unnamed rows="
                    + string.Join(";", unnamed.Select(r => $"{r.Item1}:{r.Item2}")));
                PluginLogger.LogEvent("batch_refused", new (string, string)[] { ("error", "footprint_row_unnamed") });
                await PluginWebSocketClient.Instance.SendJsonAsync(new RefusedResponse(
                    batch.RequestId, "footprint_row_unnamed", "result", "refused"));
                return;
            }

            // The document this batch saves into must be the one the change summary promised.
            // The check runs on Revit's loop.
            if (batch.TargetDocument is { DocumentKey: { } expectedKey })
            {
                // A null drift means the active document carries the promised key.
                var drift = await RevitTask.RunAsync(app => ActiveDocumentCheck(app, expectedKey));
                // The check only runs when the batch carries a TargetDocument with a non-null
                // DocumentKey; batches without one skip it entirely.
                if (drift is not null)
                {
                    System.Diagnostics.Trace.TraceWarning(
                        $"[MessageHandler] batch {batch.RequestId} refused: {DocumentTargetPlan.Message(drift)}");
                    PluginLogger.LogEvent("batch_refused", new (string, string)[] { ("error", "document_changed") });
                    await PluginWebSocketClient.Instance.SendJsonAsync(
                        DocumentChangedRefusal(batch.RequestId, drift));
                    return;
                }
            }

            // chunkFrom defaults to 0 so unchunked batches need no index rebasing later, and
            // batchTotal keeps the full count because batch.Elements is replaced by the slice
            // below.
            var chunk = batch.Chunk;
            var chunkFrom = chunk?.From ?? 0;
            var batchTotal = batch.Elements.Count;
            string? applyId = null;
            var chunkHostIds = new Dictionary<int, long>();
            if (chunk is not null)
            {
                // Validation gets the full element count, so chunk bounds are checked against the
                // unsliced array; this refusal goes out as a QueryErrorResponse prefixed
                // "create_batch: " rather than a RefusedResponse.
                var refusal = BatchChunkPlan.Validate(chunk, batch.Elements.Count);
                if (refusal is not null)
                {
                    System.Diagnostics.Trace.TraceWarning(
                        $"[MessageHandler] batch {batch.RequestId} refused: {refusal}");
                    await PluginWebSocketClient.Instance.SendJsonAsync(
                        new QueryErrorResponse(batch.RequestId, Error: $"create_batch: {refusal}"));
                    return;
                }

                // applyId is derived from the request id and is used both as the key for saving
                // this chunk's landed ids and as a field of the result.
                applyId = BatchChunkPlan.ApplyIdFor(batch.RequestId);

                // Hosts outside this chunk resolve against the batch's prior applies.
                var outsideHosts = BatchChunkPlan.OutsideHosts(batch.Elements, chunk);
                // Host resolution only touches Revit when some host lies outside the chunk; a
                // missing PriorApplyIds list becomes empty rather than null.
                if (outsideHosts.Count > 0)
                {
                    var priorIds = batch.PriorApplyIds ?? new List<string>();
                    chunkHostIds = await RevitTask.RunAsync(app => ResolveChunkHosts(
                        app.ActiveUIDocument.Document, priorIds, outsideHosts, ApplyMapStore.Default));
                    // One unresolved outside host refuses the whole chunk before any write. The
                    // truncation flag is sent only when true and is null otherwise.
                    var (unresolved, driftedOut) = BatchChunkPlan.Unresolved(outsideHosts, chunkHostIds.Keys.ToHashSet());
                    // Outside hosts are compared against the keys that ResolveChunkHosts managed
                    // to resolve; driftedOut becomes UnresolvedTruncated true or null, never
                    // false.
                    if (unresolved.Count > 0)
                    {
                        System.Diagnostics.Trace.TraceWarning(
                            $"[MessageHandler] batch {batch.RequestId} refused: host_unresolved ({unresolved.Count} named)");
                        PluginLogger.LogEvent("batch_refused", new (string, string)[] { ("error", "host_unresolved") });
                        await PluginWebSocketClient.Instance.SendJsonAsync(new RefusedResponse(
                            batch.RequestId, "host_unresolved", "result", "refused",
                            UnresolvedTruncated: driftedOut ? true : null,
                            Unresolved: unresolved));
                        return;
                    }
                }

                // Slicing waits until validation and host lookup, which need the whole array, are
                // done. Example: From=100, To=150 skips 100 and takes 50, so the chunk's rows are
                // reindexed 0..49 until the rebasing after the gate.
                batch.Elements = batch.Elements.Skip(chunk.From).Take(chunk.To - chunk.From).ToList();
            }

            // The stopwatch starts after the early refusals, so their time is not in the summary's
            // elapsed milliseconds.
            var stopwatch = Stopwatch.StartNew();
            // Without an arrival record, timing falls back to the current UTC time and timestamp,
            // zero frame bytes and zero gate wait.
            var timing = new BatchTiming(
                _arrival?.Utc ?? DateTime.UtcNow,
                _arrival?.Timestamp ?? BatchTiming.Now(),
                _arrival is { } arrival ? BatchTiming.FrameBytes(arrival.Frame) : 0,
                _arrival?.GateWaitMs ?? 0);

            // Snapshots of the family-load clock, memo counts and commit clock; the batch_timing
            // event at the end logs the difference from these.
            var famBefore = FamilyLoadClock.Read();
            var memoBefore = ResolutionMemo.Shared.Counts;
            var commitBefore = CommitClock.Read();
            var profile = Profile.StartIfEnabled();

            // These accumulators are handed to RunGatedCreate, which fills them by mutation or
            // through ref.
            List<FailureDetail> failures = new();
            List<CreatedElement> createdElements = new();
            var extraStampTargets = new List<(int, long, string)>();
            FootprintJudgement? footprintJudged = null;
            string? footprintSkipped = null;
            using var measuredDeletes = MeasuredDeletes.Create();

            var footprintCreatedCount = 0;
            Dictionary<RowTargetRef, RowReading>? footprintPreRead = null;
            var createdWalls = new List<Wall>();

            var client = PluginWebSocketClient.Instance;
            // Missing organisation or project ids are passed to preflight as empty strings, not
            // null.
            var orgId = client.ConnectedOrganizationId ?? "";
            var projectId = client.CurrentProjectId ?? "";

            var preflightMark = BatchTiming.Now();
            UpdateTargetResolver.Preflight preflight;
            try
            {
                // Pre-flight on Revit's thread: the active-document bimId surface for update_*/delete_*.
                preflight = await RevitTask.RunAsync(app => UpdateTargetResolver.Build(app.ActiveUIDocument.Document, batch.Elements, orgId, projectId));
            }
            catch (Exception ex)
            {
                // The exception message goes only to trace; the abort reply carries a count of 0
                // and an empty id list.
                System.Diagnostics.Trace.TraceError($"[MessageHandler] Pre-flight failed, aborting batch {batch.RequestId}: {ex.Message}");
                await client.SendJsonAsync(new BatchAbortedResponse(
                    batch.RequestId,
                    "batch_aborted",
                    "preflight_failed",
                    0,
                    new List<string>()));
                return;
            }

            // Records the preflight phase from its start mark to now.
            timing.Phase("preflight_ms", preflightMark, BatchTiming.Now());

            // Pre-flight >=50% threshold on elements that REFERENCE existing geometry (updates/deletes) — a fully-new batch (all creates) never hits it.
            var updateCount = batch.Elements.Count(e => UpdateTargetResolver.IsUpdateAction(e.Action));
            // The thresholds live in PreflightVerdict.Decide; this method only reacts to the two
            // named verdicts, and any other value lets the batch continue.
            var verdict = PreflightVerdict.Decide(
                updateCount,
                preflight.StaleUpdateBimIds.Count,
                preflight.RehomingCount,
                batch.Elements.Count);

            if (verdict == "stale_document_state")
            {
                System.Diagnostics.Trace.TraceWarning(
                    $"[MessageHandler] Aborting batch {batch.RequestId}: {preflight.StaleUpdateBimIds.Count}/{updateCount} update_* elements " +
                    $"reference IDs not present in the active document (≥50% threshold)");
                // The stale abort reports the number of update_* elements and the list of stale
                // bimIds.
                await client.SendJsonAsync(new BatchAbortedResponse(
                    batch.RequestId,
                    "batch_aborted",
                    "stale_document_state",
                    updateCount,
                    preflight.StaleUpdateBimIds.ToList()));
                return;
            }

            if (verdict == "excessive_sync_id_rehoming")
            {
                System.Diagnostics.Trace.TraceWarning(
                    $"[MessageHandler] Aborting batch {batch.RequestId}: {preflight.RehomingCount}/{batch.Elements.Count} elements would be rehomed via " +
                    $"sync-ID fallback (>5% threshold) — refusing");
                // The rehoming abort also reports updateCount, not the element count, and sends no
                // ids.
                await client.SendJsonAsync(new BatchAbortedResponse(
                    batch.RequestId,
                    "batch_aborted",
                    "excessive_sync_id_rehoming",
                    updateCount,
                    new List<string>()));
                return;
            }

            // All three BeginBatch calls come before the gated run, once the batch has passed
            // every refusal check; FamilyEnsurer.LoadedFamilies() is read into the result
            // afterwards.
            FoundationCreator.BeginBatch();
            FamilyEnsurer.BeginBatch();
            UpsertLedger.BeginBatch();
            // affectedCount goes to the gate by ref; the audit prefers gateReply.AffectedCount and
            // falls back to this value only when the reply has none.
            var affectedCount = PipeBatchPlan.AffectedCount(batch);
            var hostedFrames = new Dictionary<int, Wall>();
            var preModalDeclines = new Dictionary<int, Exception>();
            FramingIdentityGuard.Decision? identity = null;
            // Null actions become empty strings when building the undo group name.
            var undoGroupName = UndoNames.Batch(batch.Elements.Select(e => e.Action ?? "").ToList());
            string? appliedUndoName = null;
            int? stoppedAtIndex = null;
            long commitWriteTimestamp = 0;
            long apiTurnEndTimestamp = 0;
            var gateSkippedAllDeclined = false;
            AnsweredFrom? answeredFrom = null;
            // The commit counter before and after the gate decides which undo fields are reported
            // for the batch.
            var commitsBefore = ModelChange.Commits;
            var gateCall = BatchTiming.Now();

            // The whole gated create runs inside one Revit API turn and returns the gate's reply
            // as JSON; every ref local it writes is read only after this await completes.
            var gateReplyJson = await RevitTask.RunAsync(app => RunGatedCreate(
                app, batch, client, callerLabel, pairingId, relayed, preflight, timing, measuredDeletes,
                chunkFrom, applyId, chunkHostIds, ref affectedCount, undoGroupName, gateCall, profile,
                failures, ref createdElements, extraStampTargets, createdWalls, hostedFrames, preModalDeclines,
                ref footprintPreRead, ref footprintCreatedCount, ref footprintJudged, ref footprintSkipped,
                ref identity, ref appliedUndoName, ref stoppedAtIndex, ref commitWriteTimestamp,
                ref apiTurnEndTimestamp, ref gateSkippedAllDeclined, ref answeredFrom));

            // The identity guard is checked before the gate reply is parsed; relayed callers get a
            // guard refusal, while direct ones get a batch_aborted carrying the guard's status.
            if (identity is { Refused: true })
            {
                System.Diagnostics.Trace.TraceWarning(
                    $"[MessageHandler] batch {batch.RequestId} refused pre-modal by the framing identity " + $"guard: {identity.Status}");
                if (relayed)
                {
                    await client.SendJsonAsync(GuardRefusal(batch.RequestId, identity));
                }
                else
                {
                    await client.SendJsonAsync(new BatchAbortedResponse(
                        batch.RequestId,
                        "batch_aborted",
                        identity.Status,
                        0,
                        new List<string>()));
                }
                return;
            }

            // From here on, every outcome decision reads the parsed reply.
            var gateReply = WriteGateReply.Read(gateReplyJson);

            System.Diagnostics.Trace.TraceInformation(
                $"[MessageHandler] batch {batch.RequestId}: {measuredDeletes.Line()}");
            // The footprint line is only logged for batches with a footprint, falling back to
            // "not_applied" when no skip reason was set.
            if (batch.Footprint is not null)
            {
                var footprintLine = footprintJudged is not null
                    ? FootprintJudgedLine.Format(gateReply.DecidedBy, footprintJudged, footprintCreatedCount, chunkFrom)
                    : FootprintJudgedLine.Skipped(gateReply.DecidedBy, footprintSkipped ?? "not_applied");
                System.Diagnostics.Trace.TraceInformation(
                    $"[MessageHandler] batch {batch.RequestId}: {footprintLine}");
            }
            // Any of refused, declined or a gate refusal code means nothing applies; this path
            // returns before the chunk's apply map is saved. Relayed replies only fill each extra
            // field when the code matches it.
            if (gateReply.Refused || gateReply.Declined || gateReply.GateRefusalCode is not null)
            {
                var code = NotAppliedCode(gateReply);
                System.Diagnostics.Trace.TraceWarning($"[MessageHandler] batch {batch.RequestId} not applied: {code} ({gateReply.Reason})");
                if (relayed)
                {
                    await client.SendJsonAsync(new RefusedResponse(
                        batch.RequestId, code, "result", "refused",
                        ConfirmReasonCode: gateReply.ConfirmReasonCode,
                        ConfirmReason: gateReply.ConfirmReason,
                        ActiveDesignOption: code == "active_design_option" ? gateReply.ActiveDesignOption : null,
                        BudgetLimit: code == "autonomous_limit_reached" ? gateReply.BudgetLimit : null,
                        Why: code == "autonomous_needs_person" ? gateReply.Why : null));
                }
                else
                {
                    await client.SendJsonAsync(new BatchAbortedResponse(
                        batch.RequestId,
                        "batch_aborted",
                        gateReply.Refused ? "read_only_mode" : NotAppliedCode(gateReply),
                        0,
                        new List<string>()));
                }
                return;
            }

            // Each created row is projected through the identity decision, which may be null.
            createdElements = createdElements.Select(row => ReplacedIdentityProjection.ForRow(row, identity)).ToList();

            stopwatch.Stop();

            // Builds a log suffix of failures per action, ordered by action name. Example: two
            // create_wall failures and one delete give " (create_wall:2, delete:1)".
            var distinctFailureActions = failures.GroupBy(f => f.Action)
                .OrderBy(g => g.Key)
                .Select(g => $"{g.Key}:{g.Count()}")
                .ToList();

            var failureActionsSuffix = distinctFailureActions.Count > 0
                ? $" ({string.Join(", ", distinctFailureActions)})"
                : "";

            // Rows that were rolled back or deleted do not count as executed. Example: outcomes
            // created, created, rolled_back, deleted give rolledBack=1 and executed=2.
            var rolledBack = createdElements.Count(e => e.Outcome == "rolled_back");
            var executed = createdElements.Count(e => e.Outcome != "rolled_back" && e.Outcome != "deleted");

            var commitsAfter = ModelChange.Commits;
            // Whether the commit count rose since the gate call decides the undo fields that go
            // into the audit.
            var (replyUndo, replyUndoedBy) = NoOpWrites.BatchUndo(gateReply.Undo, commitsAfter > commitsBefore);

            if (chunk is not null)
            {
                // Rebasing only applies when the chunk starts past zero. Example: with From=100,
                // chunk row 3 becomes 103 in both created rows and failures.
                if (chunkFrom > 0)
                {
                    // The chunk's elements take their absolute ordinals in the batch's array.
                    createdElements = createdElements.Select(r => r with { Index = chunkFrom + r.Index }).ToList();
                    failures = failures.Select(f => f with { Index = chunkFrom + f.Index }).ToList();
                }

                // Only landed rows are saved, keyed by absolute index, under applyId and the
                // document identity; later chunks listing this applyId in PriorApplyIds resolve
                // their outside hosts from it.
                var landed = createdElements
                    .Where(r => r.Outcome != "rolled_back" && r.Outcome != "deleted")
                    .ToDictionary(r => r.Index, r => r.RevitElementId);
                await RevitTask.RunAsync(app => ApplyMapStore.Default.Save(
                    applyId, ChunkDocIdentity(app.ActiveUIDocument.Document), landed));
            }

            // No audit is sent when the gate skipped because every row was declined.
            BatchAudit? audit = gateSkippedAllDeclined
                ? null
                : new BatchAudit(
                    gateReply.AuditSeq,
                    gateReply.AuditPrevHash,
                    gateReply.AuditHash,
                    gateReply.ChangedCount,
                    gateReply.AffectedCount ?? affectedCount,
                    callerLabel,
                    gateReply.Mode,
                    gateReply.ForceConfirm,
                    gateReply.Kind,
                    gateReply.DecidedBy,
                    gateReply.ConfirmReasonCode,
                    gateReply.ConfirmReason,
                    replyUndo,
                    replyUndoedBy,
                    null,
                    null,
                    gateReply.DeleteCount ?? 0,
                    gateReply.RowClasses);

            // The unattempted tail is counted against batch.Elements, which after slicing is the
            // chunk's size, not the whole batch.
            int? tailUnattemptedCount = stoppedAtIndex is null
                ? null
                : BatchStop.NotAttempted(batch.Elements.Count, stoppedAtIndex.Value);

            // The status is "done" only with no failures, no rollbacks and no stop; otherwise it
            // is "partial", and a stop also reports "cancel" as the reason.
            var resultResponse = BuildResultResponse(
                batch.RequestId,
                failures.Count == 0 && rolledBack == 0 && !stoppedAtIndex.HasValue ? "done" : "partial",
                new ResultSummary(executed, failures.Count, stopwatch.ElapsedMilliseconds),
                failures,
                createdElements,
                preflight.StaleUpdateBimIds,
                FamilyEnsurer.LoadedFamilies(),
                audit,
                answeredFrom,
                ModelChange.ForBatch(batch.RequestId, relayed, commitsBefore, commitsAfter, ModelChange.EmitOnWire),
                identity?.Replaced,
                identity?.ReplacedLayer,
                applyId,
                chunk,
                stoppedAtIndex is null ? null : "cancel",
                tailUnattemptedCount);

            var timingSend = BatchTiming.Now();
            // The post-gate phase starts from the API-turn end timestamp the gate wrote.
            timing.Phase("postgate_ms", apiTurnEndTimestamp, timingSend);

            // The measured send returns the byte count that the timing event logs.
            var sentBytes = await client.SendJsonMeasuredAsync(resultResponse);
            var timingSent = BatchTiming.Now();
            var wallSent = DateTime.UtcNow;
            timing.Phase("send_ms", timingSend, timingSent);

            // Progress reports completion using the sliced element count for both done and total.
            OnProgress?.Invoke(batch.Elements.Count, batch.Elements.Count,
                $"Done: {executed} created, {failures.Count} failed");
            System.Diagnostics.Trace.TraceInformation(
                $"[MessageHandler] Batch {batch.RequestId} complete: {executed} created, {failures.Count} failed{failureActionsSuffix}, " + $"stale={preflight.StaleUpdateBimIds.Count}, {stopwatch.ElapsedMilliseconds}ms");

            // The accepted frames this command's receive handled since its own arrival.
            var (frames, handles) = HeartbeatLog.Window(timing.RecvTimestamp, timingSent);
            PluginLogger.LogEvent("batch_timing", timing.Fields(
                batch.RequestId, batch.Elements.Count,
                FamilyLoadClock.Read().Since(famBefore),
                MemoSince(memoBefore),
                CommitClock.Read().Since(commitBefore),
                sentBytes, wallSent, timingSent, frames, handles),
                ring: false, profileLog: true, telemetry: true);
            // Profiling only logs when it was enabled at the start, and it records the chunk
            // bounds alongside both the full and the sliced element counts.
            if (profile is not null)
            {
                PluginLogger.LogEvent("batch_profile",
                    profile.Fields(batch.RequestId, applyId,
                        chunk?.From, chunk?.To, batchTotal, batch.Elements.Count),
                    ring: false, profileLog: true, telemetry: false);
            }
        }
    }
}
