/*
 * Runs one create_batch turn on Revit's thread and hands its results back to the caller.
 * MessageHandler.RunGatedCreate copies every argument except app into a BatchApplyScope. The
 * scope's own RunGatedCreate screens each row before the modal, builds the modal summary, and
 * calls WriteGate.CommitWrite. The gate reaches ApplyBatch through the PreModalRows.AnswerEvidence
 * callback. The scope's fields are state shared across the turn; preModalDeclines, keyed by batch
 * row index, is read by the screening steps, the chunking helpers and the divide row classifier.
 * ChunkState and TxPlanState carry the batch transaction plan through ShouldOpenChunk, AfterRow
 * and CommitOpenChunk, and small scope classes bind single values into callbacks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Dralelor.RevitPlugin.Logging;
using Dralelor.RevitPlugin.LocalPipe;
using Dralelor.RevitPlugin.Models;
using Dralelor.RevitPlugin.Revit;
using Dralelor.RevitPlugin.Support;

namespace Dralelor.RevitPlugin.WebSocket;

public partial class MessageHandler
{
    /// <summary>
    /// The create_batch turn on Revit's thread: pre-modal screening, then WriteGate.CommitWrite,
    /// whose apply runs <see cref="BatchApplyScope.ApplyBatch"/>. The ref locals take the turn's
    /// results back to the caller.
    /// </summary>
    private string? RunGatedCreate(UIApplication app, BatchCommand batch, PluginWebSocketClient client,
        string callerLabel, string? pairingId, bool relayed, UpdateTargetResolver.Preflight preflight,
        BatchTiming timing, MeasuredDeletes measuredDeletes, int chunkFrom, string? applyId,
        Dictionary<int, long> chunkHostIds, ref int affectedCount, string undoGroupName, long gateCall,
        Profile? profile, List<FailureDetail> failures, ref List<CreatedElement> createdElements,
        List<(int, long, string)> extraStampTargets, List<Wall> createdWalls, Dictionary<int, Wall> hostedFrames,
        Dictionary<int, Exception> preModalDeclines, ref Dictionary<RowTargetRef, RowReading>? footprintPreRead,
        ref int footprintCreatedCount, ref FootprintJudgement? footprintJudged, ref string? footprintSkipped,
        ref FramingIdentityGuard.Decision? identity, ref string? appliedUndoName, ref int? stoppedAtIndex,
        ref long commitWriteTimestamp, ref long apiTurnEndTimestamp, ref bool gateSkippedAllDeclined,
        ref AnsweredFrom? answeredFrom)
    {
        // Ref arguments are copied in by value, and the list and dictionary arguments are handed
        // over by reference. Screening and apply therefore share one set of fields, and ref
        // results reach the caller only through the finally below.
        var scope = new BatchApplyScope
        {
            owner = this, batch = batch, client = client, callerLabel = callerLabel, pairingId = pairingId,
            relayed = relayed, preflight = preflight, timing = timing, measuredDeletes = measuredDeletes,
            chunkFrom = chunkFrom, applyId = applyId, chunkHostIds = chunkHostIds, affectedCount = affectedCount,
            undoGroupName = undoGroupName, gateCall = gateCall, profile = profile, failures = failures,
            createdElements = createdElements, extraStampTargets = extraStampTargets, createdWalls = createdWalls,
            hostedFrames = hostedFrames, preModalDeclines = preModalDeclines, footprintPreRead = footprintPreRead,
            footprintCreatedCount = footprintCreatedCount, footprintJudged = footprintJudged,
            footprintSkipped = footprintSkipped, identity = identity, appliedUndoName = appliedUndoName,
            stoppedAtIndex = stoppedAtIndex, commitWriteTimestamp = commitWriteTimestamp,
            apiTurnEndTimestamp = apiTurnEndTimestamp, gateSkippedAllDeclined = gateSkippedAllDeclined,
            answeredFrom = answeredFrom,
        };
        try
        {
            return scope.RunGatedCreate(app);
        }
        finally
        {
            // The finally copies results back even when the turn returns early or throws, so the
            // caller always sees how far it got. affectedCount may by then have been lowered by
            // pre-modal declines.
            affectedCount = scope.affectedCount;
            // Rows the apply left without an outcome are classified here.
            createdElements = scope.createdElements.Select(scope.ClassifyUnsetOutcome).ToList();
            footprintPreRead = scope.footprintPreRead;
            footprintCreatedCount = scope.footprintCreatedCount;
            footprintJudged = scope.footprintJudged;
            footprintSkipped = scope.footprintSkipped;
            identity = scope.identity;
            appliedUndoName = scope.appliedUndoName;
            stoppedAtIndex = scope.stoppedAtIndex;
            commitWriteTimestamp = scope.commitWriteTimestamp;
            apiTurnEndTimestamp = scope.apiTurnEndTimestamp;
            gateSkippedAllDeclined = scope.gateSkippedAllDeclined;
            answeredFrom = scope.answeredFrom;
        }
    }

    /// <summary>
    /// The open batch transaction chunk, and the list counts (created, failures, stamp targets,
    /// walls) and measured-delete mark when it opened.
    /// </summary>
    private struct ChunkState
    {
        /// <summary>
        /// Null when no chunk is open. CommitOpenChunk dereferences it without a check, so it must
        /// only be called while a chunk is open.
        /// </summary>
        public BatchTx? openChunk;
        /// <summary>
        /// Item1 to Item4 are the counts of createdElements, failures, extraStampTargets and
        /// createdWalls, in that order, and Item5 is the measuredDeletes checkpoint, as
        /// CommitOpenChunk reads them.
        /// </summary>
        public (int, int, int, int, MeasuredDeletes.Checkpoint) openChunkStart;
    }

    /// <summary>
    /// The batch_tx plan: whether rows are batched, the chunk size, the rows run one at a time
    /// and the rows split out of a chunk.
    /// </summary>
    private struct TxPlanState
    {
        /// <summary>
        /// When false, ShouldOpenChunk batches no row, so every row runs on its own.
        /// </summary>
        public bool batchTxOn;
        /// <summary>
        /// Passed to BatchTxPlan.CloseAfter as the chunk size limit.
        /// </summary>
        public int batchTxSize;
        /// <summary>
        /// Rows below this index are never batched. CommitOpenChunk raises it past the last row of
        /// a chunk that failed to commit.
        /// </summary>
        public int perRowUntil;
        /// <summary>
        /// Rows listed here are never batched by ShouldOpenChunk.
        /// </summary>
        public HashSet<int> splitRows;
    }

    private sealed partial class BatchApplyScope
    {
        public MessageHandler owner;
        public BatchCommand batch;
        public PluginWebSocketClient client;
        public string callerLabel;
        public string? pairingId;
        public bool relayed;
        public UpdateTargetResolver.Preflight preflight;
        public BatchTiming timing;
        public MeasuredDeletes measuredDeletes;
        /// <summary>
        /// Offset that ToBatchIndex adds to a row index; for example, chunkFrom 40 turns index 3
        /// into 43.
        /// </summary>
        public int chunkFrom;
        public string? applyId;
        public Dictionary<int, long> chunkHostIds;
        /// <summary>
        /// Lowered by one per pre-modal decline, floored at zero, before the modal names it.
        /// </summary>
        public int affectedCount;
        public string undoGroupName;
        public long gateCall;
        public Profile? profile;
        public List<FailureDetail> failures;
        public List<CreatedElement> createdElements;
        public List<(int, long, string)> extraStampTargets;
        public List<Wall> createdWalls;
        /// <summary>
        /// Filled by the host precheck with the wall each row resolved to; the member check passes
        /// it on as the prior host.
        /// </summary>
        public Dictionary<int, Wall> hostedFrames;
        /// <summary>
        /// Row index mapped to the exception that declined it before the modal. Each later
        /// screening step skips these rows, ShouldOpenChunk never batches them, and the
        /// all-declined path reads one entry per row.
        /// </summary>
        public Dictionary<int, Exception> preModalDeclines;
        public Dictionary<RowTargetRef, RowReading>? footprintPreRead;
        public int footprintCreatedCount;
        public FootprintJudgement? footprintJudged;
        public string? footprintSkipped;
        public FramingIdentityGuard.Decision? identity;
        public string? appliedUndoName;
        public int? stoppedAtIndex;
        public long commitWriteTimestamp;
        public long apiTurnEndTimestamp;
        /// <summary>
        /// Set only on the all-declined path, where no modal is shown and nothing is written.
        /// </summary>
        public bool gateSkippedAllDeclined;
        public AnsweredFrom? answeredFrom;

        /// <summary>
        /// Reads the row's action and owner ref by batch index; an index outside batch.Elements
        /// throws.
        /// </summary>
        internal (string, string) ActionAndOwnerRef(int k)
        {
            return (batch.Elements[k].Action, batch.Elements[k].OwnerRef);
        }

        /// <summary>
        /// A row counts only if its action is exactly create_wall_parts and it was not declined
        /// pre-modal.
        /// </summary>
        internal bool IsLiveWallParts(int partsIndex)
        {
            return batch.Elements[partsIndex].Action == "create_wall_parts" && !preModalDeclines.ContainsKey(partsIndex);
        }

        internal ElementCommand RowAt(int partsIndex)
        {
            return batch.Elements[partsIndex];
        }

        /// <summary>
        /// Live means the action is exactly divide_wall_layer and no pre-modal decline is recorded
        /// for the row.
        /// </summary>
        internal bool IsLiveDivide(int divideIndex)
        {
            return batch.Elements[divideIndex].Action == "divide_wall_layer" && !preModalDeclines.ContainsKey(divideIndex);
        }

        internal (int, ElementCommand) DivideRowAt(int divideIndex)
        {
            return (divideIndex, batch.Elements[divideIndex]);
        }

        /// <summary>
        /// Makes the same test as IsLiveDivide, for a row index reached later in the apply.
        /// </summary>
        internal bool IsLiveLateDivide(int late)
        {
            return batch.Elements[late].Action == "divide_wall_layer" && !preModalDeclines.ContainsKey(late);
        }

        /// <summary>
        /// A row is batched only when batching is on, it lies at or past perRowUntil, it is neither
        /// split out nor declined, and its action is one of FramingIdentityFacts.FramingActions. A
        /// null action is looked up as the empty string. For example, with perRowUntil 5, row 4
        /// always runs alone.
        /// </summary>
        internal bool ShouldOpenChunk(int row, ref TxPlanState plan)
        {
            if (plan.batchTxOn && row >= plan.perRowUntil && !plan.splitRows.Contains(row) && !preModalDeclines.ContainsKey(row))
            {
                return FramingIdentityFacts.FramingActions.Contains(batch.Elements[row].Action ?? "");
            }
            return false;
        }

        internal bool IsDeclinedOrBatchable(int row, ref TxPlanState plan)
        {
            // A row is skipped by batching if it was declined before the modal or if
            // ShouldOpenChunk batches it.
            return preModalDeclines.ContainsKey(row) || ShouldOpenChunk(row, ref plan);
        }

        /// <summary>
        /// Closes the open chunk and settles its rows. On commit, it fixes up the rows the chunk's
        /// checks failed or whose elements are gone, and returns null. Otherwise it rolls the lists
        /// and measured deletes back to the chunk's opening state, and returns the chunk's first
        /// row so the caller can run those rows again one at a time.
        /// </summary>
        internal int? CommitOpenChunk(int lastRow, ref ChunkState chunk, ref TxPlanState plan)
        {
            BatchTx open = chunk.openChunk;
            BatchTx.Closed closed = open.Close();
            // Cleared before the close result is examined, so no later AfterRow call sees this
            // chunk as still open.
            chunk.openChunk = null;
            // The chunk is disposed on both the commit path and the rerun path.
            using (open)
            {
                if (closed.Committed)
                {
                    // Union of failed and gone row indices; a row in both is counted once.
                    HashSet<int> lost = closed.Checks.Failed.Keys.Concat(closed.Gone.Keys).ToHashSet();
                    if (lost.Count > 0)
                    {
                        // Only stamp targets added since the chunk opened, from Item3 onward, are
                        // rehomed, using the rows the chunk kept.
                        BatchTxPlan.Rehome(extraStampTargets, chunk.openChunkStart.Item3, "framing_type", lost, closed.Kept);
                    }
                    if (closed.Checks.Failed.Count > 0 || closed.Checks.Warned.Count > 0)
                    {
                        // Failures and warnings are merged into only the createdElements and
                        // failures entries the chunk added, located by its start counts Item1 and
                        // Item2.
                        BatchTxPlan.ApplyChecks<FailureDetail>(
                            createdElements, chunk.openChunkStart.Item1, failures, chunk.openChunkStart.Item2,
                            failure => failure.Index,
                            closed.Checks.Failed.ToDictionary(
                                kv => kv.Key,
                                kv => BatchFailure.From(kv.Key, batch.Elements[kv.Key], kv.Value)),
                            closed.Checks.Warned);
                        // Stamp targets of failed rows are removed after ApplyChecks has used the
                        // chunk's start counts.
                        extraStampTargets.RemoveAll(target => closed.Checks.Failed.ContainsKey(target.Item1));
                    }
                    if (closed.Gone.Count > 0)
                    {
                        // Gone rows are reconciled in createdElements from the chunk's start, then
                        // their stamp targets are removed.
                        BatchTxPlan.Reconcile(createdElements, chunk.openChunkStart.Item1, closed.Gone);
                        extraStampTargets.RemoveAll(target => closed.Gone.ContainsKey(target.Item1));
                    }
                    return null;
                }

                // Rollback restores measured deletes, then truncates each list to its opening
                // count. For example, 12 createdElements with Item1 8 drops the last 4.
                measuredDeletes.Restore(chunk.openChunkStart.Item5);
                createdElements.RemoveRange(chunk.openChunkStart.Item1, createdElements.Count - chunk.openChunkStart.Item1);
                failures.RemoveRange(chunk.openChunkStart.Item2, failures.Count - chunk.openChunkStart.Item2);
                extraStampTargets.RemoveRange(chunk.openChunkStart.Item3, extraStampTargets.Count - chunk.openChunkStart.Item3);
                createdWalls.RemoveRange(chunk.openChunkStart.Item4, createdWalls.Count - chunk.openChunkStart.Item4);
                // Max keeps perRowUntil from moving backwards if an earlier rerun already pushed
                // it further. Rows up to lastRow are no longer batched by ShouldOpenChunk.
                plan.perRowUntil = Math.Max(plan.perRowUntil, lastRow + 1);
                // Counts rows FirstRow to lastRow inclusive; for example, FirstRow 10 and lastRow
                // 14 counts 5.
                Profile.Count("batch_tx.rerun_members", lastRow + 1 - open.FirstRow);
                Trace.TraceWarning($"[MessageHandler] batch {batch.RequestId}: evt=batch_tx_rerun rows {open.FirstRow}..{lastRow} run again one at a time");
                return open.FirstRow;
            }
        }

        /// <summary>
        /// Called after each row. It commits the open chunk only when BatchTxPlan.CloseAfter says
        /// so. It passes CloseAfter whether a next row exists that is declined or would be batched.
        /// It returns null when no chunk is open or the chunk stays open; otherwise it returns
        /// CommitOpenChunk's result.
        /// </summary>
        internal int? AfterRow(int row, ref ChunkState chunk, ref TxPlanState plan)
        {
            if (chunk.openChunk == null
                || !BatchTxPlan.CloseAfter(row, chunk.openChunk.Rows, plan.batchTxSize, batch.Elements.Count,
                    row + 1 < batch.Elements.Count && IsDeclinedOrBatchable(row + 1, ref plan)))
            {
                return null;
            }
            return CommitOpenChunk(row, ref chunk, ref plan);
        }

        /// <summary>
        /// Screens rows in a fixed order: identity, host precheck, family and placement checks,
        /// intra-batch type drift, wall location lines and divide previews. Each step skips rows
        /// already declined. It then either answers without a modal, when AllDeclinedBatch applies,
        /// or opens one undo group around WriteGate.CommitWrite. It returns null when the identity
        /// check refuses the batch.
        /// </summary>
        internal string? RunGatedCreate(UIApplication app)
        {
            PreModalRows rows = new();
            rows.turn = this;
            long apiTurnEntry = BatchTiming.Now();
            // Queue time is measured from gateCall up to entry on Revit's thread.
            timing.Phase("queue_ms", gateCall, apiTurnEntry);
            using (Profile.Bind(profile))
            {
                WriteGate.MainWindowHandle = app.MainWindowHandle;
                // Confirm announcements go out as frames through SendFrame only for relayed
                // batches; otherwise null is bound. The outer finally disposes the binding.
                IDisposable binding = ConfirmAnnouncement.Bind(relayed
                    ? new ConfirmAnnouncementSink(batch.RequestId, SendFrame)
                    : null);
                try
                {
                    rows.doc = app.ActiveUIDocument.Document;
                    // Set first, so the answering document is copied back even if a later step
                    // returns or throws.
                    answeredFrom = AnsweringDocument.Identify(rows.doc);
                    long phaseMarker = Profile.Mark();

                    if (FramingIdentityFacts.Applies(batch))
                    {
                        identity = FramingIdentityFacts.Decide(rows.doc, batch,
                            SharedParameterHelper.CurrentOrigin(rows.doc));
                        // On refusal, the turn ends before any row is screened or any modal is
                        // shown; the refusing decision still reaches the caller.
                        if (identity.Refused)
                        {
                            return null;
                        }
                    }

                    Profile.Since("premodal.identity", phaseMarker);

                    phaseMarker = Profile.Mark();
                    // A verdict with a host records that host; one with only a decline declines
                    // the row; a verdict with neither changes nothing.
                    foreach (var verdict in FramingHostResolver.Precheck(rows.doc, batch.Elements))
                    {
                        if (verdict.Host != null)
                            hostedFrames[verdict.Index] = verdict.Host;
                        else if (verdict.Decline != null)
                            preModalDeclines[verdict.Index] = verdict.Decline;
                    }

                    Profile.Since("premodal.host_precheck", phaseMarker);

                    // Bundle family names are compared ignoring case, while plan type names below
                    // are compared ordinally.
                    var bundleFamilies = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
                    var planCreatesTypes = new Dictionary<int, string>();
                    using PremodalFamilyMemo premodalFamilyMemo = PremodalFamilyMemo.Begin();
                    for (int preModalIndex = 0; preModalIndex < batch.Elements.Count; preModalIndex++)
                    {
                        if (preModalDeclines.ContainsKey(preModalIndex))
                            continue;
                        ElementCommand row = batch.Elements[preModalIndex];
                        long rowStart = Profile.Mark();
                        // A family verdict settles the row. It either declines the row or notes
                        // its bundle family, and the placement check is then skipped.
                        FramingPlacer.PreModalVerdict? familyVerdict = PreModalFamilyCheck.Judge(rows.doc, row);
                        Profile.Since("premodal.family_judge", rowStart);
                        if (familyVerdict.HasValue)
                        {
                            var v = familyVerdict.Value;
                            if (v.Decline != null)
                                preModalDeclines[preModalIndex] = v.Decline;
                            else if (v.BundleFamily != null)
                                bundleFamilies.Add(v.BundleFamily);
                            continue;
                        }
                        using (Profile.Span("premodal.member_check"))
                        {
                            Wall priorHost = hostedFrames.TryGetValue(preModalIndex, out Wall resolvedHost) ? resolvedHost : null;
                            // When no placement can be worked out, only the engineered type check
                            // runs. A type it would create is planned only for a row it does not
                            // decline.
                            if (!FramingPlacement(rows.doc, row, priorHost, out XYZ horizontal, out XYZ centreLine, out Point3D declaredStart))
                            {
                                FramingPlacer.PreModalVerdict? typeVerdict = FramingPlacer.EngineeredTypeCheck(rows.doc, row);
                                if (typeVerdict.HasValue)
                                {
                                    FramingPlacer.PreModalVerdict verdict = typeVerdict.Value;
                                    if (verdict.Decline != null)
                                        preModalDeclines[preModalIndex] = verdict.Decline;
                                    else if (verdict.BundleFamily != null)
                                        bundleFamilies.Add(verdict.BundleFamily);

                                    if (verdict.Decline == null && verdict.CreatesType != null)
                                        planCreatesTypes[preModalIndex] = verdict.CreatesType;
                                }
                                continue;
                            }

                            // With a placement found, the full check runs with the horizontal
                            // direction, centre line and declared start.
                            FramingPlacer.PreModalVerdict build = FramingPlacer.PreModalCheck(rows.doc, row, horizontal, centreLine, declaredStart);
                            if (build.Decline != null)
                                preModalDeclines[preModalIndex] = build.Decline;
                            else if (build.BundleFamily != null)
                                bundleFamilies.Add(build.BundleFamily);

                            if (build.Decline == null && build.CreatesType != null)
                                planCreatesTypes[preModalIndex] = build.CreatesType;
                        }
                    }
                    premodalFamilyMemo?.Dispose();

                    phaseMarker = Profile.Mark();
                    // Shared across rows, so IntraBatchDrift can judge each row's engineered type
                    // against earlier rows. Rows declined by now are not checked.
                    var plannedEngineeredTypes = new Dictionary<string, (int Index, EngineeredHeaderSpec Spec)>(StringComparer.Ordinal);
                    for (int i = 0; i < batch.Elements.Count; i++)
                    {
                        if (preModalDeclines.ContainsKey(i))
                            continue;
                        BatchElementException drift = FramingPlacer.IntraBatchDrift(plannedEngineeredTypes, i, batch.Elements[i]);
                        if (drift != null)
                            preModalDeclines[i] = drift;
                    }

                    // NotDeclined is applied here, while the set is built. It drops rows declined
                    // by drift or earlier steps, but not rows declined by the location-line or
                    // divide checks that follow.
                    var planBundleFamilies = new SortedSet<string>(
                        planCreatesTypes.Where(NotDeclined).Select(kv => kv.Value),
                        StringComparer.Ordinal);
                    for (int i = 0; i < batch.Elements.Count; i++)
                    {
                        if (preModalDeclines.ContainsKey(i)
                            || batch.Elements[i].Action != "create_wall")
                            continue;
                        try
                        {
                            // The parsed value is discarded. Only an ArgumentException matters,
                            // and it becomes the row's decline.
                            WallLocationLineInput.Parse(batch.Elements[i].LocationLine);
                        }
                        catch (ArgumentException refusal)
                        {
                            preModalDeclines[i] = refusal;
                        }
                    }

                    var divisionCounts = new List<DivideWallLayerPlan.Counts>();
                    // With divide_premodal on, each preview also captures the row's division
                    // state, so ToDivideRow need not read it from the document again.
                    bool divideInPreview = SpeedSwitches.On("divide_premodal");
                    rows.divideStates = new Dictionary<int, DivideRowClass.DivisionState>();
                    for (int i = 0; i < batch.Elements.Count; i++)
                    {
                        if (preModalDeclines.ContainsKey(i) || batch.Elements[i].Action != "divide_wall_layer")
                            continue;
                        try
                        {
                            if (divideInPreview)
                            {
                                var pv = DivideWallLayerService.PreviewAndState(rows.doc, batch.Elements[i]);
                                divisionCounts.Add(pv.Item1);
                                rows.divideStates[i] = pv.Item2;
                            }
                            else
                            {
                                divisionCounts.Add(DivideWallLayerService.Preview(rows.doc, batch.Elements[i]));
                            }
                        }
                        catch (Exception refusal) when (refusal is BatchElementException
                                                             or ArgumentException
                                                             or InvalidOperationException
                                                             or Autodesk.Revit.Exceptions.ApplicationException)
                        {
                            preModalDeclines[i] = refusal;
                        }
                    }

                    // Built from the counts of the divide rows whose preview succeeded.
                    string divisionNote = DivideWallLayerPlan.ModalLine(divisionCounts);

                    Profile.Since("premodal.rest", phaseMarker);

                    // Classified after every decline is known, so declined divide rows are given
                    // no state.
                    IReadOnlyList<DivideRowClass.RowClass> rowClasses = DivideRowClass.Classify(
                        batch.Elements.Select((e, i) => rows.ToDivideRow(e, i)).ToList());

                    if (preModalDeclines.Count > 0)
                    {
                        // For example, 10 affected rows with 3 declines leaves 7.
                        affectedCount = Math.Max(0, affectedCount - preModalDeclines.Count);
                        Trace.TraceWarning(
                            $"[MessageHandler] {preModalDeclines.Count} element(s) declined pre-modal (host, "
                            + $"geometry or family); modal will name {affectedCount}.");
                    }

                    string message = BatchPreModalNote(preModalDeclines.Count, bundleFamilies, planBundleFamilies);
                    int identityReplacing = identity?.Replaced?.Count ?? 0;
                    string replacementNote = BatchReplacementNote(identityReplacing, identity?.ReplacedLayer?.Count ?? 0);
                    string notSentNote = BatchNotSent.Line(batch.NotSent);
                    string notSentSuffix = notSentNote.Length == 0 ? "" : ". " + notSentNote;
                    WriteMode mode = WriteGate.Current();
                    // The loop below reads preModalDeclines for every index, so this path relies
                    // on Applies holding only when each row has a decline.
                    if (AllDeclinedBatch.Applies(batch.Elements.Count, preModalDeclines.Count,
                            identity?.Replaced?.Count ?? 0, WriteGate.WritesLocked(mode, relayed)))
                    {
                        for (int index = 0; index < batch.Elements.Count; index++)
                        {
                            failures.Add(BatchFailure.From(index, batch.Elements[index], preModalDeclines[index]));
                        }
                        gateSkippedAllDeclined = true;
                        // Both timestamps are the same moment, since there is no modal or undo
                        // close to time.
                        commitWriteTimestamp = apiTurnEndTimestamp = BatchTiming.Now();
                        timing.Phase("premodal_ms", apiTurnEntry, commitWriteTimestamp);
                        Trace.TraceWarning(
                            $"[MessageHandler] batch {batch.RequestId}: all {batch.Elements.Count} element(s) declined pre-modal; no modal, nothing written.");
                        return AllDeclinedBatch.GateReply(WriteGate.WireName(mode));
                    }

                    using SingleUndo undo = SingleUndo.Begin(rows.doc, undoGroupName);
                    // The pre-modal phase ends after the undo group has begun and before the gate
                    // is called.
                    commitWriteTimestamp = BatchTiming.Now();
                    timing.Phase("premodal_ms", apiTurnEntry, commitWriteTimestamp);
                    // Relayed batches leave the caller label out of the count line and pass it to
                    // the gate as a separate argument.
                    string countLine = relayed
                        ? $"{affectedCount} elements"
                        : $"{affectedCount} elements from {callerLabel}";
                    string summary = string.Concat(new[] { countLine, message, replacementNote, notSentSuffix, divisionNote });
                    // rows.AnswerEvidence is the callback through which the gate runs ApplyBatch.
                    // The delete count adds identity replacements to the divide rows' deletes.
                    string reply = WriteGate.CommitWrite(
                        rows.doc, batch.RequestId, "Apply plan", summary, undoGroupName, affectedCount,
                        DivideRowClass.BatchKind(rowClasses), rows.AnswerEvidence, false, null, null, null, false,
                        relayed ? callerLabel : null,
                        relayed && !string.IsNullOrEmpty(pairingId) ? "relay:" + pairingId : null,
                        relayed,
                        identityReplacing + DivideRowClass.BatchDeleteCount(rowClasses),
                        rowClasses, "create_batch", WriteGate.IsEngineApply(relayed, batch.Footprint));
                    WriteGateReply gateReply = WriteGateReply.Read(reply);
                    long provenanceStart = BatchTiming.Now();
                    // Provenance is attached only when the reply is neither refused nor declined
                    // and carries no refusal code. It is tagged with the audit entry's sequence
                    // and hash.
                    if (!gateReply.Refused && !gateReply.Declined && gateReply.GateRefusalCode == null)
                    {
                        createdElements = AttachPlacementProvenance(rows.doc, batch, createdElements,
                            AuditEntryRef.Format(gateReply.AuditSeq, gateReply.AuditHash), relayed);
                    }
                    timing.Phase("provenance_ms", provenanceStart, BatchTiming.Now());
                    long undoCloseStart = BatchTiming.Now();
                    try
                    {
                        // undo.Done takes the gate's reply; the finally records the undo close
                        // time even if Done throws.
                        return undo.Done(reply);
                    }
                    finally
                    {
                        apiTurnEndTimestamp = BatchTiming.Now();
                        timing.Phase("undo_close_ms", undoCloseStart, apiTurnEndTimestamp);
                    }
                }
                finally
                {
                    // Disposed on every exit, including the identity refusal and the all-declined
                    // early returns.
                    binding?.Dispose();
                }
            }
        }

        internal Task SendFrame(object frame)
        {
            // Sends one confirm announcement frame as JSON over the batch's own client.
            return client.SendJsonAsync<object>(frame);
        }

        internal bool NotDeclined(KeyValuePair<int, string> kv)
        {
            // Filter over planCreatesTypes entries, keyed by row index.
            return !preModalDeclines.ContainsKey(kv.Key);
        }

        /// <summary>
        /// A row that already has an outcome passes through unchanged. Otherwise the outcome is
        /// classified from the action and from whether UpsertLedger saw the row's BimElementId
        /// replaced. ElementAtOrDefault gives null for an index outside the batch, so a null id is
        /// passed then.
        /// </summary>
        internal CreatedElement ClassifyUnsetOutcome(CreatedElement row)
        {
            if (row.Outcome == null)
            {
                return row with
                {
                    Outcome = BatchActionClassifier.ClassifyOutcome(row.Action,
                        UpsertLedger.WasReplaced(batch.Elements.ElementAtOrDefault(row.Index)?.BimElementId), true)
                };
            }
            return row;
        }

        internal CreatedElement ToBatchIndex(CreatedElement r)
        {
            // Shifts a chunk-local index to its batch index by adding chunkFrom.
            return r with { Index = r.Index + chunkFrom };
        }

        internal FailureDetail ToBatchIndex(FailureDetail f)
        {
            return f with { Index = f.Index + chunkFrom };
        }
    }

    /// <summary>
    /// Binds priorIds and outsideHosts so ResolveChunkHosts can run against the active document
    /// with the default apply map store.
    /// </summary>
    private sealed class ChunkHostsScope
    {
        public List<(int OwnMember, int Host)> outsideHosts;
        public List<string> priorIds;

        internal Dictionary<int, long> ResolveHosts(UIApplication app)
        {
            return ResolveChunkHosts(app.ActiveUIDocument.Document, priorIds, outsideHosts, ApplyMapStore.Default);
        }
    }

    private sealed class OutOfOrderFilter
    {
        public HashSet<string> outOfOrder;

        internal bool IsInOrder(ElementCommand row)
        {
            // A row with no OwnerRef is always in order; otherwise it is in order only when its
            // OwnerRef is not listed.
            return row.OwnerRef is null || !outOfOrder.Contains(row.OwnerRef);
        }
    }

    /// <summary>
    /// Builds (row, element id, kind) stamp targets for row i, in the shape extraStampTargets
    /// holds.
    /// </summary>
    private sealed class RowStampTargets
    {
        public int i;

        internal (int, long, string) DivisionPieceTarget(long id)
        {
            return (i, id, "division_piece");
        }

        internal (int, long, string) DivisionMakerTarget(long id)
        {
            return (i, id, "division_maker");
        }

        internal (int, long, string) PartTarget(long id)
        {
            return (i, id, "part");
        }

        internal bool IsFramingTypeTarget((int, long, string) target)
        {
            // Matches only this row's framing_type targets, the kind CommitOpenChunk rehomes.
            return target.Item1 == i && target.Item3 == "framing_type";
        }
    }

    private sealed class PreModalRows
    {
        public Dictionary<int, DivideRowClass.DivisionState> divideStates;
        public Document doc;
        public BatchApplyScope turn;

        /// <summary>
        /// Non-divide and declined rows get no state. A divide row uses the state captured by the
        /// preview when there is one, and otherwise reads it from the document. The last argument
        /// is true only for a declined divide row.
        /// </summary>
        internal DivideRowClass.Row ToDivideRow(ElementCommand e, int i)
        {
            bool isDivide = e.Action == "divide_wall_layer";
            bool isDeclined = turn.preModalDeclines.ContainsKey(i);
            string action = e.Action;
            DivideRowClass.DivisionState? state;
            if (!isDivide || isDeclined)
            {
                state = null;
            }
            else
            {
                state = divideStates.TryGetValue(i, out DivideRowClass.DivisionState value)
                    ? value : DivideWallLayerService.ReadDivisionState(doc, e);
            }

            return new DivideRowClass.Row(action, state, e.Pieces?.Count ?? 0, isDivide & isDeclined);
        }

        internal Dictionary<string, object> AnswerEvidence()
        {
            // The gate calls this to run ApplyBatch on the screened document.
            return turn.ApplyBatch(doc);
        }
    }

    private sealed class LandedMapSave
    {
        public Dictionary<int, long> landed;
        public BatchApplyScope turn;

        internal bool Save(UIApplication app)
        {
            // Stores the landed map under applyId and the active document's identity, and returns
            // the store's result.
            return ApplyMapStore.Default.Save(turn.applyId, ChunkDocIdentity(app.ActiveUIDocument.Document), landed);
        }
    }

    private sealed class PlanFingerprints
    {
        public BatchCommand batch;
        public Document doc;

        internal string FingerprintAt(int index)
        {
            // An index outside the batch yields null rather than throwing.
            if (index < 0 || index >= batch.Elements.Count)
            {
                return null;
            }
            return batch.Elements[index].PlanFingerprint;
        }

        internal bool HasFingerprint(CreatedElement ce)
        {
            // False when the row's index is out of range or its fingerprint is null or empty.
            return !string.IsNullOrEmpty(this.FingerprintAt(ce.Index));
        }
    }
}
