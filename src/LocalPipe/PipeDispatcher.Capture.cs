/*
 * Answers pipe requests that read a Revit model, capture views to images, switch or export views,
 * run element queries, ask the user to confirm, and create or lay out assemblies. Each handler
 * first reads and defaults its JSON arguments on the calling task, then does the document work
 * inside a Marshal callback that receives the Revit application, and returns a serialized JSON
 * response. The capture handlers read the relay envelope id before marshalling and pass it, with
 * the response, to CaptureArtifact.FinishAsync. For relayed requests, WithViewFacts stamps the
 * captured view's facts into the response. The assembly writes run all their refusal checks before
 * WriteGate.CommitWrite, so a request that cannot succeed shows no approval dialog.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Dralelor.RevitPlugin;

namespace Dralelor.RevitPlugin.LocalPipe;

internal static partial class PipeDispatcher
{
    private static async Task<string> HandleGetGeometryAsync(JsonNode node, string requestId) =>
        await Marshal(app =>
        {
            // Resolve supplies the document, the target ids and a scope label, and the fourth
            // tuple member is discarded. The ids are passed to the geometry service as raw long
            // values.
            var (document, ids, scope, _) = WriteTargets.Resolve(app, node);

            var geometry = GeometryService.GetGeometry(document, ids.Select(id => id.Value).ToList());
            // The resolved scope is written into the geometry result, so the caller can see which
            // target set was measured.
            geometry["scope"] = scope;
            return Ok(requestId, "geometry", geometry);
        });

    private static async Task<string> HandleInspectElementsAsync(JsonNode node, string requestId)
    {
        // Paging defaults and bounds: a negative offset becomes 0, and the limit defaults to 200
        // and is clamped to 1..1000. For example, limit 5000 gives 1000, and limit 0 gives 1. A
        // value that is not an integer makes GetValue throw before any Revit work starts.
        var offset = Math.Max(node["offset"]?.GetValue<int>() ?? 0, 0);
        var limit = Math.Clamp(node["limit"]?.GetValue<int>() ?? 200, 1, 1000);
        // When "fields" is absent or not an array, this stays null and is passed on as null
        // despite the null-forgiving operator.
        var fields = (node["fields"] as JsonArray)?.Select(n => n!.GetValue<string>()).ToList();
        var numeric = node["numeric"]?.GetValue<bool>() ?? false;

        return await Marshal(app => new InspectTargetsScope
        {
            node = node, offset = offset, limit = limit, fields = fields!, numeric = numeric, requestId = requestId,
        }.Run(app));
    }

    /// <summary>The parameters found on the targets (and optionally their types); scope is instance or type.</summary>
    private static async Task<string> HandleDescribeParametersAsync(JsonNode node, string requestId)
    {
        var scope = TypeScopePlan.Parse(node);
        // Type parameters are included unless the request explicitly sends false.
        var includeTypeParameters = node["includeTypeParameters"]?.GetValue<bool>() ?? true;
        return await Marshal(app => new DescribeParametersScope
        {
            scope = scope, node = node, includeTypeParameters = includeTypeParameters, requestId = requestId,
        }.Run(app));
    }

    private static async Task<string> HandleConfirmAsync(JsonNode node, string requestId)
    {
        var title = node["title"]?.GetValue<string>() ?? "Agent request";
        var message = node["message"]?.GetValue<string>() ?? "";
        // The stopwatch starts before Marshal and stops after it returns, so decisionMs covers the
        // wait to reach the dialog as well as the user's time on it.
        var stopwatch = Stopwatch.StartNew();
        // The dialog caption is fixed, and only the main instruction and content come from the
        // request. No is the default button, and any result other than Yes counts as not
        // confirmed. TitleAutoPrefix is false so Revit does not add its automatic prefix to the
        // caption.
        var approved = await Marshal(_ =>
            new TaskDialog("Agent request")
            {
                MainInstruction = title,
                MainContent = message,
                CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                DefaultButton = TaskDialogResult.No,
                TitleAutoPrefix = false,
            }.Show() == TaskDialogResult.Yes);
        stopwatch.Stop();

        // This reply is serialized directly as a confirm_response rather than through Ok.
        return JsonSerializer.Serialize(
            new { type = "confirm_response", requestId, confirmed = approved, decisionMs = stopwatch.Elapsed.TotalMilliseconds },
            JsonOpts);
    }

    private static async Task<string> HandleCaptureAsync(JsonNode node, string requestId)
    {
        // The capture method defaults to export_image, and pixelSize to 1024. pixelSize is only
        // used by export_image.
        var method = node["method"]?.GetValue<string>() ?? "export_image";
        var pixelSize = node["pixelSize"]?.GetValue<int>() ?? 1024;
        // Read here, on the calling task, before the handler moves to the Revit thread.
        var relayed = PipeConnections.CurrentRelayEnvelopeId.Value;

        return await CaptureArtifact.FinishAsync(await Marshal(app =>
        {
            var uidoc = DocTargeting.ResolveOnScreenUiDoc(app, node);
            // A missing document is answered before the try block, so this error is never wrapped
            // with the method name.
            if (uidoc?.Document == null) return Error(requestId, "No active document");
            // Record only once the document is resolved.
            AnsweringDocument.Record(uidoc.Document);

            try
            {
                // An unknown method throws inside the try, and the catch below turns it into an
                // error such as "foo failed: Unknown capture method 'foo'".
                var capture = method switch
                {
                    "export_image" => ViewCaptureService.ExportImage(uidoc.Document, pixelSize),
                    "screen_capture" => ViewCaptureService.ScreenCapture(uidoc),
                    "custom_exporter_walk" => ViewCaptureService.CustomExporterWalk(uidoc.Document),
                    _ => throw new ArgumentException($"Unknown capture method '{method}'"),
                };
                var response = JsonSerializer.Serialize(
                    new
                    {
                        type = "capture_response",
                        requestId,
                        method,
                        ms = capture.Ms,
                        bytes = capture.Bytes,
                        path = capture.Path,
                        note = capture.Note,
                    },
                    JsonOpts);
                // Only export_image responses get view facts. The other two methods return the
                // response unchanged even when the request was relayed.
                return method == "export_image"
                    ? WithViewFacts(response, uidoc.Document.ActiveView, relayed != null)
                    : response;
            }
            catch (Exception ex)
            {
                // Both this error string and a successful response go through
                // CaptureArtifact.FinishAsync with the same requestId and relay id.
                return Error(requestId, $"{method} failed: {ex.Message}");
            }
        }),
        requestId, relayed);
    }

    private static async Task<string> HandleExportTxnProbeAsync(JsonNode node, string requestId)
    {
        // The probe uses a smaller default image size, 512, than the other capture handlers, which
        // use 1024.
        var pixelSize = node["pixelSize"]?.GetValue<int>() ?? 512;
        return await Marshal(app => new ExportProbeScope { node = node, requestId = requestId, pixelSize = pixelSize }.Run(app));
    }

    /// <summary>
    /// Capture the active view with a resolved element set (a stored handle, the current selection or
    /// an explicit id list) highlighted. Targets outside the view are reported in the note, and the
    /// capture may write to the document only while the write gate is unlocked.
    /// </summary>
    private static async Task<string> HandleCaptureSetAsync(JsonNode node, string requestId)
    {
        // FlexString lets "highlight" arrive in more than one JSON form. When it is absent, the
        // mode defaults to isolate.
        var highlight = FlexString(node["highlight"]) ?? "isolate";
        var pixelSize = node["pixelSize"]?.GetValue<int>() ?? 1024;
        // Null = a local dispatch with no envelope id to stamp; non-null = relayed.
        var relayed = PipeConnections.CurrentRelayEnvelopeId.Value;
        return await CaptureArtifact.FinishAsync(await Marshal(app =>
        {
            var uidoc = DocTargeting.ResolveActiveUiDoc(app, node);
            var document = uidoc.Document;
            var view = document.ActiveView;
            // The view is checked before the targets are resolved, so a request without an active
            // view does no target lookups.
            if (view == null) return Error(requestId, "No active view to capture.");
            var ids = ResolveCaptureTargets(uidoc, node);
            // Split the targets into those in the capture view and the rest.
            var viewElementIds = ids.Count == 0
                ? new HashSet<long>()
                : new FilteredElementCollector(document, view.Id).ToElementIds().Select(i => i.Value).ToHashSet();
            var split = CaptureTargetPlan.Partition(ids.Select(i => i.Value).ToList(), viewElementIds);
            // Filtering the resolved ids keeps their resolved order and their ElementId form; the
            // partition works on long values only.
            var inView = ids.Where(i => split.InView.Contains(i.Value)).ToList();
            // A locked write gate does not block the capture. CaptureSet is told the document is
            // not writable and must work without changes.
            var writable = !WriteGate.WritesLocked(WriteGate.Current(), true);
            var set = ViewCaptureService.CaptureSet(document, view, inView, highlight, pixelSize, writable);
            return WithViewFacts(
                JsonSerializer.Serialize(
                    new
                    {
                        type = "capture_response",
                        requestId,
                        method = "capture_set",
                        view = view.Name,
                        ms = Math.Round(set.Ms, 1),
                        bytes = set.Bytes,
                        path = set.Path,
                        ladder = set.Ladder,
                        highlighted = set.Highlighted,
                        memberCount = ids.Count,
                        note = CaptureTargetPlan.Join(CaptureTargetPlan.Note(ids.Count, split, view.Name), set.Note),
                    },
                    JsonOpts),
                view, relayed != null);
        }),
        requestId, relayed);
    }

    /// <summary>
    /// For a relayed request, stamp the resolved view's id, type and (when absent) name into the
    /// response body.
    /// </summary>
    private static string WithViewFacts(string json, View? view, bool relayed)
    {
        // Local requests and captures with no view return the JSON untouched, with no parse and
        // re-serialize cost.
        if (!relayed || view == null) return json;
        // Parsing to a JsonObject keeps the existing properties and appends the new ones after
        // them.
        var obj = (JsonObject)JsonNode.Parse(json)!;
        obj["_viewId"] = view.Id.Value;
        obj["_viewType"] = view.ViewType.ToString();
        // capture_set and capture_view already write a view name, so only export_image responses
        // get their name from here.
        if (obj["view"] == null) obj["view"] = view.Name;
        return obj.ToJsonString();
    }

    /// <summary>
    /// Resolve <c>capture_set</c>'s target set: a stored handle's set, else the current Revit
    /// selection, else <c>elementIds</c>, else nothing. Duplicates and ids that no longer resolve
    /// are dropped.
    /// </summary>
    private static IReadOnlyList<ElementId> ResolveCaptureTargets(UIDocument uidoc, JsonNode node)
    {
        var doc = uidoc.Document;
        var handle = node["setHandle"]?.GetValue<string>();
        var useSel = node["useCurrentSelection"]?.GetValue<bool>() ?? false;
        var arr = node["elementIds"] as JsonArray;

        IEnumerable<long> source;
        // The sources are mutually exclusive and checked in order. A non-empty handle wins even if
        // useCurrentSelection is true, and an empty elementIds array counts as no targets.
        if (!string.IsNullOrEmpty(handle))
            source = ElementSetStore.Get(doc, handle);
        else if (useSel)
            source = uidoc.Selection.GetElementIds().Select(i => i.Value);
        else if (arr != null && arr.Count > 0)
            source = arr.Select(WriteTargets.AsLong);
        else
            return Array.Empty<ElementId>();

        var ordered = new List<ElementId>();
        var seen = new HashSet<long>();
        // Duplicates are dropped before the existence check, and the first occurrence keeps its
        // place. For example, [5, 7, 5, 9] with 9 deleted gives [5, 7].
        foreach (var raw in source)
        {
            if (!seen.Add(raw)) continue;
            if (doc.GetElement(new ElementId(raw)) != null) ordered.Add(new ElementId(raw));
        }
        return ordered;
    }

    private static async Task<string> HandleActivateViewAsync(JsonNode node, string requestId)
    {
        // The id and the name are both parsed before marshalling, and a request with neither is
        // refused without touching Revit.
        long? wantId = node["viewId"] == null ? null : WriteTargets.AsLong(node["viewId"]!);
        var wantName = FlexString(node["viewName"]);
        if (wantId == null && string.IsNullOrWhiteSpace(wantName))
            return Error(requestId, "activate_view requires viewId or viewName.");
        return await Marshal(app =>
        {
            // The active (on-screen) document on purpose: only it can switch its active view.
            var uidoc = DocTargeting.ResolveOnScreenUiDoc(app, node);
            if (uidoc == null) return Error(requestId, "No active document.");
            // Record only once the document is resolved.
            AnsweringDocument.Record(uidoc.Document);
            var document = uidoc.Document;
            View? target;
            if (wantId != null)
            {
                // An id that names a non-view element gives null here and is reported as no
                // matching view.
                target = document.GetElement(new ElementId(wantId.Value)) as View;
            }
            else
            {
                var name = wantName!.Trim();
                // A name lookup is trimmed, ignores case, skips templates, and takes the first
                // match in collector order when several views share a name.
                target = new FilteredElementCollector(document).OfClass(typeof(View)).Cast<View>().FirstOrDefault(
                    v => !v.IsTemplate && string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));
            }
            if (target == null)
                return Error(requestId, $"No view matching {(wantId != null ? $"id {wantId}" : $"name '{wantName}'")} in the active document.");
            // This check matters for the id path, which can find a template. The name path already
            // excludes templates.
            if (target.IsTemplate)
                return Error(requestId, $"View '{target.Name}' is a view template and cannot be activated.");
            // The previous name is read before the switch so the response can report which view
            // was replaced.
            var previousName = document.ActiveView?.Name;
            // Revit may refuse the switch. That exception becomes an error response instead of
            // propagating out of the marshalled call.
            try { uidoc.ActiveView = target; }
            catch (Exception ex) { return Error(requestId, $"Could not activate view '{target.Name}': {ex.Message}"); }
            // The success reply uses the bench_result type, not capture_response.
            return JsonSerializer.Serialize(
                new { type = "bench_result", requestId, activated = true, viewId = target.Id.Value, viewName = target.Name, previousView = previousName },
                JsonOpts);
        });
    }

    /// <summary>
    /// Export one view, found by id or name in the targeted document, to an image without
    /// switching the user's active view.
    /// </summary>
    private static async Task<string> HandleCaptureViewAsync(JsonNode node, string requestId)
    {
        long? wantId = node["viewId"] == null ? null : WriteTargets.AsLong(node["viewId"]!);
        var wantName = FlexString(node["viewName"]);
        var pixelSize = node["pixelSize"]?.GetValue<int>() ?? 1024;
        if (wantId == null && string.IsNullOrWhiteSpace(wantName))
            return Error(requestId, "capture_view requires viewId or viewName.");
        var relayed = PipeConnections.CurrentRelayEnvelopeId.Value;
        return await CaptureArtifact.FinishAsync(await Marshal(app =>
        {
            // The view is looked up in whichever document the request targets, which need not be
            // the one on screen. Family documents are not allowed.
            var document = DocTargeting.ResolveDoc(app, node, allowFamily: false);
            View? target;
            if (wantId != null)
            {
                // A non-view id resolves to null and gets the not-found error below.
                target = document.GetElement(new ElementId(wantId.Value)) as View;
            }
            else
            {
                var name = wantName!.Trim();
                target = new FilteredElementCollector(document).OfClass(typeof(View)).Cast<View>().FirstOrDefault(
                    v => !v.IsTemplate && string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));
            }
            if (target == null)
                return Error(requestId, $"No view matching {(wantId != null ? $"id {wantId}" : $"name '{wantName}'")} in the target document.");
            // Views that cannot be printed are refused here too, although the message names only
            // templates and schedules.
            if (target.IsTemplate || target is ViewSchedule || !target.CanBePrinted)
            {
                return Error(requestId, $"View '{target.Name}' can't be exported to an image (template or schedule).");
            }
            var set = ViewCaptureService.CaptureSpecificView(document, target, pixelSize);
            return WithViewFacts(
                JsonSerializer.Serialize(
                    new
                    {
                        type = "capture_response",
                        requestId,
                        method = "capture_view",
                        view = target.Name,
                        ms = Math.Round(set.Ms, 1),
                        bytes = set.Bytes,
                        path = set.Path,
                        ladder = set.Ladder,
                        note = set.Note,
                    },
                    JsonOpts),
                target, relayed != null);
        }),
        requestId, relayed);
    }

    /// Run a read-only query against the targeted Revit document: a generic filter, or a compound
    /// query with predicates, bounds, aggregates and paging — one dispatch, no per-element round trips.
    private static async Task<string> HandleBenchQueryAsync(JsonNode node, string requestId)
    {
        // Each Arg helper validates the JSON type and labels errors with the command and argument
        // name. category is the one required argument, and its absence throws before any Revit
        // work.
        var category = ArgString(node["category"], "bench_query", "category")
            ?? throw new ArgumentException("bench_query requires 'category'");
        var groupBy = ArgString(node["groupBy"], "bench_query", "groupBy");
        var fields = ArgStrings(node["fields"], "bench_query", "fields");
        var whereArr = ArgArray(node["where"], "bench_query", "where");
        var level = ArgString(node["level"], "bench_query", "level");
        var bboxObj = ArgObject(node["bbox"], "bench_query", "bbox");
        var view = ArgString(node["view"], "bench_query", "view");
        var aggArr = ArgArray(node["aggregate"], "bench_query", "aggregate");
        // The legacy single-predicate filter and sum flags.
        var filterParam = ArgString(node["filterParam"], "bench_query", "filterParam");
        var filterEmpty = ArgBool(node["filterEmpty"], "bench_query", "filterEmpty") ?? false;
        var sumParam = ArgString(node["sumParam"], "bench_query", "sumParam");
        var numeric = ArgBool(node["numeric"], "bench_query", "numeric") ?? false;
        var offset = ArgInt(node["offset"], "bench_query", "offset");
        var limit = ArgInt(node["limit"], "bench_query", "limit");
        // The compound path is selected when any predicate, bound, view, aggregate, field list or
        // paging argument is present; otherwise the generic filter answers.
        var compound = (whereArr != null && whereArr.Count > 0) || level != null || bboxObj != null || !string.IsNullOrEmpty(view)
            || (aggArr != null && aggArr.Count > 0) || fields != null || offset != null || limit != null;
        if (!compound)
        {
            // filterEquals is read through FlexString only, without the Arg type checks the other
            // arguments get.
            var filterEquals = FlexString(node["filterEquals"]);
            return await Marshal(app =>
            {
                var result = BenchQueryService.QueryElements(
                    DocTargeting.ResolveDoc(app, node, allowFamily: false),
                    category, groupBy, fields, filterParam, filterEquals, filterEmpty, sumParam, numeric);
                return Ok(requestId, "result", result);
            });
        }

        var predicates = new List<BenchQueryService.QueryPredicate>();
        // On the compound path the legacy filter becomes a value predicate.
        if (filterParam != null)
        {
            var filterEquals = FlexString(node["filterEquals"]);
            // filterEmpty takes precedence over filterEquals. A filterParam with neither adds no
            // predicate.
            if (filterEmpty) predicates.Add(new(filterParam, "empty", null, null));
            else if (filterEquals != null) predicates.Add(new(filterParam, "eq", filterEquals, null));
        }
        if (whereArr != null)
            foreach (var w in whereArr) predicates.Add(ParseWherePredicate(w));
        var aggregates = new List<BenchQueryService.QueryAggregate>();
        // The legacy sumParam is sugar for one sum-by-parameter aggregate over the selection.
        if (sumParam != null) aggregates.Add(new("sum", sumParam, null));
        if (aggArr != null)
            for (var i = 0; i < aggArr.Count; i++)
            {
                var where = $"aggregate[{i}]";
                // Each entry is validated with an indexed label such as aggregate[2].op, so errors
                // point at the faulty entry. op is required, while parameter and unit may be null.
                var a = ArgObject(aggArr[i], "bench_query", where)
                    ?? throw new ArgumentException($"bench_query '{where}' must be an object (got null).");
                var aggOp = ArgString(a["op"], "bench_query", $"{where}.op")
                    ?? throw new ArgumentException("each 'aggregate' needs an 'op' (count|sum|avg|min|max).");
                aggregates.Add(new BenchQueryService.QueryAggregate(
                    aggOp,
                    ArgString(a["parameter"], "bench_query", $"{where}.parameter"), ArgString(a["unit"], "bench_query", $"{where}.unit")));
            }

        double[]? bboxMin = null, bboxMax = null;
        // When bbox is present, both min and max must be valid triples; ReadXyzMm throws for
        // either one missing.
        if (bboxObj != null)
        {
            bboxMin = ReadXyzMm(bboxObj["min"], "bbox.min");
            bboxMax = ReadXyzMm(bboxObj["max"], "bbox.max");
        }
        // Default paging: offset 0, limit 200, clamped to 1..1000.
        var offsetV = Math.Max(offset ?? 0, 0);
        var limitV = Math.Clamp(limit ?? 200, 1, 1000);

        // All argument errors above are thrown before this point, so a malformed query never
        // reaches the document.
        return await Marshal(app =>
        {
            var result = BenchQueryService.CompoundQuery(
                DocTargeting.ResolveDoc(app, node, allowFamily: false),
                category, predicates, level, bboxMin, bboxMax, view, groupBy, fields, aggregates,
                offsetV, limitV, numeric);
            return Ok(requestId, "result", result);
        });
    }

    private static double[] ReadXyzMm(JsonNode? n, string label)
    {
        // A null node, a non-array, or an array whose length is not three is refused. Each
        // component is then validated separately with a label such as bbox.min[1].
        if (!(n is JsonArray a) || a.Count != 3)
            throw new ArgumentException($"{label} must be [x, y, z] in millimetres.");
        return new[] { ArgNumber(a[0], "bench_query", $"{label}[0]"), ArgNumber(a[1], "bench_query", $"{label}[1]"), ArgNumber(a[2], "bench_query", $"{label}[2]") };
    }

    /// <summary>
    /// Create an assembly from the requested elements, after the user approves the change.
    /// </summary>
    private static async Task<string> HandleCreateAssemblyAsync(JsonNode node, string requestId)
    {
        // The create request is parsed before marshalling, so malformed input fails without
        // touching Revit.
        var request = AssemblyPlan.ParseCreate(node);

        return await Marshal(app =>
        {
            var doc = DocTargeting.ResolveDoc(app, node, allowFamily: false);
            // The background label is passed to the gate, which uses it to name the targeted
            // document when the write goes through.
            var backgroundLabel = DocTargeting.BackgroundDocLabel(app, doc);

            // Member checking reads the document but changes nothing — it runs BEFORE the gate, so a
            // refused selection shows nothing to approve.
            var check = AssemblyService.CheckCreate(doc, request);
            // The impact text and the gate's element count use the checked ids. The Create
            // callback is also given the originally requested count.
            var impact = $"Create an assembly from {check.Ids.Count} element(s), named by its naming category {check.NamingCategoryName}.";
            return WriteGate.CommitWrite(doc, requestId, "Create assembly", impact, "Dralelor: Create assembly",
                check.Ids.Count, WriteKind.Benign,
                () => AssemblyService.Create(doc, check, request.ElementIds.Count), false, null, backgroundLabel, check.Ids);
        });
    }

    /// <summary>
    /// Rename an assembly's type; refused before the gate when the name is already taken.
    /// </summary>
    private static async Task<string> HandleRenameAssemblyAsync(JsonNode node, string requestId)
    {
        var request = AssemblyPlan.ParseRename(node);

        return await Marshal(app =>
        {
            var doc = DocTargeting.ResolveDoc(app, node, allowFamily: false);
            var backgroundLabel = DocTargeting.BackgroundDocLabel(app, doc);

            // The assembly is looked up before the name check, so an unknown id fails before any
            // name comparison.
            var assembly = AssemblyService.RequireAssembly(doc, request.AssemblyId);
            // Before the gate, so a taken name shows no dialog.
            if (AssemblyService.NameHolder(doc, assembly, request.Name) is { } holder)
                throw AssemblyPlan.NameTaken(request.Name, holder);
            var impact = $"Rename assembly '{assembly.AssemblyTypeName}' to '{request.Name}'.";
            // A rename always reports one affected element to the gate.
            return WriteGate.CommitWrite(doc, requestId, "Rename assembly", impact, "Dralelor: Rename assembly",
                1, WriteKind.Benign, () => AssemblyService.Rename(assembly, request.Name), targetDocLabel: backgroundLabel);
        });
    }

    /// <summary>
    /// Make the shop-drawing views, two part-list schedules and a sheet for an existing assembly in
    /// one approved write.
    /// </summary>
    private static async Task<string> HandleBuildAssemblySheetAsync(JsonNode node, string requestId)
    {
        var request = AssemblyPlan.ParseBuildSheet(node);

        return await Marshal(app =>
        {
            var doc = DocTargeting.ResolveDoc(app, node, allowFamily: false);
            var backgroundLabel = DocTargeting.BackgroundDocLabel(app, doc);

            // The checks run in a fixed order: unknown assembly, existing sheet, view creation not
            // allowed, title block. Each of these throws.
            var assembly = AssemblyService.RequireAssembly(doc, request.AssemblyId);
            // The pre-write checks all run BEFORE the gate, so a request that can't succeed commits
            // nothing and shows no dialog.
            if (AssemblyService.SheetOf(doc, assembly) is { } existing)
                throw AssemblyPlan.AssemblyHasSheet(request.AssemblyId, existing.Id.Value);
            if (!assembly.AllowsAssemblyViewCreation())
                throw AssemblyPlan.AssemblyViewsUnavailable(request.AssemblyId);
            var titleBlock = AssemblyService.RequireTitleblock(doc, request.TitleblockTypeId);
            // An explicitly chosen sheet number that is already taken is answered as a refusal.
            if (request.SheetNumber is { } wanted && SheetIdentityPlan.NumberHolder(BenchWriteService.SheetRows(doc), 0, wanted) is { } taken)
                return Ok(requestId, "writeResult", SheetIdentityPlan.TakenRefusal(wanted, taken));

            var impact = $"Make the shop-drawing views, two part-list schedules and a sheet for assembly '{assembly.AssemblyTypeName}'.";
            // The gate is given the fixed AssemblyPlan.SheetElementCount, not a count derived from
            // the document.
            return WriteGate.CommitWrite(doc, requestId, "Build assembly sheet", impact, "Dralelor: Build assembly sheet",
                AssemblyPlan.SheetElementCount, WriteKind.Benign,
                () => AssemblyService.BuildSheet(doc, assembly, titleBlock, request.SheetNumber, request.SheetName),
                targetDocLabel: backgroundLabel);
        });
    }

    /// <summary>
    /// Reproduce a reference assembly's shop drawing (3D view, elevations, part-list schedules and a
    /// sheet) for a target assembly, after the user approves the change.
    /// </summary>
    private static async Task<string> HandleReproduceAssemblyAsync(JsonNode node, string requestId)
    {
        var targetRaw = node["targetAssemblyId"];
        // Both ids are required and checked before marshalling. A missing one throws without
        // resolving any document.
        if (targetRaw == null) throw new ArgumentException("reproduce_assembly_sheet requires 'targetAssemblyId'.");
        var targetId = WriteTargets.AsLong(targetRaw);
        var referenceRaw = node["referenceAssemblyId"];
        if (referenceRaw == null) throw new ArgumentException("reproduce_assembly_sheet requires 'referenceAssemblyId'.");
        var referenceId = WriteTargets.AsLong(referenceRaw);

        return await Marshal(app =>
        {
            var doc = DocTargeting.ResolveDoc(app, node, allowFamily: false);
            var backgroundLabel = DocTargeting.BackgroundDocLabel(app, doc);
            // Both assemblies must resolve before the gate; only the ids, not these objects, are
            // passed to the write itself.
            var target = AssemblyService.RequireAssembly(doc, targetId);
            var reference = AssemblyService.RequireAssembly(doc, referenceId);
            var impact =
                $"Reproduce assembly shop drawing for '{target.AssemblyTypeName}' — " +
                $"3D + 6 elevations + 2 part-list schedules + 1 sheet, mirroring '{reference.AssemblyTypeName}'.";
            return WriteGate.CommitWrite(doc, requestId, "Reproduce assembly sheet", impact, "Dralelor: Reproduce assembly shop drawing",
                AssemblyPlan.SheetElementCount, WriteKind.Benign,
                () => BenchWriteService.ReproduceAssemblyShopDrawing(doc, targetId, referenceId),
                targetDocLabel: backgroundLabel);
        });
    }

    /// <summary>
    /// Read the sheet layout of an assembly.
    /// </summary>
    private static async Task<string> HandleAssemblyLayoutAsync(JsonNode node, string requestId) =>
        await Marshal(app =>
        {
            var doc = DocTargeting.ResolveDoc(app, node, allowFamily: false);
            // The document is resolved before assemblyId is checked, so a document error takes
            // priority over a missing id.
            var assemblyRaw = node?["assemblyId"]
                ?? throw new ArgumentException("assembly_layout requires 'assemblyId'.");
            var assemblyId = WriteTargets.AsLong(assemblyRaw);
            return Ok(requestId, "layout", BenchQueryService.AssemblySheetLayout(doc, assemblyId));
        });
}
