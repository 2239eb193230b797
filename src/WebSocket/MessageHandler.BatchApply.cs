/*
 * Applies one batch of element commands to a Revit document inside a single undo group and returns
 * a small summary of what changed. Shared parameters are ensured first in their own transaction,
 * then optional identity writes run, and walls from rows before chunkFrom are restored so
 * host-wall indexes still line up. Leading rows may be pre-made in bulk (parts, layer divisions)
 * before the per-row loop dispatches each action to its creator or updater. Rows can be grouped
 * into chunk transactions through ChunkState and TxPlanState, which CommitOpenChunk, AfterRow and
 * ShouldOpenChunk read and change by ref. Afterwards any open chunk is abandoned, the footprint is
 * judged, created elements are stamped, and the group is assimilated or rolled back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Dralelor.RevitPlugin.LocalPipe;
using Dralelor.RevitPlugin.Models;
using Dralelor.RevitPlugin.Revit;
using Dralelor.RevitPlugin.Support;

namespace Dralelor.RevitPlugin.WebSocket;

public partial class MessageHandler
{
    private sealed partial class BatchApplyScope
    {
        /// <summary>
        /// Runs the whole apply inside the caller's modal window and fills the scope's shared lists
        /// (createdElements, createdWalls, failures, extraStampTargets) as it goes, so the
        /// footprint check, stamping and undo naming at the end all read the same results. A cancel
        /// request is checked per row; stoppedAtIndex records where the loop broke off.
        /// </summary>
        internal Dictionary<string, object> ApplyBatch(Document doc)
        {
            // Holds the open chunk transaction and the list counts at the moment it opened; the
            // loop and the finally block both pass it by ref to the chunk helpers.
            ChunkState chunk = default;
            // Deletes made while this scope is bound are counted by measuredDeletes; the marks and
            // RetractLast calls below depend on the binding covering the whole apply.
            using (measuredDeletes.Bind())
            {
                var applyStart = BatchTiming.Now();
                // Time between the commit-write timestamp and the start of the apply is recorded
                // as the modal phase.
                timing.Phase("modal_ms", commitWriteTimestamp, applyStart);
                // Commit counter taken before the shared-parameter transaction, so the returned
                // windowCommitted also counts a commit made by that transaction.
                var commitsBeforeApply = ModelChange.Commits;

                // A failure to ensure shared parameters is only logged, and the batch goes on
                // without them.
                try
                {
                    using (var paramsTx = new Transaction(doc, "Dralelor: Ensure Shared Parameters"))
                    {
                        // The failure handler is installed before Start so that errors raised
                        // during Commit are captured and can be turned into a log line.
                        var failureHandler = FailureHandling.Install(paramsTx);
                        paramsTx.Start();
                        SharedParameterHelper.EnsureSharedParameters(doc);
                        // EnsureParamsRolledBackLine gets the commit status and the captured
                        // errors and gives back a message only when there is something to report;
                        // null means nothing to log.
                        var rolledBackLine = FailureHandling.EnsureParamsRolledBackLine(paramsTx.Commit(), failureHandler.CapturedErrors);
                        if (rolledBackLine != null)
                        {
                            Trace.TraceWarning("[MessageHandler] " + rolledBackLine);
                        }
                    }
                }
                catch (Exception ensureError)
                {
                    Trace.TraceWarning("[MessageHandler] EnsureSharedParameters failed (continuing): " + ensureError.Message);
                }
                timing.Phase("sharedparams_ms", applyStart, BatchTiming.Now());

                Trace.TraceInformation($"[MessageHandler] batch {batch.RequestId}: undo group '{undoGroupName}' over {batch.Elements.Count} element(s)");
                // All row transactions, chunk transactions and the stamping run inside this group,
                // so the batch can end as one undo entry after Assimilate.
                using (var group = new TransactionGroup(doc, undoGroupName))
                {
                    group.Start();
                    // Second commit counter, taken inside the group; comparing with it later tells
                    // whether anything in the group actually committed.
                    var commitsInGroup = ModelChange.Commits;
                    // Filled only when the parts_batch switch is on; keyed by long, and read by
                    // CreateWallPartsService.Apply for each create_wall_parts row.
                    var preMadeParts = new Dictionary<long, CreateWallPartsService.PreMade>();
                    // Pre-divided results keyed by row index; each entry is removed when its row
                    // is reached, so it is used at most once.
                    var preDivided = new Dictionary<int, DivideWallLayerService.Applied>();
                    chunk.openChunk = null;
                    chunk.openChunkStart = default;
                    try
                    {
                        // Identity writes run only when an identity is present and it was not
                        // refused.
                        if (identity != null && !identity.Refused)
                        {
                            var identityStart = BatchTiming.Now();
                            ApplyIdentityWrites(doc, batch, identity);
                            timing.Phase("identity_ms", identityStart, BatchTiming.Now());
                        }

                        // Rows below chunkFrom belong to earlier chunks; each gets one
                        // createdWalls slot, holding the wall looked up by its stored host id or
                        // null. Example: chunkFrom = 3 and only row 1 has a host id gives [null,
                        // wall, null].
                        for (var row = 0; row < chunkFrom; row++)
                        {
                            createdWalls.Add(chunkHostIds.TryGetValue(row, out var hostId)
                                ? doc.GetElement(new ElementId(hostId)) as Wall
                                : null);
                        }

                        // The footprint pre-read happens before any row changes the model; if it
                        // throws, footprintSkipped is set, and later judging is skipped because it
                        // requires footprintSkipped to be null.
                        if (batch.Footprint != null)
                        {
                            try
                            {
                                footprintPreRead = RevitFootprintReader.PreRead(doc, batch.Elements);
                            }
                            catch (Exception preReadError)
                            {
                                footprintSkipped = "pre_read_failed";
                                Trace.TraceWarning($"[MessageHandler] batch {batch.RequestId}: evt=footprint_judged pre-read failed, batch unaffected: {preReadError.GetType().Name}: {preReadError.Message}");
                            }
                        }

                        // prefixEnd marks the end of the leading rows that BatchPrefix treats as
                        // the prefix, computed from the action names alone; bulk pre-making only
                        // looks at rows before it.
                        var prefixEnd = BatchPrefix.End(batch.Elements.Select(e => e.Action).ToList());
                        // Bulk pre-making is skipped when a stop is already requested, so a
                        // cancelled batch does no work ahead of the loop.
                        if (!BatchStop.ShouldStop(owner._cancels.StopRequested(batch.RequestId)))
                        {
                            // Owners that BatchPrefix reports as out of order within the prefix
                            // are left out of bulk parts creation and bulk division.
                            var outOfOrder = BatchPrefix.OutOfOrderOwners(Enumerable.Range(0, prefixEnd)
                                .Select(k => (batch.Elements[k].Action, batch.Elements[k].OwnerRef))
                                .ToList());
                            // Rows declined before the modal are excluded here, so no parts are
                            // pre-made for a row that will only be reported as a failure.
                            var partsRows = Enumerable.Range(0, prefixEnd)
                                .Where(partsIndex => batch.Elements[partsIndex].Action == "create_wall_parts" && !preModalDeclines.ContainsKey(partsIndex))
                                .Select(partsIndex => batch.Elements[partsIndex])
                                .ToList();
                            if (SpeedSwitches.On("parts_batch"))
                            {
                                // PreMake receives only parts rows with no owner ref or with an
                                // owner that is in order.
                                preMadeParts = CreateWallPartsService.PreMake(doc, partsRows.Where(partsRow => partsRow.OwnerRef == null || !outOfOrder.Contains(partsRow.OwnerRef)));
                            }
                            if (SpeedSwitches.On("divide_batch"))
                            {
                                // Ordinal comparison, so owner refs differing only in case count
                                // as different owners.
                                var skipOwners = new HashSet<string>(outOfOrder, StringComparer.Ordinal);
                                foreach (var partsCommand in batch.Elements.Take(prefixEnd).Where(e => e.Action == "create_wall_parts"))
                                {
                                    var ownerRef = partsCommand.OwnerRef;
                                    // An owner whose parts were not pre-made is also skipped for
                                    // bulk division, so divisions of that owner are applied row by
                                    // row.
                                    if (ownerRef != null && !CreateWallPartsService.IsPreMade(doc, ownerRef, preMadeParts))
                                    {
                                        skipOwners.Add(ownerRef);
                                    }
                                }
                                // PreDivide gets each eligible divide row with its index, so
                                // results can be matched back to rows through preDivided.
                                preDivided = DivideWallLayerService.PreDivide(doc, Enumerable.Range(0, prefixEnd)
                                    .Where(divideIndex => batch.Elements[divideIndex].Action == "divide_wall_layer" && !preModalDeclines.ContainsKey(divideIndex))
                                    .Select(divideIndex => (divideIndex, batch.Elements[divideIndex]))
                                    .ToList(), skipOwners);
                                // Divide rows after the prefix are not pre-divided; their count is
                                // recorded only as a profile counter.
                                var lateDivides = Enumerable.Range(prefixEnd, batch.Elements.Count - prefixEnd)
                                    .Count(late => batch.Elements[late].Action == "divide_wall_layer" && !preModalDeclines.ContainsKey(late));
                                if (lateDivides > 0)
                                {
                                    Profile.Count("divide.batch.fallback.not_leading", lateDivides);
                                }
                            }
                        }

                        // Whether any work was done ahead of the loop; HonoursCancelAt uses it to
                        // decide if a cancel can be honoured at a given row.
                        var preMade = preMadeParts.Count > 0 || preDivided.Count > 0;
                        var stopDeferred = false;
                        TxPlanState plan = default;
                        // Chunked transactions are used only when the batch_tx switch is on;
                        // perRowUntil and splitRows start empty and are updated through AfterRow
                        // and the split path.
                        plan.batchTxOn = SpeedSwitches.On("batch_tx");
                        plan.batchTxSize = BatchTxPlan.ChunkSize;
                        plan.perRowUntil = 0;
                        plan.splitRows = new HashSet<int>();

                        for (var i = 0; i < batch.Elements.Count; i++)
                        {
                            // When the cancel cannot be honoured at row i, a stop request is only
                            // logged, once, and the row still runs; the check repeats on later
                            // rows until cancelling is allowed.
                            if (!BatchPrefix.HonoursCancelAt(i, prefixEnd, preMade))
                            {
                                if (!stopDeferred && BatchStop.ShouldStop(owner._cancels.StopRequested(batch.RequestId)))
                                {
                                    stopDeferred = true;
                                    Trace.TraceInformation($"[MessageHandler] batch {batch.RequestId}: evt=batch_stop_deferred at row {i}: rows 0..{prefixEnd - 1} were done ahead, so the cancel is honoured at row {prefixEnd}");
                                }
                            }
                            else if (BatchStop.ShouldStop(owner._cancels.StopRequested(batch.RequestId)))
                            {
                                // On a stop, any open chunk is first committed through row i - 1;
                                // if the commit reports a different index, that index becomes the
                                // stop point, so the reported stop matches what was kept.
                                stoppedAtIndex = i;
                                if (chunk.openChunk != null)
                                {
                                    var closedAt = CommitOpenChunk(i - 1, ref chunk, ref plan);
                                    if (closedAt.HasValue)
                                    {
                                        stoppedAtIndex = closedAt.Value;
                                    }
                                }
                                Trace.TraceInformation($"[MessageHandler] batch {batch.RequestId}: evt=batch_stopped stoppedBy=cancel at row {i} of {batch.Elements.Count}");
                                break;
                            }

                            var element = batch.Elements[i];
                            // Count before the row runs; if the row adds no wall, a null is added
                            // afterwards so createdWalls keeps exactly one slot per row for
                            // HostWallIndex lookups.
                            var wallsBefore = createdWalls.Count;

                            // Rows declined before the modal are reported as failures without
                            // touching the model, but still take a wall slot and go through
                            // AfterRow so chunk bookkeeping stays in step.
                            if (preModalDeclines.TryGetValue(i, out var declined))
                            {
                                Trace.TraceError($"[MessageHandler] Element {i} ({element.Action}) declined pre-modal: {declined.Message}");
                                failures.Add(BatchFailure.From(i, element, declined));
                                if (createdWalls.Count == wallsBefore)
                                {
                                    createdWalls.Add(null);
                                }
                                var resumeAfterDecline = AfterRow(i, ref chunk, ref plan);
                                if (resumeAfterDecline.HasValue)
                                {
                                    // AfterRow may return the row to resume from; subtracting one
                                    // undoes the loop's own increment. Example: a resume value of
                                    // 7 sets i to 6, and the next pass runs row 7.
                                    i = resumeAfterDecline.Value - 1;
                                }
                                continue;
                            }

                            // A chunk opens only when none is open and the plan allows one at this
                            // row.
                            if (chunk.openChunk == null && ShouldOpenChunk(i, ref plan))
                            {
                                // Snapshot of the list counts and the delete mark when the chunk
                                // opens; the finally block uses it to cut back what an abandoned
                                // chunk produced.
                                chunk.openChunkStart = (createdElements.Count, failures.Count, extraStampTargets.Count, createdWalls.Count, measuredDeletes.Mark());
                                chunk.openChunk = BatchTx.Open(doc, i);
                            }
                            // Each row is entered into the open chunk before running, so the chunk
                            // can later tell whether that row was committed.
                            chunk.openChunk?.Enter(i);

                            var memberStart = BatchTiming.Now();
                            try
                            {
                                switch (element.Action)
                                {
                                    case "create_wall":
                                    {
                                        // The new wall is added to createdWalls so later door and
                                        // window rows in the batch can use it as a host.
                                        var wall = WallCreator.Create(doc, element);
                                        createdWalls.Add(wall);
                                        // The last argument stores an integer read from one
                                        // built-in parameter of the new wall, or null when the
                                        // wall has no such parameter.
                                        createdElements.Add(new CreatedElement(i, wall.Id.Value, element.Action, null, null, null, null, null, null, null,
                                            WallActionResult.Of(wall.get_Parameter((BuiltInParameter)(-1001122))?.AsInteger())));
                                        break;
                                    }
                                    case "place_door":
                                    {
                                        // HostWallSlot.Resolve turns the row's HostWallIndex into
                                        // a position in createdWalls, given how many slots exist
                                        // so far; a null slot means that row did not produce a
                                        // wall.
                                        var slot = HostWallSlot.Resolve(element.HostWallIndex, createdWalls.Count);
                                        var hostWall = createdWalls[slot];
                                        if (hostWall == null)
                                        {
                                            throw new InvalidOperationException($"Host wall at index {slot} was not created (wall creation/update failed earlier in batch)");
                                        }
                                        var door = DoorPlacer.Place(doc, element, hostWall);
                                        createdElements.Add(new CreatedElement(i, door.Id.Value, element.Action, null, null, null, null, null, null, null, null));
                                        break;
                                    }
                                    case "place_window":
                                    {
                                        var slot = HostWallSlot.Resolve(element.HostWallIndex, createdWalls.Count);
                                        var hostWall = createdWalls[slot];
                                        if (hostWall == null)
                                        {
                                            throw new InvalidOperationException($"Host wall at index {slot} was not created (wall creation/update failed earlier in batch)");
                                        }
                                        var window = WindowPlacer.Place(doc, element, hostWall);
                                        createdElements.Add(new CreatedElement(i, window.Id.Value, element.Action, null, null, null, null, null, null, null, null));
                                        break;
                                    }
                                    case "place_insulation_batt":
                                    {
                                        var batt = InsulationBattPlacer.Place(doc, element);
                                        createdElements.Add(new CreatedElement(i, batt.Id.Value, element.Action, null, null, null, null, null, null, null, null));
                                        break;
                                    }
                                    case "place_wall_layer":
                                    {
                                        // Warnings collected by PlaceLayer are reported only when
                                        // there is at least one; otherwise the field stays null.
                                        var layerWarnings = new List<string>();
                                        var layer = InsulationBattPlacer.PlaceLayer(doc, element, InsulationBattPlacer.WallLayer, layerWarnings);
                                        createdElements.Add(new CreatedElement(i, layer.Id.Value, element.Action, layerWarnings.Count > 0 ? layerWarnings : null, null, null, null, null, null, null, null));
                                        break;
                                    }
                                    case "place_wall_layer_outline":
                                    {
                                        var outline = WallLayerOutlinePlacer.Place(doc, element);
                                        createdElements.Add(new CreatedElement(i, outline.Id.Value, element.Action, null, null, null, null, null, null, null, null));
                                        break;
                                    }
                                    case "divide_wall_layer":
                                    {
                                        // A pre-divided result for this row is taken and removed;
                                        // without one, the division is applied now.
                                        var divided = preDivided.Remove(i, out var alreadyDivided) ? alreadyDivided : DivideWallLayerService.Apply(doc, element);
                                        createdElements.Add(new CreatedElement(i, divided.ElementId, element.Action, null, null, null, null, null, null, null,
                                            divided.Result with { Made = DivideMade.Of(divided.MadeIds, divided.MadeMakerIds, null) }));
                                        // Division pieces and makers are queued as extra stamp
                                        // targets under this row, tagged with their kind.
                                        extraStampTargets.AddRange((divided.MadeIds ?? Array.Empty<long>()).Select(id => (i, id, "division_piece")));
                                        extraStampTargets.AddRange((divided.MadeMakerIds ?? Array.Empty<long>()).Select(id => (i, id, "division_maker")));
                                        break;
                                    }
                                    case "create_wall_parts":
                                    {
                                        // Apply receives the pre-made parts map, so a row whose
                                        // parts were made in bulk reuses them.
                                        var parts = CreateWallPartsService.Apply(doc, element, preMadeParts);
                                        createdElements.Add(new CreatedElement(i, parts.ElementId, element.Action, null, null, null, null, null, null, null, parts.Result));
                                        extraStampTargets.AddRange((parts.MadeIds ?? Array.Empty<long>()).Select(id => (i, id, "part")));
                                        break;
                                    }
                                    case "offset_part_face":
                                    {
                                        var offset = OffsetPartFaceService.Apply(doc, element);
                                        createdElements.Add(new CreatedElement(i, offset.ElementId, element.Action, null, null, null, null, null, null, null, offset.Result));
                                        break;
                                    }
                                    case "place_framing":
                                    {
                                        var framing = FramingPlacer.Place(doc, element, out var framingWarnings, out var headerType);
                                        createdElements.Add(new CreatedElement(i, framing.Id.Value, element.Action, framingWarnings, null, null, null, null, null, null, PlaceFramingResult.Of(headerType)));
                                        // A header type counts as an extra stamp target only when
                                        // this placement created it.
                                        if (headerType != null && headerType.Created)
                                        {
                                            extraStampTargets.Add((i, headerType.TypeId, "framing_type"));
                                        }
                                        break;
                                    }
                                    case "place_framing_in_host":
                                    {
                                        // Both points are required before the host is resolved, so
                                        // a row without them fails with the host_not_usable code.
                                        if (element.StartPoint == null || element.EndPoint == null)
                                        {
                                            throw new BatchElementException("host_not_usable", "place_framing_in_host requires 'startPoint' and 'endPoint' in WALL-LOCAL coordinates (u along the wall, v up from its base, w from the core mid-plane).");
                                        }
                                        // A host resolved earlier for this row is reused;
                                        // otherwise it is resolved now from the document.
                                        var host = hostedFrames.TryGetValue(i, out var resolvedHost) ? resolvedHost : FramingHostResolver.Resolve(doc, element);
                                        // The wall-local frame converts the row's (u, v, w) points
                                        // into world coordinates and supplies the wall's plan
                                        // direction and host level for placement.
                                        var frame = WallLocalFrame.Of(doc, host);
                                        var start = frame.ToWorld(element.StartPoint.X, element.StartPoint.Y, element.StartPoint.Z);
                                        var end = frame.ToWorld(element.EndPoint.X, element.EndPoint.Y, element.EndPoint.Z);
                                        var framing = FramingPlacer.Place(doc, element, start, end, frame.AlongPlan, out var framingWarnings, out var headerType, frame.HostLevel);
                                        createdElements.Add(new CreatedElement(i, framing.Id.Value, element.Action, framingWarnings, null, null, null, null, null, null,
                                            FramingInHostActionResult.Of(element.OwnerRef, SharedParameterHelper.ReadOwnerRef(framing), headerType)));
                                        if (headerType != null && headerType.Created)
                                        {
                                            extraStampTargets.Add((i, headerType.TypeId, "framing_type"));
                                        }
                                        break;
                                    }
                                    case "place_column":
                                    {
                                        var column = ColumnPlacer.Place(doc, element);
                                        createdElements.Add(new CreatedElement(i, column.Id.Value, element.Action, null, null, null, null, null, null, null, null));
                                        break;
                                    }
                                    case "create_footing":
                                    {
                                        // The footing is created first; reinforcement is added
                                        // only when FootingRebar has entries.
                                        var footing = FoundationCreator.Create(doc, element);
                                        List<string> footingWarnings = null;
                                        List<long> rebarIds = null;
                                        var rebar = element.FootingRebar;
                                        if (rebar != null && rebar.Count > 0)
                                        {
                                            try
                                            {
                                                var mats = FootingReinforcementBaker.Bake(doc, element, footing);
                                                footingWarnings = mats.Warnings.Count > 0 ? mats.Warnings : null;
                                                rebarIds = mats.CreatedRebarIds;
                                            }
                                            catch (Exception matsError)
                                            {
                                                Trace.TraceError($"[MessageHandler] Footing mats for '{element.BimElementId}' failed: {matsError.Message} (footing ElementId={footing.Id.Value} kept)");
                                                footingWarnings = new List<string>
                                                {
                                                    $"mats FAILED — {matsError.Message}. The footing was placed (ElementId={footing.Id.Value}) but carries no reinforcement."
                                                };
                                            }
                                        }
                                        // CreatedChildren.Rebar splits the rebar ids into two
                                        // values, passed as the fourth and fifth fields; rebarIds
                                        // stays null when no rebar was asked for or baking failed.
                                        createdElements.Add(new CreatedElement(i, footing.Id.Value, element.Action, footingWarnings,
                                            CreatedChildren.Rebar(rebarIds).Item1, CreatedChildren.Rebar(rebarIds).Item2, null, null, null, null, null));
                                        break;
                                    }
                                    case "create_pile":
                                    {
                                        // Same flow as footings: the pile stays even when its
                                        // reinforcement fails, and the failure becomes a warning.
                                        var pile = FoundationCreator.CreatePile(doc, element);
                                        List<string> pileWarnings = null;
                                        List<long> rebarIds = null;
                                        var rebar = element.PileRebar;
                                        if (rebar != null && rebar.Count > 0)
                                        {
                                            try
                                            {
                                                var cage = PileReinforcementBaker.Bake(doc, element, pile);
                                                pileWarnings = cage.Warnings.Count > 0 ? cage.Warnings : null;
                                                rebarIds = cage.CreatedRebarIds;
                                            }
                                            catch (Exception cageError)
                                            {
                                                Trace.TraceError($"[MessageHandler] Pile cage for '{element.BimElementId}' failed: {cageError.Message} (pile ElementId={pile.Id.Value} kept)");
                                                pileWarnings = new List<string>
                                                {
                                                    $"cage FAILED — {cageError.Message}. The pile was placed (ElementId={pile.Id.Value}) but carries no reinforcement."
                                                };
                                            }
                                        }
                                        createdElements.Add(new CreatedElement(i, pile.Id.Value, element.Action, pileWarnings,
                                            CreatedChildren.Rebar(rebarIds).Item1, CreatedChildren.Rebar(rebarIds).Item2, null, null, null, null, null));
                                        break;
                                    }
                                    case "create_framing":
                                    {
                                        var beam = ConcreteFramingCreator.Create(doc, element);
                                        createdElements.Add(new CreatedElement(i, beam.Id.Value, element.Action, null, null, null, null, null, null, null, null));
                                        break;
                                    }
                                    case "create_room":
                                    {
                                        Room room = RoomCreator.Create(doc, element);
                                        createdElements.Add(new CreatedElement(i, room.Id.Value, element.Action, null, null, null, null, null, null, null, null));
                                        break;
                                    }
                                    case "create_floor":
                                    {
                                        var floor = FloorCreator.Create(doc, element);
                                        createdElements.Add(new CreatedElement(i, floor.Id.Value, element.Action, null, null, null, null, null, null, null, null));
                                        break;
                                    }
                                    case "create_ceiling":
                                    {
                                        var ceiling = CeilingCreator.Create(doc, element);
                                        createdElements.Add(new CreatedElement(i, ceiling.Id.Value, element.Action, null, null, null, null, null, null, null, null));
                                        break;
                                    }
                                    // All three MEP actions share one placer; the result records
                                    // the placement mode, the placed height and whether size
                                    // parameters were skipped.
                                    case "place_air_terminal":
                                    case "place_lighting_fixture":
                                    case "place_sprinkler":
                                    {
                                        var placement = MepPlacer.Place(doc, element);
                                        createdElements.Add(new CreatedElement(i, placement.Instance.Id.Value, element.Action, null, null, null, null, null, null, null,
                                            PlaceMepActionResult.Of(placement.PlacementMode, placement.PlacedZFt, placement.SizeParamsSkipped)));
                                        break;
                                    }
                                    case "update_wall":
                                    {
                                        // The target is resolved against the preflight data and
                                        // its expected origin; an unresolved wall throws, which is
                                        // reported as this row's failure.
                                        var wall = UpdateTargetResolver.ResolveOrNull<Wall>(doc, element, preflight, preflight.ExpectedOrigin)
                                            ?? throw new InvalidOperationException("Wall not resolved: " + FormatElementRef.Format(element));
                                        WallCreator.Update(doc, wall, element);
                                        // An updated wall also takes this row's createdWalls slot,
                                        // so later rows can host on it like a new wall.
                                        createdWalls.Add(wall);
                                        createdElements.Add(new CreatedElement(i, wall.Id.Value, element.Action, null, null, null, null, null, null, null, null));
                                        break;
                                    }
                                    case "update_door":
                                    case "update_window":
                                    case "update_column":
                                    {
                                        // Door, window and column updates share one resolve step
                                        // and then branch on the action name to the matching
                                        // updater.
                                        var instance = UpdateTargetResolver.ResolveOrNull<FamilyInstance>(doc, element, preflight, preflight.ExpectedOrigin)
                                            ?? throw new InvalidOperationException("Element not resolved: " + FormatElementRef.Format(element));
                                        if (element.Action == "update_door")
                                        {
                                            DoorPlacer.Update(doc, instance, element);
                                        }
                                        else if (element.Action == "update_window")
                                        {
                                            WindowPlacer.Update(doc, instance, element);
                                        }
                                        else
                                        {
                                            ColumnPlacer.Update(doc, instance, element);
                                        }
                                        createdElements.Add(new CreatedElement(i, instance.Id.Value, element.Action, null, null, null, null, null, null, null, null));
                                        break;
                                    }
                                    case "delete_element":
                                    {
                                        if (!element.RevitElementId.HasValue)
                                        {
                                            throw new InvalidOperationException("delete_element missing revitElementId");
                                        }
                                        // A target that no longer exists is not a failure: the row
                                        // is logged as a warning and still reported with the
                                        // requested id.
                                        var doomed = doc.GetElement(new ElementId(element.RevitElementId.Value));
                                        if (doomed == null)
                                        {
                                            Trace.TraceWarning("[MessageHandler] Element not found for delete (already removed?), " + FormatElementRef.Format(element));
                                            createdElements.Add(new CreatedElement(i, element.RevitElementId.Value, element.Action, null, null, null, null, null, null, null, null));
                                        }
                                        else
                                        {
                                            // The delete runs in its own transaction with a
                                            // BatchFailureHandler as preprocessor and failures
                                            // cleared after rollback, so Revit's failure messages
                                            // are handled by the handler.
                                            using (var deleteTx = new Transaction(doc, "Dralelor: Delete Element"))
                                            {
                                                var options = deleteTx.GetFailureHandlingOptions();
                                                options.SetFailuresPreprocessor(new BatchFailureHandler(null, false));
                                                options.SetClearAfterRollback(true);
                                                deleteTx.SetFailureHandlingOptions(options);
                                                deleteTx.Start();
                                                MeasuredDeletes.Delete(doc, new List<ElementId> { doomed.Id }, "delete_element");
                                                deleteTx.Commit();
                                                // Commit can end in a rolled-back status; the delete
                                                // counted by MeasuredDeletes is then retracted and
                                                // the row is thrown as a rollback.
                                                if (deleteTx.GetStatus() == TransactionStatus.RolledBack)
                                                {
                                                    measuredDeletes.RetractLast();
                                                    throw new TransactionRolledBackException("Delete rolled back by Revit: " + FormatElementRef.Format(element), TransactionStatus.RolledBack, element.BimElementId);
                                                }
                                            }
                                            Trace.TraceInformation("[MessageHandler] Deleted element: " + FormatElementRef.Format(element));
                                            createdElements.Add(new CreatedElement(i, element.RevitElementId.Value, element.Action, null, null, null, null, null, null, null, null));
                                        }
                                        break;
                                    }
                                    // An unknown action throws; it is caught below like any other
                                    // failure of the row.
                                    default:
                                        throw new InvalidOperationException("Unknown element action: " + element.Action);
                                }

                                // Only when the newest created entry belongs to this row is its
                                // element id attached to the chunk, together with the first
                                // framing type id queued for this row, or null.
                                if (chunk.openChunk != null && createdElements.Count > 0 && createdElements[createdElements.Count - 1].Index == i)
                                {
                                    chunk.openChunk.Attach(i, createdElements[createdElements.Count - 1].RevitElementId,
                                        extraStampTargets
                                            .Where(stamp => stamp.Item1 == i && stamp.Item3 == "framing_type")
                                            .Select(stamp => (long?)stamp.Item2)
                                            .FirstOrDefault());
                                }
                            }
                            catch (Exception splitError) when (chunk.openChunk != null && !chunk.openChunk.RowCommitted(i) && splitError is not OperationCanceledException)
                            {
                                Trace.TraceInformation($"[MessageHandler] batch {batch.RequestId}: evt=batch_tx_split row {i} ({element.Action}) {splitError.GetType().Name}: {splitError.Message}");
                                Profile.Count("batch_tx.split_rows", 1L);
                                // The row is marked as split in the plan that ShouldOpenChunk and
                                // AfterRow receive.
                                plan.splitRows.Add(i);
                                // The chunk is committed through the previous row, and the loop
                                // resumes at the index it returns, or at row i when it returns
                                // null. Example: row 13 fails and the commit returns null, so i
                                // becomes 12 and row 13 runs again.
                                i = CommitOpenChunk(i - 1, ref chunk, ref plan).GetValueOrDefault(i) - 1;
                                continue;
                            }
                            catch (TransactionRolledBackException rolledBack)
                            {
                                Trace.TraceError($"[MessageHandler] Element {i} ({element.Action}) rolled back: {rolledBack.Message}, {FormatElementRef.Format(element)}");
                                // A rolled-back row is recorded with element id 0 and the
                                // rolled_back outcome, which is left out of the landed count and
                                // the footprint ids.
                                createdElements.Add(new CreatedElement(i, 0L, element.Action, new List<string> { $"commit status {rolledBack.Status}" }, null, null, null, null, null, "rolled_back", null));
                            }
                            catch (Exception failure)
                            {
                                // Position and host notes are added only when they apply, to help
                                // trace which row failed.
                                var positionNote = element.Position == null
                                    ? ""
                                    : $", position=({element.Position.X:F2}, {element.Position.Y:F2}, {element.Position.Z:F2})";
                                var hostNote = element.Action == "place_door" || element.Action == "place_window"
                                    ? $", hostWallIndex={element.HostWallIndex}"
                                    : "";
                                Trace.TraceError($"[MessageHandler] Element {i} ({element.Action}) failed: {failure.Message}, {FormatElementRef.Format(element)}{positionNote}{hostNote}");
                                failures.Add(BatchFailure.From(i, element, failure));
                            }

                            // Keeps the one-slot-per-row rule on createdWalls for rows that failed
                            // or make no wall.
                            if (createdWalls.Count == wallsBefore)
                            {
                                createdWalls.Add(null);
                            }

                            timing.Member(memberStart, BatchTiming.Now());
                            // The profile index adds chunkFrom, so rows are numbered across the
                            // whole batch rather than within this chunk.
                            profile?.Member(chunkFrom + i, element.Action, memberStart, BatchTiming.Now());
                            owner.OnProgress?.Invoke(i + 1, batch.Elements.Count, element.Action);

                            // Progress goes to the client every ProgressInterval rows and on the
                            // last row. Example: with an interval of 10 and 25 rows, it is sent
                            // after rows 10, 20 and 25.
                            if ((i + 1) % ProgressInterval == 0 || i == batch.Elements.Count - 1)
                            {
                                var progress = new ProgressResponse(batch.RequestId, "progress", i + 1, batch.Elements.Count, element.Action);
                                // The send is not awaited; a failed send is only logged and does
                                // not affect the batch.
                                client.SendJsonAsync(progress).ContinueWith(
                                    t => Trace.TraceWarning("[MessageHandler] progress send failed: " + t.Exception?.GetBaseException().Message),
                                    TaskContinuationOptions.OnlyOnFaulted);
                            }

                            // AfterRow can close a chunk and send the loop back to an earlier row;
                            // one is subtracted because of the loop increment.
                            var resumeAt = AfterRow(i, ref chunk, ref plan);
                            if (resumeAt.HasValue)
                            {
                                i = resumeAt.Value - 1;
                            }
                        }
                    }
                    finally
                    {
                        // A chunk still open here, after a throw or a break, is rolled back and
                        // disposed, and the delete counter and stamp targets are cut back to the
                        // snapshot taken when it opened.
                        if (chunk.openChunk != null)
                        {
                            chunk.openChunk.Abandon();
                            chunk.openChunk.Dispose();
                            chunk.openChunk = null;
                            measuredDeletes.Restore(chunk.openChunkStart.Item5);
                            // Each row that produced an entry since the chunk opened gets the same
                            // rollback note; Distinct keeps one key per row for ToDictionary.
                            var abandonedRows = createdElements
                                .Skip(chunk.openChunkStart.Item1)
                                .Select(made => made.Index)
                                .Distinct()
                                .ToDictionary(row => row, _ => "batch_tx: rolled back with its chunk as the batch loop exited.");
                            // Reconcile updates createdElements from the chunk's start position
                            // using those notes.
                            BatchTxPlan.Reconcile(createdElements, chunk.openChunkStart.Item1, abandonedRows);
                            extraStampTargets.RemoveRange(chunk.openChunkStart.Item3, extraStampTargets.Count - chunk.openChunkStart.Item3);
                        }

                        // A cancelled batch is not judged, unless an earlier reason for skipping
                        // is already set.
                        if (stoppedAtIndex.HasValue && footprintSkipped == null)
                        {
                            footprintSkipped = "cancelled";
                        }

                        var footprint = batch.Footprint;
                        // Judging runs only while the group is still started, since it reads the
                        // model the batch produced.
                        if (footprint != null && footprintSkipped == null && group.GetStatus() == TransactionStatus.Started)
                        {
                            try
                            {
                                // A footprint that breaks plan rules is not judged; it is only
                                // marked invalid.
                                if (PlanFootprintRules.Violations(footprint).Count > 0)
                                {
                                    footprintSkipped = "invalid_footprint";
                                }
                                else
                                {
                                    // Ids of elements that landed and whose footprint signature
                                    // creates exactly one element, plus every extra stamp target
                                    // id, form the set the reader treats as created by this batch.
                                    var createdIds = new HashSet<long>();
                                    foreach (var created in createdElements)
                                    {
                                        if (created.Outcome != "rolled_back")
                                        {
                                            var signature = FootprintSignatures.For(created.Action);
                                            if (signature != null && signature.Creates == "one")
                                            {
                                                createdIds.Add(created.RevitElementId);
                                            }
                                        }
                                    }
                                    foreach (var extra in extraStampTargets)
                                    {
                                        createdIds.Add(extra.Item2);
                                    }
                                    // Without a pre-read, the reader gets an empty map of earlier
                                    // readings.
                                    var reader = new RevitFootprintReader(doc, createdWalls, createdIds,
                                        footprintPreRead ?? new Dictionary<RowTargetRef, RowReading>());
                                    // A failure while judging is only logged and marked; the batch
                                    // result is unaffected.
                                    footprintJudged = FootprintGate.Judge(footprint, FootprintRowTargets.Inputs(batch.Elements, reader, null));
                                    footprintCreatedCount = createdIds.Count;
                                }
                            }
                            catch (Exception judgeError)
                            {
                                footprintSkipped = "judging_failed";
                                Trace.TraceWarning($"[MessageHandler] batch {batch.RequestId}: evt=footprint_judged failed, batch unaffected: {judgeError.GetType().Name}: {judgeError.Message}");
                            }
                        }

                        // Stamping runs only while the group is open, so its writes land in the
                        // same undo entry; any failure is only logged.
                        if (group.GetStatus() == TransactionStatus.Started)
                        {
                            try
                            {
                                StampAgentCreated(doc, batch, createdElements, relayed, extraStampTargets);
                            }
                            catch (Exception stampError)
                            {
                                Trace.TraceWarning($"[MessageHandler] batch {batch.RequestId}: evt=agent_stamp unexpected failure, batch unaffected: {stampError.GetType().Name}: {stampError.Message}");
                            }
                        }

                        var assimilateStart = BatchTiming.Now();
                        if (group.GetStatus() == TransactionStatus.Started)
                        {
                            // landed counts entries not marked rolled_back, including rows
                            // reported for already-removed deletes; committed tells whether any
                            // commit happened since the group started.
                            var landed = createdElements.Count(e => e.Outcome != "rolled_back");
                            var committed = ModelChange.Commits > commitsInGroup;
                            // A cancelled batch gets a name built from the action names, the
                            // landed count and the total row count; a null action counts as an
                            // empty string.
                            appliedUndoName = stoppedAtIndex.HasValue
                                ? UndoNames.BatchCancelled(batch.Elements.Select(e => e.Action ?? "").ToList(), landed, batch.Elements.Count)
                                : UndoNames.Batch(batch.Elements.Select(e => e.Action ?? "").ToList(), landed);
                            group.SetName(appliedUndoName);
                            // NoOpWrites.KeepGroup decides from landed and committed whether the
                            // group becomes one undo entry or is rolled back so that no empty
                            // entry is left.
                            if (NoOpWrites.KeepGroup(landed, committed))
                            {
                                group.Assimilate();
                                Trace.TraceInformation($"[MessageHandler] batch {batch.RequestId}: undo group '{appliedUndoName}' assimilated (landed={landed}, committed={(committed ? "true" : "false")}).");
                            }
                            else
                            {
                                group.RollBack();
                                Trace.TraceInformation($"[MessageHandler] batch {batch.RequestId}: undo group '{appliedUndoName}' rolled back empty (landed=0, committed=false): no undo entry.");
                            }
                        }
                        else
                        {
                            // The group was already closed by the time this code ran, so it is
                            // neither renamed nor assimilated, and only a warning is logged.
                            Trace.TraceWarning($"[MessageHandler] batch {batch.RequestId}: undo group '{undoGroupName}' was already {group.GetStatus()} and was NOT assimilated here, so the undo stack may not collapse into a single entry.");
                        }
                        timing.Phase("assimilate_ms", assimilateStart, BatchTiming.Now());
                    }

                    // The apply phase is measured from the shared-parameter step through
                    // assimilation.
                    timing.Phase("apply_ms", applyStart, BatchTiming.Now());
                    // changed comes from OffsetPartFacePlan.ChangedCount over createdElements, and
                    // undoName stays unset if the group was not started; windowCommitted is true
                    // when any commit happened since the shared-parameter step.
                    return new Dictionary<string, object>
                    {
                        ["changed"] = OffsetPartFacePlan.ChangedCount(createdElements),
                        ["undoName"] = appliedUndoName,
                        ["windowCommitted"] = ModelChange.Commits > commitsBeforeApply,
                    };
                }
            }
        }
    }
}
