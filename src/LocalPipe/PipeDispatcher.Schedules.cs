using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dralelor.RevitPlugin.Revit;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Dralelor.RevitPlugin.LocalPipe;

internal static partial class PipeDispatcher
{
    /// <summary>
    /// <c>write_delete_set</c> — delete elements by plan fingerprint, explicit ids, element refs,
    /// or a saved set. The spread of the delete is previewed before anything runs; a dry run
    /// returns that preview, and a real delete is refused for foreign framing types or for
    /// owned hosts that were not confirmed.
    /// </summary>
    private static async Task<string> HandleWriteDeleteSetAsync(JsonNode node, string? requestId)
    {
        // Parsing needs only the request, so it runs before marshalling onto the Revit thread.
        var targets = DeleteSetPlan.Parse(node);

        // A missing dryRun means a real delete. A non-boolean value makes GetValue throw.
        bool dryRun = node["dryRun"]?.GetValue<bool>() ?? false;

        // Owned-element consent: confirmed ids ride real deletes only, never a dry run.
        var confirmOwned = dryRun ? null : DeleteOwned.ParseConfirm(node["confirmOwnedIds"]);

        return await Marshal<string>(app =>
        {
            var doc = DocTargeting.ResolveDoc(app, node, allowFamily: false);
            var docLabel = DocTargeting.BackgroundDocLabel(app, doc);
            DeleteSetPlan.Resolved res;
            switch (targets.Kind)
            {
                case DeleteSetPlan.Kind.RevitIds:
                    res = DeleteSetPlan.ResolveIds(targets.RevitIds, id => doc.GetElement(new ElementId(id)) is not null);
                    break;
                case DeleteSetPlan.Kind.SetHandle:
                    // Ids from a saved set get the same existence check, so a set that outlived
                    // its elements reports them as missing.
                    res = DeleteSetPlan.ResolveIds(ElementSetStore.Get(doc, targets.SetHandle!), id => doc.GetElement(new ElementId(id)) is not null);
                    break;
                case DeleteSetPlan.Kind.ElementRefs:
                    // Element refs resolve against this document.
                    res = DeleteSetPlan.ResolveRefs(targets.ElementRefs,
                        targets.ElementRefs.ToDictionary(r => r, r => (IReadOnlyCollection<long>)SharedParameterHelper.WithSyncId(doc, r).Where(e => e.ReadSyncId() == r).Select(e => e.Id.Value).ToList(), StringComparer.Ordinal));
                    break;
                default:
                    // The ordinal re-read keeps only elements whose stored fingerprint equals the
                    // plan exactly, case included.
                    res = DeleteSetPlan.ResolvePlan(doc.WithPlanFingerprint(targets.Plan!).Where(e => string.Equals(e.ReadPlanFingerprint(), targets.Plan, StringComparison.Ordinal)).Select(e => e.Id.Value));
                    break;
            }
            // Any missing id or ref stops the whole request before the preview, so a partly stale
            // target list never causes a partial delete.
            if (res.MissingIds.Count > 0 || res.MissingRefs.Count > 0)
            {
                // Nothing has been deleted yet; report the targets that are gone.
                return Ok(requestId, "writeResult", DeleteSetPlan.NotFound(res));
            }
            // The checks run in this order: missing, shared ref, empty, over cap. Each reply
            // describes the first problem found.
            if (res.SharedRef is var cls && cls.HasValue)
                return Ok(requestId, "writeResult", DeleteSetPlan.SharedRef(cls.Value.Reference, cls.Value.Carriers));
            // Plan is null for the id, ref and set kinds, and the fallback keeps the argument
            // non-null.
            if (res.Ids.Count == 0)
                return Ok(requestId, "writeResult", DeleteSetPlan.NothingPlaced(targets.Plan ?? ""));
            // The cap applies to the requested ids, before the preview, so an oversized request
            // never pays for the dependency walk.
            if (DeleteSetPlan.OverCap(res.Ids.Count))
                return Ok(requestId, "writeResult", DeleteSetPlan.TooMany(res.Ids.Count));

            var locked = WriteGate.WritesLocked(WriteGate.Current(), true);
            // Before/after instrumentation: time the preview and the framing-type pass for the log.
            var sw = Stopwatch.StartNew();
            var preview = BenchWriteService.PreviewDeleteSet(doc, res.Ids, locked);
            double previewMs = sw.Elapsed.TotalMilliseconds;
            // Framing type cleanup decisions for the targeted elements (read-only here).
            var typeDecisions = BenchWriteService.FramingTypeDecisions(doc, res.Ids);
            // The second figure is the framing-type pass alone. For example, 40 ms in total with a
            // 30 ms preview logs 10 ms. The log shows !locked, which is true when writes are open.
            Trace.TraceInformation($"[Dralelor.Pipe] {DeletePreviewLine.Format("write_delete_set", dryRun, !locked, res.Ids.Count, preview.Dependents.Count, previewMs, sw.Elapsed.TotalMilliseconds - previewMs)}");
            // A dry run returns here, before the framing-type and owned-host refusals. Its preview
            // therefore also covers deletes that a real run would refuse. confirmOwned is always
            // null on this path.
            if (dryRun)
            {
                return Ok(requestId, "writeResult", FramingTypeCleanup.WithPreview(DeleteSetPlan.DryRunReply(preview), typeDecisions));
            }

            // Foreign framing types are refused by default.
            var refusal = FramingTypeCleanup.RefusalPayload(requestId, typeDecisions);
            if (refusal != null)
            {
                Trace.TraceInformation("[Dralelor.Pipe] write_delete_set refused: owned_foreign (framingTypes)");
                return JsonSerializer.Serialize(refusal, JsonOpts);
            }
            var decision = DeleteSetPlan.Decide(preview.Hosts, confirmOwned);
            if (decision is not null)
            {
                Trace.TraceInformation($"[Dralelor.Pipe] write_delete_set refused: {decision.Code}");
                return JsonSerializer.Serialize(DeleteSetPlan.Payload(requestId, decision), JsonOpts);
            }

            // Commit the previewed target list, not the requested ids in res.Ids, so the
            // transaction deletes exactly what the preview and the refusal checks saw.
            var ids = preview.Targets;
            var owned = preview.Owned;
            // The ceiling counts targets, dependents and owned ids together.
            return WriteGate.CommitWrite(doc, requestId, "Delete elements", DeleteSetPlan.Summary(preview),
                "Dralelor: Delete elements",
                FramingTypeCleanup.CeilingCount(ids.Count + preview.Dependents.Count + owned.Count, typeDecisions), WriteKind.Destructive,
                () => BenchWriteService.ApplyDeleteSet(doc, ids, owned),
                forceConfirm: !preview.Exact, targetDocLabel: docLabel,
                touchedIds: ids.Concat(owned).Select(id => new ElementId(id)).ToArray());
        });
    }

    /// <summary>
    /// <c>write_create_view_from_set</c> — materialise an id set as a new agent-tagged 3D view,
    /// optionally colouring the elements by a parameter and/or highlighting them. Undoable.
    /// </summary>
    private static async Task<string> HandleCreateViewFromSetAsync(JsonNode node, string? requestId)
    {
        var name = AgentArtifact.SanitizeName(FlexString(node["name"]), "View from set");
        var emphasis = ArtifactService.NormalizeEmphasis(FlexString(node["emphasis"]));
        var colorByRaw = FlexString(node["colorBy"]);
        // A blank colorBy means no parameter colouring. Otherwise it is trimmed before use.
        string? colorBy = string.IsNullOrWhiteSpace(colorByRaw) ? null : colorByRaw!.Trim();
        var colorMode = ArtifactService.NormalizeColorMode(FlexString(node["colorMode"]));
        return await Marshal<string>(app =>
        {
            var (doc, ids, src, locked) = WriteTargets.Resolve(app, node);
            var docLabel = DocTargeting.BackgroundDocLabel(app, doc);
            var (previewIds, note) = ArtifactService.PreviewCreateView(ids, src, name, emphasis, colorBy);
            // Declined carries the lock state so the reply can tell a locked gate from an empty
            // match.
            if (previewIds.Count == 0) return Declined(requestId, note + " (nothing matched)", WriteRejection.ForTargets(locked));

            // Per-element overrides count towards the ceiling; a bare view is one element.
            int ceiling = colorBy != null || emphasis == "highlight" ? Math.Max(1, previewIds.Count) : 1;
            return WriteGate.CommitWrite(doc, requestId, "Create 3D view from set", note,
                "Dralelor: Create view from set", ceiling, WriteKind.Benign,
                () => ArtifactService.ApplyCreateView(doc, previewIds, name, src, emphasis, colorBy, colorMode),
                targetDocLabel: docLabel);
        });
    }

    /// <summary>
    /// <c>write_materialize_filter</c> — freeze the selection (or an id set) as a saved
    /// selection filter in the agent namespace. Undoable.
    /// </summary>
    private static async Task<string> HandleMaterializeFilterAsync(JsonNode node, string? requestId)
    {
        var name = AgentArtifact.SanitizeName(FlexString(node["name"]), "Selection filter");
        return await Marshal<string>(app =>
        {
            var (doc, ids, src, locked) = WriteTargets.Resolve(app, node);
            var docLabel = DocTargeting.BackgroundDocLabel(app, doc);
            var (previewIds, note) = ArtifactService.PreviewMaterializeFilter(ids, src, name);
            // A filter is one element whatever the size of the set, so the ceiling is always 1.
            if (previewIds.Count == 0) return Declined(requestId, note + " (nothing matched)", WriteRejection.ForTargets(locked));

            return WriteGate.CommitWrite(doc, requestId, "Create selection filter", note,
                "Dralelor: Materialize selection filter", 1, WriteKind.Benign,
                () => ArtifactService.ApplyMaterializeFilter(doc, previewIds, name, src),
                targetDocLabel: docLabel);
        });
    }

    /// <summary>The view an agent palette command applies to — by id, then by exact name
    /// (agent- or human-made), else the ACTIVE view so "color this view by…"
    /// works on whatever the user has open. Null when the named/selected view doesn't exist.</summary>
    private static View? ResolveTargetView(Document doc, JsonNode node)
    {
        // When viewId is given and yields a number, the name is never consulted. An id naming a
        // non-view element returns null and gets no fallback.
        long? id = node["viewId"] == null ? null : WriteTargets.AsLong(node["viewId"]!);
        if (id is long v) return doc.GetElement(new ElementId(v)) as View;
        var name = FlexString(node["viewName"]);
        if (!string.IsNullOrWhiteSpace(name))
        {
            var all = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Where(x => !x.IsTemplate).ToList();
            var want = name!.Trim();
            // An exact stored-name match wins before the decorated-name retry.
            var exact = all.Where(x => ViewService.NameMatches(x.Name, want)).ToList();
            // More than one exact match is refused rather than resolved to an arbitrary view.
            if (exact.Count > 1) throw PredicateRefusal.NameAmbiguous(want, exact.Select(x => x.Id.Value));
            if (exact.Count == 1) return exact[0];
            // The second pass also accepts the decorated agent name. It runs only when nothing
            // matched the plain name.
            var matches = all.Where(x => ViewService.NameMatches(x.Name, want, AgentArtifact.Decorate(want))).ToList();
            if (matches.Count > 1) throw PredicateRefusal.NameAmbiguous(want, matches.Select(x => x.Id.Value));
            return matches.FirstOrDefault();
        }
        // With neither an id nor a name, the active view is used. ActiveView can be null, and that
        // reaches callers as not found.
        return doc.ActiveView;
    }

    /// <summary>The plain "no view matched" message for a verb, shaped by whether an id or a
    /// name was given.</summary>
    private static string ViewNotFound(string verb, JsonNode node) =>
        ViewService.NotFoundMessage(verb, node["viewId"] != null, FlexString(node["viewName"]), AgentArtifact.NamePrefix);

    /// <summary>The miss as a reply: a plain error when neither an id nor a name was given,
    /// otherwise a <c>PredicateRefusal</c> carrying the address and the names tried.</summary>
    private static string ViewNotFoundReply(string? requestId, string verb, JsonNode node)
    {
        bool byId = node["viewId"] != null;
        var want = FlexString(node["viewName"]);
        bool byName = !string.IsNullOrWhiteSpace(want);
        // Only this branch returns; every addressed miss throws, so callers' return gets a value
        // only for a missing active view.
        if (!byId && !byName) return Error(requestId, ViewNotFound(verb, node));  // neither address → the plain reply
        throw PredicateRefusal.ViewNotFound(verb, byId ? WriteTargets.AsLong(node["viewId"]!) : null,
            byName ? want!.Trim() : null, ViewService.TriedNames(byId, want, AgentArtifact.Decorate), ViewNotFound(verb, node));
    }

    /// <summary>Overrides operate on a view's ELEMENTS — templates, sheets and schedules can't carry them.</summary>
    private static bool SupportsElementOverrides(View v) => !v.IsTemplate && v is not ViewSheet && v is not ViewSchedule;

    /// <summary>
    /// <c>write_colorize_view</c> — colour the targeted set INSIDE a view by a parameter,
    /// instead of a file-wide change. Undoable.
    /// </summary>
    private static async Task<string> HandleColorizeViewAsync(JsonNode node, string? requestId)
    {
        var colorByRaw = FlexString(node["colorBy"]);
        string? colorBy = string.IsNullOrWhiteSpace(colorByRaw) ? null : colorByRaw!.Trim();
        var colorMode = ArtifactService.NormalizeColorMode(FlexString(node["colorMode"]));
        return await Marshal<string>(app =>
        {
            var (doc, ids, src, locked) = WriteTargets.Resolve(app, node);
            var docLabel = DocTargeting.BackgroundDocLabel(app, doc);
            var view = ResolveTargetView(doc, node);
            if (view is null) return ViewNotFoundReply(requestId, "colorize_view", node);
            // Checked before the preview so the reply names the view kind instead of reporting
            // that nothing matched.
            if (!SupportsElementOverrides(view))
                return Error(requestId, $"View '{view.Name}' doesn't support element colour overrides (it is a template, sheet, or schedule).");   // never a generic "no target matching" mislead

            var (previewIds, note) = ArtifactService.PreviewColorizeView(view, ids, src, colorBy);
            if (previewIds.Count == 0) return Declined(requestId, note + " (nothing matched)", WriteRejection.ForTargets(locked));

            // The ceiling is one per previewed element and never below 1.
            return WriteGate.CommitWrite(doc, requestId, "Colorize view", note,
                "Dralelor: Colorize view", Math.Max(1, previewIds.Count), WriteKind.Benign,
                () => ArtifactService.ApplyColorizeView(doc, view, previewIds, colorBy, colorMode),
                targetDocLabel: docLabel);
        });
    }

    /// <summary>
    /// <c>write_clear_overrides</c> — remove the element overrides a view carries on the
    /// targeted elements. Non-destructive (graphic state only, no model geometry); undoable.
    /// </summary>
    private static async Task<string> HandleClearOverridesAsync(JsonNode node, string? requestId)
    {
        return await Marshal<string>(app =>
        {
            var (doc, ids, src, locked) = WriteTargets.Resolve(app, node);
            var docLabel = DocTargeting.BackgroundDocLabel(app, doc);
            var view = ResolveTargetView(doc, node);
            if (view is null) return ViewNotFoundReply(requestId, "clear_view_overrides", node);
            if (!SupportsElementOverrides(view))
                return Error(requestId, $"View '{view.Name}' doesn't support element colour overrides (it is a template, sheet, or schedule).");

            var (previewIds, note) = ArtifactService.PreviewClearOverrides(view, ids, src);
            if (previewIds.Count == 0) return Declined(requestId, note + " (nothing matched)", WriteRejection.ForTargets(locked));

            return WriteGate.CommitWrite(doc, requestId, "Clear view overrides", note,
                "Dralelor: Clear view overrides", Math.Max(1, previewIds.Count), WriteKind.Benign,
                () => ArtifactService.ApplyClearOverrides(doc, view, previewIds),
                targetDocLabel: docLabel);
        });
    }


    // ---- Schedules: create, read and edit ------------------------------------------

    /// <summary>The schedule a read/edit verb targets — id-first, then exact name
    /// (case-insensitive). Templates never match. Null when nothing matches.</summary>
    private static ViewSchedule? ResolveSchedule(Document doc, JsonNode node)
    {
        long? id = node["scheduleId"] == null ? null : WriteTargets.AsLong(node["scheduleId"]!);
        if (id is long v)
            return doc.GetElement(new ElementId(v)) is ViewSchedule s && !s.IsTemplate ? s : null;
        var name = FlexString(node["scheduleName"]);
        if (!string.IsNullOrWhiteSpace(name))
        {
            string wantName = name!.Trim();
            // Names compare case-insensitively and the first collected match wins. Unlike views,
            // duplicates are not refused.
            return new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>()
                .FirstOrDefault(s => !s.IsTemplate && string.Equals(s.Name, wantName, StringComparison.OrdinalIgnoreCase));
        }
        return null;
    }

    /// <summary>Shared shape of every schedule edit: resolve the schedule, summarise,
    /// commit through WriteGate.</summary>
    private static string ScheduleWrite(JsonNode node, string? requestId, UIApplication app,
        string title, string undoName, Func<ViewSchedule, string> summaryFn, Func<Document, ViewSchedule, Dictionary<string, object?>> apply,
        Action<Document, ViewSchedule>? preflight = null)
    {
        var doc = DocTargeting.ResolveDoc(app, node, allowFamily: false);
        var docLabel = DocTargeting.BackgroundDocLabel(app, doc);
        var sch = ResolveSchedule(doc, node);
        // A miss is a plain error and opens no transaction.
        if (sch is null) return Error(requestId, "No schedule matched scheduleId/scheduleName.");
        // Preflight runs before CommitWrite, so anything it throws aborts before a transaction
        // opens.
        preflight?.Invoke(doc, sch);
        // ceiling 1, WriteKind.Benign: none of these remove elements.
        return WriteGate.CommitWrite(doc, requestId, title, summaryFn(sch),
            undoName, 1, WriteKind.Benign, () => apply(doc, sch), targetDocLabel: docLabel);
    }

    /// <summary>
    /// <c>write_create_schedule</c> — create an agent-tagged schedule (instance, key or material
    /// takeoff) for a category, optionally seeded with fields. Undoable.
    /// </summary>
    private static async Task<string> HandleCreateScheduleAsync(JsonNode node, string? requestId)
    {
        var name = AgentArtifact.SanitizeName(FlexString(node["name"]), "Schedule");
        var categoryRaw = FlexString(node["category"]) ?? "";
        // Any unrecognised or missing kind becomes "instance". Matching is done after trimming and
        // lowercasing, so "Key" selects key.
        var kind = (FlexString(node["kind"]) ?? "instance").Trim().ToLowerInvariant() switch { "key" => "key", "material_takeoff" => "material_takeoff", _ => "instance" };
        // Itemize defaults to on and the grand total to off.
        bool itemize = node["itemize"]?.GetValue<bool>() ?? true;
        bool grandTotal = node["grandTotal"]?.GetValue<bool>() ?? false;
        // An absent or non-array fields value gives null, so the schedule is created with no
        // seeded fields.
        List<string>? fields = (node["fields"] as JsonArray)?.Select(n => n!.GetValue<string>()).ToList();
        // The category is resolved before marshalling, so an unknown one is rejected without
        // touching a document.
        var bic = BenchQueryService.ResolveCategory(categoryRaw);
        if (bic is null) return Error(requestId, $"Unknown category '{categoryRaw}' for a schedule.");
        return await Marshal<string>(app =>
        {
            var doc = DocTargeting.ResolveDoc(app, node, allowFamily: false);
            var docLabel = DocTargeting.BackgroundDocLabel(app, doc);
            string word = kind == "material_takeoff" ? "material takeoff" : kind == "key" ? "key schedule" : "schedule";
            // ceiling 1, WriteKind.Benign: create_schedule never removes elements.
            return WriteGate.CommitWrite(doc, requestId, "Create schedule",
                $"Create an agent-tagged {categoryRaw} {word} “{AgentArtifact.Decorate(name)}”.",
                "Dralelor: Create schedule", 1, WriteKind.Benign,
                () => ScheduleService.ApplyCreateSchedule(doc, bic.Value, name, kind, itemize, grandTotal, fields, "create_schedule"),
                targetDocLabel: docLabel);
        });
    }

    /// <summary>
    /// <c>read_schedule</c> — summarise a schedule's definition and the rows it would
    /// produce now, paginated by offset/limit (default 100 rows).
    /// </summary>
    private static async Task<string> HandleReadScheduleAsync(JsonNode node, string? requestId)
    {
        // Offset defaults to 0 and limit to 100. For example, offset 100 with limit 100 asks for
        // the second 100-row page.
        int offset = node["offset"]?.GetValue<int>() ?? 0;
        int limit = node["limit"]?.GetValue<int>() ?? 100;
        return await Marshal(app => DispatchScheduleRead(node, offset, limit, requestId!, app));
    }

    /// <summary><c>schedule_fields</c> — the schedule's current fields.</summary>
    private static async Task<string> HandleScheduleFieldsAsync(JsonNode node, string? requestId)
    {
        return await Marshal<string>(app =>
        {
            var doc = DocTargeting.ResolveDoc(app, node, allowFamily: false);
            var sch = ResolveSchedule(doc, node);
            if (sch is null) return Error(requestId, "No schedule matched scheduleId/scheduleName.");
            return Ok(requestId, "fields", ScheduleService.ListFields(doc, sch));
        });
    }

    /// <summary><c>write_add_schedule_field</c> — append a field by name. Undoable.</summary>
    private static async Task<string> HandleAddScheduleFieldAsync(JsonNode node, string? requestId)
    {
        // A missing field becomes an empty name and still reaches ApplyAddField, which decides how
        // to treat it.
        var field = FlexString(node["field"]) ?? "";
        return await Marshal(app => DispatchAddFieldToSchedule(node, field, requestId!, app));
    }

    /// <summary><c>write_remove_schedule_field</c> — remove a scheduled field by name. Undoable.</summary>
    private static async Task<string> HandleRemoveScheduleFieldAsync(JsonNode node, string? requestId)
    {
        // A missing field becomes an empty name and still reaches ApplyRemoveField.
        var field = FlexString(node["field"]) ?? "";
        return await Marshal(app => DispatchRemoveFieldFromSchedule(node, field, requestId!, app));
    }

    /// <summary><c>write_add_schedule_filter</c> — append a structured filter (field/op/value).
    /// Undoable.</summary>
    private static async Task<string> HandleAddScheduleFilterAsync(JsonNode node, string? requestId)
    {
        var field = FlexString(node["field"]) ?? "";
        // The operator defaults to "equals" and is passed through unnormalised; parsing it is left
        // to ApplyAddFilter.
        var opRaw = FlexString(node["op"]) ?? "equals";
        var value = FlexString(node["value"]) ?? "";
        return await Marshal(app => DispatchAddScheduleFilter(node, field, opRaw, value, requestId!, app));
    }

    /// <summary><c>write_clear_schedule_filters</c> —
    /// remove all filters. Undoable.</summary>
    private static async Task<string> HandleClearScheduleFiltersAsync(JsonNode node, string? requestId)
    {
        return await Marshal<string>(app => ScheduleWrite(node, requestId, app,
            "Clear schedule filters", "Dralelor: Clear schedule filters",
            s => $"Clear all filters on schedule “{s.Name}”.",
            (_, s) => ScheduleService.ApplyClearFilters(s)));
    }

    /// <summary><c>write_add_schedule_sort_group</c> — append a sort/group field (order asc|desc,
    /// optional header/footer/blank-line). Undoable.</summary>
    private static async Task<string> HandleAddScheduleSortGroupAsync(JsonNode node, string? requestId)
    {
        var field = FlexString(node["field"]) ?? "";
        // Only "desc", in any case, sorts descending; a missing or other value sorts ascending.
        bool ascending = !string.Equals(FlexString(node["order"]), "desc", StringComparison.OrdinalIgnoreCase);
        bool header = node["header"]?.GetValue<bool>() ?? false;
        bool footer = node["footer"]?.GetValue<bool>() ?? false;
        bool blank = node["blankLine"]?.GetValue<bool>() ?? false;
        return await Marshal(app => DispatchAddScheduleSortGroup(node, field, ascending, header, footer, blank, requestId!, app));
    }

    /// <summary><c>write_clear_schedule_sort_groups</c> — remove all sort/group fields.
    /// Undoable.</summary>
    private static async Task<string> HandleClearScheduleSortGroupsAsync(JsonNode node, string? requestId)
    {
        return await Marshal<string>(app => ScheduleWrite(node, requestId, app,
            "Clear schedule sort/group", "Dralelor: Clear schedule sort/group",
            s => $"Clear all sort/group fields on schedule “{s.Name}”.",
            (_, s) => ScheduleService.ApplyClearSortGroups(s)));
    }

}
