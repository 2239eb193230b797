using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Dralelor.RevitPlugin.LocalPipe;
using Dralelor.RevitPlugin.Models;
using Dralelor.RevitPlugin.Revit;
using Dralelor.RevitPlugin.Support;
using Autodesk.Revit.DB;

namespace Dralelor.RevitPlugin.WebSocket;

public partial class MessageHandler
{
    /// <summary>
    ///     The bridge's login name for the call (<c>principal.userId</c>), or <c>null</c> when the body is not JSON or
    ///     carries none. This is a routing hint, never an identity claim.
    /// </summary>
    internal static string? TryReadPrincipalUserId(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            // Only a JsonException maps to null. A body that parses but has no object-valued
            // principal, or a userId that is not a string, also yields null.
            return document.RootElement.TryGetProperty("principal", out var principal)
                   && principal.ValueKind == JsonValueKind.Object
                   && principal.TryGetProperty("userId", out var userId)
                   && userId.ValueKind == JsonValueKind.String
                ? userId.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    ///     Strict DTO deserialization for a request's <c>payload</c> object. A missing or malformed payload reports
    ///     <paramref name="error" /> and returns <see langword="null" />, so the caller can emit its own message.
    /// </summary>
    internal static T? TryDeserializePayload<T>(JsonNode? payload, out string error)
        where T : class
    {
        // On success the error stays empty. Callers should test the returned value, not this
        // string.
        error = "";

        if (payload is null)
        {
            error = "payload was absent";
            return null;
        }

        try
        {
            var result = JsonSerializer.Deserialize<T>(payload, JsonOptions);
            // A payload that is the JSON literal null deserializes to null without throwing, so it
            // gets its own message.
            if (result is null)
            {
                error = "payload deserialized to null";
            }

            return result;
        }
        catch (JsonException ex)
        {
            error = ex.Message;
            return null;
        }
    }

    // One parse; text that is not valid JSON degrades to a string value node instead of throwing, so callers
    // read its fields as absent.
    private static JsonNode? SafeParse(string json)
    {
        try
        {
            // The JSON literal null parses to a null node, which is why the result is nullable.
            return JsonNode.Parse(json);
        }
        catch (JsonException)
        {
            return JsonValue.Create(json);
        }
    }

    private static string? FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            // Whitespace-only values are skipped, but the first value that passes is returned
            // untrimmed. If every value is null or blank, the result is null.
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return null;
    }

    /// <summary>
    ///     Answer <c>get_capabilities</c>: this plugin's own personality document, from the static
    ///     <see cref="PluginVersionInfo" /> mirror. The melnetro switch (<c>PluginWebSocketClient.MelnetroEnabled</c>)
    ///     says whether wall actions accept the wall-only knobs.
    /// </summary>
    [SuppressMessage("Design", "CA1031:Do not catch general exception types")]
    [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Log text.")]
    [SuppressMessage("Globalization", "CA1307:Specify StringComparison for clarity")]
    [SuppressMessage("Globalization", "CA1310:Specify StringComparison for correctness")]
    [SuppressMessage(
        "Style", "IDE0059:Value assigned is not used in any execution path", Justification = "Analyzer false positive."
    )]
    private static async Task SendCapabilitiesAsync(string requestId)
    {
        var client = PluginWebSocketClient.Instance;
        try
        {
            var version = PluginVersionInfo.Current;

            // The bundled-family snapshot rides along when the manifest is reachable; absent it, the catalogue
            // answers without it.
            Dictionary<string, object?>? bundled = null;
            // This inner catch keeps a manifest read failure from reaching the outer catch, which
            // would turn the whole capabilities answer into a query_error.
            try
            {
                bundled = BundledFamilies.Snapshot(FamilyEnsurer.BundleFamiliesDir(), File.Exists);
            }
            catch (Exception snapshotEx)
            {
                Trace.TraceWarning(
                    $"[MessageHandler] Could not read the bundled-family snapshot for get_capabilities: {snapshotEx.Message}. Answering without it."
                );
            }

            // Ordinal comparison, so the flag name matches only in this exact case.
            var melnetro = new HashSet<string>(StringComparer.Ordinal);
            if (client.MelnetroEnabled)
            {
                melnetro.Add("melnetro");
            }

            var snapshot = ActionCatalogue.Snapshot(
                version.Version,
                version.CommitHash,
                // The assembly's own identity version.
                typeof(MessageHandler).Assembly.GetName().Version?.ToString(),
                PluginVersionInfo.Configuration,
                PluginVersionInfo.DebugDefined,
                bundled,
                melnetro
            );

            await client.SendJsonAsync(CapabilitiesResponse.FromSnapshot(requestId, snapshot));
            // The action count logs 0 when the snapshot's "actions" entry is absent or is not a
            // list of dictionaries.
            Trace.TraceInformation(
                $"[MessageHandler] get_capabilities {(requestId.Length > 0 ? requestId : "(no id)")} answered: v{version.Version} ({version.CommitHash}), {((snapshot["actions"] as List<Dictionary<string, object?>>)?.Count ?? 0)} actions");
        }
        catch (Exception ex)
        {
            Trace.TraceError($"[MessageHandler] get_capabilities failed: {ex.Message}");
            // The error reply reuses the request id, so the request still gets an answer when
            // building the snapshot fails.
            await client.SendJsonAsync(new QueryErrorResponse(requestId, "query_error", ex.Message));
        }
    }

    private static (long Hits, long Misses) MemoSince(
        (long Hits, long Misses) before
    )
    {
        (long Hits, long Misses) now = ResolutionMemo.Shared.Counts;
        // This is a delta of the shared counters since the caller's earlier reading. Before (10,
        // 4) and now (15, 6) gives (5, 2).
        return (now.Hits - before.Hits, now.Misses - before.Misses);
    }

    /// <summary>
    ///     Lifts an element's endpoints into world coordinates. <c>place_framing</c> carries absolute world points;
    ///     <c>place_framing_in_host</c> carries points in the host wall's local frame. Returns <see langword="false" />
    ///     when an endpoint is missing or the action has no host to transform with, so the caller refuses rather than
    ///     placing far off.
    /// </summary>
    internal static bool FramingPlacement(
        Document doc,
        ElementCommand elem,
        Wall? host,
        out XYZ worldStart,
        out XYZ worldEnd,
        out Point3D? orientation
    )
    {
        // Every out value is assigned up front, so each false return leaves zero points and no
        // orientation.
        worldStart = worldEnd = XYZ.Zero;
        orientation = null;

        // The endpoint null-check precedes the action switch and applies to every action, so a missing edge never
        // falls through to an origin placement.
        if (elem.StartPoint is null || elem.EndPoint is null)
        {
            return false;
        }

        switch (elem.Action)
        {
            case "place_framing":
                worldStart = new XYZ(
                    elem.StartPoint.X,
                    elem.StartPoint.Y,
                    elem.StartPoint.Z
                );
                worldEnd = new XYZ(
                    elem.EndPoint.X,
                    elem.EndPoint.Y,
                    elem.EndPoint.Z
                );
                // WallDirection may itself be null; the row's own direction passes through
                // unchanged.
                orientation = elem.WallDirection;
                return true;
            case "place_framing_in_host":
                if (host is not null)
                {
                    var frame = WallLocalFrame.Of(doc, host);

                    worldStart = frame.ToWorld(elem.StartPoint.X, elem.StartPoint.Y, elem.StartPoint.Z);
                    worldEnd = frame.ToWorld(elem.EndPoint.X, elem.EndPoint.Y, elem.EndPoint.Z);

                    // A wall-authored row places along the host's axis.
                    orientation = frame.AlongPlan;
                    return true;
                }

                // A hosted row with no host, like any action not named here, falls to the false
                // return.
                break;
        }

        return false;
    }

    /// <summary>
    ///     The ownership note appended to a wall batch that replaced prior members: deleted and re-placed from this plan,
    ///     and edits made in Revit do not survive. Singular/plural follows the count; empty for a batch that replaced
    ///     nothing.
    /// </summary>
    internal static string BatchReplacementNote(int replacing, int replacingLayers = 0)
    {
        // Zero or a negative count yields an empty note, so callers can append the result
        // unconditionally.
        if (replacing <= 0)
        {
            return "";
        }

        // Layers are clamped to the total. replacing=3 with replacingLayers=1 gives "2 existing
        // framing members and 1 insulation batt…: they are deleted first…". replacing=1 with
        // replacingLayers=5 gives a layer-only note that adds ". No framing member is touched".
        var layers = Math.Min(replacingLayers, replacing);
        var members = replacing - layers;
        List<string> parts = [];
        if (members > 0)
        {
            parts.Add($"{members} existing framing member{(members == 1 ? "" : "s")}");
        }

        if (layers > 0)
        {
            parts.Add($"{layers} insulation batt{(layers == 1 ? "" : "s")} left by an earlier plan");
        }

        // The note starts with ". " and has no closing period, because it is spliced after a
        // sentence the caller ends.
        return $". Replaces {string.Join(" and ", parts)}: {(replacing == 1 ? "it is" : "they are")} deleted first and placed again from the plan, " +
               "so any edits made to them in Revit are lost" +
               (members == 0 ? ". No framing member is touched" : "") + ". One Undo restores them";
    }

    /// <summary>
    ///     The not_applied reply's error code: a locked-model refusal keeps its typed code, a relayed refusal carries its
    ///     own code back, and otherwise the user declined.
    /// </summary>
    internal static string NotAppliedCode(WriteGateReply verdict)
    {
        // The conditional binds looser than ??, so this reads Refused ? LockedRefusalCode :
        // (RelayRefusalCode() ?? "declined"). A locked refusal never consults the relay code.
        return verdict.Refused ? verdict.LockedRefusalCode : verdict.RelayRefusalCode() ?? "declined";
    }

    /// <summary>
    ///     The runner modal's batch framing note: empty when nothing was withheld before the modal, nothing is loaded
    ///     from the bundled library and no type is created.
    /// </summary>
    internal static string BatchPreModalNote(
        int declinedPreModal,
        IReadOnlyCollection<string> bundleLoads,
        IReadOnlyCollection<string>? typeCreations = null
    )
    {
        List<string> parts = [];
        if (declinedPreModal > 0)
        {
            parts.Add($"{declinedPreModal} more declined before approval and will not be placed");
        }

        if (bundleLoads.Count > 0)
        {
            parts.Add("approving loads " + string.Join(", ", bundleLoads) +
                      " from the bundled family library");
        }

        if (typeCreations is { Count: > 0 })
        {
            parts.Add("approving creates type " + string.Join(", ", typeCreations));
        }

        // The leading space is for appending to a sentence. Declined=2 with loads [A, B] gives "
        // (2 more declined before approval and will not be placed; approving loads A, B from the
        // bundled family library)".
        return parts.Count > 0 ? " (" + string.Join("; ", parts) + ")" : "";
    }

    /// <summary>
    ///     Stamps the agent provenance onto a batch's created elements in ONE transaction and returns how many were
    ///     stamped. Skipped when there is nothing to stamp or refresh, or when writes are locked. After a committed
    ///     stamp, the division rows get their stamp counts read back.
    /// </summary>
    internal static int StampAgentCreated(
        Document doc,
        BatchCommand batch,
        List<CreatedElement> created,
        bool agentCaller,
        IReadOnlyList<(int /* index */, long /* id */, string /* kind */)>? extras = null
    )
    {
        try
        {
            // A row's own Outcome wins. Otherwise it is classified from its action and whether its
            // batch element's id was replaced. An index past the batch's elements passes a null
            // id.
            var targets = AgentStampPlan.Targets(
                created,
                row =>
                    row.Outcome ?? BatchActionClassifier.ClassifyOutcome(
                        row.Action,
                        UpsertLedger.WasReplaced(batch.Elements.ElementAtOrDefault(row.Index)?.BimElementId),
                        true
                    ),
                extras
            );

            // With no tally there is nothing to refresh, and only the created targets are
            // considered.
            IReadOnlyCollection<long> refreshIds =
                AgentWriteScope.Tally?.RefreshIds(targets.Select(t => t.Item1).ToHashSet())
                ?? Array.Empty<long>();

            // This check comes before the lock test, so an empty batch logs a zero refresh instead
            // of a writes_locked skip.
            if (targets.Count == 0 && refreshIds.Count == 0)
            {
                AgentHashRefresh.Log(0);
                return 0;
            }

            if (WriteGate.WritesLocked(WriteGate.Current(), agentCaller))
            {
                AgentHashRefresh.LogSkipped("writes_locked");
                return 0;
            }

            var sw = Stopwatch.StartNew();
            using var transaction = new Transaction(doc, "Dralelor: Agent Provenance");
            var failureOptions = transaction.GetFailureHandlingOptions();
            // The failure preprocessor is set before Start so it governs this transaction's
            // commit. Clearing after rollback keeps a failed stamp from leaving failures pending.
            failureOptions.SetFailuresPreprocessor(new BatchFailureHandler(null, false));
            failureOptions.SetClearAfterRollback(true);
            transaction.SetFailureHandlingOptions(failureOptions);
            transaction.Start();
            // Regeneration happens before the refresh and hashing, so both read the model after
            // this batch's changes.
            using (Regen.Time("MessageHandler")) doc.Regenerate();

            var refreshedCount = AgentHashRefresh.Apply(doc, refreshIds);

            var stamped = 0;
            foreach (var (id, kind) in targets)
            {
                var element = doc.GetElement(new ElementId(id));
                // An id that no longer resolves is skipped silently and is not counted as stamped.
                if (element is null)
                {
                    continue;
                }

                // Per-element failures are caught inside the loop, so one element that refuses a
                // stamp does not stop the others in the same transaction.
                try
                {
                    AgentProvenance.Stamp(element, kind, batch.RequestId ?? "", AgentStateHash.Of(element));
                    stamped++;
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException stampEx)
                {
                    Trace.TraceWarning(
                        $"[MessageHandler] evt=agent_stamp batch={batch.RequestId} element={id} kind={kind} not stamped: {stampEx.Message}"
                    );
                }
                catch (InvalidOperationException stampEx)
                {
                    Trace.TraceWarning(
                        $"[MessageHandler] evt=agent_stamp batch={batch.RequestId} element={id} kind={kind} not stamped: {stampEx.Message}"
                    );
                }
            }

            var status = transaction.Commit();
            // The stamped tally counted writes inside a transaction that did not commit, so the
            // method reports 0 rather than that tally.
            if (status != TransactionStatus.Committed)
            {
                Trace.TraceWarning(
                    $"[MessageHandler] evt=agent_stamp batch={batch.RequestId} committed=false stamped=0 targets={targets.Count} stampMs={sw.ElapsedMilliseconds}"
                );
                AgentHashRefresh.Log(0);
                return 0;
            }

            Trace.TraceInformation(
                $"[MessageHandler] evt=agent_stamp batch={batch.RequestId} committed=true stamped={stamped} targets={targets.Count} stampMs={sw.ElapsedMilliseconds}"
            );
            AgentHashRefresh.Log(refreshedCount);
            // The readback runs only after a committed stamp, because it reads the stamps as they
            // now sit on the elements.
            AttachDivideMadeReadback(doc, batch, created, extras);
            return stamped;
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException ex)
        {
            Trace.TraceWarning(
                $"[MessageHandler] evt=agent_stamp batch={batch.RequestId} failed: {ex.Message}; the created elements are unstamped and read as USER."
            );
            return 0;
        }
        catch (InvalidOperationException ex)
        {
            Trace.TraceWarning(
                $"[MessageHandler] evt=agent_stamp batch={batch.RequestId} failed: {ex.Message}; the created elements are unstamped and read as USER."
            );
            return 0;
        }
    }

    /// <summary>
    ///     The post-commit stamp readback: division rows whose result carries a Made entry get the persisted-stamp
    ///     counts of their pieces and makers joined in. Best-effort: a failure leaves the rows as they were.
    /// </summary>
    internal static void AttachDivideMadeReadback(
        Document doc,
        BatchCommand batch,
        List<CreatedElement> created,
        IReadOnlyList<(int /* index */, long /* id */, string /* kind */)>? extras
    )
    {
        // Only extras carry division pieces and makers, so with none there is no row to annotate.
        if (extras is null || extras.Count == 0)
        {
            return;
        }

        try
        {
            foreach (var rowGroup in extras
                         .Where(x => x.Item3 is "division_piece" or "division_maker")
                         .GroupBy(x => x.Item1))
            {
                // Extras are grouped by row index. A group whose row has no DivideWallLayerResult
                // with a Made entry is skipped.
                var rowIndex = created.FindIndex(r =>
                    r.Index == rowGroup.Key && r.ActionResult is DivideWallLayerResult { Made: not null });
                if (rowIndex < 0)
                {
                    continue;
                }

                AgentStampReadback readback = new ();
                foreach (var (_, id, kind) in rowGroup)
                {
                    var element = doc.GetElement(new ElementId(id));
                    // A missing element counts as unstamped. The second flag holds only when the
                    // stamp's source unique id is this element's own.
                    var stamp = element is null ? null : AgentProvenance.ReadStamps(element).Stamp;
                    readback.Observe(
                        kind,
                        stamp is not null,
                        stamp.HasValue && element is not null &&
                        stamp.Value.SourceUniqueId == element.UniqueId,
                        stamp is { LastAgentHash.Length: > 0 },
                        stamp is { UserEditedUtc.Length: > 0 }
                    );
                }

                var (built, reconciled, agentEdited, userEdited) = readback.Counts;
                var row = created[rowIndex];
                var made = (DivideWallLayerResult)row.ActionResult!;
                // The records are immutable, so the row is rebuilt three levels deep and written
                // back into the caller's list at the same position.
                created[rowIndex] = row with
                {
                    ActionResult = made with
                    {
                        Made = made.Made! with
                        {
                            Readback = new DivideMadeReadback(built, reconciled, agentEdited, userEdited)
                        }
                    }
                };
            }
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException readbackEx)
        {
            // Groups handled before a failure keep their new readback; the rest keep what they
            // had.
            Trace.TraceWarning(
                $"[MessageHandler] evt=divide_made_readback batch={batch.RequestId} failed, the rows keep zero stamp counts: {readbackEx.Message}");
        }
        catch (InvalidOperationException readbackEx)
        {
            Trace.TraceWarning(
                $"[MessageHandler] evt=divide_made_readback batch={batch.RequestId} failed, the rows keep zero stamp counts: {readbackEx.Message}");
        }
    }

    /// <summary>
    ///     Stamps plan provenance (fingerprint and audit entry) onto the created elements in one transaction, then reads
    ///     each created row's family facts and fingerprint back. A stamp that did not land becomes a warning on that row
    ///     rather than failing the batch; the placement is already committed.
    /// </summary>
    [SuppressMessage(
        "Style", "IDE0059:Value assigned is not used in any execution path", Justification = "Analyzer false positive"
    )]
    private static List<CreatedElement> AttachPlacementProvenance(
        Document doc,
        BatchCommand batch,
        List<CreatedElement> created,
        string? auditEntry,
        bool agentCaller
    )
    {
        if (created.Count == 0)
        {
            return created;
        }

        try
        {
            // Pseudo-rows that never create a model element for provenance are excluded from
            // stamping, as are rows carrying a ROOFEASE skip warning and pre-provenance classifier
            // rows. The readback below still walks every row.
            var stamped = created.Where(row => row.Action is not ("anchored_placement_skipped" or
                    "mitered_connection_recorded" or CarryForward.Action or CarryForward.RemovedAction or CarryForward.ClassifierOnlyDesistedAction or
                    AgentWriteReceipt.ConvenienceRoomAutoplanAction)
                                               && row.Warnings?.Any(w => w.StartsWith("ROOFEASE_SKIP_WARN:", StringComparison.Ordinal)) != true
                                               && !BatchActionClassifier.PreProvenanceClassifierRow(row.Action))
                .ToList();
            // When writes are locked, stamping is skipped but the readback still runs. A row that
            // sent a fingerprint then gets the "did not land" warning.
            if (stamped.Count > 0 && !WriteGate.WritesLocked(WriteGate.Current(), agentCaller))
            {
                // The scope is held until the end of this block, so it covers the commit.
                using var stampScope = AgentWriteScope.Enter();
                using var transaction = new Transaction(doc, "Dralelor: Plan Provenance");
                var options = transaction.GetFailureHandlingOptions();
                options.SetFailuresPreprocessor(new BatchFailureHandler(null, false));
                options.SetClearAfterRollback(true);
                transaction.SetFailureHandlingOptions(options);
                transaction.Start();
                long prepMark;
                using (Profile.Span("provenance.stamp"))
                {
                    foreach (var row in stamped)
                    {
                        var element = BatchActionClassifier.RowElement(doc, row);
                        if (element is null)
                        {
                            continue;
                        }

                        PlacementReport.Stamp(element, row.PlanFingerprint, auditEntry);
                    }
                }

                long failuresTicks = Profile.TicksOf("failures.preprocess");
                long handlerTicks = Profile.CommitHandlerTicks();
                // The profile readings are taken just before Commit, so the recorded commit span
                // covers the failure preprocessing it triggers. A zero mark skips the timing
                // records.
                prepMark = Profile.Mark();
                var stampCommit = transaction.Commit();
                if (prepMark != 0)
                {
                    var commitEnd = BatchTiming.Now();
                    Profile.Commit("provenance", prepMark, commitEnd, failuresTicks);
                    Profile.CommitHandlers("provenance", prepMark, commitEnd, failuresTicks, handlerTicks);
                }

                // A rolled-back stamp is only logged here. The readback below turns it into
                // per-row warnings.
                if (stampCommit != TransactionStatus.Committed)
                {
                    Trace.TraceWarning(
                        $"[MessageHandler] Plan-provenance stamping rolled back for batch {batch.RequestId}; the created elements are unaffected but carry no fingerprint, and the reply reports that honestly.");
                }
            }

            using var readbackSpan = Profile.Span("provenance.readback");
            List<CreatedElement> annotated = new (created.Count);
            foreach (var row in created)
            {
                var element = BatchActionClassifier.RowElement(doc, row);
                if (element is null)
                {
                    annotated.Add(row); // the anchored parked row never made a model element
                    continue;
                }

                var facts = PlacementReport.Describe(doc, element);
                var fingerprint = PlacementReport.ReadFingerprint(element);
                // The row's fingerprint is replaced by what was read from the element, so the
                // reply carries null when the stamp did not land.
                var fingerprintSent = !string.IsNullOrEmpty(row.PlanFingerprint);
                var warnings = row.Warnings;
                if (fingerprintSent && fingerprint is null)
                {
                    warnings = ProvenanceGap.With(
                        warnings,
                        "planFingerprint was sent but did not land on the element — it carries no provenance stamp and cannot be traced back to its plan."
                    );
                }

                // The audit-entry check applies only to rows that sent a fingerprint, since
                // unfingerprinted rows were never meant to be traced.
                if (fingerprintSent && auditEntry is not null && PlacementReport.ReadAuditEntry(element) != auditEntry)
                {
                    warnings = ProvenanceGap.With(
                        warnings,
                        "auditEntry was not stamped on the element — the write is applied and audited, but the model cannot be joined to its audit-chain line from the element."
                    );
                }

                annotated.Add(row with
                {
                    FamilyName = facts.FamilyName,
                    FamilySource = facts.FamilySource,
                    PlanFingerprint = fingerprint,
                    Warnings = warnings
                });
            }

            return annotated;
        }
        catch (Exception ex)
        {
            Trace.TraceError(
                $"[MessageHandler] Placement-provenance pass failed for batch {batch.RequestId}: {ex.Message}. The batch's elements are unaffected; every row names the gap.");
            // Any failure here marks every row with the gap instead of failing a batch whose
            // placement has already committed.
            return ProvenanceGap.MarkAll(created, ex.Message);
        }
    }

    /// <summary>
    ///     The one apply reply builder. Empty rows, failures, families and ids omit their members rather than carrying
    ///     empty arrays.
    /// </summary>
    internal static ResultResponse BuildResultResponse(
        string requestId,
        string status,
        ResultSummary summary,
        IReadOnlyList<FailureDetail>? failures,
        IReadOnlyList<CreatedElement>? created,
        IEnumerable<string> staleIds,
        IReadOnlyList<string>? loadedFamilies = null,
        BatchAudit? audit = null,
        AnsweredFrom? answeredFrom = null,
        bool? modelChanged = null,
        IReadOnlyList<long>? replaced = null,
        IReadOnlyList<long>? replacedLayer = null,
        string? applyId = null,
        BatchChunk? chunk = null,
        string? stoppedBy = null,
        int? notAttempted = null
    )
    {
        // A wall batch that replaced prior members says so on the wire, because deleting and re-placing reads as a
        // removal to a diff and Revit member edits do not survive.
        if (replaced is { Count: > 0 } && audit is not null)
        {
            audit = audit with
            {
                ReplacedCount = replaced.Count
            };
        }

        // Only layer ids that are also among the replaced ids count. With replaced [5, 7] and
        // replacedLayer [7, 9], the count is 1, which is not 2, so the framing-member note is
        // used.
        var replacedLayerCount = replaced is { Count: > 0 } && replacedLayer is { Count: > 0 }
            ? replacedLayer.Intersect(replaced).Count()
            : 0;
        if (replacedLayerCount > 0 && audit is not null)
        {
            audit = audit with
            {
                ReplacedLayerCount = replacedLayerCount
            };
        }

        return new ResultResponse(
            requestId,
            "result",
            status,
            modelChanged,
            summary,
            failures is { Count: > 0 } ? failures.ToList() : null,
            created is { Count: > 0 } ? created.ToList() : null,
            staleIds.ToList(),
            loadedFamilies is { Count: > 0 } ? loadedFamilies.ToList() : null,
            audit,
            AnsweredFrom: answeredFrom,
            Replaced: replaced is { Count: > 0 } ? replaced.OrderBy(id => id).ToList() : null,
            ReplacedNote: replaced is { Count: > 0 }
                ? replacedLayerCount == replaced.Count
                    ? "Insulation batts left by an earlier plan were deleted and placed again from this plan, so any edits made to them in Revit are lost. No framing member was touched. One Undo restores them as they were."
                    : "The listed framing members were deleted and placed again from the plan, so any edits made to them in Revit are lost. One Undo restores them as they were."
                : null,
            ApplyId: applyId,
            Chunk: chunk,
            PartsVisibilityNote: created is not null && created.Any(r => r.Action == "divide_wall_layer")
                ? "Parts show only in views whose Parts Visibility is set to Show Parts. This apply changed no view's setting."
                : null,
            StoppedBy: stoppedBy,
            NotAttempted: notAttempted
        );
    }

    /// <summary>
    ///     The per-document chunk ledger key: the sanitized path, with an unsaved-document fallback.
    /// </summary>
    internal static string? ChunkDocIdentity(Document doc) => ChunkDocIdentity(doc.PathName, doc);

    /// <summary>
    ///     The chunk ledger's document identity: the shared path key, or for a document that has never been saved, a
    ///     token derived from the live document.
    /// </summary>
    internal static string? ChunkDocIdentity(string? pathName, object? liveDocument) =>
        DocumentKey.For(pathName) ?? UnsavedDocumentTokens.For(liveDocument);

    /// <summary>
    ///     This call's chunk hosts — see <see cref="BatchChunkPlan.Merge" />. Merged from every prior apply named; only
    ///     hosts that still resolve to a wall in the document are kept.
    /// </summary>
    internal static Dictionary<int, long> ResolveChunkHosts(
        Document doc,
        IReadOnlyList<string> priorApplyIds,
        IEnumerable<(int, int)> outside,
        ApplyMapStore store
    )
    {
        // Both the path key and the unsaved-document token may be null. The store lookup then
        // receives a null identity.
        var identity = ChunkDocIdentity(doc);
        // Prior applies the store does not return are dropped before merging.
        var priors = priorApplyIds
                     .Select(id => store.TryGet(id, identity))
                     .OfType<IReadOnlyDictionary<int, long>>();
        var merged = BatchChunkPlan.Merge(priors);

        Dictionary<int, long> resolved = new ();
        // Each host index is checked once. A merged id that no longer resolves, or now resolves to
        // something other than a wall, is left out, so the caller sees that host as unresolved.
        foreach (var host in outside.Select(o => o.Item2).Distinct())
        {
            if (merged.TryGetValue(host, out var hostId) && doc.GetElement(new ElementId(hostId)) is Wall)
            {
                resolved[host] = hostId;
            }
        }

        return resolved;
    }
}
