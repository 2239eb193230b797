/*
 * Carries out two kinds of write request from the bridge: baking CXR reinforcement onto one
 * column, and creating a batch of footings and piles with their rebar. Each handler first reads
 * the JSON node, checks or counts its inputs and builds a summary. It then hands a lambda to
 * Marshal, which resolves the target document and does the model work. Shared parameters are
 * committed in a transaction of their own before any element work, so a later rollback of the
 * element work leaves them in place. ApplyFoundationBatch creates each element inside one
 * TransactionGroup, keeps separate lists of created rows and failures, and then either merges the
 * group into one undo entry or rolls it back. AttachFoundationProvenance then stamps plan data on
 * the created elements and reads the results back into each reply row.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Dralelor.RevitPlugin.Models;
using Dralelor.RevitPlugin.Revit;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// Routes JSON requests from the bridge to Revit API methods.
/// </summary>
internal static partial class PipeDispatcher
{
    /// <summary>
    /// Turns a three-state flag into a label: true gives on, false gives off, and null gives the
    /// empty string.
    /// </summary>
    internal static string OnOffLabel(bool? b, string on, string off)
    {
        return b == true ? on : b == false ? off : "";
    }

    /// <summary>
    /// Serializes without indentation; Error and PendingConfirmationRefusal use it for their
    /// envelopes.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = false };

    /// <summary>
    /// The request id of the pipe message currently being dispatched, carried across the async flow.
    /// </summary>
    private static readonly AsyncLocal<string?> CurrentRequestId = new();

    /// <summary>
    /// The action name of the pipe message currently being dispatched, carried across the async flow.
    /// </summary>
    private static readonly AsyncLocal<string?> CurrentAction = new();

    /// <summary>
    /// Used here to deserialize BakeCxrReinforcementCommand from the request node.
    /// </summary>
    private static readonly JsonSerializerOptions DoorAJson = new()
    {
        // The wire fields are camelCase; the C# properties are PascalCase.
        PropertyNameCaseInsensitive = true,
    };

    private sealed record ParsedFamilyOps(List<FamilyEditPlan.FamilyOp> Ops, string? Refusal);

    /// <summary>
    /// Bakes CXR reinforcement onto a column as one approved, named write.
    /// A re-bake replaces the prior cage.
    /// </summary>
    private static async Task<string> HandleCxrBakeReinforcementAsync(JsonNode node, string requestId)
    {
        var cmd = JsonSerializer.Deserialize<BakeCxrReinforcementCommand>(node, DoorAJson);
        // A missing command or a blank ColumnId returns an error envelope before Marshal runs, so
        // nothing touches the model.
        if (cmd == null || string.IsNullOrWhiteSpace(cmd.ColumnId))
            return Error(requestId, "bake_cxr_reinforcement: missing columnId");
        // Clamped to at least one so the column itself counts: an empty Rebar list gives 1, and 12
        // entries give 12.
        var affected = Math.Max(1, cmd.Rebar.Count);
        return await Marshal(app =>
        {
            // The document comes from the request node, and its label is passed to CommitWrite as
            // targetDocLabel.
            var doc = DocTargeting.ResolveDoc(app, node);
            var bgDoc = DocTargeting.BackgroundDocLabel(app, doc);
            var summary =
                $"Bake CXR reinforcement onto “{cmd.ColumnId}” " +
                $"({cmd.Rebar.Count} rebar entries; re-bake replaces the prior cage).";
            var name = "Dralelor: Bake CXR reinforcement";
            // The SingleUndo group is opened before CommitWrite and receives its result through
            // Done; manageTransaction is false because the lambda opens its own transactions.
            using var group = SingleUndo.Begin(doc, name);
            return group.Done(WriteGate.CommitWrite(doc, requestId, "Bake CXR reinforcement", summary,
                name, affected, WriteKind.Benign, () =>
                {
                    // A failure to ensure the shared parameters is only traced as a warning, and
                    // the bake still runs; a non-null line from EnsureParamsRolledBackLine is
                    // logged the same way.
                    try
                    {
                        using var psTx = new Transaction(doc, "Dralelor: Ensure Shared Parameters");
                        var psSink = Dralelor.RevitPlugin.Revit.FailureHandling.Install(psTx);
                        psTx.Start();
                        Dralelor.RevitPlugin.Revit.SharedParameterHelper.EnsureSharedParameters(doc);
                        var psWarn = Dralelor.RevitPlugin.Revit.FailureHandling.EnsureParamsRolledBackLine(psTx.Commit(), psSink.CapturedErrors);
                        if (psWarn != null) Trace.TraceWarning($"[PipeDispatcher] {psWarn}");
                    }
                    catch (Exception psEx)
                    {
                        Trace.TraceWarning($"[PipeDispatcher] Failed to ensure shared parameters: {psEx.Message}");
                    }

                    // BeginBatch is called before the bake and LoadedFamilies is read after it, so
                    // the reply lists what FamilyEnsurer gathered over this bake.
                    FamilyEnsurer.BeginBatch();
                    // A missing rotation defaults to 0.0 degrees; the four null arguments are
                    // passed as they stand.
                    var res = ReinforcementBaker.Bake(doc, cmd.ColumnId!, cmd.Rebar,
                        cmd.RotationDeg ?? 0.0, null, null, null, null, cmd.BarTypes);
                    var loaded = FamilyEnsurer.LoadedFamilies();
                    // Empty rebar-id, warning, failure and family lists are sent as null, and
                    // DoorAAudit receives the number of rebar created.
                    return DoorAAudit(new BakeCxrReinforcementResponse(
                        requestId, "bake_cxr_reinforcement_response", cmd.ColumnId,
                        res.CreatedRebarIds.Count > 0 ? res.CreatedRebarIds : null,
                        res.Warnings.Count > 0 ? res.Warnings : null,
                        res.Failures.Count > 0 ? res.Failures : null,
                        loaded.Count > 0 ? loaded.ToList() : null),
                        res.CreatedRebarIds.Count);
                }, targetDocLabel: bgDoc, manageTransaction: false));
        });
    }

    private static async Task<string> HandleCreateBatchAsync(JsonNode node, string requestId)
    {
        var batch = PipeBatchPlan.Parse(node);
        var affected = PipeBatchPlan.AffectedCount(batch);
        var summary = PipeBatchPlan.Summary(batch);

        // One undo entry name for the whole batch.
        var undoGroupName = UndoNames.Batch(batch.Elements.Select(e => e.Action ?? "").ToList());

        // The scope carries every value prepared above, and its Run(app) result becomes the reply.
        return await Marshal(app => new FoundationBatchScope
        {
            node = node, requestId = requestId, undoGroupName = undoGroupName, summary = summary,
            affected = affected, batch = batch,
        }.Run(app));
    }

    /// <summary>
    /// Builds the refusal envelope for an inline write that raced an open preview card: the plain
    /// <see cref="Error"/> shape plus the <c>code</c> and <c>pendingConfirmation</c> fields.
    /// </summary>
    internal static string PendingConfirmationRefusal(string requestId, PendingConfirmation.Snapshot open) =>
        JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["type"] = "error_response",
            ["requestId"] = requestId,
            ["message"] = PendingConfirmation.Message(open),
            ["code"] = "pending_confirmation",
            ["pendingConfirmation"] = open.ToWire(),
        }, JsonOpts);

    /// <summary>
    /// The code key is present only when code is non-null. The cast to object lets the conditional
    /// choose between the two anonymous shapes.
    /// </summary>
    private static string Error(string requestId, string message, string? code = null) =>
        JsonSerializer.Serialize(code == null
            ? (object)new { type = "error_response", requestId, message }
            : new { type = "error_response", requestId, message, code }, JsonOpts);

    /// <summary>
    /// Creates the batch's footings and piles (with their reinforcement) inside one named transaction group,
    /// which is assimilated into a single undo entry when something landed and rolled back otherwise.
    /// Shared parameters are ensured beforehand in their own transaction.
    /// </summary>
    private static Dictionary<string, object?> ApplyFoundationBatch(
        Document doc, string requestId, BatchCommand batch, string undoGroupName)
    {
        // Timing starts before the shared-parameter step, so the reported milliseconds cover the
        // whole batch, including that step.
        var perFlag = Stopwatch.StartNew();
        var created = new List<CreatedElement>();
        var failed = new List<FailureDetail>();

        // Snapshot taken before the shared-parameter transaction; compare it with
        // windowAfterStart, which is taken after that commit.
        var windowBefore = ModelChange.Commits;

        // Shared parameters commit OUTSIDE the undo group, in a preceding transaction.
        try
        {
            // Because this commits before the group starts, a rollback of an empty group later
            // does not undo the parameters.
            using var psTx = new Transaction(doc, "Dralelor: Ensure Shared Parameters");
            var psSink = Dralelor.RevitPlugin.Revit.FailureHandling.Install(psTx);
            psTx.Start();
            Dralelor.RevitPlugin.Revit.SharedParameterHelper.EnsureSharedParameters(doc);
            var psWarn = Dralelor.RevitPlugin.Revit.FailureHandling.EnsureParamsRolledBackLine(psTx.Commit(), psSink.CapturedErrors);
            if (psWarn != null) Trace.TraceWarning($"[PipeDispatcher] {psWarn}");
        }
        catch (Exception psEx)
        {
            Trace.TraceWarning($"[PipeDispatcher] Failed to ensure shared parameters: {psEx.Message}");
        }

        // These three calls happen once before the loop; UpsertLedger.WasReplaced and
        // FamilyEnsurer.LoadedFamilies are read later for this batch.
        FoundationCreator.BeginBatch();
        FamilyEnsurer.BeginBatch();
        UpsertLedger.BeginBatch();

        Trace.TraceInformation(
            $"[PipeDispatcher] batch {batch.RequestId}: undo group '{undoGroupName}' over {batch.Elements.Count} element(s)");

        string? finalUndoName = null;
        using (var group = new TransactionGroup(doc, undoGroupName))
        {
            group.Start();
            var windowAfterStart = ModelChange.Commits;
            try
            {
                // Each element has its own try, so one failure is recorded and the loop goes on;
                // the index i stays on every row so results map back to request positions.
                for (var i = 0; i < batch.Elements.Count; i++)
                {
                    var element = batch.Elements[i];
                    try
                    {
                        switch (element.Action)
                        {
                            case "create_footing":
                            {
                                // If placing the footing throws, the whole element fails in the
                                // outer catch; only a failure in the mats below is downgraded to a
                                // warning.
                                var bimFooting = FoundationCreator.Create(doc, element);

                                List<string>? matWarn = null;
                                List<long>? matIds = null;
                                // With FootingRebar null or empty no bake runs, so matIds stays
                                // null and no rebar children are reported.
                                if (element.FootingRebar is { Count: > 0 })
                                {
                                    try
                                    {
                                        var bake = FootingReinforcementBaker.Bake(doc, element, bimFooting);
                                        matWarn = bake.Warnings.Count > 0 ? bake.Warnings : null;
                                        matIds = bake.CreatedRebarIds;
                                    }
                                    catch (Exception matEx)
                                    {
                                        // The footing is placed; the failed mats are reported as a warning
                                        // instead of failing the element.
                                        Trace.TraceError($"[PipeDispatcher] Footing mats for '{element.BimElementId}' " +
                                            $"failed: {matEx.Message} (footing " +
                                            $"ElementId={((Autodesk.Revit.DB.Element)bimFooting).Id.Value} kept)");
                                        matWarn = new List<string>
                                        {
                                            "mats FAILED — " + matEx.Message +
                                            ". The footing was placed (ElementId=" +
                                            ((Autodesk.Revit.DB.Element)bimFooting).Id.Value +
                                            ") but carries no reinforcement.",
                                        };
                                    }
                                }

                                // ClassifyOutcome receives whether UpsertLedger saw this
                                // BimElementId replaced; its result is what the finally block
                                // reads to count landed rows.
                                created.Add(new CreatedElement(i, ((Autodesk.Revit.DB.Element)bimFooting).Id.Value, element.Action, matWarn,
                                    CreatedChildren.Rebar(matIds).Item1, CreatedChildren.Rebar(matIds).Item2,
                                    null, null, null,
                                    BatchActionClassifier.ClassifyOutcome(element.Action,
                                        UpsertLedger.WasReplaced(element.BimElementId), true),
                                    null));
                                break;
                            }
                            case "create_pile":
                            {
                                // Same flow as the footing: a failure in CreatePile fails the
                                // element, while a failure in the cage only adds a warning.
                                var bimPile = FoundationCreator.CreatePile(doc, element);

                                List<string>? matWarn = null;
                                List<long>? matIds = null;
                                if (element.PileRebar is { Count: > 0 })
                                {
                                    // Failure-isolated like the footing mats: the pile stays and the miss is reported.
                                    try
                                    {
                                        var cage = PileReinforcementBaker.Bake(doc, element, bimPile);
                                        matWarn = cage.Warnings.Count > 0 ? cage.Warnings : null;
                                        matIds = cage.CreatedRebarIds;
                                    }
                                    catch (Exception cageEx)
                                    {
                                        Trace.TraceError($"[PipeDispatcher] Pile cage for '{element.BimElementId}' failed: {cageEx.Message} (pile " +
                                            $"ElementId={((Autodesk.Revit.DB.Element)bimPile).Id.Value} kept)");
                                        matWarn = new List<string>
                                        {
                                            "cage FAILED — " + cageEx.Message +
                                            ". The pile was placed (ElementId=" +
                                            ((Autodesk.Revit.DB.Element)bimPile).Id.Value +
                                            ") but carries no reinforcement.",
                                        };
                                    }
                                }

                                created.Add(new CreatedElement(i, ((Autodesk.Revit.DB.Element)bimPile).Id.Value, element.Action, matWarn,
                                    CreatedChildren.Rebar(matIds).Item1, CreatedChildren.Rebar(matIds).Item2,
                                    null, null, null,
                                    BatchActionClassifier.ClassifyOutcome(element.Action,
                                        UpsertLedger.WasReplaced(element.BimElementId), true),
                                    null));
                                break;
                            }
                            default:
                                // A null or unknown action lands here and the catch below turns it
                                // into a failure row; no model write is attempted for it.
                                throw new InvalidOperationException($"Unknown element action: {element.Action}");
                        }
                    }
                    catch (Exception ex)
                    {
                        // The position is appended only when present, with two decimals, for
                        // example ", position=(1.50, 2.00, 0.00)".
                        var posDetail = element.Position is null ? "" : $", position=({element.Position.X:F2}, {element.Position.Y:F2}, {element.Position.Z:F2})";
                        Trace.TraceError($"[PipeDispatcher] Batch element {i} ({element.Action}) failed: {ex.Message}, {FormatElementRef.Format(element)}{posDetail}");
                        failed.Add(PipeBatchPlan.Failure(i, element, ex));
                    }
                }
            }
            finally
            {
                // Only a group that is still Started is finalized here; any other status is just
                // traced, and the group is left as it is.
                if (group.GetStatus() == TransactionStatus.Started)
                {
                    // Counts created rows whose outcome is anything but "rolled_back"; failed
                    // elements never reach created, so they are not counted.
                    var undoLanded = created.Count(e => e.Outcome != "rolled_back");
                    // Compared against the count taken after group.Start, so the shared-parameter
                    // commit does not make an empty batch look committed.
                    var windowCommitted = ModelChange.Commits > windowAfterStart;
                    // The final name is rebuilt from the same action list plus the landed count
                    // and set on the group before it is merged or rolled back.
                    finalUndoName = UndoNames.Batch(batch.Elements.Select(e => e.Action ?? "").ToList(), undoLanded);
                    group.SetName(finalUndoName);
                    // When KeepGroup is true, Assimilate merges the group's transactions into one
                    // undo entry; when it is false, RollBack leaves no undo entry for the batch.
                    if (NoOpWrites.KeepGroup(undoLanded, windowCommitted))
                    {
                        group.Assimilate();
                        Trace.TraceInformation($"[PipeDispatcher] batch {batch.RequestId}: undo group '{finalUndoName}' assimilated " +
                            $"(landed={undoLanded}, committed={(windowCommitted ? "true" : "false")}).");
                    }
                    else
                    {
                        group.RollBack();
                        Trace.TraceInformation($"[PipeDispatcher] batch {batch.RequestId}: undo group '{finalUndoName}' rolled back " +
                            "empty (landed=0, committed=false): no undo entry.");
                    }
                }
                else
                {
                    Trace.TraceWarning($"[PipeDispatcher] batch {batch.RequestId}: undo group '{undoGroupName}' was already {group.GetStatus()} and was NOT assimilated here, so the undo stack may " +
                        "not collapse into a single entry.");
                }
            }

            // Stopped after the group is finalized, so the time includes Assimilate or RollBack.
            perFlag.Stop();
            // DoorAAudit returns the dictionary that the keys below are added to.
            var envelope = PipeBatchPlan.Result(requestId, created, failed, perFlag.ElapsedMilliseconds, FamilyEnsurer.LoadedFamilies());
            Trace.TraceInformation($"[PipeDispatcher] create_batch {requestId} complete: {created.Count} created, {failed.Count} failed, {perFlag.ElapsedMilliseconds}ms");
            var extraction = DoorAAudit(envelope, created.Count);
            extraction["undoName"] = finalUndoName;
            // Measured from windowBefore, so unlike the keep decision this is also true when only
            // the shared-parameter transaction committed.
            extraction["windowCommitted"] = ModelChange.Commits > windowBefore;
            // The changedIds key is added only when at least one element was created.
            if (created.Count > 0) extraction["changedIds"] = created.Select(c => c.RevitElementId).ToList();
            return extraction;
        }
    }

    /// <summary>
    /// Stamps the batch's plan provenance onto the committed elements (when writes are not locked), then
    /// re-reads each element's family facts and fingerprint and reports a missing stamp as a warning.
    /// </summary>
    private static List<CreatedElement> AttachFoundationProvenance(
        Document doc, BatchCommand batch, List<CreatedElement> created, string? auditEntry)
    {
        // With nothing created the list comes back unchanged and no transaction is opened.
        if (created.Count == 0) return created;

        // Only rows whose request index has a non-null stamp entry take part in stamping.
        var withPlanIndex = created.Where(c => batch.StampEntry(c.Index) is not null).ToList();
        // When writes are locked, stamping is skipped, but the read-back below still runs, so each
        // row that was sent a plan gets a missing-fingerprint warning.
        if (withPlanIndex.Count > 0 && !WriteGate.WritesLocked(WriteGate.Current(), true))
        {
            // The stamp transaction runs inside AgentWriteScope and after the batch group, so the
            // stamps are not part of its undo entry.
            using (AgentWriteScope.Enter())
            {
                using var stampTx = new Transaction(doc, "Dralelor: Plan Provenance");
                Dralelor.RevitPlugin.Revit.FailureHandling.Install(stampTx);
                stampTx.Start();
                foreach (var c in withPlanIndex)
                {
                    var element = doc.GetElement(new ElementId(c.RevitElementId));
                    // Elements that no longer resolve in the document are skipped.
                    if (element is null) continue;
                    PlacementReport.Stamp(element, batch.StampEntry(c.Index)!, auditEntry);
                }
                // A commit that does not end Committed is only traced; the created elements stay,
                // and the read-back reports the missing stamps.
                if (stampTx.Commit() != TransactionStatus.Committed)
                    Trace.TraceWarning("[PipeDispatcher] Plan-provenance stamping rolled back; the created " +
                        "elements are unaffected but carry no fingerprint, and the reply reports that honestly.");
            }
        }

        // Rows are rebuilt in the same order as created.
        var result = new List<CreatedElement>(created.Count);
        foreach (var row in created)
        {
            var element = doc.GetElement(new ElementId(row.RevitElementId));
            // An element that cannot be found keeps its row unchanged, with no family facts or
            // fingerprint.
            if (element is null)
            {
                result.Add(row);
            }
            else
            {
                var re = PlacementReport.Describe(doc, element);
                var plan = PlacementReport.ReadFingerprint(element);
                // Unlike the null check used for stamping, an empty stamp entry counts as not sent
                // here, so such rows get no missing-stamp warning.
                var planSent = !string.IsNullOrEmpty(batch.StampEntry(row.Index));
                var warnings = row.Warnings;
                // Sent but unreadable means the fingerprint did not land, so a warning is added
                // through ProvenanceGap.With.
                if (planSent && plan == null)
                {
                    warnings = ProvenanceGap.With(warnings,
                        "planFingerprint was sent but did not land on the element — it carries no provenance stamp and cannot be traced back to its plan.");
                }
                // The audit-entry check runs only when an audit entry was given and a plan was
                // sent; any mismatch on read-back adds the second warning.
                if (planSent && auditEntry != null && PlacementReport.ReadAuditEntry(element) != auditEntry)
                {
                    warnings = ProvenanceGap.With(warnings,
                        "auditEntry was not stamped on the element — the write is applied and audited, but the model cannot be joined to its audit-chain line from the element.");
                }
                // The with expression copies the row and replaces only the family facts, the
                // fingerprint and the warnings.
                result.Add(row with
                {
                    FamilyName = re.FamilyName,
                    FamilySource = re.FamilySource,
                    PlanFingerprint = plan,
                    Warnings = warnings,
                });
            }
        }
        return result;
    }
}
