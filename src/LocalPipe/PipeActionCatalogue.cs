/*
 * Keeps the pipe's action contract as one static table of specs, and builds each spec's parameter
 * list with With from shared name groups that begin with requestId. The name sets (all names,
 * mutating, generically dispatched, batch-element) and the placement kinds are each computed once
 * from that table, so a change to an entry reaches all of them. Snapshot turns the table into the
 * capabilities document through Describe, which takes reply types and fields from the WebSocket
 * catalogue and effect, reach and document scope from PipeActionClassification. Static members
 * initialise in textual order, so the name groups stay above the table and the derived sets stay
 * below it.
 */
namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// The action contract of the local command pipe: every action it takes, with its surface, whether it writes,
/// the parameters it reads and the reply it sends, and the capabilities document built from that table.
/// Each name's reply carries a name of its own; the ones that return whatever their handler produced, the
/// write results among them, carry "bench_result".
/// </summary>
public static class PipeActionCatalogue
{
    /// <summary>
    /// The value Snapshot writes under "door" at the top of the capabilities document. Every
    /// document Snapshot builds carries this value, whatever arguments the caller passes.
    /// </summary>
    public const string Door = "pipe";
    /// <summary>
    /// The door name for the WebSocket side. Snapshot reads only Door, so this value never appears
    /// in the capabilities document built here.
    /// </summary>
    public const string DoorWebSocket = "websocket";

    /// <summary>
    /// Gives the first table entry and any code that matches a capabilities request one shared
    /// spelling. That entry reads requestId and action, and it declares CapabilitiesResponse as its
    /// reply record. So Describe takes its replyType from ReplyDiscriminator and its replyFields
    /// from WireFields rather than the envelope list, even though its ReplyType string is
    /// bench_result.
    /// </summary>
    public const string GetCapabilitiesAction = "get_capabilities";

    /// <summary>
    /// The derived sets compare surfaces ordinally, with == for MutatingActions and != against the
    /// batch-element surface for DispatchedActions. A surface string matching none of these
    /// constants would therefore reach only ActionNames and DispatchedActions. Every envelope entry
    /// in the table has Mutates false, and each one counts as dispatched.
    /// </summary>
    public const string SurfaceEnvelope = "envelope";
    /// <summary>
    /// Surface and Mutates are separate fields, and Describe reports both. Every read entry in the
    /// table, the set_create to set_delete group among them, sets Mutates false. Describe takes
    /// effect, reach and docScope from PipeActionClassification.Of, which receives only the action
    /// name, so those three fields are not derived from surface or Mutates.
    /// </summary>
    public const string SurfaceRead = "read";
    /// <summary>
    /// MutatingActions takes an entry only when its surface is this value and Mutates is true, so
    /// the two are set together; every write entry in the table sets Mutates true. Creating writes
    /// such as place_family_instance pass a placement kind ("family_instance") positionally after
    /// the named ReplyKey, which fills the PlacementKind slot. PlacementKinds collects these kinds
    /// in table order, each once.
    /// </summary>
    public const string SurfaceWrite = "write";

    /// <summary>
    /// A write with its own path from wire to effect rather than the generic dispatch. Its entry declares
    /// its record rather than a result key.
    /// </summary>
    public const string SurfaceBatchElement = "batch_element";

    /// <summary>
    /// The reply type of a contract whose reply is whatever its handler returned.
    /// </summary>
    public const string ReplyTypeBench = "bench_result";

    /// <summary>
    /// Builds a parameter list in a fixed order: Base first, then the shared group, then the
    /// action's own names. Distinct, with ordinal comparison, keeps each name at its first position
    /// and drops later repeats. For example, With(DocTarget, "elementId") gives requestId,
    /// targetDocPath, targetDocTitle, targetDocKey, elementId, and With(Nothing, "prefix") gives
    /// requestId, prefix. Each call returns a new array. The table calls this during static
    /// initialisation, so Base and the group passed in must already be assigned; Concat throws
    /// ArgumentNullException on a null source.
    /// </summary>
    private static string[] With(string[] shared, params string[] own) => Base
        .Concat(shared)
        .Concat(own)
        .Distinct(StringComparer.Ordinal)
        .ToArray();

    /// <summary>
    /// The wire document, over plain values so that it holds no Revit type and the pipe's answer is also
    /// testable without a running Revit.
    /// </summary>
    public static Dictionary<string, object?> Snapshot(string? version, string? commitHash, string? assemblyVersion,
        string? configuration, bool debugDefined, Dictionary<string, object>? bundledFamilies) => new()
    {
        ["door"] = Door,
        ["plugin"] = new Dictionary<string, object?>
            { ["version"] = version, ["commitHash"] = commitHash, ["assemblyVersion"] = assemblyVersion,
              ["configuration"] = configuration, ["debugDefined"] = debugDefined },
        ["actions"] = All.Select(Describe).ToList(),
        ["placementKinds"] = PlacementKinds.ToList(),
        ["placementReport"] = PlacementReportContract(),
        ["bundledFamilies"] = bundledFamilies,
    };

    /// <summary>The action's entry in the capabilities document.</summary>
    public static Dictionary<string, object?> Describe(PipeActionCatalogue.PipeActionSpec spec) => new()
    {
        ["action"] = spec.Action,
        ["surface"] = spec.Surface,
        ["mutates"] = spec.Mutates,
        ["parameters"] = spec.Parameters.ToList(),
        ["replyType"] = spec.Surface == SurfaceBatchElement
            ? Dralelor.RevitPlugin.WebSocket.ActionCatalogue.ReplyDiscriminator(typeof(Dralelor.RevitPlugin.Models.ResultResponse))
            : spec.ReplyRecord is { } recordType
                ? Dralelor.RevitPlugin.WebSocket.ActionCatalogue.ReplyDiscriminator(recordType)
                : spec.ReplyType,
        ["replyFields"] = spec.ReplyRecord is { } r
            ? Dralelor.RevitPlugin.WebSocket.ActionCatalogue.WireFields(r)
            : EnvelopeFields(spec.ReplyKey),
        ["placementKind"] = spec.PlacementKind,
        ["effect"] = PipeActionClassification.Wire(PipeActionClassification.Of(spec.Action).Effect),
        ["reach"] = PipeActionClassification.Wire(PipeActionClassification.Of(spec.Action).Reach),
        ["docScope"] = PipeActionClassification.Wire(PipeActionClassification.Of(spec.Action).DocScope),
    };

    /// <summary>A command's reply: just the type and request ids, and the command's result under its name.</summary>
    public static List<string> EnvelopeFields(string? replyKey)
    {
        // Every envelope reply starts with these two names, in this order. Describe uses this list
        // as replyFields for each entry without a reply record, which in the table is every entry
        // except get_capabilities, create_footing and create_pile.
        var fields = new List<string> { "type", "requestId" };
        // A null key adds nothing, so an entry without ReplyKey lists only type and requestId. For
        // example, activate_view gives those two, while write_move, whose key is writeResult,
        // gives type, requestId, writeResult. The key is appended as given, with no check that it
        // differs from the first two names.
        if (replyKey is not null) fields.Add(replyKey);
        // Each call returns a new list, so a caller that changes the returned fields changes no
        // other entry's description.
        return fields;
    }

    /// <summary>
    /// The contract a creating write declares of its provenance report, naming each field's wire path and
    /// shape so a writer branches on a name rather than transcribing a paragraph of the instructions.
    /// </summary>
    public static Dictionary<string, object?> PlacementReportContract() => new()
    {
        ["elementFields"] = new List<string> { "familyName", "familySource", "planFingerprint" },
        ["familySourceValues"] = new List<string> { "document", "bundle", "declined" },
        ["declineFields"] = new List<string> { "familyRequested", "familyKind", "familySource" },
        ["reportedAt"] = "writeResult.provenance",
        ["declineReportedAt"] = "writeResult",
        ["doorARecordAt"] = "writeResult.doorA",
        ["batchElementsReportedAt"] = "writeResult.doorA.created",
        ["batchDeclineReportedAt"] = "writeResult.doorA.failures",
        ["identityFields"] = Dralelor.RevitPlugin.LocalPipe.PipePlacementProvenance.IdentityFields.ToList(),
        ["identityReportedAt"] = "writeResult.identity",
        ["identityInput"] = "elementRef",
        ["elementRefMintedBy"] = "the caller, never the plugin: a create without an elementRef carries no Sync ID and its row says syncIdStamped: false",
        ["nullFamilyNameMeans"] = "the element has no family at all (a Room, or geometry authored directly) — not that the family was not reported",
        ["nullPlanFingerprintMeans"] = "the element carries no plan-fingerprint stamp: either the command sent none, or the write did not land. It is read back off the committed element AFTER the write transaction closes, never echoed from the command",
    };

    /// <summary>
    /// Declared ahead of the groups' use in All, because static field and auto-property
    /// initialisers run in textual order. Moved below the table, it would still be null when the
    /// table's initialiser calls With. Every entry built through With lists requestId first.
    /// create_footing and create_pile give their lists as collection expressions without With, so
    /// their parameters start at bimElementId and hold no requestId.
    /// </summary>
    private static readonly string[] Base = { "requestId" };

    /// <summary>
    /// The three document selectors, which follow requestId directly wherever an entry passes this
    /// group to With. Entries that take no document selector pass Nothing instead, such as
    /// list_documents, open_document, new_document, new_family, confirm, search_family_catalog and
    /// preflight_update_targets. preflight_update_targets reads its own targetDocument parameter,
    /// and create_batch reads targetDocument alongside these three.
    /// </summary>
    private static readonly string[] DocTarget = { "targetDocPath", "targetDocTitle", "targetDocKey" };

    /// <summary>
    /// The element-set selectors. An entry joins them to other groups with Concat and passes one
    /// array to With, and the join order sets the order in which Describe lists them. For example,
    /// write_set_param uses TargetSet then DocTarget, giving requestId, these seven, the three
    /// document names, then parameter, value, units and scope: fifteen names. None of these names
    /// appears in DocTarget, ViewTarget or ScheduleTarget, so Distinct drops nothing from those
    /// joins.
    /// </summary>
    private static readonly string[] TargetSet =
        { "category", "elementIds", "useCurrentSelection", "setHandle", "filterParam", "filterEquals", "filterEmpty" };

    /// <summary>
    /// The view selectors, joined in two orders. activate_view, set_view_scale, set_view_property
    /// and the view-filter entries use DocTarget then ViewTarget. colorize_view,
    /// clear_view_overrides and tag_elements use TargetSet, ViewTarget, DocTarget, so there the
    /// document names come last. get_element_overrides lists viewId and viewName as its own
    /// parameters instead, after the document names.
    /// </summary>
    private static readonly string[] ViewTarget = { "viewId", "viewName" };

    /// <summary>
    /// The schedule selectors, always placed after DocTarget. For example, read_schedule lists
    /// requestId, the three document names, scheduleId, scheduleName, limit and offset: eight
    /// names. place_schedule_on_sheet instead reads scheduleId as its own parameter and has no
    /// scheduleName.
    /// </summary>
    private static readonly string[] ScheduleTarget = { "scheduleId", "scheduleName" };

    /// <summary>
    /// The empty group for entries with no shared selectors. With(Nothing,
    /// Array.Empty&lt;string&gt;()), as used by hello_revit, yields requestId alone. It gives the
    /// same result as With(Nothing) with no own names, since params then receives an empty array.
    /// </summary>
    private static readonly string[] Nothing = Array.Empty<string>();

    /// <summary>Every pipe action, its surface, its write-or-not, its reply and its parameter reading.</summary>
    public static IReadOnlyList<PipeActionCatalogue.PipeActionSpec> All { get; } = new List<PipeActionCatalogue.PipeActionSpec>
    {
        new(GetCapabilitiesAction, SurfaceEnvelope, false, With(Nothing, "action"), "bench_result", null, null, typeof(Dralelor.RevitPlugin.Models.CapabilitiesResponse)),
        new("echo", SurfaceEnvelope, false, With(Nothing, "payload"), "echo_response"),
        new("echo_marshal", SurfaceEnvelope, false, With(Nothing, "payload"), "echo_response"),
        new("probe", SurfaceEnvelope, false, With(Nothing, "budgetMs"), "probe_response"),
        new("hello_revit", SurfaceRead, false, With(Nothing, Array.Empty<string>()), "hello_response"),
        new("client_hello", SurfaceEnvelope, false, With(Nothing, "client", "clientKey"), "bench_result", ReplyKey: "clientHello"),
        new("get_mode", SurfaceEnvelope, false, With(Nothing, Array.Empty<string>()), "bench_result", ReplyKey: "mode"),
        new("list_bundled_families", SurfaceEnvelope, false, With(Nothing, Array.Empty<string>()), "bench_result", ReplyKey: "bundledFamilies"),
        new("bench_categories", SurfaceEnvelope, false, With(Nothing, Array.Empty<string>()), "bench_result", ReplyKey: "categories"),
        new("set_naming_prefix", SurfaceEnvelope, false, With(Nothing, "prefix"), "bench_result", ReplyKey: "namingPrefix"),
        new("query_levels", SurfaceRead, false, With(DocTarget, Array.Empty<string>()), "levels_response"),
        new("query_by_sync_id", SurfaceRead, false, With(DocTarget, "syncIds"), "bench_result", ReplyKey: "elements"),
        new("query_materials", SurfaceRead, false, With(DocTarget, "filter"), "bench_result", ReplyKey: "materials"),
        new("query_wall_geometry", SurfaceRead, false, With(DocTarget, "wallElementId"), "bench_result", ReplyKey: "geometry"),
        new("read_wall_assembly", SurfaceRead, false, With(DocTarget, "elementId"), "bench_result", ReplyKey: "assembly"),
        new("read_walls", SurfaceRead, false, With(DocTarget, "levelIds", "cursor", "measureAll"), "bench_result", ReplyKey: "walls"),
        new("read_changes", SurfaceRead, false, With(DocTarget, "sinceVersion"), "bench_result", ReplyKey: "version"),
        new("read_host_framing", SurfaceRead, false, With(DocTarget, "hostId", "hostIds"), "bench_result", ReplyKey: "hostFraming"),
        new("list_by_stamp", SurfaceRead, false, With(DocTarget, "plan", "levelId", "category"), "bench_result", ReplyKey: "stampList"),
        new("reconcile_elements", SurfaceRead, false, With(DocTarget, "revitIds", "elementRefs"), "bench_result", ReplyKey: "reconcileList"),
        new("list_schedules", SurfaceRead, false, With(DocTarget, "offset", "limit"), "bench_result", ReplyKey: "scheduleList"),
        new("list_global_parameters", SurfaceRead, false, With(DocTarget, "names"), "bench_result", ReplyKey: "globalParameters"),
        new("get_element_overrides", SurfaceRead, false, With(DocTarget, "viewId", "viewName", "elementIds"), "bench_result", ReplyKey: "elementOverrides"),
        new("preflight_update_targets", SurfaceRead, false, With(Nothing, "targetDocument", "elements"), "bench_result", ReplyKey: "updatePreflight"),
        new("elements_near", SurfaceRead, false, With(DocTarget, "elementIds", "radius", "categories", "limit", "offset"), "bench_result", ReplyKey: "near"),
        new("list_types", SurfaceRead, false, With(DocTarget, "category", "includeUnused", "includeParameterValues", "limit", "offset"), "bench_result", ReplyKey: "types"),
        new("search_family_catalog", SurfaceRead, false, With(Nothing, "query", "category", "hasTypeCatalog", "roots", "limit"), "bench_result", ReplyKey: "results"),
        new("extract_walls_near", SurfaceRead, false, With(DocTarget, "selectedWallIds", "radiusFt"), "bench_result", ReplyKey: "walls"),
        new("confirm", SurfaceRead, false, With(Nothing, "title", "message"), "confirm_response"),
        new("capture_view", SurfaceRead, false, With(DocTarget, "method", "pixelSize"), "capture_response"),
        new("export_txn_probe", SurfaceRead, false, With(DocTarget, "pixelSize"), "export_txn_probe_response"),
        new("capture_set", SurfaceRead, false, With(TargetSet.Concat(DocTarget).ToArray(), "highlight", "pixelSize"), "capture_response"),
        new("activate_view", SurfaceRead, false, With(DocTarget.Concat(ViewTarget).ToArray()), "bench_result"),
        new("render_view", SurfaceRead, false, With(DocTarget.Concat(ViewTarget).ToArray(), "pixelSize"), "capture_response"),
        new("bench_query", SurfaceRead, false, With(DocTarget, "category", "fields", "where", "filterParam", "filterEquals", "filterEmpty", "level", "view", "bbox", "groupBy", "aggregate", "sumParam", "numeric", "limit", "offset"), "bench_result", ReplyKey: "result"),
        new("bench_rooms", SurfaceRead, false, With(DocTarget, Array.Empty<string>()), "bench_result", ReplyKey: "rooms"),
        new("bench_sheets", SurfaceRead, false, With(DocTarget, Array.Empty<string>()), "bench_result", ReplyKey: "sheets"),
        new("bench_views", SurfaceRead, false, With(DocTarget, Array.Empty<string>()), "bench_result", ReplyKey: "views"),
        new("bench_assemblies", SurfaceRead, false, With(DocTarget, Array.Empty<string>()), "bench_result", ReplyKey: "assemblies"),
        new("bench_warnings", SurfaceRead, false, With(DocTarget, Array.Empty<string>()), "bench_result", ReplyKey: "warnings"),
        new("bench_docinfo", SurfaceRead, false, With(DocTarget, Array.Empty<string>()), "bench_result", ReplyKey: "docInfo"),
        new("bench_uistate", SurfaceRead, false, With(DocTarget, Array.Empty<string>()), "bench_result", ReplyKey: "uiState"),
        new("assembly_layout", SurfaceRead, false, With(DocTarget, "assemblyId", "sheetId"), "bench_result", ReplyKey: "layout"),
        new("sheet_layout", SurfaceRead, false, With(DocTarget, "sheetId"), "bench_result", ReplyKey: "layout"),
        new("list_documents", SurfaceRead, false, With(Nothing, Array.Empty<string>()), "bench_result", ReplyKey: "documents"),
        new("open_document", SurfaceWrite, true, With(Nothing, "path", "detachFromCentral"), "bench_result", ReplyKey: "writeResult"),
        new("open_and_activate_document", SurfaceWrite, true, With(Nothing, "path", "detachFromCentral"), "bench_result", ReplyKey: "writeResult"),
        new("new_document", SurfaceWrite, true, With(Nothing, "template", "saveAs"), "bench_result", ReplyKey: "writeResult"),
        new("close_document", SurfaceWrite, true, With(Nothing, "path", "title", "discardChanges"), "bench_result", ReplyKey: "writeResult"),
        new("save_as", SurfaceWrite, true, With(DocTarget, "path"), "bench_result", ReplyKey: "writeResult"),
        new("set_create", SurfaceRead, false, With(DocTarget, "name", "category", "where", "filterParam", "filterEquals", "filterEmpty"), "bench_result", ReplyKey: "set"),
        new("set_from_selection", SurfaceRead, false, With(DocTarget, "name"), "bench_result", ReplyKey: "set"),
        new("set_combine", SurfaceRead, false, With(DocTarget, "name", "a", "b", "op"), "bench_result", ReplyKey: "set"),
        new("set_filter", SurfaceRead, false, With(DocTarget, "name", "handle", "where", "filterParam", "filterEquals", "filterEmpty"), "bench_result", ReplyKey: "set"),
        new("set_list", SurfaceRead, false, With(DocTarget, Array.Empty<string>()), "bench_result", ReplyKey: "sets"),
        new("set_inspect", SurfaceRead, false, With(DocTarget, "handle", "fields", "limit", "offset"), "bench_result", ReplyKey: "inspect"),
        new("set_delete", SurfaceRead, false, With(DocTarget, "handle"), "bench_result", ReplyKey: "deleted"),
        new("list_type_options", SurfaceRead, false, With(TargetSet.Concat(DocTarget).ToArray(), Array.Empty<string>()), "bench_result", ReplyKey: "typeOptions"),
        new("describe_parameters", SurfaceRead, false, With(TargetSet.Concat(DocTarget).ToArray(), "scope", "includeTypeParameters"), "bench_result", ReplyKey: "paramInfo"),
        new("get_geometry", SurfaceRead, false, With(TargetSet.Concat(DocTarget).ToArray(), Array.Empty<string>()), "bench_result", ReplyKey: "geometry"),
        new("inspect_elements", SurfaceRead, false, With(TargetSet.Concat(DocTarget).ToArray(), "fields", "numeric", "limit", "offset"), "bench_result", ReplyKey: "inspect"),
        new("check_interference", SurfaceRead, false, With(TargetSet.Concat(DocTarget).ToArray(), "againstCategory"), "bench_result", ReplyKey: "interference"),
        new("write_set_param", SurfaceWrite, true, With(TargetSet.Concat(DocTarget).ToArray(), "parameter", "value", "units", "scope"), "bench_result", ReplyKey: "writeResult"),
        new("write_set_params", SurfaceWrite, true, With(DocTarget, "elementId", "params", "scope"), "bench_result", ReplyKey: "writeResult"),
        new("write_change_type", SurfaceWrite, true, With(TargetSet.Concat(DocTarget).ToArray(), "typeId"), "bench_result", ReplyKey: "writeResult"),
        new("write_rename_sheets", SurfaceWrite, true, With(DocTarget, "fromName", "toName"), "bench_result", ReplyKey: "writeResult"),
        new("write_move", SurfaceWrite, true, With(TargetSet.Concat(DocTarget).ToArray(), "dx", "dy", "dz", "units"), "bench_result", ReplyKey: "writeResult"),
        new("reproduce_assembly_sheet", SurfaceWrite, true, With(DocTarget, "referenceAssemblyId", "targetAssemblyId"), "bench_result", ReplyKey: "writeResult"),
        new("create_assembly", SurfaceWrite, true, With(DocTarget, "elementIds", "namingCategory"), "bench_result", ReplyKey: "writeResult"),
        new("rename_assembly", SurfaceWrite, true, With(DocTarget, "assemblyId", "name"), "bench_result", ReplyKey: "writeResult"),
        new("build_assembly_sheet", SurfaceWrite, true, With(DocTarget, "assemblyId", "titleblockTypeId", "sheetNumber", "sheetName"), "bench_result", ReplyKey: "writeResult"),
        new("write_delete", SurfaceWrite, true, With(DocTarget, "elementId", "dryRun", "confirmOwnedIds"), "bench_result", ReplyKey: "writeResult"),
        new("write_delete_set", SurfaceWrite, true, With(DocTarget, "revitIds", "setHandle", "elementRefs", "stamp", "dryRun", "confirmOwnedIds"), "bench_result", ReplyKey: "writeResult"),
        new("create_direct_shape", SurfaceWrite, true, With(DocTarget, "kind", "generationId", "planFingerprint", "replaceScope", "dryRun", "items"), "bench_result", ReplyKey: "writeResult"),
        new("create_view_from_set", SurfaceWrite, true, With(TargetSet.Concat(DocTarget).ToArray(), "name", "colorBy", "colorMode", "emphasis"), "bench_result", ReplyKey: "writeResult"),
        new("materialize_selection_filter", SurfaceWrite, true, With(TargetSet.Concat(DocTarget).ToArray(), "name"), "bench_result", ReplyKey: "writeResult"),
        new("create_sheet", SurfaceWrite, true, With(DocTarget, "name", "number"), "bench_result", ReplyKey: "writeResult"),
        new("set_sheet_identity", SurfaceWrite, true, With(DocTarget, "sheetId", "fromName", "name", "number"), "bench_result", ReplyKey: "writeResult"),
        new("place_view_on_sheet", SurfaceWrite, true, With(DocTarget, "sheetId", "viewId", "fit"), "bench_result", ReplyKey: "writeResult"),
        new("colorize_view", SurfaceWrite, true, With(TargetSet.Concat(ViewTarget).Concat(DocTarget).ToArray(), "colorBy", "colorMode"), "bench_result", ReplyKey: "writeResult"),
        new("clear_view_overrides", SurfaceWrite, true, With(TargetSet.Concat(ViewTarget).Concat(DocTarget).ToArray()), "bench_result", ReplyKey: "writeResult"),
        new("set_view_scale", SurfaceWrite, true, With(DocTarget.Concat(ViewTarget).ToArray(), "scale"), "bench_result", ReplyKey: "writeResult"),
        new("set_view_property", SurfaceWrite, true, With(DocTarget.Concat(ViewTarget).ToArray(), "detailLevel", "discipline"), "bench_result", ReplyKey: "writeResult"),
        new("create_view_filter", SurfaceWrite, true, With(DocTarget.Concat(ViewTarget).ToArray(), "name", "category", "parameter", "op", "value", "color", "hide"), "bench_result", ReplyKey: "writeResult"),
        new("list_view_filters", SurfaceRead, false, With(DocTarget.Concat(ViewTarget).ToArray(), "scope"), "bench_result", ReplyKey: "viewFilters"),
        new("remove_view_filter", SurfaceWrite, true, With(DocTarget.Concat(ViewTarget).ToArray(), "filterId", "filterName", "scope"), "bench_result", ReplyKey: "writeResult"),
        new("create_schedule", SurfaceWrite, true, With(DocTarget, "name", "category", "kind", "fields", "itemize", "grandTotal"), "bench_result", ReplyKey: "writeResult"),
        new("read_schedule", SurfaceRead, false, With(DocTarget.Concat(ScheduleTarget).ToArray(), "limit", "offset"), "bench_result", ReplyKey: "schedule"),
        new("schedule_fields", SurfaceRead, false, With(DocTarget.Concat(ScheduleTarget).ToArray()), "bench_result", ReplyKey: "fields"),
        new("add_schedule_field", SurfaceWrite, true, With(DocTarget.Concat(ScheduleTarget).ToArray(), "field"), "bench_result", ReplyKey: "writeResult"),
        new("remove_schedule_field", SurfaceWrite, true, With(DocTarget.Concat(ScheduleTarget).ToArray(), "field"), "bench_result", ReplyKey: "writeResult"),
        new("add_schedule_filter", SurfaceWrite, true, With(DocTarget.Concat(ScheduleTarget).ToArray(), "field", "op", "value"), "bench_result", ReplyKey: "writeResult"),
        new("clear_schedule_filters", SurfaceWrite, true, With(DocTarget.Concat(ScheduleTarget).ToArray()), "bench_result", ReplyKey: "writeResult"),
        new("add_schedule_sort_group", SurfaceWrite, true, With(DocTarget.Concat(ScheduleTarget).ToArray(), "field", "order", "header", "footer", "blankLine"), "bench_result", ReplyKey: "writeResult"),
        new("clear_schedule_sort_groups", SurfaceWrite, true, With(DocTarget.Concat(ScheduleTarget).ToArray()), "bench_result", ReplyKey: "writeResult"),
        new("set_schedule_itemized", SurfaceWrite, true, With(DocTarget.Concat(ScheduleTarget).ToArray(), "itemize", "grandTotal"), "bench_result", ReplyKey: "writeResult"),
        new("set_schedule_field", SurfaceWrite, true, With(DocTarget.Concat(ScheduleTarget).ToArray(), "field", "heading", "alignment", "decimals", "calculateTotals", "hidden", "suppressTrailingZeros"), "bench_result", ReplyKey: "writeResult"),
        new("export_schedule", SurfaceRead, false, With(DocTarget.Concat(ScheduleTarget).ToArray(), "format"), "bench_result", ReplyKey: "export"),
        new("add_combined_field", SurfaceWrite, true, With(DocTarget.Concat(ScheduleTarget).ToArray(), "fields", "heading", "separator"), "bench_result", ReplyKey: "writeResult"),
        new("place_schedule_on_sheet", SurfaceWrite, true, With(DocTarget, "scheduleId", "sheetId"), "bench_result", ReplyKey: "writeResult"),
        new("create_project_parameter", SurfaceWrite, true, With(DocTarget, "name", "type", "categories", "typeParam", "ifExists", "guid"), "bench_result", ReplyKey: "writeResult"),
        new("create_global_parameter", SurfaceWrite, true, With(DocTarget, "name", "type", "value", "formula", "ifExists", "units"), "bench_result", ReplyKey: "writeResult"),
        new("ensure_dralelor_parameters", SurfaceWrite, true, With(DocTarget, Array.Empty<string>()), "bench_result", ReplyKey: "writeResult"),
        new("model_inventory", SurfaceRead, false, With(DocTarget, "categories", "topN"), "bench_result", ReplyKey: "inventory"),
        new("model_audit", SurfaceRead, false, With(DocTarget, "markCategories"), "bench_result", ReplyKey: "audit"),
        new("create_plan_views", SurfaceWrite, true, With(DocTarget, "levels", "kind", "discipline", "areaScheme"), "bench_result", ReplyKey: "writeResult"),
        new("tag_elements", SurfaceWrite, true, With(TargetSet.Concat(ViewTarget).Concat(DocTarget).ToArray(), "tagType", "placement", "side", "offset", "orientation", "leader", "skipTagged"), "bench_result", ReplyKey: "writeResult"),
        new("purge_unused_docs", SurfaceWrite, true, With(DocTarget, "dryRun"), "bench_result", ReplyKey: "writeResult"),
        new("cleanup_agent_artifacts", SurfaceWrite, true, With(DocTarget, "dryRun", "expectedTotal", "expectedDigest"), "bench_result", ReplyKey: "writeResult"),
        new("list_family_libraries", SurfaceRead, false, With(Nothing, "path"), "bench_result", ReplyKey: "libraries"),
        new("inspect_family_file", SurfaceRead, false, With(Nothing, "path"), "bench_result", ReplyKey: "inspect"),
        new("load_family", SurfaceWrite, true, With(DocTarget, "path", "libraryRef", "bundled", "overwriteExisting", "overwriteParameterValues"), "bench_result", ReplyKey: "writeResult"),
        new("list_loaded_families", SurfaceRead, false, With(DocTarget, "category", "includeInstanceCount", "limit"), "bench_result", ReplyKey: "families"),
        new("get_family_types", SurfaceRead, false, With(DocTarget, "family", "includeParameterValues"), "bench_result", ReplyKey: "family"),
        new("inspect_family", SurfaceRead, false, With(DocTarget, "path", "family", "includeTypeValues"), "bench_result", ReplyKey: "family"),
        new("flex_family_param", SurfaceRead, false, With(DocTarget, "path", "family", "steps", "units"), "bench_result", ReplyKey: "flex"),
        new("edit_family", SurfaceWrite, true, With(DocTarget, "path", "family", "edits", "save", "saveAs"), "bench_result", ReplyKey: "writeResult"),
        new("create_sweep", SurfaceWrite, true, With(DocTarget, "path", "family", "sweepPath", "profile", "solid", "profilePlane", "units", "save", "saveAs"), "bench_result", ReplyKey: "writeResult"),
        new("new_family", SurfaceWrite, true, With(Nothing, "template", "name", "category", "saveAs"), "bench_result", ReplyKey: "writeResult"),
        new("place_family_instance", SurfaceWrite, true, With(DocTarget, "symbolId", "type", "level", "point", "structural", "units", "planFingerprint", "elementRef", "host", "direction", "points"), "bench_result", ReplyKey: "writeResult", "family_instance"),
        new("read_instance_params", SurfaceRead, false, With(DocTarget, "elementId"), "bench_result", ReplyKey: "instance"),
        new("read_part_sources", SurfaceRead, false, With(DocTarget, "partIds"), "bench_result", ReplyKey: "partSources"),
        new("read_bindable_categories", SurfaceRead, false, With(DocTarget, "categories"), "bench_result", ReplyKey: "bindableCategories"),
        new("read_connectors", SurfaceRead, false, With(DocTarget, "elementIds"), "bench_result", ReplyKey: "connectors"),
        new("place_in_host", SurfaceWrite, true, With(DocTarget, "symbolId", "type", "hostId", "point", "hostOffsetMm", "sillHeightMm", "flipFacing", "flipHand", "units", "planFingerprint", "elementRef"), "bench_result", ReplyKey: "writeResult", "hosted_instance"),
        new("place_on_curve", SurfaceWrite, true, With(DocTarget, "symbolId", "type", "level", "start", "end", "structural", "justification", "rotationDeg", "disallowJoin", "slanted", "units", "planFingerprint", "elementRef"), "bench_result", ReplyKey: "writeResult", "curve_instance"),
        new("create_detail_lines", SurfaceWrite, true, With(DocTarget.Concat(ViewTarget).ToArray(), "polylines", "units"), "bench_result", ReplyKey: "writeResult"),
        new("create_wall", SurfaceWrite, true, With(DocTarget, "start", "end", "height", "wallType", "level", "structural", "units", "planFingerprint", "elementRef"), "bench_result", ReplyKey: "writeResult", "wall"),
        new("create_curtain_system", SurfaceWrite, true, With(DocTarget, "curtainSystemType", "faces", "units", "planFingerprint", "elementRef"), "bench_result", ReplyKey: "writeResult", "curtain_system"),
        new("create_level", SurfaceWrite, true, With(DocTarget, "name", "elevationMm"), "bench_result", ReplyKey: "writeResult"),
        new("create_grid", SurfaceWrite, true, With(DocTarget, "name", "start", "end", "units"), "bench_result", ReplyKey: "writeResult"),
        new("rotate_element", SurfaceWrite, true, With(DocTarget, "elementIds", "center", "angleDeg", "units"), "bench_result", ReplyKey: "writeResult"),
        new("create_group", SurfaceWrite, true, With(DocTarget, "elementIds", "name"), "bench_result", ReplyKey: "writeResult"),
        new("flip_wall", SurfaceWrite, true, With(DocTarget, "elementIds"), "bench_result", ReplyKey: "writeResult"),
        new("duplicate_type", SurfaceWrite, true, With(DocTarget, "typeId", "type", "newName", "set"), "bench_result", ReplyKey: "writeResult"),
        new("duplicate_material", SurfaceWrite, true, With(DocTarget, "sourceMaterialId", "sourceMaterialName", "newName", "materialClass"), "bench_result", ReplyKey: "writeResult"),
        new("create_levels", SurfaceWrite, true, With(DocTarget, "levels"), "bench_result", ReplyKey: "writeResult"),
        new("create_cxr_column_host", SurfaceWrite, true, With(DocTarget, "columnId", "bundle", "barTypes", "includeReinforcement", "position", "rotationDeg", "levelName", "topConstraintLevel", "topOffsetFt", "baseOffsetFt", "coverMm", "planFingerprint"), "bench_result", ReplyKey: "writeResult", "cxr_column_host"),
        new("bake_cxr_reinforcement", SurfaceWrite, true, With(DocTarget, "columnId", "rebar", "barTypes", "rotationDeg"), "bench_result", ReplyKey: "writeResult"),
        new("create_batch", SurfaceWrite, true, With(DocTarget, "elements", "hostStamp", "hostStamps", "replaceIds", "notSent", "targetDocument", "chunk", "priorApplyIds"), "bench_result", ReplyKey: "writeResult"),
        new("create_floor", SurfaceWrite, true, With(DocTarget, "boundary", "holes", "floorType", "level", "offset", "structural", "units", "planFingerprint", "elementRef"), "bench_result", ReplyKey: "writeResult", "floor"),
        new("create_ceiling", SurfaceWrite, true, With(DocTarget, "boundary", "holes", "ceilingType", "level", "offset", "units", "planFingerprint", "elementRef"), "bench_result", ReplyKey: "writeResult", "ceiling"),
        new("create_room", SurfaceWrite, true, With(DocTarget, "at", "level", "name", "number", "units", "planFingerprint", "elementRef"), "bench_result", ReplyKey: "writeResult", "room"),
        new("create_area_or_space", SurfaceWrite, true, With(DocTarget, "kind", "at", "level", "name", "number", "areaScheme", "boundary", "units", "planFingerprint", "elementRef"), "bench_result", ReplyKey: "writeResult"),
        new("create_mep_curve", SurfaceWrite, true, With(DocTarget, "kind", "start", "end", "via", "level", "systemType", "curveType", "diameter", "width", "height", "units", "planFingerprint", "elementRef"), "bench_result", ReplyKey: "writeResult"),
        new("connect_mep_fitting", SurfaceWrite, true, With(DocTarget, "fitting", "connectors", "trunk", "planFingerprint", "elementRef"), "bench_result", ReplyKey: "writeResult"),
        new("create_fabrication_part", SurfaceWrite, true, With(DocTarget, "service", "button", "condition", "width", "height", "level", "at", "units", "planFingerprint", "elementRef"), "bench_result", ReplyKey: "writeResult"),
        new("list_fabrication_services", SurfaceRead, false, With(DocTarget, "service"), "bench_result", ReplyKey: "fabricationServices"),
        new("create_wire", SurfaceWrite, true, With(DocTarget.Concat(ViewTarget).ToArray(), "wireType", "wiringType", "points", "startConnector", "endConnector", "units", "planFingerprint", "elementRef"), "bench_result", ReplyKey: "writeResult"),
        new("create_room_separators", SurfaceWrite, true, With(DocTarget.Concat(ViewTarget).ToArray(), "polylines", "level", "units"), "bench_result", ReplyKey: "writeResult"),
        new("create_opening_wall", SurfaceWrite, true, With(DocTarget, "hostId", "corner1", "corner2", "units", "planFingerprint", "elementRef"), "bench_result", ReplyKey: "writeResult"),
        new("create_opening_host", SurfaceWrite, true, With(DocTarget, "hostId", "boundary", "holes", "perpendicular", "units"), "bench_result", ReplyKey: "writeResult"),
        new("create_shaft", SurfaceWrite, true, With(DocTarget, "boundary", "holes", "baseLevel", "topLevel", "units"), "bench_result", ReplyKey: "writeResult"),
        new("create_filled_region", SurfaceWrite, true, With(DocTarget.Concat(ViewTarget).ToArray(), "boundary", "holes", "type", "units"), "bench_result", ReplyKey: "writeResult"),
        new("copy_elements", SurfaceWrite, true, With(DocTarget, "elementIds", "offset", "units"), "bench_result", ReplyKey: "writeResult"),
        new("mirror_elements", SurfaceWrite, true, With(DocTarget, "elementIds", "axis", "copy", "units"), "bench_result", ReplyKey: "writeResult"),
        new("split_wall", SurfaceWrite, true, With(DocTarget, "wallId", "throughWallId", "splitUFt"), "bench_result", ReplyKey: "writeResult"),
        new("create_footing", SurfaceBatchElement, true, ["bimElementId", "planFingerprint", "position", "structuralRole", "familyName", "typeName", "widthFt", "lengthFt", "thicknessFt", "levelName", "zOffsetFt", "contours", "label", "typeId", "fcMpa", "concreteKind", "footingRebar", "footingSoffitM", "footingCoverMm"], "bench_result", null, "footing", typeof(Dralelor.RevitPlugin.Models.CreatedElement)),
        new("create_pile", SurfaceBatchElement, true, ["bimElementId", "planFingerprint", "position", "diameterFt", "depthFt", "levelName", "zOffsetFt", "label", "typeId", "fcMpa", "concreteKind", "pileRebar", "pileBarTypes", "pileCageTopM", "pileCoverMm"], "bench_result", null, "pile", typeof(Dralelor.RevitPlugin.Models.CreatedElement)),
    };

    /// <summary>The mutating names, for the doors that hold a request that changes the model.</summary>
    public static HashSet<string> MutatingActions { get; } =
        All.Where(a => a.Surface == SurfaceWrite && a.Mutates).Select(a => a.Action).ToHashSet(StringComparer.Ordinal);

    /// <summary>The names whose write edits a definition.</summary>
    public static IReadOnlySet<string> EditsDefinition { get; } =
        new HashSet<string>(StringComparer.Ordinal) { "load_family", "write_set_param", "write_set_params" };

    /// <summary>Every name the pipe's catalogue declares.</summary>
    public static HashSet<string> ActionNames { get; } =
        All.Select(a => a.Action).ToHashSet(StringComparer.Ordinal);

    /// <summary>The names the pipe's single generic method resolves, by that method's own reading: every action it names but a batch element, which keeps its own path from the wire to its effect.</summary>
    public static HashSet<string> DispatchedActions { get; } =
        All.Where(a => a.Surface != SurfaceBatchElement).Select(a => a.Action).ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// The inverse of DispatchedActions: both apply the same surface comparison with opposite
    /// outcomes, so each entry's name goes to exactly one of the two sets. In the table these are
    /// create_footing and create_pile. Both set Mutates true but stay out of MutatingActions, which
    /// also requires the write surface. Their ReplyRecord is CreatedElement, so Describe lists
    /// CreatedElement's wire fields while taking replyType from ResultResponse.
    /// </summary>
    public static HashSet<string> BatchElementActions { get; } =
        All.Where(a => a.Surface == SurfaceBatchElement).Select(a => a.Action).ToHashSet(StringComparer.Ordinal);

    /// <summary>The placement kinds the catalogue's entries declare, each once.</summary>
    public static IReadOnlyList<string> PlacementKinds { get; } =
        All.Where(a => a.PlacementKind is not null).Select(a => a.PlacementKind!).Distinct(StringComparer.Ordinal).ToList();

    /// <summary>One action's declared contract, its name and surface together at one spelling site.</summary>
    public sealed record PipeActionSpec(string Action, string Surface, bool Mutates,
        IReadOnlyList<string> Parameters, string ReplyType = ReplyTypeBench, string? ReplyKey = null,
        string? PlacementKind = null, Type? ReplyRecord = null);
}
