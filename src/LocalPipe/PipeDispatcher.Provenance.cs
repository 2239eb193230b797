/*
 * Handles pipe requests for interference checks, for creating, listing and removing view filters,
 * and for two Door A writes (levels and a CXR column host). It also adds audit, fingerprint and
 * identity stamps to placement replies. Each handler reads and checks request fields before
 * calling Marshal, so malformed requests are refused without touching a document. Inside the
 * Marshal lambda, the handler resolves the document and the view, declines when preconditions
 * fail, and routes writes through WriteGate.CommitWrite. Provenance stamping runs in its own
 * transactions after the placing write, and a failure there is only traced, so placed elements
 * stay as they are. Successful replies are JSON strings built by Ok.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Dralelor.RevitPlugin.Models;
using Dralelor.RevitPlugin.Revit;
using Revit.Async;

namespace Dralelor.RevitPlugin.LocalPipe;

internal static partial class PipeDispatcher
{
    /// <summary>
    /// Stamps the reply's audit entry on each copy in its own transaction. If stamping
    /// fails, the copies stand without an audit entry.
    /// </summary>
    private static string WithCopyAuditEntry(string replyJson, Autodesk.Revit.DB.Document doc, IReadOnlyList<long> copies)
    {
        // An empty copy list, or a reply that PipePlacementProvenance does not report as applied,
        // ends the method before any lookup or transaction.
        if (copies.Count == 0 || !PipePlacementProvenance.Applied(replyJson))
            return replyJson;
        var auditEntry = PipePlacementProvenance.AuditEntryOf(replyJson);
        // A missing audit entry or locked writes also return early. The reply string is never
        // altered in this method; only the document can change.
        if (auditEntry is null || WriteGate.WritesLocked(WriteGate.Current())) return replyJson;
        try
        {
            // The agent-write scope encloses the whole transaction, the same pattern
            // StampHostAuditEntry and WithProvenance use for provenance writes.
            using (AgentWriteScope.Enter())
            using (var tx = new Transaction(doc, "Dralelor: Plan Provenance"))
            {
                FailureHandling.Install(tx);
                tx.Start();
                // Ids that no longer resolve to an element are skipped without notice; every
                // resolved copy gets the same audit entry.
                foreach (var carrier in copies)
                    if (doc.GetElement(new ElementId(carrier)) is { } copy)
                        PlacementReport.StampAuditEntry(copy, auditEntry);
                // A commit that does not reach Committed is only traced. The copies themselves
                // were committed earlier, so they remain without the entry.
                if (tx.Commit() != TransactionStatus.Committed)
                    Trace.TraceWarning("[Dralelor.Pipe] Copy audit-entry stamping rolled back; " +
                                       "the copies stand, with no audit entry.");
            }
        }
        catch (Exception ex)
        {
            Trace.TraceWarning(
                $"[Dralelor.Pipe] Could not stamp the copy audit " +
                $"entry: {ex.Message}. The copies stand, with no audit entry.");
        }
        // The same string comes back on every path, whether stamping succeeded, rolled back or
        // threw.
        return replyJson;
    }

    private static async Task<string> HandleCheckInterferenceAsync(JsonNode node, string requestId)
    {
        // The category is read before Marshal. A missing value is passed on as null to
        // InterferenceService, and no check is done here.
        var againstCategory = FlexString(node["againstCategory"]);
        return await Marshal(app =>
        {
            // WriteTargets.Resolve supplies the document, the element ids and a scope label; its
            // fourth value is not needed here.
            var (doc, ids, scope, _) = WriteTargets.Resolve(app, node);
            var result = InterferenceService.CheckInterference(
                doc, ids.Select(i => i.Value).ToList(), againstCategory);
            result["scope"] = scope; // routing transparency, like the write commits
            return Ok(requestId, "interference", result);
        });
    }

    private static async Task<string> HandleCreateViewFilterAsync(JsonNode node, string requestId)
    {
        var category   = FlexString(node["category"]);
        var parameter  = FlexString(node["parameter"]);
        var opIn       = FlexString(node["op"]);
        var value      = FlexString(node["value"]);
        // An absent "hide" gives false, but a present non-boolean value makes GetValue throw
        // instead of defaulting.
        var hide       = node["hide"]?.GetValue<bool>() ?? false;
        var colorRaw   = FlexString(node["color"]);
        // A blank or unusable name sanitizes to the empty fallback, which later selects the
        // automatic name.
        var nameIn     = AgentArtifact.SanitizeName(FlexString(node["name"]), "");
        if (string.IsNullOrWhiteSpace(category))
            return Error(requestId, "create_view_filter requires 'category'.");
        if (string.IsNullOrWhiteSpace(parameter))
            return Error(requestId, "create_view_filter requires 'parameter'.");
        // A null result means the operator was not recognised. The error text lists the spellings
        // the caller should send.
        var op = ViewFilterService.NormalizeOperator(opIn);
        if (op is null)
            return Error(requestId,
                $"Unknown operator '{opIn}'. Use equals/not_equals/contains/begins_with/ends_with/greater/less/greater_equal/less_equal.");
        return await Marshal(app =>
        {
            var doc   = DocTargeting.ResolveDoc(app, node);
            var label = DocTargeting.BackgroundDocLabel(app, doc);
            // ResolveTargetView picks the view from the request. A null result produces the shared
            // view-not-found reply instead of an exception.
            var view = ResolveTargetView(doc, node);
            if (view is null) return ViewNotFoundReply(requestId, "create_view_filter", node);
            if (!ViewFilterService.SupportsFilters(view))
                return Declined(requestId,
                    $"View “{view.Name}” doesn't support filters (it is a sheet, schedule, template, " +
                    "or a view where graphic overrides are disallowed).", "view_unsupported");
            // The preview validates category, parameter and value against the view without
            // writing. The code dereferences parsed with ! later, which relies on parsed being set
            // whenever ok is true.
            var (ok, reason, summary, parsed) = ViewFilterService.PreviewCreateFilter(
                doc, view, category, parameter, op, value, hide);
            if (!ok) return Declined(requestId, reason!, "precondition_failed");
            // Example: no name supplied, so nameIn is empty and the base name becomes
            // AutoName(category, parameter, op, value), sanitized with "View filter" as the
            // fallback.
            var baseName = string.IsNullOrWhiteSpace(nameIn)
                ? AgentArtifact.SanitizeName(ViewFilterService.AutoName(category, parameter, op, value),
                    "View filter")
                : nameIn;
            // An explicit colour is used when ParseColor accepts it; otherwise AutoColor derives
            // one from the undecorated base name.
            var color = ViewFilterService.ParseColor(colorRaw) ?? ViewFilterService.AutoColor(baseName);
            // One benign element is reported to the gate. The stored filter name is the decorated
            // base name, while the colour was chosen from the plain base name.
            return WriteGate.CommitWrite(doc, requestId, "Create view filter", summary,
                "Dralelor: Create view filter", 1, WriteKind.Benign,
                () => ViewFilterService.ApplyCreateFilter(doc, view, AgentArtifact.Decorate(baseName),
                    category!, parsed!.Value, color, hide, "create_view_filter"),
                targetDocLabel: label);
        });
    }

    private static async Task<string> HandleListViewFiltersAsync(JsonNode node, string requestId)
    {
        // Shape errors in the scope arguments are refused before Marshal, through the same
        // argument-shape refusal FamilyDoorPlan builds.
        var scope = ViewFilterScopePlan.Parse(node);
        if (scope.Failure is { } shapeFailure) return RefusalJson(FamilyDoorPlan.ArgumentShape(
            requestId, "list_view_filters", shapeFailure));
        return await Marshal(app =>
        {
            var doc = DocTargeting.ResolveDoc(app, node);
            // Document scope lists every filter definition and never resolves a view, so a missing
            // or invalid view does not matter on this path.
            if (scope.Document) return Ok(requestId, "viewFilters",
                ViewFilterService.ListDocumentFilters(doc));
            var view = ResolveTargetView(doc, node);
            if (view is null) return ViewNotFoundReply(requestId, "list_view_filters", node);
            return Ok(requestId, "viewFilters", ViewFilterService.ListViewFilters(doc, view));
        });
    }

    private static async Task<string> HandleRemoveViewFilterAsync(JsonNode node, string requestId)
    {
        // The parse result is not checked for failure here. A request that names nothing
        // resolvable reaches the targets_not_found decline below.
        var request = RemoveViewFilterPlan.Parse(node);
        return await Marshal(app =>
        {
            var doc   = DocTargeting.ResolveDoc(app, node);
            var label = DocTargeting.BackgroundDocLabel(app, doc);
            var filter = ViewFilterService.ResolveFilter(doc, request);
            if (filter is null)
                return Declined(requestId,
                    $"No view filter {RemoveViewFilterPlan.Named(request)} in this document; nothing changed.",
                    "targets_not_found");
            if (request.Scope == RemoveViewFilterPlan.Scope.Document)
            {
                // Document definition: applied everywhere, so the guard comes first and the
                // write is destructive. A filter the agent did not create is refused
                // read-only.
                var applying = ViewFilterService.ViewsApplying(doc, filter.Id);
                // The applying views are counted before the ownership check, so the read-only
                // refusal can report how many views use the filter. That refusal goes out as an Ok
                // writeResult, not as a Declined reply.
                if (!AgentArtifact.IsAgentCreated(filter))
                    return Ok(requestId, "writeResult", RemoveViewFilterPlan.NotOursRefusal(
                        filter.Name, filter.Id.Value, applying.Count));
                // The summary names each view that applies the filter, since deleting the
                // definition affects all of them. The write is classed Destructive, unlike the
                // view-level removal.
                return WriteGate.CommitWrite(doc, requestId, "Delete view filter",
                    RemoveViewFilterPlan.DocumentSummary(filter.Name, applying.Select(v => v.Name).ToList()),
                    "Dralelor: Delete view filter", 1, WriteKind.Destructive,
                    () => ViewFilterService.ApplyDeleteFilter(doc, filter.Id), targetDocLabel: label);
            }
            // View scope follows. The filter must exist in the document, the view must accept
            // filters, and the filter must already be applied there.
            var view = ResolveTargetView(doc, node);
            if (view is null) return ViewNotFoundReply(requestId, "remove_view_filter", node);
            if (!ViewFilterService.SupportsFilters(view))
                return Declined(requestId,
                    $"View “{view.Name}” doesn't take filters (it is a sheet, schedule, template, " +
                    "or a view where graphic overrides are disallowed).", "view_unsupported");
            // Removing a filter that is not applied would change nothing, so the request is
            // declined as a failed precondition instead of committing an empty write.
            if (!view.GetFilters().Contains(filter.Id))
                return Declined(requestId,
                    $"View filter '{filter.Name}' is not applied in “{view.Name}”; nothing changed.",
                    "precondition_failed");
            // View-scoped removal is committed as Benign, with one affected item.
            return WriteGate.CommitWrite(doc, requestId, "Remove view filter",
                RemoveViewFilterPlan.ViewSummary(filter.Name, view.Name),
                "Dralelor: Remove view filter", 1, WriteKind.Benign,
                () => ViewFilterService.ApplyRemoveFromView(doc, view, filter.Id), targetDocLabel: label);
        });
    }

    // ---------- Plan provenance ----------

    /// <summary>The request's plan fingerprint: null when absent, never an error.</summary>
    private static string? PlanFingerprintOf(JsonNode node) => FlexString(node?["planFingerprint"]);

    /// <summary>The request's element ref: null when absent, never an error.</summary>
    private static string? ElementRefOf(JsonNode node) => FlexString(node?["elementRef"]);

    /// <summary>
    /// Stamps the plan fingerprint and identity on a placement reply's elements in separately
    /// committed transactions, never in the placing commit, and splices them into the reply.
    /// </summary>
    private static string WithProvenance(string replyJson, Autodesk.Revit.DB.Document doc, string? planFingerprint, string? elementRef)
    {
        // Ids listed in the reply that no longer resolve are dropped, so created may be shorter
        // than ids.
        var ids = PipePlacementProvenance.AppliedElementIds(replyJson);
        var created = new List<Element>();
        foreach (var id in ids)
            if (doc.GetElement(new ElementId(id)) is { } created1) created.Add(created1);
        // Nothing resolved means there is nothing to stamp or describe, and the reply passes
        // through unchanged.
        if (created.Count == 0) return replyJson;

        // A single placed element is chosen only when the reply lists exactly one id and it
        // resolved. For example, a reply with two ids gives null here, and only identity rows are
        // added.
        var item = created.Count == 1 && ids.Count == 1 ? created[0] : null;
        var stampableFingerprint = item is not null && !string.IsNullOrEmpty(planFingerprint);
        var auditEntry = PipePlacementProvenance.AuditEntryOf(replyJson);
        var origin = SharedParameterHelper.CurrentOrigin(doc);
        // refs holds one reference slot per created element, indexed like created. pairingGap
        // reports when the request's element ref could not be paired one-to-one.
        var (refs, pairingGap) = PipePlacementProvenance.PairElementRefs(created.Count, elementRef);
        var bound = created.Select(SharedParameterHelper.IsInBindingSet).ToList();
        // Identity work is needed when any bound element has a reference to stamp or the document
        // has a current origin.
        var carryOrigin = Enumerable.Range(0, created.Count).Any(
            i => bound[i] && (refs[i] is not null || origin is not null));
        // These three arrays run parallel to created. inUseBy holds other carriers of the same
        // Sync ID, adopted marks a finished lookup, and notChecked marks a skipped lookup.
        var inUseBy = new IReadOnlyList<long>[created.Count];
        var adopted = new bool[created.Count];
        var notChecked = new bool[created.Count];
        // With no fingerprint or identity to write, or with writes locked, no transaction runs,
        // but identity rows are still built below from what the elements already hold.
        if ((stampableFingerprint || carryOrigin) && !WriteGate.WritesLocked(WriteGate.Current()))
        {
            try
            {
                // Shared parameters are ensured in their own transaction first. A failure is
                // traced and stamping still proceeds.
                using var ensureTx = new Transaction(doc, "Dralelor: Ensure Shared Parameters");
                var handler = FailureHandling.Install(ensureTx);
                ensureTx.Start();
                SharedParameterHelper.EnsureSharedParameters(doc);
                var rollback = FailureHandling.EnsureParamsRolledBackLine(
                    ensureTx.Commit(), handler.CapturedErrors);
                if (rollback is not null) Trace.TraceWarning($"[PipeDispatcher] {rollback}");
            }
            catch (Exception ex)
            {
                Trace.TraceWarning(
                    $"[Dralelor.Pipe] Failed to ensure shared parameters before stamping: " +
                    $"{ex.Message}. The element stands; the reply will report no fingerprint.");
            }

            try
            {
                // Check first whether other elements already carry the same Sync ID; a
                // reference in use elsewhere is not stamped.
                for (var i = 0; i < created.Count; i++)
                {
                    // Elements outside the binding set, or with no reference assigned, need no
                    // in-use lookup.
                    if (!bound[i] || refs[i] is not { } reference) continue;
                    var sw = Stopwatch.StartNew();
                    var others = new List<long>();
                    IReadOnlyList<long> carriers = Array.Empty<long>();
                    var carriersChecked = false;
                    try
                    {
                        // Candidates from WithSyncId are narrowed to an exact, case-sensitive
                        // match on the stored Sync ID.
                        others = SharedParameterHelper.WithSyncId(doc, reference)
                            .Where(e => string.Equals(
                                SharedParameterHelper.ReadSyncId(e), reference, StringComparison.Ordinal))
                            .Select(e => e.Id.Value).ToList();
                        carriers = PipePlacementProvenance.OtherCarriers(created[i].Id.Value, others);
                        carriersChecked = true;
                    }
                    finally
                    {
                        // The finally block traces every lookup, including one that threw. In that
                        // case carriersChecked is still false and the counts are whatever was
                        // gathered.
                        Trace.TraceInformation(PipePlacementProvenance.LookupTraceLine(
                            created[i].Id.Value, others.Count, carriers.Count, sw.ElapsedMilliseconds,
                            carriersChecked));
                    }
                    // A non-empty carrier list withholds this element's reference from stamping.
                    if (carriers.Count > 0) inUseBy[i] = carriers;
                    adopted[i] = true;
                }
            }
            catch (Exception ex)
            {
                Trace.TraceWarning(
                    $"[Dralelor.Pipe] Sync ID in-use lookup failed: {ex.Message}. The " +
                    "reference is stamped without the check.");
                // The loop stops at the first exception. The failing element and every later bound
                // element with a reference are marked notChecked, and their references are still
                // stamped because inUseBy stays null.
                for (var i = 0; i < created.Count; i++)
                    notChecked[i] = bound[i] && refs[i] is not null && !adopted[i];
            }

            try
            {
                using (AgentWriteScope.Enter())
                using (var tx = new Transaction(doc, "Dralelor: Plan Provenance"))
                {
                    FailureHandling.Install(tx);
                    tx.Start();
                    // The fingerprint and audit entry go only on the single placed element, and
                    // only when the request carried a fingerprint.
                    if (stampableFingerprint && item is not null)
                        PlacementReport.Stamp(item, planFingerprint!, auditEntry);
                    // Each bound element receives the origin. Its reference is passed only when no
                    // other element already carries it, and null otherwise.
                    for (var i = 0; i < created.Count; i++)
                        if (bound[i]) PlacementReport.StampIdentity(
                            created[i], inUseBy[i] is null ? refs[i] : null, origin);
                    // A rollback discards fingerprint and identity together. The rows below read
                    // back from the elements, so they then show nothing stamped.
                    if (tx.Commit() != TransactionStatus.Committed)
                        Trace.TraceWarning(
                            "[Dralelor.Pipe] Plan-provenance stamping rolled back; the placed element is " +
                            "unaffected and the reply reports no fingerprint and no identity.");
                }
            }
            catch (Exception ex)
            {
                Trace.TraceWarning(
                    $"[Dralelor.Pipe] Plan-provenance stamping failed: {ex.Message}. The " +
                    "placed element is unaffected and the reply reports no fingerprint and no identity.");
            }
        }
        // One row per created element, built whether or not stamping ran. Stored values are read
        // back from the element, so the reply reflects what the document holds. The last flag
        // marks an unbound element that is an enabled candidate.
        var identity = created
            .Select((e, i) => PipePlacementProvenance.IdentityRow(e.Id.Value, e.Category?.Name,
                bound[i], refs[i], PlacementReport.ReadSyncId(e), origin, PlacementReport.ReadOrigin(e),
                pairingGap, inUseBy[i], notChecked[i],
                !bound[i] && SharedParameterHelper.IsEnabledCandidate(e)))
            .ToList();
        var identified = PipePlacementProvenance.SpliceIdentity(replyJson, identity);
        // With several elements, or none chosen as the single item, the reply carries identity
        // rows but no family or fingerprint fields.
        if (item is null) return identified;
        var facts = PlacementReport.Describe(doc, item);
        var readFingerprint = PlacementReport.ReadFingerprint(item);
        // The fingerprint and audit entry are read back from the element rather than taken from
        // the request, so a rolled-back stamp appears as absent.
        return PipePlacementProvenance.Splice(identified, PipePlacementProvenance.Fields(
            facts.FamilyName, facts.FamilySource, readFingerprint,
            stampableFingerprint,
            // Echoed only when this request carried a fingerprint.
            stampableFingerprint ? auditEntry : null,
            PlacementReport.ReadAuditEntry(item)));
    }

    // ---------- Helpers ----------

    private static string Ok(string requestId, string key, object value)
    {
        // The reply always has "type" set to bench_result and the request id, plus one
        // caller-chosen key.
        var dict = new Dictionary<string, object?>
        {
            ["type"] = "bench_result",
            ["requestId"] = requestId,
            [key] = value
        };
        return JsonSerializer.Serialize(dict, JsonOpts);
    }

    private static string Ok(string requestId, string key, object value, IReadOnlyDictionary<string, object?> extra)
    {
        // Extra entries are copied first. The fixed keys and the payload key are written
        // afterwards, so they overwrite any extra entry with the same name, such as an extra
        // "type".
        var dict = new Dictionary<string, object?>();
        foreach (var kv in extra) dict[kv.Key] = kv.Value;
        dict["type"] = "bench_result";
        dict["requestId"] = requestId;
        dict[key] = value;
        return JsonSerializer.Serialize(dict, JsonOpts);
    }

    /// <summary>
    /// The response is serialized with default System.Text.Json options rather than JsonOpts, so
    /// its property names keep their declared casing.
    /// </summary>
    private static Dictionary<string, object?> DoorAAudit(object doorAResponse, int changed) => new()
    {
        ["doorA"] = JsonSerializer.SerializeToNode(doorAResponse, (JsonSerializerOptions?)null),
        ["changed"] = changed
    };

    /// <summary>
    /// Door A write verbs: create_levels and create_cxr_column_host. Each one is a single
    /// benign commit inside a SingleUndo and wraps the existing Revit service.
    /// </summary>
    private static async Task<string> HandleCxrCreateLevelsAsync(JsonNode node, string requestId)
    {
        // A null command or a null Levels list both become an empty list and are refused before
        // Marshal.
        var cmd = JsonSerializer.Deserialize<QueryCommand>(node, DoorAJson);
        var levels = cmd?.Levels ?? [];
        if (levels.Count == 0)
            return Error(requestId, "create_levels: no levels supplied");
        // Named for the review card.
        var names = string.Join(", ", levels.Select(l => l.Name ?? "(unnamed)"));
        return await Marshal(app =>
        {
            var doc = DocTargeting.ResolveDoc(app, node);
            var label = DocTargeting.BackgroundDocLabel(app, doc);
            var summary = $"Create {levels.Count} level(s): {names}.";
            const string opName = "Dralelor: Create levels";
            // The undo group opens before the gated write, and manageTransaction is false, so the
            // write happens within the SingleUndo group; Done receives the gate's reply.
            using var singleUndo = SingleUndo.Begin(doc, opName);
            return singleUndo.Done(WriteGate.CommitWrite(doc, requestId, "Create levels", summary,
                opName, levels.Count, WriteKind.Benign,
                () =>
                {
                    var resp = LevelCreator.Create(doc, requestId, levels);
                    // "changed" counts the levels the creator reports as created, and falls back
                    // to 0 when that list is null, which can differ from the requested count
                    // passed to the gate.
                    return DoorAAudit(resp, resp.Created?.Count ?? 0);
                }, targetDocLabel: label, manageTransaction: false));
        });
    }

    private static async Task<string> HandleCxrColumnHostAsync(JsonNode node, string requestId)
    {
        var cmd = JsonSerializer.Deserialize<CreateCxrColumnHostCommand>(node, DoorAJson);
        if (cmd is null || string.IsNullOrWhiteSpace(cmd.ColumnId))
            return Error(requestId, "create_cxr_column_host: missing columnId");
        // Example: a bundle with three rebar entries gives four affected items. A missing bundle
        // or rebar list gives one.
        var affected = 1 + (cmd.Bundle?.Rebar?.Count ?? 0); // host + every rebar the service places
        return await Marshal(app =>
        {
            var doc = DocTargeting.ResolveDoc(app, node);
            var label = DocTargeting.BackgroundDocLabel(app, doc);
            var summary = $"Create CXR column host “{cmd.ColumnId}” " +
                          $"({cmd.Bundle?.ConcreteSolids?.Count ?? 0} solid(s), " +
                          $"{cmd.Bundle?.Rebar?.Count ?? 0} rebar entries, " +
                          $"includeReinforcement={cmd.IncludeReinforcement}).";
            const string opName = "Dralelor: Create CXR column host";
            using var singleUndo = SingleUndo.Begin(doc, opName);
            var outcome = WriteGate.CommitWrite(doc, requestId, "Create CXR column host", summary,
                opName, affected, WriteKind.Benign,
                () =>
                {
                    // Shared parameters are ensured first, in their own transaction; a
                    // failure is logged and the host is still created.
                    try
                    {
                        // This ensure step runs inside the write callback, so it happens only
                        // after the gate allows the write.
                        using var ensureTx = new Transaction(doc, "Dralelor: Ensure Shared Parameters");
                        var failureHandler = FailureHandling.Install(ensureTx);
                        ensureTx.Start();
                        SharedParameterHelper.EnsureSharedParameters(doc);
                        var rollback = FailureHandling.EnsureParamsRolledBackLine(
                            ensureTx.Commit(), failureHandler.CapturedErrors);
                        if (rollback is not null) Trace.TraceWarning($"[PipeDispatcher] {rollback}");
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceWarning($"[PipeDispatcher] Failed to ensure shared parameters: {ex.Message}");
                    }
                    // The batch begins just before creation, so the families FamilyEnsurer lists
                    // afterwards are attached to the response, and only when there is at least
                    // one.
                    FamilyEnsurer.BeginBatch();
                    var resp = CxrColumnHostCreator.Create(doc, cmd);
                    var loaded = FamilyEnsurer.LoadedFamilies();
                    if (loaded.Count > 0) resp = resp with { LoadedFamilies = loaded.ToList() };
                    // "changed" uses the rebar ids actually created, so it can be lower than the
                    // affected estimate given to the gate.
                    return DoorAAudit(resp, 1 + (resp.CreatedRebarIds?.Count ?? 0));
                }, targetDocLabel: label, manageTransaction: false);
            // The audit entry is stamped after the write has committed, inside the same
            // undo group.
            return singleUndo.Done(PipePlacementProvenance.WithHostAuditEntry(
                outcome, !string.IsNullOrEmpty(cmd.PlanFingerprint),
                (hostId, auditEntry) => StampHostAuditEntry(doc, hostId, auditEntry)));
        });
    }

    /// <summary>
    /// The callback passed to WithHostAuditEntry at the end of HandleCxrColumnHostAsync. It returns
    /// false for a missing host, locked writes or a commit that does not reach Committed;
    /// exceptions are not caught here.
    /// </summary>
    private static bool StampHostAuditEntry(Autodesk.Revit.DB.Document doc, long hostId, string auditEntry)
    {
        if (doc.GetElement(new ElementId(hostId)) is not { } host ||
            WriteGate.WritesLocked(WriteGate.Current()))
            return false;
        using (AgentWriteScope.Enter())
        using (var tx = new Transaction(doc, "Dralelor: Plan Provenance"))
        {
            FailureHandling.Install(tx);
            tx.Start();
            PlacementReport.StampAuditEntry(host, auditEntry);
            if (tx.Commit() != TransactionStatus.Committed) return false;
            // Success also requires that the entry reads back exactly as written, so a stamp that
            // did not persist counts as a failure.
            return PlacementReport.ReadAuditEntry(host) == auditEntry;
        }
    }
}
