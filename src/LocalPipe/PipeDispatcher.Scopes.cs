/*
 * Nested request scopes for PipeDispatcher: most hold one request's parsed arguments in public
 * fields that must be filled before their Run method is called. Run resolves the target document
 * from the request node, calls a service and returns the reply as a JSON string. Read requests
 * reply through PipeDispatcher.Ok under a payload key. Write requests pass a summary, undo group
 * name, affected count and write kind to WriteGate.CommitWrite, along with a deferred lambda that
 * makes the change. Some writes also wrap the commit in SingleUndo so the reply goes through its
 * Done, and the set scopes share ElementSetStore entries addressed by document and handle.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Dralelor.RevitPlugin.LocalPipe;
using Dralelor.RevitPlugin.Models;
using Dralelor.RevitPlugin.Revit;
using Dralelor.RevitPlugin.Support;

namespace Dralelor.RevitPlugin.LocalPipe
{
    internal static partial class PipeDispatcher
    {
        private sealed partial class TagElementsScope
        {
            /// <summary>
            /// Request arguments for tagging; the booleans, placement, side and offset are passed
            /// unchanged to TagService.ApplyTag.
            /// </summary>
            public JsonNode node; public string requestId; public string? tagType;
            public bool addLeader; public bool skipTagged; public bool vertical;
            public string placement; public string side; public double? offsetFt;
            /// <summary>
            /// Order matters: resolve targets, then the view, refuse unusable views, preview the
            /// match, and commit only when the preview found something.
            /// </summary>
            internal string Run(UIApplication app)
            {
                var targets = WriteTargets.Resolve(app, node);
                var doc = targets.Doc;
                string backgroundDocLabel = DocTargeting.BackgroundDocLabel(app, doc);
                // A null view is answered with ViewNotFoundReply rather than falling back to
                // another view.
                View target = PipeDispatcher.ResolveTargetView(doc, node);
                if (target == null) return PipeDispatcher.ViewNotFoundReply(requestId, "tag_elements", node);
                // Schedules, sheets and templates are refused before any preview runs, so the
                // decline names the view instead of reporting an empty match.
                if (target is ViewSchedule || target is ViewSheet || target.IsTemplate)
                    return PipeDispatcher.Declined(requestId, $"View “{target.Name}” can't host tags (it is a schedule, sheet, or template) — tag in a plan, section, or elevation view.", "view_unsupported");
                var prev = TagService.PreviewTag(targets.Ids, targets.Label, target, tagType);
                var ids = prev.matched;
                string summary = prev.caveat;
                // The decline text reuses the preview caveat, and its reason code comes from the
                // targets' EmptyPickReason.
                if (ids.Count == 0) return PipeDispatcher.Declined(requestId, summary + " (nothing matched)", WriteRejection.ForTargets(targets.EmptyPickReason));
                // The ids from the preview are the ones tagged, so the commit acts on the set that
                // was summarised; ApplyTag runs only if WriteGate invokes the lambda.
                return WriteGate.CommitWrite(doc, requestId, "Tag elements", summary, "Dralelor: Tag elements",
                    Math.Max(1, ids.Count), WriteKind.Benign,
                    () => TagService.ApplyTag(doc, target, ids, addLeader, tagType, skipTagged, vertical, placement, side, offsetFt),
                    targetDocLabel: backgroundDocLabel);
            }
        }
        private sealed class PurgeViewsScope
        {
            /// <summary>
            /// When dryRun is true, Run reports what would be purged and never reaches CommitWrite.
            /// </summary>
            public JsonNode node; public bool dryRun; public string requestId;
            internal string Run(UIApplication app)
            {
                var doc = DocTargeting.ResolveDoc(app, node);
                string backgroundDocLabel = DocTargeting.BackgroundDocLabel(app, doc);
                var prev = DocumentService.PreviewPurge(doc);
                var ids = prev.ids; var views = prev.items; string summary = prev.summary;
                // Dry-run reply: not confirmed, nothing changed, and wouldDelete equal to the
                // preview count, so an empty preview still answers with wouldDelete 0.
                if (dryRun) return PipeDispatcher.Ok(requestId, "writeResult", new Dictionary<string, object?>
                { ["confirmed"] = false, ["dryRun"] = true, ["changed"] = 0, ["wouldDelete"] = ids.Count, ["views"] = views, ["summary"] = summary });
                // Checked after the dry-run branch, so only a real purge with nothing to delete is
                // declined, with no reason code.
                if (ids.Count == 0) return PipeDispatcher.Declined(requestId, "No unused documentation views to purge.", null);
                // Marked Destructive, with the affected count equal to the number of views to
                // delete.
                return WriteGate.CommitWrite(doc, requestId, "Purge unused views", summary, "Dralelor: Purge unused views",
                    ids.Count, WriteKind.Destructive,
                    () => DocumentService.ApplyPurge(doc, ids),
                    targetDocLabel: backgroundDocLabel);
            }
        }
        private sealed class ListFamiliesScope
        {
            public JsonNode node; public string requestId; public string category;
            public bool includeInstanceCount; public int limit;
            /// <summary>
            /// Read only: lists loaded families for the category, with optional instance counts,
            /// capped at limit.
            /// </summary>
            internal string Run(UIApplication app)
            { var doc = DocTargeting.ResolveDoc(app, node); return PipeDispatcher.Ok(requestId, "families", FamilyService.ListLoadedFamilies(doc, category, includeInstanceCount, limit)); }
        }
        /// <summary>
        /// Parses a create_sweep request into family edit ops without touching a document.
        /// </summary>
        private sealed class SweepOpsScope
        {
            public JsonNode node; public string requestId;
            /// <summary>
            /// Returns a ParsedFamilyOps holding either the op list or a refusal JSON; the other
            /// slot is null.
            /// </summary>
            internal PipeDispatcher.ParsedFamilyOps Parse()
            {
                var sweepParsed = SweepPlan.Parse(node);
                // Argument-shape failures are reported before continuity breaks, so a malformed
                // request never gets a path-continuity refusal.
                if (sweepParsed.Failure != null)
                    return new PipeDispatcher.ParsedFamilyOps(null, PipeDispatcher.RefusalJson(FamilyDoorPlan.ArgumentShape(requestId, "create_sweep", sweepParsed.Failure)));
                if (sweepParsed.Break.HasValue)
                {
                    var b = sweepParsed.Break.Value;
                    // The two values of the break are passed unchanged into the PathNotContinuous
                    // refusal for "curves".
                    return new PipeDispatcher.ParsedFamilyOps(null, PipeDispatcher.RefusalJson(FamilyDoorPlan.PathNotContinuous(requestId, b.Item1, b.Item2, "curves")));
                }
                // The list always has exactly one sweep op; Spec is only read after both refusal
                // checks have passed.
                var ops = new System.Collections.Generic.List<FamilyEditPlan.FamilyOp> { FamilyEditPlan.SweepOp(sweepParsed.Spec!) };
                return new PipeDispatcher.ParsedFamilyOps(ops, null);
            }
        }
        private sealed class PlaceOnFaceScope
        {
            /// <summary>
            /// Arguments for placing a face-hosted instance; factor and units turn internal
            /// coordinates back into the request's units for the summary.
            /// </summary>
            public JsonNode node; public long? symbolId; public string typeRef; public string requestId;
            public FaceHostPlan.Request request; public double factor; public string units;
            public string planFingerprint; public string elementRef;
            internal string Run(UIApplication app)
            {
                var doc = DocTargeting.ResolveDoc(app, node);
                string backgroundDocLabel = DocTargeting.BackgroundDocLabel(app, doc);
                var symbol = PlacementService.ResolveSymbol(doc, symbolId, typeRef, "hosted_instance");

                // Family-agnostic: the declared family is resolved before anything else.
                // A reference plane, level, grid or view makes Document.Create.NewFamilyInstance
                // throw InvalidOperationException, surfacing as the terse and leaky
                // error.placeInstanceFailed — so decline it structurally instead, before the
                // host is even looked at.
                string notFaceBasedKind = PlacementService.NotFaceBasedKind(symbol);
                // A non-null kind means the symbol's family cannot be face hosted, and the refusal
                // names that kind.
                if (notFaceBasedKind != null)
                    return PipeDispatcher.RefusalJson(FamilyDoorPlan.FamilyPlacementUnsupported(
                        requestId, "place_family_instance", notFaceBasedKind, "host", null));

                // A missing host is an Error reply, while the face and direction problems below
                // are refusals.
                var host = doc.GetElement(new ElementId(request.HostId));
                if (host == null) return PipeDispatcher.Error(requestId, $"{PlacementService.CommandFor(request)}: host.hostId {request.HostId} is not an element in this document.");
                // Candidates come paired with their Reference handles; noReferences counts faces
                // with no reference and is reported if no face resolves.
                var facesWithReferences = PlacementService.FaceCandidatesOf(host, out int noReferences);
                // Resolution sees only the candidate geometry, not the handles.
                var resolution = FaceHostPlan.Resolve(request, facesWithReferences.Select(c => c.Candidate).ToList());
                var face = resolution.Face;
                if (face == null) return PipeDispatcher.RefusalJson(FamilyDoorPlan.FaceUnresolved(requestId, "place_family_instance",
                    request.HostId, request.Requested, resolution.Available, noReferences));

                // Maps the resolved face back to its pair to get the Reference the placement
                // needs.
                var hostRef = facesWithReferences.First(c => c.Candidate == face).Handle;
                // A null result means the requested direction is parallel to the face normal and
                // has no in-plane part, so it is refused as an empty 'direction' argument.
                var inPlaneDirection = FaceHostPlan.InPlaneDirection(request.Direction, PlacementService.HostAlong(host), face.Normal);
                if (inPlaneDirection is not FaceHostPlan.Vec dir) return PipeDispatcher.RefusalJson(FamilyDoorPlan.ArgumentShape(requestId, "place_family_instance",
                    new FamilyEditPlan.FlexArgFailure("direction", "empty", "'direction' is parallel to the face normal, so it has no part in the face plane.", null, null, null, null)));
                // The request point is projected onto the chosen face, so the instance sits on the
                // face even if the point was off it.
                var projected = FaceHostPlan.Project(request.Point, face);
                var location = new XYZ(projected.X, projected.Y, projected.Z);
                // Faces with a role are labelled by name; otherwise by the unit normal rounded to
                // three places, e.g. a normal of (0, 0, 2) becomes {x:0, y:0, z:1}.
                object faceLabel = (object?)face.Role ?? new Dictionary<string, double>
                {
                    ["x"] = Math.Round(face.Normal.Unit().X, 3), ["y"] = Math.Round(face.Normal.Unit().Y, 3), ["z"] = Math.Round(face.Normal.Unit().Z, 3),
                };

                // Coordinates are divided by factor for display, e.g. factor 2 and X 4 shows 2,
                // formatted with up to three decimals.
                string summary = $"Place one “{symbol.FamilyName} : {symbol.Name}” on the {face.Role ?? "named"} face of element {request.HostId}, " +
                                 $"at ({projected.X / factor:0.###}, {projected.Y / factor:0.###}, {projected.Z / factor:0.###}) {units}.";
                // A single constant names both the SingleUndo group and the CommitWrite undo
                // group, so they match.
                const string undoGroupName = "Dralelor: Place " + "instance";
                // The using declaration disposes autoUndo when Run returns.
                using var autoUndo = SingleUndo.Begin(doc, undoGroupName);
                // One Benign placement; WithProvenance then attaches planFingerprint and
                // elementRef to the commit reply before Done.
                return autoUndo.Done(PipeDispatcher.WithProvenance(WriteGate.CommitWrite(doc, requestId, "Place family instance", summary, undoGroupName, 1, WriteKind.Benign,
                    () => PlacementService.ApplyPlaceOnFace(doc, symbol, hostRef, location, new XYZ(dir.X, dir.Y, dir.Z), request.HostId, faceLabel, units, factor),
                    targetDocLabel: backgroundDocLabel), doc, planFingerprint, elementRef));
            }
        }
        /// <summary>
        /// Holds already-resolved placement values so the commit can be made as a method call;
        /// request details come from the owning PlaceOnFaceScope.
        /// </summary>
        private sealed class PlaceOnFaceCommitScope
        {
            public FaceHostPlan.Candidate face; public Document doc; public FamilySymbol symbol; public Reference reference;
            public XYZ location; public FaceHostPlan.Vec dir; public object faceLabel;
            public PipeDispatcher.PlaceOnFaceScope placement;
            /// <summary>
            /// Predicate for finding the chosen face among candidate and reference pairs.
            /// </summary>
            internal bool IsChosenFace((FaceHostPlan.Candidate Candidate, Reference Reference) c)
            { return c.Candidate == face; }
            internal Dictionary<string, object?> Apply()
            {
                // Makes the same ApplyPlaceOnFace call as the lambda in PlaceOnFaceScope.Run, with
                // host id, units and factor taken from placement.
                return PlacementService.ApplyPlaceOnFace(doc, symbol, reference, location,
                    new XYZ(dir.X, dir.Y, dir.Z), placement.request.HostId, faceLabel, placement.units, placement.factor);
            }
        }
        private sealed class ListTypesScope
        {
            public JsonNode node; public string requestId; public string category;
            public bool includeUnused; public bool includeValues; public int? limit; public int? offset;
            internal string Run(UIApplication app)
            { var doc = DocTargeting.ResolveDoc(app, node); return PipeDispatcher.Ok(requestId, "types", ListTypesService.List(doc, string.IsNullOrWhiteSpace(category) ? null : category, includeUnused, includeValues, limit, offset)); }
        }
        private sealed class SplitWallScope
        {
            /// <summary>
            /// splitU is a length along the wall in feet, going by the 304.8 mm-per-foot conversion
            /// in the summary.
            /// </summary>
            public JsonNode node; public long wallId; public long throughId; public double splitU; public string requestId;
            internal string Run(UIApplication app)
            {
                var doc = DocTargeting.ResolveDoc(app, node);
                string backgroundDocLabel = DocTargeting.BackgroundDocLabel(app, doc);
                // Prepare returns either a plan or a refusal; a refusal ends the call before any
                // write.
                var (plan, refusal) = SplitWallService.Prepare(doc, wallId, throughId, splitU);
                if (refusal != null) return PipeDispatcher.SplitWallRefusal(requestId, refusal.Code, refusal.Message, refusal.Detail);
                var localized = plan!;
                var summary =
                    $"Split wall {wallId} at {Math.Round(splitU * 304.8)} mm along it so both halves end against wall {throughId} " +
                    $"({localized.Inserts.Count} hosted insert(s) are partitioned between the halves).";
                const string undoGroupName = "Dralelor: Split wall";
                using var autoUndo = SingleUndo.Begin(doc, undoGroupName);
                // Starts empty so the audit entry gets a list even if the lambda never runs; Apply
                // replaces it through its out parameter.
                var copies = new System.Collections.Generic.List<long>();
                try
                {
                    // Affected count is the two wall halves plus each hosted insert, e.g. three
                    // inserts give 5.
                    var reply = WriteGate.CommitWrite(doc, requestId, "Split wall", summary,
                        undoGroupName, 2 + localized.Inserts.Count, WriteKind.Destructive,
                        () => SplitWallService.Apply(doc, localized, out copies), targetDocLabel: backgroundDocLabel);
                    return autoUndo.Done(PipeDispatcher.WithCopyAuditEntry(reply, doc, copies));
                }
                catch (SplitWallService.FarEndMovedException m)
                {
                    return PipeDispatcher.SplitWallRefusal(requestId, "split_far_end_moved",
                        "split_wall: a far end join permission changed, so the write was rolled back",
                        new Dictionary<string, object?> { ["ends"] = m.Ends });
                }
            }
        }
        private sealed class FoundationBatchScope
        {
            /// <summary>
            /// undoGroupName, summary, affected and batch must be filled from the parsed batch
            /// before Run.
            /// </summary>
            public JsonNode node; public string requestId;
            public string undoGroupName; public string summary; public int affected;
            public BatchCommand batch;
            internal string Run(UIApplication app)
            {
                var doc = DocTargeting.ResolveDoc(app, node);
                // A stale per-call `documentKey` must refuse (doc_changed), never write into a
                // different document.
                string sentKey = PipeDispatcher.FlexString(node["targetDocument"]?["documentKey"]);
                // The key check runs only when the request sent a documentKey; without one the
                // resolved document is used as is.
                if (sentKey != null)
                {
                    var keyMismatch = DocumentTargetCheck.Check(app, doc, sentKey);
                    if (keyMismatch != null)
                    {
                        // The refusal is also traced as a warning so mismatches show in
                        // diagnostics.
                        Trace.TraceWarning("[PipeDispatcher] create_batch " + requestId + " refused: " + DocumentTargetPlan.Message(keyMismatch));
                        return PipeDispatcher.RefusalJson(FamilyDoorPlan.DocumentChanged(requestId, keyMismatch));
                    }
                }
                string backgroundDocLabel = DocTargeting.BackgroundDocLabel(app, doc);
                string reply;

                // The write class is derived from the sub-calls actually carried.
                using (var autoUndo = SingleUndo.Begin(doc, undoGroupName))
                {
                    // The write class is computed from the batch's element actions, so a batch is
                    // treated as destructive or benign by what it carries.
                    reply = WriteGate.CommitWrite(doc, requestId, "Create foundations", summary,
                        undoGroupName, affected, BatchWriteClass.Of(batch.Elements.Select(e => e.Action)),
                        () => PipeDispatcher.ApplyFoundationBatch(doc, requestId, batch, undoGroupName),
                        false, null, backgroundDocLabel, null, false);
                    // Provenance for created elements is attached after commit, using the audit
                    // entry read back from the commit reply.
                    return autoUndo.Done(PipePlacementProvenance.WithBatchProvenance(reply,
                        created => PipeDispatcher.AttachFoundationProvenance(doc, batch, created,
                            PipePlacementProvenance.AuditEntryOf(reply))));
                }
            }
        }
        private sealed class BatchFingerprintScope
        {
            public BatchCommand batch;
            /// <summary>
            /// Indexes outside the batch give null, e.g. index 3 in a three-element batch.
            /// </summary>
            internal string FingerprintAt(int index) { return (index >= 0 && index < batch.Elements.Count) ? batch.Elements[index].PlanFingerprint : null; }
            /// <summary>
            /// A null or empty fingerprint both count as none.
            /// </summary>
            internal bool HasFingerprint(CreatedElement ce) { return !string.IsNullOrEmpty(FingerprintAt(ce.Index)); }
        }
        private sealed class SaveQuerySetScope
        {
            public JsonNode node; public string category; public string filterParam; public string filterEquals;
            public bool filterEmpty; public List<BenchQueryService.QueryPredicate> predicates;
            public string name; public string requestId;
            /// <summary>
            /// Collects matching element ids in the document, saves them under name and replies
            /// with the new handle and count.
            /// </summary>
            internal string Run(UIApplication app)
            {
                var doc = DocTargeting.ResolveDoc(app, node);
                var ids = BenchQueryService.CollectIds(doc, category, filterParam, filterEquals, filterEmpty, predicates);
                var saved = ElementSetStore.Save(doc, ids, name);
                string handle = saved.Handle; int n = saved.Count;
                return PipeDispatcher.Ok(requestId, "set", PipeDispatcher.SetSummary(handle, n));
            }
        }
        private sealed class SaveSelectionSetScope
        {
            public JsonNode node; public string name; public string requestId;
            /// <summary>
            /// The set is built from the current selection in the active UI document and saved
            /// against that document.
            /// </summary>
            internal string Run(UIApplication app)
            {
                var uidoc = DocTargeting.ResolveActiveUiDoc(app, node);
                var ids = uidoc.Selection.GetElementIds().Select(id => id.Value);
                var saved = ElementSetStore.Save(uidoc.Document, ids, name);
                string handle = saved.Handle; int n = saved.Count;
                return PipeDispatcher.Ok(requestId, "set", PipeDispatcher.SetSummary(handle, n));
            }
        }
        private sealed class CombineSetsScope
        {
            public JsonNode node; public string handleA; public string handleB; public string op; public string name; public string requestId;
            /// <summary>
            /// Both sets are loaded by handle and combined by op; the result goes through FilterIds
            /// with no parameter filter before being saved as a new set.
            /// </summary>
            internal string Run(UIApplication app)
            {
                var doc = DocTargeting.ResolveDoc(app, node);
                var setA = ElementSetStore.Get(doc, handleA);
                var setB = ElementSetStore.Get(doc, handleB);
                var combined = ElementSetStore.Combine(op, setA, setB);
                var ids = BenchQueryService.FilterIds(doc, combined, null, null, false);
                var saved = ElementSetStore.Save(doc, ids, name);
                string handle = saved.Handle; int n = saved.Count;
                return PipeDispatcher.Ok(requestId, "set", PipeDispatcher.SetSummary(handle, n));
            }
        }
        private sealed class FilterSetScope
        {
            public JsonNode node; public string srcHandle; public string filterParam; public string filterEquals;
            public bool filterEmpty; public List<BenchQueryService.QueryPredicate> predicates; public string name; public string requestId;
            /// <summary>
            /// Filters an existing set into a new named set; the source set is read and the new one
            /// saved.
            /// </summary>
            internal string Run(UIApplication app)
            {
                var doc = DocTargeting.ResolveDoc(app, node);
                var src = ElementSetStore.Get(doc, srcHandle);
                var ids = BenchQueryService.FilterIds(doc, src, filterParam, filterEquals, filterEmpty, predicates);
                var saved = ElementSetStore.Save(doc, ids, name);
                string handle = saved.Handle; int n = saved.Count;
                return PipeDispatcher.Ok(requestId, "set", PipeDispatcher.SetSummary(handle, n));
            }
        }
        private sealed class InspectSetScope
        {
            public JsonNode node; public string handle; public int offset; public int limit;
            public List<string> fields; public string requestId;
            internal string Run(UIApplication app)
            {
                var doc = DocTargeting.ResolveDoc(app, node);
                var ids = ElementSetStore.Get(doc, handle);
                // The page dictionary gets the handle added so the reply names which set it paged.
                var page = BenchQueryService.InspectIds(doc, ids, offset, limit, fields);
                page["handle"] = handle;
                return PipeDispatcher.Ok(requestId, "inspect", page);
            }
        }
        private sealed class DeleteSetScope
        {
            public JsonNode node; public string handle; public string requestId;
            internal string Run(UIApplication app)
            {
                // removed reports whether the store deleted a set under that handle.
                bool removed = ElementSetStore.Delete(DocTargeting.ResolveDoc(app, node), handle);
                return PipeDispatcher.Ok(requestId, "deleted", new Dictionary<string, object?> { ["handle"] = handle, ["removed"] = removed });
            }
        }
        private sealed class DescribeParametersScope
        {
            public string scope; public JsonNode node; public bool includeTypeParameters; public string requestId;
            /// <summary>
            /// For scope 'type', disallowed arguments are rejected by throwing before any targets
            /// are resolved.
            /// </summary>
            internal string Run(UIApplication app)
            {
                if (scope == "type")
                {
                    string forbidden = TypeScopePlan.FirstForbiddenArg(node);
                    if (forbidden != null) throw PredicateRefusal.ArgumentNotAllowed(forbidden,
                        $"scope 'type' takes only elementIds, not '{forbidden}'.");
                    if (node["includeTypeParameters"] != null) throw PredicateRefusal.ArgumentNotAllowed(
                        "includeTypeParameters", "includeTypeParameters applies to scope 'instance' only.");
                }
                var targets = WriteTargets.Resolve(app, node);
                // Only type scope calls RequireScope on the resolved targets.
                if (scope == "type") BenchWriteService.RequireScope(targets.Doc, targets.Ids, scope);
                var ids = targets.Ids.Select(id => id.Value).ToList();
                var result = BenchQueryService.DescribeParameters(targets.Doc, ids, scope, includeTypeParameters);
                // The reply's "scope" key holds the targets' label, not the scope string that was
                // requested.
                result["scope"] = targets.Label;
                return PipeDispatcher.Ok(requestId, "paramInfo", result);
            }
        }
        private sealed class InspectTargetsScope
        {
            public JsonNode node; public int offset; public int limit; public List<string> fields; public bool numeric; public string requestId;
            internal string Run(UIApplication app)
            {
                var targets = WriteTargets.Resolve(app, node);
                var ids = targets.Ids.Select(id => id.Value).ToList();
                // numeric is passed on to InspectIds along with the paging and field list.
                var page = BenchQueryService.InspectIds(targets.Doc, ids, offset, limit, fields, numeric);
                page["scope"] = targets.Label;
                return PipeDispatcher.Ok(requestId, "inspect", page);
            }
        }
        private sealed class ExportProbeScope
        {
            public JsonNode node; public string requestId; public int pixelSize;
            internal string Run(UIApplication app)
            {
                // Export probing touches the live view, so it runs against the on-screen document.
                var uidoc = DocTargeting.ResolveOnScreenUiDoc(app, node);
                if (uidoc?.Document == null) return PipeDispatcher.Error(requestId, "No active document");
                // The answering document is recorded before the probe, so it is set even if the
                // probe throws.
                AnsweringDocument.Record(uidoc.Document);
                try
                {
                    var ladders = ViewCaptureService.InTransactionExportProbe(uidoc.Document, pixelSize);
                    // First throws if a ladder is missing; the catch turns that into an Error
                    // reply.
                    bool aOk = ladders.First(l => l.Ladder == "A_in_transaction").Ok;
                    bool bOk = ladders.First(l => l.Ladder == "B_commit_undo_group").Ok;
                    // The verdict prefers ladder A, then B, and falls back to C when neither
                    // succeeded.
                    string verdict = aOk ? "A_in_transaction: export works inside an open transaction — ephemeral capture (isolate/override → export → rollback) is viable as designed."
                        : bOk ? "B_commit_undo_group: in-transaction export FAILS; use a TransactionGroup (apply → Commit → export → group.RollBack). Ephemeral capture stays possible but changes the gating story (a Commit happens mid-capture)."
                        : "C_no_transaction only: no highlighting during capture is possible; ship plain export of the view as-is (read_only-safe), apply overrides as a separate committed step.";
                    // Serialized directly rather than through Ok, with each ladder's time rounded
                    // to one decimal place.
                    var payload = new { type = "export_txn_probe_response", requestId, activeView = uidoc.Document.ActiveView?.Name, pixelSize,
                        ladders = ladders.Select(l => new { l.Ladder, l.Ok, ms = Math.Round(l.Ms, 1), l.Bytes, l.Detail }), recommendation = verdict };
                    return JsonSerializer.Serialize(payload, PipeDispatcher.JsonOpts);
                }
                catch (Exception ex) { return PipeDispatcher.Error(requestId, "export_txn_probe failed: " + ex.Message); }
            }
        }
        private sealed partial class TypeRequestScope
        {
            /// <summary>
            /// Type request arguments: the type's id and the request id.
            /// </summary>
            public JsonNode node; public long typeId; public string requestId;
        }
    }
}
