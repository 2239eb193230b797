/*
 * Turns JSON requests for schedule, parameter, view, sheet and model-readout work into reply
 * strings. Each async handler reads and checks its arguments from the node first, and returns an
 * Error reply at once when a required one is missing or malformed. Otherwise it awaits Marshal
 * with a lambda that gets app, resolves the target document from the same node, and builds a label
 * for that document. Most writes build a preview summary and may decline before
 * WriteGate.CommitWrite, which receives the summary, an undo-style title, a change count and the
 * apply step. Read-only handlers serialize a reply directly instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Dralelor.RevitPlugin.Revit;


namespace Dralelor.RevitPlugin.LocalPipe;

internal static partial class PipeDispatcher
{
    // ---- Schedule formatting -------------------------------------------------

    /// <summary>
    /// Display toggles of a schedule via the live API: <c>itemize</c> (itemized vs collapsed rows)
    /// and <c>grandTotal</c>.
    /// </summary>
    private static async Task<string> HandleSetScheduleItemizedAsync(JsonNode node, string requestId)
    {
        // GetValue<bool> throws when the key holds a non-boolean, so only a missing key leaves the
        // toggle null, meaning unchanged.
        bool? itemize = node["itemize"]?.GetValue<bool>();
        bool? grandTotal = node["grandTotal"]?.GetValue<bool>();
        // Labels that come back empty are dropped before joining, so the summary names only the
        // toggles that yield a label, with " + " between two.
        string summary = string.Join(" + ", new[] { OnOffLabel(itemize, "itemize", "collapse rows"), OnOffLabel(grandTotal, "grand total on", "grand total off") }.Where(x => x.Length > 0));
        // ScheduleWrite passes the same schedule s to the summary builder and to the apply step.
        // The parsed nullable toggles are captured as they are, so the live apply step receives
        // null for an omitted toggle.
        return await Marshal(app => ScheduleWrite(node, requestId, app, "Set schedule display", "Dralelor: Set schedule display",
            s => $"Set {summary} on schedule “{s.Name}”.",
            (doc, s) => ScheduleService.ApplySetScheduleDisplay(s, itemize, grandTotal)));
    }

    // ---- Schedule field property edit (heading / hidden / alignment) ----

    /// <summary>Edits one schedule field (a column): heading, the hidden flag, alignment, totals, decimals and
    /// trailing zeros. Only supplied properties change.</summary>
    private static async Task<string> HandleSetScheduleFieldAsync(JsonNode node, string requestId)
    {
        // A missing field name becomes an empty string, not null. ApplySetField decides what it
        // resolves to.
        var wanted = FlexString(node["field"]) ?? "";
        // Each property stays null when its key is absent. Passing nulls through lets the edit
        // touch only the supplied properties.
        string? heading = FlexString(node["heading"]);
        bool? hidden = node["hidden"]?.GetValue<bool>();
        string? alignment = FlexString(node["alignment"]);
        bool? calcTotals = node["calculateTotals"]?.GetValue<bool>();
        // An int is read strictly. A fractional or non-numeric decimals value throws from GetValue
        // instead of being rounded.
        int? decimals = node["decimals"]?.GetValue<int>();
        bool? suppressZeros = node["suppressTrailingZeros"]?.GetValue<bool>();
        // All parsed values, plus the empty-string default for the field name, go to
        // DispatchSetScheduleField together with the node, which still carries the document
        // target.
        return await Marshal(app => DispatchSetScheduleField(node, wanted, heading, hidden, alignment, calcTotals, decimals, suppressZeros, requestId, app));
    }

    /// <summary>
    /// Passes the export request to DispatchExportSchedule with the requested format.
    /// </summary>
    private static async Task<string> HandleExportScheduleAsync(JsonNode node, string requestId)
    {
        // An omitted or null format becomes "csv". Any other text is passed on unchecked here.
        var format = FlexString(node["format"]) ?? "csv";

        return await Marshal(app => DispatchExportSchedule(node, format, requestId, app));
    }

    // ---- Combined parameters + sheet placement + project/global parameters -

    /// <summary>
    /// Adds a calculated-combination field to a schedule via the live API:
    /// Revit's native combined-parameter text (e.g.
    /// <c>{Family and Type} - {Count}</c>).
    /// </summary>
    private static async Task<string> HandleAddCombinedFieldAsync(JsonNode node, string requestId)
    {
        // A missing or non-array 'fields' gives an empty list, which the next check turns into an
        // Error reply before any document is touched.
        var fields = (node["fields"] as JsonArray)?.Select(n => n.GetValue<string>()).ToList() ?? new List<string>();
        string? heading = FlexString(node["heading"]);
        string? separator = FlexString(node["separator"]);
        if (fields.Count == 0)
        {
            return Error(requestId, "add_combined_field requires a 'fields' list of parameter names.");
        }
        // A non-null text from CombinedFieldShortfall is returned verbatim as the error message.
        // This happens before Marshal.
        string? shortfall = ScheduleService.CombinedFieldShortfall(fields.Count, fields.Count);
        if (shortfall is not null)
        {
            return Error(requestId, shortfall);
        }

        // The preflight callback gets the same fields and separator as the apply step, so a
        // combined column matching them can be refused before the write.
        return await Marshal(app => ScheduleWrite(node, requestId, app, "Add combined column", "Dralelor: Add combined schedule column",
            s => $"Add a combined column ({string.Join(" + ", fields)}) to schedule “{s.Name}”.",
            (doc, s) => ScheduleService.ApplyAddCombinedField(doc, s, fields, heading, separator),
            preflight: (doc, s) => ScheduleService.RefuseIfSameCombinedFieldExists(doc, s, fields, separator)));
    }

    /// <summary>
    /// Places a schedule on a sheet.
    /// </summary>
    private static async Task<string> HandlePlaceScheduleAsync(JsonNode node, string requestId)
    {
        // A missing sheetId or scheduleId becomes 0, and 0 is treated below as "not supplied". An
        // explicit 0 is refused the same way.
        long sheetId = node["sheetId"] is { } sn ? WriteTargets.AsLong(sn) : 0;
        long scheduleId = node["scheduleId"] is { } scn ? WriteTargets.AsLong(scn) : 0;
        if (sheetId == 0 || scheduleId == 0)
        {
            return Error(requestId, "place_schedule_on_sheet requires sheetId and scheduleId.");
        }

        return await Marshal(app =>
        {
            Document doc = DocTargeting.ResolveDoc(app, node);
            string target = DocTargeting.BackgroundDocLabel(app, doc);
            (bool ok, string summary) preview = ScheduleService.PreviewPlaceSchedule(doc, sheetId, scheduleId);
            bool ok = preview.ok;
            string summary = preview.summary;
            if (!ok)
            {
                return Declined(requestId, summary, "precondition_failed");
            }

            // Counts one change of kind Benign. The apply step reuses the ids checked by the
            // preview.
            return WriteGate.CommitWrite(doc, requestId, "Place schedule on sheet", summary, "Dralelor: Place schedule on sheet",
                1, WriteKind.Benign, () => ScheduleService.ApplyPlaceSchedule(doc, sheetId, scheduleId),
                targetDocLabel: target);
        });
    }

    /// <summary>Creates a project parameter (binding + category set + instance/type + optional custom GUID).</summary>
    private static async Task<string> HandleCreateProjectParameterAsync(JsonNode node, string requestId)
    {
        string? name = FlexString(node["name"]);
        string? type = FlexString(node["type"]);
        // An omitted typeParam means an instance parameter.
        bool typeParam = node["typeParam"]?.GetValue<bool>() ?? false;
        // Category names are kept as given. Turning them into a CategorySet happens inside the
        // preview, which also reports names it cannot match.
        var categories = (node["categories"] as JsonArray)?.Select(n => n.GetValue<string>()).ToList() ?? new List<string>();
        if (string.IsNullOrWhiteSpace(name))
        {
            return Error(requestId, "create_project_parameter requires 'name'.");
        }
        if (categories.Count == 0)
        {
            return Error(requestId, "create_project_parameter requires a 'categories' list.");
        }
        // A non-null refusal object from ParameterTypePlan is serialized as the whole reply,
        // bypassing Error. This check runs before the ifExists mode is parsed.
        var virtualRefusal = ParameterTypePlan.Refusal(requestId, type);
        if (virtualRefusal is not null)
        {
            return JsonSerializer.Serialize(virtualRefusal, JsonOpts);
        }
        // The out value is true when existing parameters should be returned instead of refused.
        if (!ParameterPlan.TryParseIfExists(FlexString(node["ifExists"]), out var returnExisting))
        {
            return Error(requestId, "create_project_parameter: 'ifExists' must be \"refuse\" or \"return\".");
        }
        // A supplied GUID must parse.
        Guid? explicitGuid = null;
        string? guidText = FlexString(node["guid"]);
        // An empty or missing guid means none was requested. Only non-empty text is parsed, and
        // text that does not parse is an error before any document work.
        if (guidText is { Length: > 0 })
        {
            if (!Guid.TryParse(guidText, out var parsed))
            {
                return Error(requestId, "create_project_parameter: 'guid' is not a GUID.");
            }
            explicitGuid = parsed;
        }
        return await Marshal(app =>
        {
            Document doc = DocTargeting.ResolveDoc(app, node);
            string target = DocTargeting.BackgroundDocLabel(app, doc);
            // The earlier whitespace check guarantees name is non-null here. The trimmed name is
            // used for the lookup, the preview and the create, so "  Fire Rating " and "Fire
            // Rating" resolve to the same parameter.
            string trimmed = name.Trim();

            (bool ok, string summary, CategorySet cats, List<string> unknown) preview =
                ParameterCreateService.PreviewProjectParameter(app.Application, doc, trimmed, categories, typeParam);
            bool ok = preview.ok;
            string summary = preview.summary;
            CategorySet cats = preview.cats;
            List<string> unknown = preview.unknown;
            if (!ok)
            {
                return Declined(requestId, summary, "precondition_failed");
            }

            // An existing parameter is arbitrated against the request before any write: facts that
            // differ from the request are reported as a conflict (or confirmed when return mode
            // proves agreement), never silently accepted or overwritten.
            ParameterCreateService.ExistingParameter? existing = ParameterCreateService.FindExistingProject(doc, trimmed);
            if (existing is not null)
            {
                // In refuse mode no comparison is made, so the exists payload carries an empty
                // mismatch list. In return mode the wanted facts are built from type, resolved
                // categories and typeParam.
                List<string> mismatch = returnExisting
                    ? ParameterPlan.Mismatch(existing.Facts, ParameterCreateService.WantedProjectFacts(type, cats, typeParam), false)
                    : new List<string>();
                if (returnExisting && mismatch.Count == 0)
                {
                    return Ok(requestId, "writeResult", ParameterPlan.ReturnedReply(
                        "Project parameter", trimmed, existing.Id, existing.Guid));
                }
                // An existing parameter never reaches CommitWrite. In return mode with any
                // mismatch, and always in refuse mode, the reply is the exists payload.
                return JsonSerializer.Serialize(ParameterPlan.ExistsPayload(
                    requestId, trimmed, existing.Kind, existing.Id, existing.Guid, mismatch), JsonOpts);
            }

            // unknown and explicitGuid are passed to the create step, so a requested GUID is
            // applied only when no parameter with this name exists yet.
            return WriteGate.CommitWrite(doc, requestId, "Create project parameter", summary, "Dralelor: Create project parameter", 1,
                WriteKind.Benign, () => ParameterCreateService.ApplyCreateProjectParameter(app.Application, doc, trimmed, type, cats, typeParam, unknown, explicitGuid),
                targetDocLabel: target);
        });
    }

    /// <summary>Creates (or updates the value of) a global parameter by name.</summary>
    private static async Task<string> HandleCreateGlobalParameterAsync(JsonNode node, string requestId)
    {
        string? name = FlexString(node["name"]);
        string? type = FlexString(node["type"]);
        string? formula = FlexString(node["formula"]);
        // formula, value and units are optional. Which of formula and value is used shows up in
        // the summary below.
        string? value = FlexString(node["value"]);
        string? units = FlexString(node["units"]);
        if (string.IsNullOrWhiteSpace(name))
        {
            return Error(requestId, "create_global_parameter requires 'name'.");
        }
        var virtualRefusal = ParameterTypePlan.Refusal(requestId, type);
        if (virtualRefusal is not null)
        {
            return JsonSerializer.Serialize(virtualRefusal, JsonOpts);
        }
        if (!ParameterPlan.TryParseIfExists(FlexString(node["ifExists"]), out var returnExisting))
        {
            return Error(requestId, "create_global_parameter: 'ifExists' must be \"refuse\" or \"return\".");
        }

        return await Marshal(app =>
        {
            Document doc = DocTargeting.ResolveDoc(app, node);
            string target = DocTargeting.BackgroundDocLabel(app, doc);
            string trimmed = name.Trim();
            // The unit is resolved before the existing-parameter check because the wanted-facts
            // comparison needs it alongside the existing parameter's spec type.
            ForgeTypeId? unit = ParameterCreateService.ResolveGlobalUnits(trimmed, type, units);

            // An existing parameter is arbitrated against the request before any write: facts that
            // differ from the request are reported as a conflict (or confirmed when return mode
            // proves agreement), never silently accepted or overwritten.
            ParameterCreateService.ExistingParameter? existing = ParameterCreateService.FindExistingGlobal(doc, trimmed);
            if (existing is not null)
            {
                List<string> mismatch = returnExisting
                    ? ParameterPlan.Mismatch(existing.Facts, ParameterCreateService.WantedGlobalFacts(
                        doc, existing.Facts.SpecTypeId, type, formula, value, unit), isGlobal: true)
                    : new List<string>();
                if (returnExisting && mismatch.Count == 0)
                {
                    // Global parameters are reported with a null GUID in both the returned and the
                    // exists reply.
                    return Ok(requestId, "writeResult", ParameterPlan.ReturnedReply(
                        "Global parameter", trimmed, existing.Id, null));
                }
                return JsonSerializer.Serialize(ParameterPlan.ExistsPayload(
                    requestId, trimmed, existing.Kind, existing.Id, null, mismatch), JsonOpts);
            }

            // A non-blank formula takes precedence over value. With formula "Width*2" and value
            // "3" the summary shows the formula. An empty-string value still counts as a value,
            // and only a null value gives "no value yet".
            string how = !string.IsNullOrWhiteSpace(formula) ? "formula ‘" + formula + "’" : value is not null ? "value ‘" + value + "’" : "no value yet";
            string summary = $"Create/set global parameter ‘{trimmed}’ ({how}).";

            return WriteGate.CommitWrite(doc, requestId, "Create global parameter", summary, "Dralelor: Create global parameter", 1,
                WriteKind.Benign, () => ParameterCreateService.ApplyCreateGlobalParameter(doc, trimmed, type, formula, value, unit),
                targetDocLabel: target);
        });
    }

    /// <summary>Binds every missing Dralelor control parameter on the project under the ordinary confirmation card.</summary>
    private static async Task<string> HandleEnsureDralelorParametersAsync(JsonNode node, string requestId)
    {
        return await Marshal(app =>
        {
            Document doc = DocTargeting.ResolveDoc(app, node);
            // Family documents are refused first with reason target_is_family, before any binding
            // report is read.
            if (doc.IsFamilyDocument)
            {
                return Declined(requestId,
                    "ensure_dralelor_parameters binds project parameters; the target is a family document.",
                    "target_is_family");
            }
            string target = DocTargeting.BackgroundDocLabel(app, doc);
            // The before snapshot decides whether a write is needed, gives the change count for
            // the confirmation, and is the baseline that FixedSince compares against after the
            // write.
            DralelorBindingReport before = SharedParameterHelper.ReadBindingReport(doc);
            // Nothing to bind means no CommitWrite. The reply is the report marked not applied,
            // with confirmed false, changed 0 and the summary added by hand so it matches the
            // shape a write reply would have.
            if (before.ParametersToWrite == 0)
            {
                Dictionary<string, object?> idle = before.ToReply(applied: false);
                idle["confirmed"] = false;
                idle["changed"] = 0;
                idle["summary"] = before.Summary();
                return Ok(requestId, "writeResult", idle);
            }
            return WriteGate.CommitWrite(doc, requestId, "Bind Dralelor parameters", before.Summary(),
                "Dralelor: Bind Dralelor parameters", before.ParametersToWrite, WriteKind.Benign,
                () =>
                {
                    // Forget the cached state, widen the bindings, then re-read and report against the before snapshot.
                    SharedParameterHelper.ForgetDocument(doc);
                    SharedParameterHelper.EnsureSharedParametersWidening(doc);
                    DralelorBindingReport after = SharedParameterHelper.ReadBindingReport(doc);
                    // applied is true only when the re-read report shows a fix compared with the
                    // before snapshot, not merely because the widening ran.
                    return after.ToReply(applied: after.FixedSince(before));
                },
                targetDocLabel: target);
        });
    }

    /// <summary>Reads an inventory of the project's model, optionally limited to the named categories, with every list capped at <c>topN</c>.</summary>
    private static async Task<string> HandleModelInventoryAsync(JsonNode node, string requestId)
    {
        // Stays null when 'categories' is missing or is not an array.
        var cats = (node["categories"] as JsonArray)?.Select(n => n.GetValue<string>()).ToList();
        // An omitted topN is 5. A missing 'categories' list leaves the inventory unfiltered: every
        // known category is listed.
        int topN = node["topN"]?.GetValue<int>() ?? 5;
        // Read-only. No CommitWrite happens, yet the reply uses type writeResult like the write
        // handlers.
        return await Marshal(app =>
        {
            Document doc = DocTargeting.ResolveDoc(app, node);
            string target = DocTargeting.BackgroundDocLabel(app, doc);
            var inventory = InventoryService.ModelInventory(doc, cats ?? BenchQueryService.KnownCategories, topN);
            return JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["type"] = "writeResult",
                ["requestId"] = requestId,
                ["ok"] = true,
                ["inventory"] = inventory,
                ["background"] = target is not null,
                ["targetDocument"] = target,
            }, JsonOpts);
        });
    }

    /// <summary>Runs the project's model audits and returns the readout.</summary>
    private static async Task<string> HandleModelAuditAsync(JsonNode node, string requestId)
    {
        // A missing markCategories list is passed to ModelAudit as null.
        var markCats = (node["markCategories"] as JsonArray)?.Select(n => n.GetValue<string>()).ToList();
        return await Marshal(app =>
        {
            Document doc = DocTargeting.ResolveDoc(app, node);
            string target = DocTargeting.BackgroundDocLabel(app, doc);
            return JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["type"] = "writeResult",
                ["requestId"] = requestId,
                ["ok"] = true,
                ["audit"] = AuditService.ModelAudit(doc, markCats),
                ["background"] = target is not null,
                ["targetDocument"] = target,
            }, JsonOpts);
        });
    }

    // ---- Writes: view + documentation + hygiene ------------------------------

    private static async Task<string> HandleSetViewScaleAsync(JsonNode node, string requestId)
    {
        // Read as a double so fractional input can be accepted and then truncated. A missing scale
        // becomes 0 and fails the positive check.
        double requested = node["scale"]?.GetValue<double>() ?? 0;
        if (requested < 1)
        {
            return Error(requestId, "set_view_scale requires a positive integer 'scale' (the denominator, e.g. 48 for 1/4\"=1'-0\").");
        }
        // Capped at 30000 before the int cast so a huge value cannot overflow the cast. The cast
        // truncates, so 48.9 becomes 48, and 50000 becomes 30000 before ClampScale applies its own
        // bounds.
        int scale = ViewService.ClampScale((int)Math.Min(requested, 30000));

        return await Marshal(app =>
        {
            Document doc = DocTargeting.ResolveDoc(app, node);
            string target = DocTargeting.BackgroundDocLabel(app, doc);
            // The view is resolved from the node inside the resolved document. A miss yields the
            // view-not-found reply instead of a write.
            View? view = ResolveTargetView(doc, node);
            if (view is null)
            {
                return ViewNotFoundReply(requestId, "set_view_scale", node);
            }
            // SupportsScale is checked before the preview, so views without a settable scale are
            // declined with reason view_unsupported.
            if (!ViewService.SupportsScale(view))
            {
                return Declined(requestId, $"View “{view.Name}” has no settable scale (it is a sheet, schedule, template, perspective view, or a view that reads no scale, such as a non-scaled 3D view).",
                    "view_unsupported");
            }

            string summary = ViewService.PreviewSetScale(view, scale);
            return WriteGate.CommitWrite(doc, requestId, "Set view scale", summary, "Dralelor: Set view scale", 1,
                WriteKind.Benign, () => ViewService.ApplySetScale(view, scale), targetDocLabel: target);
        });
    }

    /// <summary>
    /// Sets the current session's naming prefix. It is a session setting and
    /// not a model write; no Revit document is opened.
    /// </summary>
    private static string HandleSetNamingPrefix(JsonNode node, string requestId)
    {
        // An absent prefix key passes null, while a present key whose text reads as null passes an
        // empty string. SetNamePrefix receives these two cases separately.
        string? requested = node["prefix"] is null ? null : FlexString(node["prefix"]) ?? "";
        // The reply reports the prefix actually applied, not the one requested. An applied empty
        // prefix is reported as disabled.
        string applied = AgentArtifact.SetNamePrefix(requested);
        return Ok(requestId, "namingPrefix", new Dictionary<string, object?>
        {
            ["prefix"] = applied,
            ["disabled"] = applied.Length == 0,
            ["default"] = "⟨CAI⟩ ",
        });
    }

    private static async Task<string> HandleCreatePlanViewsAsync(JsonNode node, string requestId)
    {
        var levels = (node["levels"] as JsonArray)?.Select(n => n.GetValue<string>()).ToList();
        string? kindArg = FlexString(node["kind"]);
        // Kind is matched case-insensitively. Any value other than "ceiling" or "area_plan",
        // including none, gives a floor plan. An area_plan request also sets kind to floor, but
        // that value is unused on the area branch.
        bool isAreaPlan = string.Equals(kindArg, "area_plan", StringComparison.OrdinalIgnoreCase);
        string kind = string.Equals(kindArg, "ceiling", StringComparison.OrdinalIgnoreCase) ? "ceiling" : "floor";
        string? discipline = FlexString(node["discipline"]);
        string? areaSchemeRef = FlexString(node["areaScheme"]);
        // The scheme applies to area plans only. A floor/ceiling request naming one is a contract mismatch,
        // refused before any document resolves instead of silently ignored.
        if (areaSchemeRef is not null && !isAreaPlan)
        {
            // A thrown refusal instead of an Error reply. It fires before Marshal, so no document
            // is resolved.
            throw PredicateRefusal.ArgumentNotAllowed("areaScheme", "'areaScheme' applies to kind \"area_plan\" only.");
        }
        return await Marshal(app =>
        {
            Document doc = DocTargeting.ResolveDoc(app, node);
            string target = DocTargeting.BackgroundDocLabel(app, doc);
            if (isAreaPlan)
            {
                // The scheme is resolved even when areaSchemeRef is null. Whether a scheme was
                // named is passed separately to the create step as areaSchemeRef is null.
                AreaScheme scheme = AreaSpaceService.ResolveScheme(doc, areaSchemeRef);
                (List<Level> levels, List<(Level, ViewPlan)> existing, string summary) ap =
                    DocumentService.PreviewAreaPlans(doc, levels, scheme);
                // Only levels still lacking an area plan for this scheme are counted. That count
                // is the change count given to CommitWrite.
                List<Level> toCreate = ap.levels;
                List<(Level Level, ViewPlan Plan)> existing = ap.existing;
                string areaSummary = ap.summary;
                // With nothing to create, the decline wording tells apart "all selected levels
                // already have one" from "no level matched".
                if (toCreate.Count == 0)
                {
                    return Declined(requestId, existing.Count > 0
                        ? $"Every selected level already has an area plan for scheme “{scheme.Name}”: {areaSummary}"
                        : "No matching levels to create area plans for.");
                }
                return WriteGate.CommitWrite(doc, requestId, "Create area plans", areaSummary, "Dralelor: Create area plans",
                    toCreate.Count, WriteKind.Benign,
                    () => DocumentService.ApplyCreateAreaPlans(doc, levels, scheme, areaSchemeRef is null, "create_plan_views"),
                    targetDocLabel: target);
            }
            (int count, string summary) preview = DocumentService.PreviewPlanViews(doc, levels, kind);
            int count = preview.count;
            string summary = preview.summary;
            if (count == 0)
            {
                return Declined(requestId, "No matching levels to create plan views for.");
            }

            return WriteGate.CommitWrite(doc, requestId, "Create plan views", summary, "Dralelor: Create plan views",
                count, WriteKind.Benign,
                () => DocumentService.ApplyCreatePlanViews(doc, levels, kind, "create_plan_views", discipline),
                targetDocLabel: target);
        });
    }

    private static async Task<string> HandleSetViewPropertyAsync(JsonNode node, string requestId)
    {
        string? discipline = FlexString(node["discipline"]);
        string? detailLevel = FlexString(node["detailLevel"]);
        // At least one of the two properties must be given. Each is passed through as text for
        // ApplySetViewProperty to interpret.
        if (discipline is null && detailLevel is null)
        {
            return Error(requestId, "set_view_property requires 'discipline' and/or 'detailLevel'.");
        }

        return await Marshal(app =>
        {
            Document doc = DocTargeting.ResolveDoc(app, node);
            string target = DocTargeting.BackgroundDocLabel(app, doc);
            View? view = ResolveTargetView(doc, node);
            if (view is null)
            {
                return ViewNotFoundReply(requestId, "set_view_property", node);
            }

            // Only supplied properties appear in the summary. With discipline "Mechanical" and no
            // detailLevel on view "L1", it reads: Set view “L1” properties discipline=Mechanical.
            string summary = "Set view “" + view.Name + "” properties"
                + (discipline is not null ? " discipline=" + discipline : "")
                + (detailLevel is not null ? " detail=" + detailLevel : "") + ".";
            return WriteGate.CommitWrite(doc, requestId, "Set view property", summary, "Dralelor: Set view property", 1,
                WriteKind.Benign, () => ViewService.ApplySetViewProperty(view, discipline, detailLevel),
                targetDocLabel: target);
        });
    }

    private static async Task<string> HandleTagAsync(JsonNode node, string requestId)
    {
        // An omitted "leader" is false, not an error.
        bool addLeader = node["leader"]?.GetValue<bool>() ?? false;
        string? tagType = FlexString(node["tagType"]);
        // Already-tagged elements are skipped unless skipTagged is explicitly false.
        bool skipTagged = node["skipTagged"]?.GetValue<bool>() ?? true;
        // "horizontal" or "vertical"; default horizontal.
        bool vertical = string.Equals(FlexString(node["orientation"]), "vertical", StringComparison.OrdinalIgnoreCase);
        // The lead-line mode and leader-side hint; both default automatic.
        string placement = FlexString(node["placement"]) ?? "auto";
        string side = FlexString(node["side"]) ?? "auto";
        // Null when omitted. The scope receives the nullable offset unchanged.
        double? offsetFt = node["offset"]?.GetValue<double>();

        // All parsed options and the raw node go into a TagElementsScope, which does the document
        // work inside Marshal.
        return await Marshal(app => new TagElementsScope
        {
            node = node, requestId = requestId, tagType = tagType, addLeader = addLeader, skipTagged = skipTagged,
            vertical = vertical, placement = placement, side = side, offsetFt = offsetFt,
        }.Run(app));
    }

    private static async Task<string> HandlePurgeAsync(JsonNode node, string requestId)
    {
        // An omitted dryRun means a dry run, so a real purge needs dryRun set to false.
        bool dryRun = node["dryRun"]?.GetValue<bool>() ?? true;

        return await Marshal(app => new PurgeViewsScope { node = node, dryRun = dryRun, requestId = requestId }.Run(app));
    }

    private static async Task<string> HandleCreateSheetAsync(JsonNode node, string requestId)
    {
        // The name is sanitized before Marshal with "Sheet" given as the second argument. number
        // may stay null.
        string name = AgentArtifact.SanitizeName(FlexString(node["name"]), "Sheet");
        string? number = FlexString(node["number"]);
        return await Marshal(app =>
        {
            Document doc = DocTargeting.ResolveDoc(app, node);
            string target = DocTargeting.BackgroundDocLabel(app, doc);
            // Sheet creation has no decline path here. The preview only builds the summary before
            // the write.
            string summary = ArtifactService.PreviewCreateSheet(name, number);
            return WriteGate.CommitWrite(doc, requestId, "Create sheet", summary, "Dralelor: Create sheet", 1,
                WriteKind.Benign, () => ArtifactService.ApplyCreateSheet(doc, name, number, "create_sheet"), targetDocLabel: target);
        });
    }

    private static async Task<string> HandlePlaceViewAsync(JsonNode node, string requestId)
    {
        long sheetId = node["sheetId"] is { } sn ? WriteTargets.AsLong(sn) : 0;
        long viewId = node["viewId"] is { } vn ? WriteTargets.AsLong(vn) : 0;
        // fit defaults to true and only affects the apply step, not the preview.
        bool fit = node["fit"]?.GetValue<bool>() ?? true;
        // As with place_schedule_on_sheet, a missing id reads as 0 and is refused before any
        // document is resolved.
        if (sheetId == 0 || viewId == 0)
        {
            return Error(requestId, "place_view_on_sheet requires sheetId and viewId.");
        }

        return await Marshal(app =>
        {
            Document doc = DocTargeting.ResolveDoc(app, node);
            string target = DocTargeting.BackgroundDocLabel(app, doc);
            (bool ok, string summary) preview = ArtifactService.PreviewPlaceView(doc, sheetId, viewId);
            bool ok = preview.ok;
            string summary = preview.summary;
            if (!ok)
            {
                return Declined(requestId, summary, "precondition_failed");
            }

            return WriteGate.CommitWrite(doc, requestId, "Place view on sheet", summary, "Dralelor: Place view on sheet", 1,
                WriteKind.Benign, () => ArtifactService.ApplyPlaceView(doc, sheetId, viewId, fit),
                targetDocLabel: target);
        });
    }
}
