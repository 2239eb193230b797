/*
 * Handles the plugin's query and read requests that arrive over the local pipe. Each handler
 * checks or parses its JSON arguments on the calling thread and answers with an error or refusal
 * before any Revit work if they are wrong. Otherwise it passes a lambda to Marshal, which supplies
 * the UIApplication; the lambda resolves the target document through DocTargeting.ResolveDoc and
 * wraps the service result with Ok under a named key. Parse failures from several Plan types come
 * back as ArgumentException and are turned into PlainReadError envelopes. search_family_catalog
 * marshals only to read the library paths, then runs its walk on the thread pool. The StringList
 * and LongList helpers turn JSON arrays into lists for the handlers.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Dralelor.RevitPlugin.Logging;
using Dralelor.RevitPlugin.Revit;
using Dralelor.RevitPlugin.Support;
using Dralelor.RevitPlugin.WebSocket;
using System.Diagnostics;

namespace Dralelor.RevitPlugin.LocalPipe
{
    internal static partial class PipeDispatcher
    {
        private static async Task<string> HandleReadConnectorsAsync(JsonNode node, string requestId)
        {
            var parsed = ReadConnectorsPlan.Parse(node);
            // The property pattern binds flexFailure only when Failure is non-null, so a plan with
            // no failure falls through to the marshalled read with parsed.Ids.
            if (parsed.Failure is { } flexFailure)
                return RefusalJson(FamilyDoorPlan.ArgumentShape(requestId, "read_connectors", flexFailure));

            return await Marshal(app => Ok(requestId, "connectors",
                ReadConnectorsService.Read(DocTargeting.ResolveDoc(app, node), parsed.Ids)));
        }

        private static async Task<string> HandleReadInstanceParamsAsync(JsonNode node, string requestId)
        {
            // GetValue<long> is reached only when the key is present; a present but non-numeric
            // elementId throws out of the handler instead of producing the error below, which only
            // an absent or JSON-null id reaches.
            long? elementId = node["elementId"]?.GetValue<long>();
            if (elementId is null)
                return Error(requestId, "read_instance_params requires 'elementId'.");

            return await Marshal(app => Ok(requestId, "instance",
                PlacementService.ReadInstanceParams(DocTargeting.ResolveDoc(app, node), elementId.Value)));
        }
        private static async Task<string> HandleQueryBySyncIdAsync(JsonNode node, string requestId)
        {
            // StringList drops blank entries, so an array holding only blanks becomes an empty
            // list, passes this check, and reaches QueryBySyncId as an empty query.
            var syncIds = StringList(node["syncIds"]);
            if (syncIds is null)
                return Error(requestId, "query_by_sync_id requires 'syncIds' (an array of strings).");
            return await Marshal(app => Ok(requestId, "elements", ModelQueryService.QueryBySyncId(DocTargeting.ResolveDoc(app, node), syncIds)));
        }

        private static async Task<string> HandleQueryMaterialsAsync(JsonNode node, string requestId)
        {
            // No argument is required; an absent or non-string filter is handed to GetMaterials as
            // whatever FlexString returns.
            return await Marshal(app => Ok(requestId, "materials", MaterialService.GetMaterials(DocTargeting.ResolveDoc(app, node), FlexString(node["filter"]))));
        }

        private static async Task<string> HandleQueryWallGeometryAsync(JsonNode node, string requestId)
        {
            // This request names its id 'wallElementId', not 'elementId' like the neighbouring
            // handlers.
            long? wallId = node["wallElementId"]?.GetValue<long>();
            if (wallId is null)
                return Error(requestId, "query_wall_geometry requires 'wallElementId'.");
            return await Marshal(app => Ok(requestId, "geometry", WallAnalyzer.Analyze(DocTargeting.ResolveDoc(app, node), wallId.Value)));
        }

        private static async Task<string> HandleReadWallAssemblyAsync(JsonNode node, string requestId)
        {
            long? elementId = node["elementId"]?.GetValue<long>();
            if (elementId is null)
                return Error(requestId, "read_wall_assembly requires 'elementId'.");
            // The reader also receives app.Application alongside the resolved document.
            return await Marshal(app => Ok(requestId, "assembly",
                WallAssemblyReader.Read(DocTargeting.ResolveDoc(app, node), app.Application, elementId.Value)));
        }

        private static async Task<string> HandleReadWallsAsync(JsonNode node, string requestId)
        {
            // A null result means the arguments were refused; the two out values then carry the
            // error constraint and detail passed to Error.
            var args = WallPagePlan.ParseArgs(node, out var refusedConstraint, out var refusedDetail);
            if (args is null)
                return Error(requestId, refusedConstraint, refusedDetail);
            // A null levelIds skips the level check below, and the page is read without a level
            // list.
            var (levelIds, after, measureAll) = args;
            return await Marshal(app =>
            {
                var doc = DocTargeting.ResolveDoc(app, node);
                // An id that is not a level is the caller's mistake, and passing it silently would report the model as free of walls.
                if (levelIds is not null)
                {
                    // The level check needs the resolved document, so it runs inside the
                    // marshalled lambda rather than with the argument parsing.
                    var missing = ReadWallsService.MissingLevels(doc, levelIds);
                    if (missing is { Count: > 0 })
                        return Error(requestId,
                            "read_walls levelIds " + string.Join(", ", missing) + " are not levels of this document.",
                            "level_not_found");
                }
                // Page builds the whole response string itself from requestId and JsonOpts instead
                // of going through Ok.
                return ReadWallsService.Page(doc, app.Application, requestId, levelIds, after, measureAll, JsonOpts);
            });
        }

        private static async Task<string> HandleReadChangesAsync(JsonNode node, string requestId)
        {
            if (node["sinceVersion"] is not JsonValue sinceNode || !sinceNode.TryGetValue<long>(out var since))
                // A string "3" refuses too — the version is what read_walls returned, a number in JSON.
                return Error(requestId, "read_changes requires 'sinceVersion', a version read_walls or read_changes answered.", "argument_shape");
            return await Marshal(app =>
            {
                var changes = ReadWallsService.Changes(DocTargeting.ResolveDoc(app, node), since);
                // The version is pulled out of the changes and removed from them, so it is passed
                // to Ok once as the "version" value and the remaining entries follow as a separate
                // argument.
                var meta = (object)changes["version"]!;
                changes.Remove("version");
                return Ok(requestId, "version", meta, changes);
            });
        }

        private static async Task<string> HandleReadHostFramingAsync(JsonNode node, string requestId)
        {
            // The batched read and the single-host read share one marshalled body (ReadHostFramingsAsync) — a batch is N single reads
            // on one UI-thread hop.
            var parsed = HostFramingsPlan.Parse(node, requestId);
            // A non-null plan with a refusal answers with it; a non-null plan without one is the
            // batch form; a null plan means no batch arguments were given and the single-host form
            // below applies.
            if (parsed is { Refusal: { } batchRefusal })
                return RefusalJson(batchRefusal);
            if (parsed is not null)
                return await ReadHostFramingsAsync(node, requestId, parsed.HostIds);

            // TryGetValue keeps a non-numeric hostId on this error path instead of throwing.
            if (node["hostId"] is not JsonValue hostNode || !hostNode.TryGetValue<long>(out var hostId))
                return Error(requestId, "read_host_framing requires 'hostId', the Revit element id of the host wall.");
            return await Marshal(app =>
            {
                var doc = DocTargeting.ResolveDoc(app, node);
                try
                {
                    // Catching BatchElementException lets its Code travel as the error code, the
                    // same pair the batch path stores per slot.
                    return Ok(requestId, "hostFraming", HostFramingReader.Read(doc, hostId));
                }
                catch (BatchElementException ex)
                {
                    return Error(requestId, ex.Message, ex.Code);
                }
            });
        }

        /// <summary>
        /// One marshalled pass over <c>hostIds</c> — N single reads on a single UI-thread hop, because the per-call switches are what
        /// the batch exists to avoid. Each per-host failure is recorded on its own slot with the same shape the thrown refusal already
        /// travels in on the single read; a throw out of this would fail the whole batch and erase the hosts that read fine.
        /// </summary>
        private static async Task<string> ReadHostFramingsAsync(JsonNode node, string requestId, IReadOnlyList<long> hostIds)
        {
            return await Marshal(app =>
            {
                var doc = DocTargeting.ResolveDoc(app, node);
                // Start of the whole-batch timer, logged after the loop; each host also gets its
                // own timer.
                var sw = Stopwatch.GetTimestamp();
                var outcomes = new List<HostFramingsPlan.Outcome>(hostIds.Count);
                // deferred stays null until a host reads fine, and ??= keeps the first successful
                // host's flag. Example: hosts [10, 11], host 10 throws and host 11 reports
                // wasDeferred true, so deferred becomes true; if every host fails it stays null
                // and the log gets false.
                bool? deferred = null;
                foreach (var hostId in hostIds)
                {
                    // The per-host elapsed time is recorded on every outcome, failed or not.
                    var hostSw = Stopwatch.GetTimestamp();
                    try
                    {
                        var framing = HostFramingReader.Read(doc, hostId, out var wasDeferred);
                        deferred ??= wasDeferred;
                        outcomes.Add(new(hostId, framing, null, null, Stopwatch.GetElapsedTime(hostSw).TotalMilliseconds));
                    }
                    catch (BatchElementException ex)
                    {
                        // The catch after this one excludes OperationCanceledException, so a
                        // cancellation still leaves the loop and fails the whole pass.
                        outcomes.Add(new(hostId, null, ex.Code, ex.Message, Stopwatch.GetElapsedTime(hostSw).TotalMilliseconds));
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // Any other per-host throw fails only this host, never the whole batch.
                        outcomes.Add(new(hostId, null, "wall_read_failed", ex.GetType().Name + ": " + ex.Message,
                            Stopwatch.GetElapsedTime(hostSw).TotalMilliseconds));
                    }
                }

                // Logged once per batch after all hosts are tried, from the same outcomes list the
                // answer is built from.
                PluginLogger.LogEvent("host_framings_read",
                    HostFramingsPlan.LogFields(requestId, outcomes, deferred == true, Stopwatch.GetElapsedTime(sw).TotalMilliseconds),
                    null, false, true, false);

                // Failed hosts stay in the answer as rows carrying their code and message, so the
                // response succeeds even when every host failed.
                return Ok(requestId, "hostFramings", HostFramingsPlan.Rows(outcomes));
            });
        }

        private static async Task<string> HandleListByStampAsync(JsonNode node, string requestId)
        {
            // Parsing happens on the calling thread; unlike the neighbouring handlers there is no
            // ArgumentException catch around it.
            var request = ListByStampPlan.Parse(node);
            return await Marshal(app => Ok(requestId, "stampList", ListByStampReader.Read(DocTargeting.ResolveDoc(app, node), request)));
        }

        private static async Task<string> HandleReconcileElementsAsync(JsonNode node, string requestId)
        {
            ReconcileElementsPlan.Request request;
            try
            {
                // A badly shaped request surfaces as ArgumentException and is answered as a plain
                // error without marshalling.
                request = ReconcileElementsPlan.Parse(node);
            }
            catch (ArgumentException argument)
            {
                return PlainReadError(requestId, argument.Message);
            }
            return await Marshal(app =>
            {
                var doc = DocTargeting.ResolveDoc(app, node);
                // The origin is read before Rejection is checked, so it is computed even for a
                // request that is then rejected.
                var origin = SharedParameterHelper.OriginComparand(doc);
                // A non-null Rejection short-circuits the reader, and it is sent as a successful
                // "reconcileList" answer, not an error envelope.
                return Ok(requestId, "reconcileList", ReconcileElementsPlan.Rejection(request) ?? ReconcileElementsReader.Read(doc, request, origin));
            });
        }

        private static async Task<string> HandleListSchedulesAsync(JsonNode node, string requestId)
        {
            ListSchedulesPlan.Request request;
            try { request = ListSchedulesPlan.Parse(node); }
            catch (ArgumentException argument) { return PlainReadError(requestId, argument.Message); }
            // Same pattern as list_global_parameters and get_element_overrides: parse errors
            // become plain errors, then one marshalled read.
            return await Marshal(app => Ok(requestId, "scheduleList", ListSchedulesReader.Read(DocTargeting.ResolveDoc(app, node), request)));
        }

        private static async Task<string> HandleListGlobalParametersAsync(JsonNode node, string requestId)
        {
            GlobalParametersPlan.Request request;
            try { request = GlobalParametersPlan.Parse(node); }
            catch (ArgumentException argument) { return PlainReadError(requestId, argument.Message); }
            return await Marshal(app => Ok(requestId, "globalParameters", GlobalParametersReader.Read(DocTargeting.ResolveDoc(app, node), request)));
        }

        private static async Task<string> HandleGetElementOverridesAsync(JsonNode node, string requestId)
        {
            ElementOverridesPlan.Request request;
            try { request = ElementOverridesPlan.Parse(node); }
            catch (ArgumentException argument) { return PlainReadError(requestId, argument.Message); }
            return await Marshal(app =>
            {
                var doc = DocTargeting.ResolveDoc(app, node);
                // The error below shows the view comes from viewId or viewName when given,
                // otherwise the active view; null means none of these resolved.
                var view = ResolveTargetView(doc, node);
                if (view is null)
                    return PlainReadError(requestId, "get_element_overrides: no viewId/viewName and no active view.");
                // Views that cannot take element overrides are refused with a plain error rather
                // than read.
                if (!SupportsElementOverrides(view))
                    return PlainReadError(requestId, $"View '{view.Name}' doesn't support element colour overrides (it is a template, sheet, or schedule).");
                return Ok(requestId, "elementOverrides", ElementOverridesReader.Read(doc, view, request));
            });
        }

        /// <summary>
        /// Builds the error envelope directly, always with modelChanged false, for parse and view
        /// failures; other failures go through Error or RefusalJson.
        /// </summary>
        private static string PlainReadError(string requestId, string message) =>
            JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["type"] = "error_response", ["requestId"] = requestId,
                ["message"] = message, ["modelChanged"] = false,
            }, JsonOpts);

        private static async Task<string> HandlePreflightUpdateTargetsAsync(JsonNode node, string requestId)
        {
            // Connection state is captured before marshalling; a missing organisation or project
            // becomes an empty string.
            var client = PluginWebSocketClient.Instance;
            var orgId = client.ConnectedOrganizationId ?? "";
            var projectId = client.CurrentProjectId ?? "";
            return await Marshal(app =>
            {
                var document = app.ActiveUIDocument?.Document;
                // The checks run in a fixed order: a moved target document, then missing pairing,
                // then no active document, then a refused origin. Example: an empty orgId refuses
                // with NoActiveProjectPairing even when a document is open. The document check
                // runs only when the caller sent a documentKey.
                if (FlexString(node["targetDocument"]?["documentKey"]) is { } targetKey
                    && DocumentTargetCheck.Check(app, document, targetKey) is { } moved)
                {
                    Trace.TraceWarning($"[PipeDispatcher] preflight_update_targets {requestId} refused: {DocumentTargetPlan.Message(moved)}");
                    return RefusalJson(FamilyDoorPlan.DocumentChanged(requestId, moved));
                }
                if (!PreflightPlan.HasOrigin(orgId))
                    return RefusalJson(FamilyDoorPlan.NoActiveProjectPairing(requestId));
                if (document is null)
                    return PlainReadError(requestId, "preflight_update_targets: no document is active.");

                // The origin comes from the active document, not from DocTargeting, matching the
                // document the key check used.
                var origin = SharedParameterHelper.OriginFor(document);
                if (origin.Refused)
                    return RefusalJson(FamilyDoorPlan.OriginRefused(requestId, origin));

                // The answering document is recorded before the items are parsed, so it is
                // recorded even when parsing then fails.
                AnsweringDocument.Record(document);

                List<PreflightPlan.Item> items;
                // Items are parsed only after every document and pairing check passes, so a
                // malformed list is reported after those refusals.
                try { items = PreflightPlan.Parse(node); }
                catch (ArgumentException argument) { return PlainReadError(requestId, argument.Message); }
                return Ok(requestId, "updatePreflight", PreflightReader.Read(document, items, orgId, projectId));
            });
        }

        private static async Task<string> HandleExtractWallsNearAsync(JsonNode node, string requestId)
        {
            // LongList keeps an empty array as an empty list, so an empty selection passes here,
            // unlike elements_near.
            var selected = LongList(node["selectedWallIds"]);
            if (selected is null)
                return Error(requestId,
                    "extract_walls_near requires 'selectedWallIds' (an array of element ids). It reads the ids you pass, not the current Revit selection.");
            // A missing radius defaults to one foot; a present non-numeric one throws rather than
            // defaulting.
            double radiusFt = node["radiusFt"]?.GetValue<double>() ?? 1.0;
            return await Marshal(app => Ok(requestId, "walls",
                WallSpatialQuery.FindWallsNear(DocTargeting.ResolveDoc(app, node), selected, radiusFt)));
        }

        private static async Task<string> HandleElementsNearAsync(JsonNode node, string requestId)
        {
            var ids = LongList(node["elementIds"]);
            // Both a missing array and an empty one are refused, since there is nothing to search
            // around.
            if (ids is null || ids.Count == 0)
                return Error(requestId, "elements_near requires 'elementIds' (a non-empty array of element ids).");

            var radius = node["radius"] as JsonObject;
            // radius must be an object with a value and a non-empty unit string; a bare number
            // fails the 'as JsonObject' cast and lands here.
            if (radius?["value"] is null || string.IsNullOrEmpty(radius["unit"]?.GetValue<string>()))
                return Error(requestId, "elements_near requires 'radius' as {value, unit}.");
            double value;
            // A value such as "abc" or an object throws one of these two exceptions and is turned
            // into an argument error.
            try { value = radius["value"]!.GetValue<double>(); }
            catch (Exception exception) when (exception is FormatException or InvalidOperationException)
            { return Error(requestId, "elements_near: 'radius.value' must be a number."); }

            var categoryNames = StringList(node["categories"]);
            // Offset and Limit receive null when the fields are absent.
            var offset = ElementsNearPlan.Offset(node["offset"]?.GetValue<int>());
            var limit = ElementsNearPlan.Limit(node["limit"]?.GetValue<int>());

            return await Marshal(app =>
            {
                var doc = DocTargeting.ResolveDoc(app, node);
                // The unit conversion runs inside the marshalled lambda; Near receives both the
                // original value and unit and the converted feet.
                double radiusFeet = ElementsNearService.RadiusFeet(value, radius["unit"]!.GetValue<string>());
                // Categories are resolved only when at least one name was given; otherwise null
                // goes to Near.
                var categories = categoryNames is { Count: > 0 } ? ElementsNearService.ResolveCategories(categoryNames) : null;
                return Ok(requestId, "near", ElementsNearService.Near(doc, ids, value, radius["unit"]!.GetValue<string>(), radiusFeet, categories, offset, limit));
            });
        }

        /// <summary>
        /// Returns the library paths as (root, owner) pairs, or an empty list when Revit throws its
        /// InvalidOperationException, so the catalog search proceeds with no configured roots.
        /// </summary>
        private static List<(string Root, string Owner)> LibraryRoots(UIApplication app)
        {
            try
            {
                // Each dictionary entry's key becomes Root and its value Owner.
                return app.Application.GetLibraryPaths()
                    .Select(kv => (kv.Key, kv.Value)).ToList();
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException)
            {
                return new List<(string, string)>();
            }
        }

        private static async Task<string> HandleSearchFamilyCatalogAsync(JsonNode node, string requestId)
        {
            List<(int Start, string Canonical)> starts;

            // Explicit 'roots' must be a non-empty array when present: an empty one would silently fall back to the configured set.
            List<string>? roots = null;
            // A 'roots' that is present but not an array is ignored and roots stays null, meaning
            // the configured set is searched.
            if (node["roots"] is JsonArray rootsArray)
            {
                // StringList drops blank entries, so ["", " "] becomes empty here and is refused
                // like [].
                roots = StringList(rootsArray) ?? new List<string>();
                if (roots.Count == 0)
                    return RefusalJson(FamilyDoorPlan.ArgumentNotAllowedFor(requestId, "search_family_catalog", "roots", "empty"));
            }

            var query = FlexString(node["query"]);
            var category = FlexString(node["category"]);
            // hasTypeCatalog is null unless it is a JSON boolean, so a string "true" is treated as
            // absent.
            var hasCatalog = node["hasTypeCatalog"] is JsonValue catalogNode && catalogNode.TryGetValue<bool>(out var catalogFlag)
                ? catalogFlag : (bool?)null;
            var limit = node["limit"]?.GetValue<int>();

            // Only the library paths are read on the UI thread; the walk itself runs off it, so a large tree
            // does not stall a live model for its whole read.
            var libs = new List<(string Root, string Owner)>();
            // The lambda returns an empty string only to satisfy Marshal's string result; the real
            // output is the libs list written through the closure.
            await Marshal(app => { libs = LibraryRoots(app); return ""; });
            try
            {
                // ResolveRoots throws OutsideLibraryException when a caller root is outside the
                // library paths, answered with a refusal naming that path.
                starts = FamilyCatalogService.ResolveRoots(libs, roots);
            }
            catch (FamilyCatalogService.OutsideLibraryException outside)
            {
                return RefusalJson(FamilyDoorPlan.PathNotManagedOutsideLibrary(requestId, outside.CallerPath, "search_family_catalog"));
            }

            // The search uses the captured libs and starts rather than the UIApplication, which is
            // what lets it run on a pool thread.
            var (results, summary) = await Task.Run(() =>
                FamilyCatalogService.Search(libs, starts, query, category, hasCatalog, limit));

            // The summary is passed to Ok after the results as a separate argument.
            return Ok(requestId, "results", results, summary);
        }

        private static async Task<string> HandleListTypesAsync(JsonNode node, string requestId)
        {
            var category = FlexString(node["category"]);
            // Unused types are included and parameter values left out unless the caller says
            // otherwise.
            var includeUnused = node["includeUnused"]?.GetValue<bool>() ?? true;
            var includeValues = node["includeParameterValues"]?.GetValue<bool>() ?? false;
            var limit = node["limit"]?.GetValue<int>();
            var offset = node["offset"]?.GetValue<int>();
            // All arguments are copied onto a ListTypesScope built inside the marshalled lambda,
            // and Run does the work with the UIApplication; category! only silences the nullable
            // warning, so an absent category is passed on as null.
            return await Marshal(app => new ListTypesScope
            {
                node = node, requestId = requestId, category = category!, includeUnused = includeUnused,
                includeValues = includeValues, limit = limit, offset = offset,
            }.Run(app));
        }

        private static List<string>? StringList(JsonNode? node)
        {
            // null = the field is absent or not an array.
            if (node is not JsonArray array) return null;
            // Each item goes through FlexString and only non-blank text is kept. Example:
            // ["Walls", " ", null] yields ["Walls"].
            var result = new List<string>(array.Count);
            foreach (var item in array)
            {
                var text = FlexString(item);
                if (!string.IsNullOrWhiteSpace(text)) result.Add(text!);
            }
            return result;
        }

        /// <summary>
        /// Parses a JSON array into long values. Silently skips entries
        /// that aren't long-castable.
        /// </summary>
        private static List<long>? LongList(JsonNode? node)
        {
            // null = absent or not an array (see StringList); an empty array stays a
            // legitimate empty request.
            if (node is not JsonArray array) return null;
            // An empty array returns an empty list, not null, so callers can tell an empty request
            // from a missing field.
            var result = new List<long>(array.Count);
            foreach (var item in array)
            {
                // Null entries are skipped, and entries that GetValue<long> rejects are dropped by
                // the catches below. Example: [5, "x", null, 7] yields [5, 7].
                if (item is null) continue;
                try { result.Add(item.GetValue<long>()); }
                catch (FormatException) { /* non-numeric, skip */ }
                catch (InvalidOperationException) { /* wrong type, skip */ }
            }
            return result;
        }
    }
}
