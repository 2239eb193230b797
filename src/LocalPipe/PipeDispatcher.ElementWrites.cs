/*
 * Handles pipe requests for sheet and bench reads, parameter and sheet-identity edits, retyping,
 * renaming, moving, single-element deletes and direct-shape creation. Each handler first reads and
 * checks its JSON arguments on the calling thread, where a missing field throws ArgumentException
 * before the document is touched. It then does the document work inside Marshal. There it resolves
 * the target document, builds a preview, and either returns a refusal payload or passes a summary,
 * change count, write kind and an apply closure to WriteGate.CommitWrite. Refusals come back
 * either as an Ok "writeResult" payload or as a payload serialized directly with JsonOpts,
 * depending on the case.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Dralelor.RevitPlugin.Revit;
using Dralelor.RevitPlugin.Support;

namespace Dralelor.RevitPlugin.LocalPipe
{
    /// Dispatches decoded pipe requests to the Revit API and produces the reply frame
    /// payload for each. Everything that touches the document is marshalled to the
    /// Revit thread via <see cref="Marshal{T}"/>.
    internal static partial class PipeDispatcher
    {
        /// <summary>Layout query for one sheet.</summary>
        private static async Task<string> HandleSheetLayoutAsync(JsonNode node, string requestId)
        {
            // The document is resolved before sheetId is read, so a document-targeting failure is
            // reported ahead of a missing sheetId.
            return await Marshal(app =>
            {
                var doc = DocTargeting.ResolveDoc(app, node);
                // The null-conditional on node lets a null request fall into the same
                // missing-'sheetId' error as an absent key.
                var sheetId = WriteTargets.AsLong(node?["sheetId"] ?? throw new ArgumentException("sheet_layout requires 'sheetId'."));
                return Ok(requestId, "layout", BenchQueryService.SheetLayout(doc, sheetId));
            });
        }

        /// <summary>Marshals a bench document-read query: resolve the document and project it under the
        /// given reply key.</summary>
        private static async Task<string> BenchDocAsync<T>(JsonNode node, string requestId, string key, Func<Document, T> reader)
        {
            // The reader runs inside the marshalled lambda, and whatever it returns is placed in
            // the reply under the caller-chosen key.
            return await Marshal(app => Ok(requestId, key, reader(DocTargeting.ResolveDoc(app, node))));
        }

        /// <summary>The active document in the live UI — a <i>live selection query</i>: nothing is opened or
        /// modified.</summary>
        private static async Task<string> HandleBenchUiStateAsync(JsonNode node, string requestId)
        {
            // Active, not document-targeted: the UI state IS the active document plus selection.
            return await Marshal(app => Ok(requestId, "uiState", BenchQueryService.UiState(DocTargeting.ResolveActiveUiDoc(app, node))));
        }

        /// <summary>
        /// No document is involved, so the static category list is wrapped in a completed task
        /// without marshalling.
        /// </summary>
        private static Task<string> HandleBenchCategoriesAsync(string requestId) =>
            Task.FromResult(Ok(requestId, "categories", BenchQueryService.KnownCategories));

        // ---- governed/principal setters ----

        /// <summary>A setter/deleter reply for a request the plugin must refuse rather than carry out.</summary>
        internal static string Declined(string requestId, string summary, string? rejected = null)
        {
            // A declined reply always reports confirmed false and zero changes, and it carries a
            // 'rejected' code only when the caller supplies one.
            var payload = new Dictionary<string, object?> { ["confirmed"] = false, ["changed"] = 0 };
            if (rejected != null) payload["rejected"] = rejected;
            payload["summary"] = summary;
            return Ok(requestId, "writeResult", payload);
        }

        /// <summary>Parameter set: validate → preview → gate-confirmed commit → in-transaction verify.</summary>
        private static async Task<string> HandleWriteSetParamAsync(JsonNode node, string requestId)
        {
            // Both the parameter name and the value are required before any Revit work starts; an
            // absent key throws here.
            var parameterName = node["parameter"]?.GetValue<string>() ?? throw new ArgumentException("write_set_param requires 'parameter'");
            var newValue = FlexString(node["value"]) ?? throw new ArgumentException("write_set_param requires 'value'");
            // Malformed or out-of-set 'units' fails the whole request before any write.
            var parseRefusal = SetParamUnitsPlan.Parse(node, out var namedUnit);
            // A units parse refusal goes back as an error reply rather than as a declined
            // writeResult.
            if (parseRefusal != null) return Error(requestId, parseRefusal);

            // The scope is parsed once and checked twice: before target resolution to forbid host
            // arguments, and inside the commit closure to annotate the result.
            var scope = TypeScopePlan.Parse(node);
            return await Marshal(app =>
            {
                // A 'units' string is resolved eagerly — before the commit — so an unknown unit label
                // refuses up front rather than on the write.
                if (namedUnit != null)
                {
                    BenchQueryService.ResolveUnit(namedUnit.Value.Token);
                }
                // A type-scoped request names no hosts.
                if (scope == "type")
                {
                    // This returns the name of the first host-style argument present in the
                    // request, and that name is echoed in the refusal.
                    var hostsArg = TypeScopePlan.FirstForbiddenArg(node);
                    if (hostsArg != null)
                    {
                        throw PredicateRefusal.ArgumentNotAllowed(
                            hostsArg, $"scope 'type' takes only elementIds, not '{hostsArg}'.");
                    }
                }
                // anyGiven records whether the request named targets at all, and it is used below
                // to classify an empty match.
                var (doc, ids, selection, anyGiven) = WriteTargets.Resolve(app, node);
                var docLabel = DocTargeting.BackgroundDocLabel(app, doc);
                BenchWriteService.RequireScope(doc, ids, scope);
                // Now that the document is known, the declared unit must accept the parameter's discipline.
                if (namedUnit != null)
                {
                    BenchWriteService.CheckSetParamUnits(doc, ids, parameterName, namedUnit.Value.Token);
                }
                // Only the writable subset goes on to the commit; applied is the change count
                // handed to the gate, and rejectedCount feeds the rejection code.
                var (writable, summary, applied, rejectedCount) =
                    BenchWriteService.PreviewSetParameterOnIds(doc, ids, parameterName, newValue, selection, namedUnit);
                // For example, three requested ids that are all rejected by the preview give
                // (anyGiven true, 3, 3) to ForSetParameter, and the summary gains "(nothing
                // matched)".
                if (writable.Count == 0)
                {
                    return Declined(requestId, $"{summary} (nothing matched)", WriteRejection.ForSetParameter(anyGiven, ids.Count, rejectedCount));
                }
                // The apply closure and touchedIds both use writable, so ids rejected in preview
                // are neither written nor reported as touched.
                return WriteGate.CommitWrite(doc, requestId, "Set parameter", summary, $"Dralelor: Set {parameterName}", applied, WriteKind.Benign, () =>
                {
                    var result = BenchWriteService.ApplySetParameter(doc, writable, parameterName, newValue, namedUnit);
                    // For type-scoped writes the result also lists per-type rows for the written
                    // ids.
                    if (scope == "type")
                    {
                        result["scope"] = "type";
                        result["typeWrites"] = BenchWriteService.TypeWriteRows(doc, writable);
                    }
                    return result;
                }, targetDocLabel: docLabel, touchedIds: writable);
            });
        }

        /// <summary>Several scalar edits on <b>one</b> element — validate every name/value up front, preview,
        /// gate-confirmed commit.</summary>
        private static async Task<string> HandleWriteSetParamsAsync(JsonNode node, string requestId)
        {
            // Parsing yields one element id plus every name/value entry, and malformed input fails
            // here before marshalling.
            var (elementId, entries) = SetParamsPlan.Parse(node);
            var scope = TypeScopePlan.Parse(node);
            return await Marshal(app =>
            {
                var doc = DocTargeting.ResolveDoc(app, node);
                var docLabel = DocTargeting.BackgroundDocLabel(app, doc);
                var targetId = new ElementId(elementId);
                var element = doc.GetElement(targetId);
                // A missing element is declined with targets_not_found instead of throwing, so the
                // reply stays a normal writeResult.
                if (element == null)
                    return Declined(requestId, $"Element {elementId} was not found; nothing was set.", "targets_not_found");
                BenchWriteService.RequireScope(doc, new List<ElementId> { targetId }, scope);
                // This builds a label such as "Walls 'Basic Wall' (12345)", using the runtime type
                // name when the element has no category.
                var label = $"{element.Category?.Name ?? element.GetType().Name} '{element.Name}' ({elementId})";
                var (failures, summary, applied) = BenchWriteService.PreviewSetParameters(doc, element, entries, label);
                // A single failing entry refuses the whole batch, so the commit is never reached
                // and no entry is partly applied.
                if (failures.Count > 0)
                    return Ok(requestId, "writeResult", SetParamsPlan.RefusedPayload(failures, summary));
                // The transaction name carries the entry count; three entries give "Dralelor: Set
                // 3 parameter(s)".
                return WriteGate.CommitWrite(doc, requestId, "Set parameters", summary,
                    $"Dralelor: Set {entries.Count} parameter(s)", applied, WriteKind.Benign, () =>
                    {
                        var result = BenchWriteService.ApplySetParameters(doc, targetId, entries);
                        if (scope == "type")
                        {
                            result["scope"] = "type";
                            result["typeWrites"] = BenchWriteService.TypeWriteRows(doc, new List<ElementId> { targetId });
                        }
                        return result;
                    }, targetDocLabel: docLabel, touchedIds: new List<ElementId> { targetId });
            });
        }

        /// <summary>Type membership: retype the resolved targets to a family type.</summary>
        private static async Task<string> HandleWriteChangeTypeAsync(JsonNode node, string requestId)
        {
            // GetValue<long> throws if the JSON value can't be read as a long, so a non-numeric
            // typeId fails before marshalling.
            var typeId = (node["typeId"] ?? throw new ArgumentException("write_change_type requires 'typeId'")).GetValue<long>();
            // Target resolution, preview and commit for the retype all happen in
            // DispatchChangeType on the marshalled side.
            return await Marshal(app => DispatchChangeType(node, typeId, requestId, app));
        }

        /// <summary>Name-targeted sheet rename.</summary>
        private static async Task<string> HandleWriteRenameSheetsAsync(JsonNode node, string requestId)
        {
            // Both names must be present; a missing fromName or toName throws before any sheet is
            // read.
            var fromName = node["fromName"]?.GetValue<string>() ?? throw new ArgumentException("write_rename_sheets requires 'fromName'");
            var toName = node["toName"]?.GetValue<string>() ?? throw new ArgumentException("write_rename_sheets requires 'toName'");
            return await Marshal(app => DispatchRenameSheets(node, fromName, toName, requestId, app));
        }

        /// <summary>Sheet identity authoring: edit a sheet's number/name/both by a live
        /// id or a name join.</summary>
        private static async Task<string> HandleSetSheetIdentityAsync(JsonNode node, string requestId)
        {
            // Argument checks happen here, off the Revit thread.
            var request = SheetIdentityPlan.Parse(node);
            return await Marshal(app =>
            {
                var doc = DocTargeting.ResolveDoc(app, node);
                var docLabel = DocTargeting.BackgroundDocLabel(app, doc);
                // The sheet rows are read once and serve both the target lookup and the
                // number-uniqueness check below.
                var all = BenchWriteService.SheetRows(doc);
                // When both are present a held id wins over the name join.
                var matches = request.SheetId is { } sheetId ? all.Where(s => s.Id == sheetId).ToList()
                    : all.Where(s => string.Equals(s.Name, request.FromName, StringComparison.Ordinal)).ToList();
                if (matches.Count == 0)
                {
                    // The message names whichever path was used, the id or the name, so the caller
                    // sees what failed to match.
                    var what = request.SheetId is { } sid ? $"No sheet with id {sid}" : $"No sheet named '{request.FromName}'";
                    return Declined(requestId, $"{what}; nothing changed.", "targets_not_found");
                }
                // When several sheets share the joined name, the request is refused rather than
                // one being picked to edit.
                if (matches.Count > 1) return Declined(requestId, SheetIdentityPlan.AmbiguousSummary(request.FromName!, matches), "precondition_failed");
                var sheet = matches[0];
                if (request.Number is { } number)
                {
                    // NumberHolder looks for a different sheet already holding the requested
                    // number; if one does, the request is refused before any commit.
                    var holder = SheetIdentityPlan.NumberHolder(all, sheet.Id, number);
                    if (holder is { } taken) return Ok(requestId, "writeResult", SheetIdentityPlan.TakenRefusal(number, taken));
                }
                // The change count is fixed at 1 because exactly one sheet is edited.
                return WriteGate.CommitWrite(doc, requestId, "Set sheet identity",
                    SheetIdentityPlan.Summary(sheet, request.Name, request.Number), "Dralelor: Set sheet identity", 1, WriteKind.Benign,
                    () => BenchWriteService.ApplySheetIdentity(doc, new ElementId(sheet.Id), request.Name, request.Number),
                    targetDocLabel: docLabel);
            });
        }

        /// <summary>
        /// Returns the number of millimetres in one of the given user-entered distance units.
        /// </summary>
        private static double UnitsToMm(string units)
        {
            // Trimming and lowercasing let inputs such as " FT " match; 2 ft gives 2 × 304.8 =
            // 609.6 mm, and an unrecognised label throws.
            return units.Trim().ToLowerInvariant() switch
            {
                "mm" or "millimeter" or "millimeters" => 1.0,
                "cm" or "centimeter" or "centimeters" => 10.0,
                "m" or "meter" or "meters" => 1000.0,
                "ft" or "feet" or "foot" => 304.8,
                "in" or "inches" or "inch" => 25.4,
                _ => throw new ArgumentException($"Unknown units '{units}'. Use mm | cm | m | ft | in."),
            };
        }

        /// <summary>Plain translation: move the resolved targets by a user-stated distance along each axis.</summary>
        private static async Task<string> HandleWriteMoveAsync(JsonNode node, string requestId)
        {
            // Units default to millimetres, and a missing axis moves by 0. Conversion happens
            // before marshalling, so an unknown unit fails without touching the document. Example:
            // dx = 2 with units "m" passes 2000 mm to DispatchMoveOnIds.
            var mmPerUnit = UnitsToMm(node["units"]?.GetValue<string>() ?? "mm");
            // A present but non-numeric axis value throws from GetValue<double> before
            // marshalling.
            var dx = (node["dx"]?.GetValue<double>() ?? 0.0) * mmPerUnit;
            var dy = (node["dy"]?.GetValue<double>() ?? 0.0) * mmPerUnit;
            var dz = (node["dz"]?.GetValue<double>() ?? 0.0) * mmPerUnit;
            return await Marshal(app => DispatchMoveOnIds(node, dx, dy, dz, requestId, app));
        }

        /// <summary>Delete one element (a governed, destructive write).</summary>
        private static async Task<string> HandleWriteDeleteAsync(JsonNode node, string requestId)
        {
            var elementId = (node["elementId"] ?? throw new ArgumentException("write_delete requires 'elementId'")).GetValue<long>();
            // dryRun defaults to false, so an absent flag means a real delete.
            var dryRun = node["dryRun"]?.GetValue<bool>() ?? false;
            // confirmOwnedIds is parsed only for a real delete, so a dry run ignores it entirely.
            var confirm = dryRun ? null
                : DeleteOwned.ParseConfirm(node["confirmOwnedIds"]);
            return await Marshal(app =>
            {
                var doc = DocTargeting.ResolveDoc(app, node);
                var docLabel = DocTargeting.BackgroundDocLabel(app, doc);
                // When writes are locked, the preview skips its trial run; this keeps a dry run
                // cheap when no commit could follow.
                var locked = WriteGate.WritesLocked(WriteGate.Current());
                // The stopwatch splits timing into the preview and the framing-type decision step,
                // and both figures go into the trace line.
                var sw = Stopwatch.StartNew();
                var preview = BenchWriteService.PreviewDelete(doc, elementId, skipTrial: locked);
                var previewMs = sw.Elapsed.TotalMilliseconds;
                var summary = preview["summary"] as string ?? "Delete element";
                // Decisions are computed before the dry-run branch, so dry-run replies include the
                // framing-type preview too.
                var decisions = BenchWriteService.FramingTypeDecisions(doc, new[] { elementId });
                // A missing or non-int dependentCount is logged as 0.
                Trace.TraceInformation($"[Dralelor.Pipe] {DeletePreviewLine.Format("write_delete", dryRun, !locked, 1, preview["dependentCount"] is int n ? n : 0, previewMs, sw.Elapsed.TotalMilliseconds - previewMs)}");
                if (dryRun)
                {
                    // A dry run returns here, before the framing, ownership and sync refusals are
                    // evaluated.
                    return Ok(requestId, "writeResult", FramingTypeCleanup.WithPreview(DeleteScope.DryRunReply(preview), decisions));
                }
                var owned = DeleteOwned.IdsOf(preview);
                // A framing-type refusal is checked first and serialized directly instead of being
                // wrapped by Ok.
                var refusedTypes = FramingTypeCleanup.RefusalPayload(requestId, decisions);
                if (refusedTypes != null)
                {
                    Trace.TraceInformation("[Dralelor.Pipe] write_delete refused: owned_foreign (framingTypes)");
                    return System.Text.Json.JsonSerializer.Serialize(refusedTypes, JsonOpts);
                }
                // The shared sync-id lookup runs only when the preview found owned ids; otherwise
                // an empty list is passed.
                var foreignSync = owned.Count > 0 ? BenchWriteService.SyncIdSharedWith(doc, elementId) : new List<long>();
                var humanOnly = BenchWriteService.OwnedHumanOnly(doc, owned);
                // Decide combines ownership, foreign sync sharing, human-only ownership and the
                // caller's confirmation; null means the delete may proceed.
                var refusal = DeleteOwned.Decide(elementId, owned, foreignSync, humanOnly, confirm);
                if (refusal != null)
                {
                    Trace.TraceInformation($"[Dralelor.Pipe] write_delete refused: {refusal.Code}");
                    return System.Text.Json.JsonSerializer.Serialize(DeleteOwned.Payload(requestId, refusal), JsonOpts);
                }
                // The pattern match treats anything but a boxed true as not exact.
                var exact = preview["exact"] is true;
                var depCount = preview["dependentCount"] as int?;
                // Dependents + the element itself + owned ids, then capped by decisions; for
                // example 4 dependents and 2 owned give 7 before CeilingCount.
                var childCount = FramingTypeCleanup.CeilingCount(depCount.GetValueOrDefault() + 1 + owned.Count, decisions);
                // Confirmation is forced when the preview was not exact or had no dependent count;
                // touchedIds lists the element first and then its owned ids.
                return WriteGate.CommitWrite(doc, requestId, "Delete element", summary, "Dralelor: Delete element", childCount, WriteKind.Destructive, () =>
                    BenchWriteService.ApplyDelete(doc, elementId, owned), forceConfirm: !exact || depCount == null, targetDocLabel: docLabel,
                    touchedIds: owned.Prepend(elementId).Select(id => new ElementId(id)).ToArray());
            });
        }


        /// <summary>Direct-shape creation — gate-confirmed, refusing duplicates by BIM element id.</summary>
        private static async Task<string> HandleCreateDirectShapeAsync(JsonNode node, string requestId)
        {
            // All argument, geometry and cap checks run before marshalling, so a malformed request
            // never reaches the document.
            var parsed = DirectShapePlan.Parse(node);
            if (parsed.OwnerRefMissing)
                return JsonSerializer.Serialize(DirectShapePlan.OwnerRefRequiredPayload(requestId), JsonOpts);
            // A null Request means parsing failed; the reply names the failing arguments and how
            // many there were.
            if (parsed.Request is not { } request)
                return Ok(requestId, "writeResult", DirectShapePlan.ArgumentShape(parsed.Failing, parsed.FailingCount));
            var geoFailures = DirectShapePlan.GeometryFailures(request.Items);
            if (geoFailures is { Count: > 0 })
                return Ok(requestId, "writeResult", DirectShapePlan.InvalidGeometry(geoFailures));
            if (DirectShapePlan.OverCap(request.Items.Count))
                return Ok(requestId, "writeResult", DirectShapePlan.TooMany(request.Items.Count));
            return await Marshal(app =>
            {
                var doc = DocTargeting.ResolveDoc(app, node);
                var docLabel = DocTargeting.BackgroundDocLabel(app, doc);
                var origin = SharedParameterHelper.OriginFor(doc);
                // A refused origin stops creation before materials or existing shapes are read.
                if (origin.Refused)
                    return RefusalJson(FamilyDoorPlan.OriginRefused(requestId, origin));
                var materials = DirectShapeService.ResolveMaterials(doc, request.Items.Select(i => i.MaterialName));
                // Every item needs a material found by name, and a single unknown name refuses the
                // whole request with the list of offending items.
                var unknown = request.Items.Where(i => !materials.ContainsKey(i.MaterialName)).ToList();
                if (unknown.Count > 0)
                    return Ok(requestId, "writeResult", DirectShapePlan.MaterialNotFound(unknown));
                var scope = DirectShapeService.ReadScope(doc, request.Kind, request.ScopeHosts);
                // At most 20 bad hosts are echoed back, together with the full count.
                if (scope.BadHosts.Count > 0)
                    return Ok(requestId, "writeResult", DirectShapePlan.ArgumentShape(scope.BadHosts.Take(20).ToList(), scope.BadHosts.Count));
                // Shapes inside the scope that are not ours stop replacement, and this payload is
                // serialized directly.
                if (scope.NotOursIds.Count > 0)
                    return JsonSerializer.Serialize(DirectShapePlan.ReplaceNotOursPayload(requestId, request.Kind, scope.NotOursIds), JsonOpts);
                // Requested BIM ids are compared with existing shapes, the ids already in scope
                // and the current origin; any duplicate refuses creation.
                var (dupes, anyNotOurs) = DirectShapePlan.Duplicates(
                    request.Items.Select(i => i.BimElementId),
                    DirectShapeService.ReadExisting(doc, request.Items.Select(i => i.BimElementId)),
                    scope.OursIds, SharedParameterHelper.CurrentOrigin(doc));
                if (dupes.Count > 0)
                    return JsonSerializer.Serialize(DirectShapePlan.SyncIdExistsPayload(requestId, dupes, anyNotOurs), JsonOpts);
                var materialFacts = materials.Values.Select(m => m.Item2).ToList();
                var lockedHint = WriteGate.WritesLocked(WriteGate.Current());
                // The trial runs only when writes are not locked, so dry runs under a lock report
                // no trial.
                object? trial = lockedHint ? null : DirectShapeService.Trial(doc, request, scope.OursIds, materials);
                // A dry run returns after the trial, carrying the material facts and the ids that
                // would be replaced.
                if (request.DryRun)
                    return Ok(requestId, "writeResult", DirectShapePlan.DryRunReply(request, materialFacts, scope.OursIds, lockedHint, trial));
                var replaceIds = scope.OursIds;
                var txName = DirectShapePlan.TransactionName(request.Items.Count);
                // The change count is new items plus replaced shapes, and replacing any existing
                // shape makes the write destructive.
                return WriteGate.CommitWrite(doc, requestId, "Create direct shapes",
                    DirectShapePlan.Summary(request.Kind, request.Items.Count, replaceIds.Count, request.ScopeHosts.Count), txName,
                    request.Items.Count + replaceIds.Count,
                    replaceIds.Count > 0 ? WriteKind.Destructive : WriteKind.Benign,
                    () => DirectShapeService.Apply(doc, request, replaceIds, materials),
                    targetDocLabel: docLabel, touchedIds: replaceIds.Select(id => new ElementId(id)).ToArray());
            });
        }
    }
}
