/*
 * Receives JSON requests from local agents over the pipe and turns each into a JSON response,
 * either answered on the calling thread or marshalled onto the Revit API thread. DispatchAsync
 * records the model's commit counter around DispatchCoreAsync, which parses the request, stores
 * its id and action in async-flow slots, applies the agent-off, read-only and pending-confirmation
 * guards in that order, and then routes the action to its handler. Handlers that touch Revit go
 * through Marshal, which reads those async-flow slots on the caller's side and rebinds them on the
 * API thread for the duration of the work. Known refusal exceptions raised anywhere in a handler
 * become structured answers rather than generic errors.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Dralelor.RevitPlugin.Models;
using Dralelor.RevitPlugin.Revit;
using Revit.Async;

namespace Dralelor.RevitPlugin.LocalPipe
{
    /// <summary>
    /// Dispatches local-agent pipe requests into the Revit API.
    ///
    /// Every Revit API call marshals onto the Revit API thread through
    /// Marshal<T>, which binds the request's context around the work.
    /// </summary>
    internal static partial class PipeDispatcher
    {
        /// <summary>
        /// Count of Marshal calls currently waiting on or running API-thread work. It is
        /// incremented and decremented with Interlocked and read with Volatile.Read by the probe,
        /// so it never drifts from unbalanced updates.
        /// </summary>
        private static int _inFlight;

        /// <summary>
        /// Runs work on the Revit API thread with the request's connection, relay, document,
        /// announcement and action bindings in place, and returns its result. For string results
        /// the wait is bounded and a timeout becomes a revit_not_ready error; any other T waits
        /// without a bound.
        /// </summary>
        private static async System.Threading.Tasks.Task<T> Marshal<T>(Func<UIApplication, T> work)
        {
            // Read the async-flow values HERE, before RunAsync hops to the
            // Revit API thread; they are bound on the API thread below.
            var connId = PipeConnections.Current.Value;
            // Each async-flow read happens on the caller's side because the lambda below runs on a
            // different thread, where these flow values would not be the request's own.
            var relayCaller = PipeConnections.CurrentRelayCaller.Value;
            var relayIdentity = PipeConnections.CurrentRelayIdentity.Value;
            var answering = AnsweringDocument.Current.Value;
            var announce = ConfirmAnnouncement.Current.Value;
            // The originating request's requestId: a not-ready error
            // answers with it.
            string pendingRequestId = CurrentRequestId.Value ?? "";
            // THIS dispatch's action, pushed to the API thread for
            // PendingConfirmation below.
            var dispatchedAction = CurrentAction.Value;

            // Counted before the marshal is queued and released in the outer finally, so a request
            // that is still waiting for the API thread shows up as in flight to the probe.
            Interlocked.Increment(ref _inFlight);
            try
            {
                // The marshalled work: on the API thread it starts only if
                // tryStart allows it, and binds the request's context around
                // the work.
                Func<Func<bool>, System.Threading.Tasks.Task<T>> marshalled = tryStart =>
                    RevitTask.RunAsync<T>(app =>
                    {
                        // When tryStart declines, nothing is bound and the work never runs. The
                        // lambda returns default(T), null for a string, and no bindings are left
                        // behind.
                        if (!tryStart()) return default;
                        // Own window handle, refreshed on every marshal so a
                        // stale handle is never reused.
                        WriteGate.MainWindowHandle = app.MainWindowHandle;
                        // The attribution anchor for the request, captured
                        // where the client is at hand.
                        WriteGate.BeginRequest(connId, relayCaller, relayIdentity);
                        // ...and the file-binding identity, same API-thread
                        // rule.
                        AnsweringDocument.BindOnApiThread(answering);
                        // ...and the idle-wait recorder, same rule.
                        ConfirmAnnouncement.BindOnApiThread(announce);
                        // ...and the dispatch's action, same rule.
                        PendingConfirmation.BindOnApiThread(dispatchedAction);
                        // Two nested finally blocks, so EndRequest always runs before the three
                        // unbindings, and the unbindings still run if EndRequest itself throws.
                        try
                        {
                            try
                            {
                                // Runs the handler's own Revit work while every binding above is
                                // in place. It is the only point where work is invoked.
                                return work(app);
                            }
                            finally
                            {
                                // Closes the attribution that BeginRequest opened, whether the
                                // work returned or threw.
                                WriteGate.EndRequest();
                            }
                        }
                        finally
                        {
                            // Clearing to null keeps a later marshal, or any other code on the API
                            // thread, from seeing this request's document, announcement or action.
                            AnsweringDocument.BindOnApiThread(null);
                            ConfirmAnnouncement.BindOnApiThread(null);
                            PendingConfirmation.BindOnApiThread(null);
                        }
                    });
                // String results get the bounded wait (answering
                // revit_not_ready when it runs out); everything else keeps
                // Marshal's unbounded behavior.
                var bound = typeof(T) == typeof(string) ? NotReadyDeadline.DefaultDeadline : (TimeSpan?)null;
                // The timeout fallback casts through object. That compiles for any T, but at run
                // time it only succeeds when T is string, which is the only case the bound is set
                // for.
                return await NotReadyDeadline.RunAsync(
                    marshalled,
                    bound,
                    waitedMs => (T)(object)Error(
                        pendingRequestId, NotReadyDeadline.Message(waitedMs), "revit_not_ready"));
            }
            finally { Interlocked.Decrement(ref _inFlight); }
        }

        /// <summary>
        /// Dispatches one request and annotates the response with the
        /// commit counter before and after it (ModelChange.Annotate).
        /// </summary>
        public static async System.Threading.Tasks.Task<string> DispatchAsync(string requestJson)
        {
            // The counter is read before dispatch and again after it. For example, 5 before and 7
            // after are passed to Annotate as the pair 5, 7.
            var commitsBefore = ModelChange.Commits;
            // An async method cannot take ref or out parameters, so the action parsed inside
            // DispatchCoreAsync comes back through this box. It stays empty if parsing fails
            // before the action is read.
            var actionSeen = new StrongBox<string>("");
            var response = await DispatchCoreAsync(requestJson, actionSeen);
            // Annotation happens once, after every outcome of DispatchCoreAsync, including
            // refusals and caught exceptions, since the core always returns a string.
            return ModelChange.Annotate(
                response,
                actionSeen.Value,
                commitsBefore,
                ModelChange.Commits,
                ModelChange.EmitOnWire);
        }

        /// <summary>
        /// Parses one request, sets the async-flow anchors, runs the guards, routes to a handler
        /// and converts handler exceptions into JSON. It always returns a response string and never
        /// throws on its own account.
        /// </summary>
        private static async System.Threading.Tasks.Task<string> DispatchCoreAsync(
            string requestJson, StrongBox<string> actionSeen)
        {
            // Declared outside the try so every catch below can answer with it. If parsing throws
            // first, the catches answer with an empty id.
            string requestId = "";
            try
            {
                // Malformed JSON throws here and lands in the general catch with an empty
                // requestId.
                var node = JsonNode.Parse(requestJson);
                // Parse returns null for the literal JSON null, which is answered as an empty
                // request without an id.
                if (node == null)
                {
                    return Error("", "Empty request");
                }

                // A requestId that is present but not a JSON string makes GetValue throw, and the
                // error answer then still carries an empty id.
                requestId = node["requestId"]?.GetValue<string>() ?? "";
                // Async-flow anchors: the request's id and action flow with
                // the continuation, across Marshal's hop onto the Revit thread.
                CurrentRequestId.Value = requestId;
                // A missing action becomes the empty string, which passes through the guards and
                // ends in the switch's unknown_action arm unless a policy refuses it first.
                var action = node["action"]?.GetValue<string>() ?? "";
                actionSeen.Value = action;
                // These are set before any handler runs, so Marshal can read them on the caller's
                // flow and the not-ready error can echo this request's id.
                CurrentAction.Value = action;

                // The agent kill switch, server-side: with access Off the
                // pipe refuses.
                if (AgentOffPolicy.Refuses(WriteGate.Current(), action))
                {
                    // Agent-off is checked first, so with access Off even a read-only or
                    // pending-confirmation situation is answered as agent_off.
                    System.Diagnostics.Trace.TraceInformation(
                        $"[Dralelor.Pipe] {action} refused: agent access is Off");
                    // The refusal returns before the switch, so no handler and no Revit work runs
                    // for a refused action.
                    return Error(
                        requestId,
                        "Agent access is Off in Revit. The user turned it off from the Axolotl BIM ribbon, and only they can turn it back on. Nothing was read or changed.",
                        "agent_off");
                }

                // The read-only policy: actions it refuses answer read_only.
                if (ReadOnlyPolicy.RefusesOnPipe(WriteGate.Current(), action))
                {
                    // Read-only is checked second, after agent-off and before the confirmation
                    // guard, so this refusal also happens without touching the model.
                    System.Diagnostics.Trace.TraceInformation(
                        $"[Dralelor.Pipe] {action} refused: Read-only");
                    return Error(
                        requestId,
                        "Revit is in Read-only mode: agents may read the model, but opening documents and switching views are refused too. Only the user can change the mode, from the Axolotl BIM ribbon.",
                        "read_only");
                }

                // The busy-guard (PendingConfirmation.Refuses): while a
                // confirmation still waits, actions it refuses answer with
                // the pending refusal. Snapshot once.
                var pending = PendingConfirmation.Current;
                // The single snapshot is passed to both Refuses and the refusal, so the check and
                // the answer describe the same confirmation even if it resolves in between.
                if (PendingConfirmation.Refuses(pending, action))
                    {
                        // The refusal is built from the snapshot, not from a fresh read of
                        // PendingConfirmation.Current.
                        return PendingConfirmationRefusal(requestId, pending);
                    }

                // Each arm is evaluated only when its action matches. Arms without await, such as
                // capabilities, echo, client_hello, get_mode, list_bundled_families and
                // set_naming_prefix, answer on the calling thread without marshalling, and names
                // the switch does not list fall through to unknown_action.
                return action switch
                {
                    "get_capabilities" => HandleCapabilities(requestId),
                    "echo" => HandleEcho(node, requestId),
                    "echo_marshal" => await HandleEchoMarshalAsync(node, requestId),
                    "probe" => await HandleProbeAsync(node, requestId),
                    "hello_revit" => await HandleHelloAsync(requestId),
                    "client_hello" => HandleClientHello(node, requestId),
                    "query_levels" => await HandleQueryLevelsAsync(node, requestId),
                    "confirm" => await HandleConfirmAsync(node, requestId),
                    "capture_view" => await HandleCaptureAsync(node, requestId),
                    "export_txn_probe" => await HandleExportTxnProbeAsync(node, requestId),
                    "capture_set" => await HandleCaptureSetAsync(node, requestId),
                    "activate_view" => await HandleActivateViewAsync(node, requestId),
                    "render_view" => await HandleCaptureViewAsync(node, requestId),
                    "bench_query" => await HandleBenchQueryAsync(node, requestId),
                    "bench_rooms" => await BenchDocAsync(node, requestId, "rooms", BenchQueryService.ListRooms),
                    "bench_sheets" => await BenchDocAsync(node, requestId, "sheets", BenchQueryService.ListSheetsAndViews),
                    "bench_views" => await BenchDocAsync(node, requestId, "views", BenchQueryService.ListViews),
                    "bench_assemblies" => await BenchDocAsync(node, requestId, "assemblies", BenchQueryService.ListAssemblies),
                    "bench_warnings" => await BenchDocAsync(node, requestId, "warnings", BenchQueryService.Warnings),
                    "bench_docinfo" => await BenchDocAsync(node, requestId, "docInfo", BenchQueryService.DocInfo),
                    "bench_uistate" => await HandleBenchUiStateAsync(node, requestId),
                    "bench_categories" => await HandleBenchCategoriesAsync(requestId),
                    "assembly_layout" => await HandleAssemblyLayoutAsync(node, requestId),
                    "sheet_layout" => await HandleSheetLayoutAsync(node, requestId),
                    "list_documents" => await HandleListDocumentsAsync(requestId),
                    "open_document" => await HandleOpenDocumentAsync(node, requestId),
                    "open_and_activate_document" => await HandleOpenAndActivateDocumentAsync(node, requestId),
                    "new_document" => await HandleNewDocumentAsync(node, requestId),
                    "close_document" => await HandleCloseDocumentAsync(node, requestId),
                    "save_as" => await HandleSaveAsAsync(node, requestId),
                    "set_create" => await HandleSetCreateAsync(node, requestId),
                    "set_from_selection" => await HandleSetFromSelectionAsync(node, requestId),
                    "set_combine" => await HandleSetCombineAsync(node, requestId),
                    "set_filter" => await HandleSetFilterAsync(node, requestId),
                    "set_list" => await HandleSetListAsync(node, requestId),
                    "set_inspect" => await HandleSetInspectAsync(node, requestId),
                    "set_delete" => await HandleSetDeleteAsync(node, requestId),
                    "list_type_options" => await HandleListTypeOptionsAsync(node, requestId),
                    "describe_parameters" => await HandleDescribeParametersAsync(node, requestId),
                    "get_geometry" => await HandleGetGeometryAsync(node, requestId),
                    "inspect_elements" => await HandleInspectElementsAsync(node, requestId),
                    "check_interference" => await HandleCheckInterferenceAsync(node, requestId),
                    "get_mode" => Ok(requestId, "mode", WriteGate.ModeSnapshot(PipeConnections.Current.Value, PipeConnections.CurrentRelayIdentity.Value)),
                    "list_bundled_families" => Ok(requestId, "bundledFamilies",
                        Dralelor.RevitPlugin.Revit.BundledFamilies.Snapshot(Dralelor.RevitPlugin.Revit.FamilyEnsurer.BundleFamiliesDir(),
                            System.IO.File.Exists)),
                    "write_set_param" => await HandleWriteSetParamAsync(node, requestId),
                    "write_set_params" => await HandleWriteSetParamsAsync(node, requestId),
                    "write_change_type" => await HandleWriteChangeTypeAsync(node, requestId),
                    "write_rename_sheets" => await HandleWriteRenameSheetsAsync(node, requestId),
                    "set_sheet_identity" => await HandleSetSheetIdentityAsync(node, requestId),
                    "write_move" => await HandleWriteMoveAsync(node, requestId),
                    "reproduce_assembly_sheet" => await HandleReproduceAssemblyAsync(node, requestId),
                    "create_assembly" => await HandleCreateAssemblyAsync(node, requestId),
                    "rename_assembly" => await HandleRenameAssemblyAsync(node, requestId),
                    "build_assembly_sheet" => await HandleBuildAssemblySheetAsync(node, requestId),
                    "write_delete" => await HandleWriteDeleteAsync(node, requestId),
                    "write_delete_set" => await HandleWriteDeleteSetAsync(node, requestId),
                    "create_direct_shape" => await HandleCreateDirectShapeAsync(node, requestId),
                    "create_view_from_set" => await HandleCreateViewFromSetAsync(node, requestId),
                    "materialize_selection_filter" => await HandleMaterializeFilterAsync(node, requestId),
                    "create_sheet" => await HandleCreateSheetAsync(node, requestId),
                    "place_view_on_sheet" => await HandlePlaceViewAsync(node, requestId),
                    "colorize_view" => await HandleColorizeViewAsync(node, requestId),
                    "clear_view_overrides" => await HandleClearOverridesAsync(node, requestId),
                    "create_schedule" => await HandleCreateScheduleAsync(node, requestId),
                    "read_schedule" => await HandleReadScheduleAsync(node, requestId),
                    "schedule_fields" => await HandleScheduleFieldsAsync(node, requestId),
                    "add_schedule_field" => await HandleAddScheduleFieldAsync(node, requestId),
                    "remove_schedule_field" => await HandleRemoveScheduleFieldAsync(node, requestId),
                    "add_schedule_filter" => await HandleAddScheduleFilterAsync(node, requestId),
                    "clear_schedule_filters" => await HandleClearScheduleFiltersAsync(node, requestId),
                    "add_schedule_sort_group" => await HandleAddScheduleSortGroupAsync(node, requestId),
                    "clear_schedule_sort_groups" => await HandleClearScheduleSortGroupsAsync(node, requestId),
                    "set_schedule_itemized" => await HandleSetScheduleItemizedAsync(node, requestId),
                    "set_schedule_field" => await HandleSetScheduleFieldAsync(node, requestId),
                    "export_schedule" => await HandleExportScheduleAsync(node, requestId),
                    "add_combined_field" => await HandleAddCombinedFieldAsync(node, requestId),
                    "place_schedule_on_sheet" => await HandlePlaceScheduleAsync(node, requestId),
                    "create_project_parameter" => await HandleCreateProjectParameterAsync(node, requestId),
                    "create_global_parameter" => await HandleCreateGlobalParameterAsync(node, requestId),
                    "ensure_dralelor_parameters" => await HandleEnsureDralelorParametersAsync(node, requestId),
                    "model_inventory" => await HandleModelInventoryAsync(node, requestId),
                    "model_audit" => await HandleModelAuditAsync(node, requestId),
                    "create_plan_views" => await HandleCreatePlanViewsAsync(node, requestId),
                    "tag_elements" => await HandleTagAsync(node, requestId),
                    "purge_unused_docs" => await HandlePurgeAsync(node, requestId),
                    "set_view_scale" => await HandleSetViewScaleAsync(node, requestId),
                    "set_view_property" => await HandleSetViewPropertyAsync(node, requestId),
                    "set_naming_prefix" => HandleSetNamingPrefix(node, requestId),
                    "list_family_libraries" => await HandleListFamilyLibrariesAsync(requestId),
                    "inspect_family_file" => await HandleInspectFamilyFileAsync(node, requestId),
                    "load_family" => await HandleLoadFamilyAsync(node, requestId),
                    "list_loaded_families" => await HandleListLoadedFamiliesAsync(node, requestId),
                    "get_family_types" => await HandleGetFamilyTypesAsync(node, requestId),
                    "inspect_family" => await HandleInspectFamilyAsync(node, requestId),
                    "flex_family_param" => await HandleFlexFamilyAsync(node, requestId),
                    "edit_family" => await HandleEditFamilyAsync(node, requestId),
                    "create_sweep" => await HandleCreateSweepAsync(node, requestId),
                    "new_family" => await HandleNewFamilyAsync(node, requestId),
                    "place_family_instance" => await HandlePlaceFamilyInstanceAsync(node, requestId),
                    "read_instance_params" => await HandleReadInstanceParamsAsync(node, requestId),
                    "read_part_sources" => await HandleReadPartSourcesAsync(node, requestId),
                    "read_bindable_categories" => await HandleReadBindableCategoriesAsync(node, requestId),
                    "read_connectors" => await HandleReadConnectorsAsync(node, requestId),
                    "query_by_sync_id" => await HandleQueryBySyncIdAsync(node, requestId),
                    "query_materials" => await HandleQueryMaterialsAsync(node, requestId),
                    "query_wall_geometry" => await HandleQueryWallGeometryAsync(node, requestId),
                    "read_wall_assembly" => await HandleReadWallAssemblyAsync(node, requestId),
                    "read_walls" => await HandleReadWallsAsync(node, requestId),
                    "read_changes" => await HandleReadChangesAsync(node, requestId),
                    "read_host_framing" => await HandleReadHostFramingAsync(node, requestId),
                    "list_by_stamp" => await HandleListByStampAsync(node, requestId),
                    "reconcile_elements" => await HandleReconcileElementsAsync(node, requestId),
                    "list_schedules" => await HandleListSchedulesAsync(node, requestId),
                    "list_global_parameters" => await HandleListGlobalParametersAsync(node, requestId),
                    "get_element_overrides" => await HandleGetElementOverridesAsync(node, requestId),
                    "preflight_update_targets" => await HandlePreflightUpdateTargetsAsync(node, requestId),
                    "extract_walls_near" => await HandleExtractWallsNearAsync(node, requestId),
                    "elements_near" => await HandleElementsNearAsync(node, requestId),
                    "list_types" => await HandleListTypesAsync(node, requestId),
                    "search_family_catalog" => await HandleSearchFamilyCatalogAsync(node, requestId),
                    "place_in_host" => await HandlePlaceInHostAsync(node, requestId),
                    "place_on_curve" => await HandlePlaceOnCurveAsync(node, requestId),
                    "create_detail_lines" => await HandleCreateDetailLinesAsync(node, requestId),
                    "create_wall" => await HandleCreateWallAsync(node, requestId),
                    "create_curtain_system" => await HandleCreateCurtainSystemAsync(node, requestId),
                    "create_level" => await HandleCreateLevelAsync(node, requestId),
                    "create_grid" => await HandleCreateGridAsync(node, requestId),
                    "rotate_element" => await HandleRotateElementAsync(node, requestId),
                    "create_group" => await HandleCreateGroupAsync(node, requestId),
                    "flip_wall" => await HandleFlipWallAsync(node, requestId),
                    "duplicate_type" => await HandleDuplicateTypeAsync(node, requestId),
                    "duplicate_material" => await HandleDuplicateMaterialAsync(node, requestId),
                    "create_levels" => await HandleCxrCreateLevelsAsync(node, requestId),
                    "create_cxr_column_host" => await HandleCxrColumnHostAsync(node, requestId),
                    "bake_cxr_reinforcement" => await HandleCxrBakeReinforcementAsync(node, requestId),
                    "create_batch" => await HandleCreateBatchAsync(node, requestId),
                    "create_floor" => await HandleCreateFloorAsync(node, requestId),
                    "create_ceiling" => await HandleCreateCeilingAsync(node, requestId),
                    "create_room" => await HandleCreateRoomAsync(node, requestId),
                    "create_area_or_space" => await HandleCreateAreaOrSpaceAsync(node, requestId),
                    "create_mep_curve" => await HandleCreateMepCurveAsync(node, requestId),
                    "connect_mep_fitting" => await HandleConnectMepFittingAsync(node, requestId),
                    "create_fabrication_part" => await HandleCreateFabricationPartAsync(node, requestId),
                    "list_fabrication_services" => await HandleListFabricationServicesAsync(node, requestId),
                    "create_wire" => await HandleCreateWireAsync(node, requestId),
                    "create_room_separators" => await HandleCreateRoomSeparatorsAsync(node, requestId),
                    "create_opening_wall" => await HandleCreateWallOpeningAsync(node, requestId),
                    "create_opening_host" => await HandleCreateHostOpeningAsync(node, requestId),
                    "create_shaft" => await HandleCreateShaftAsync(node, requestId),
                    "split_wall" => await HandleSplitWallAsync(node, requestId),
                    "create_filled_region" => await HandleCreateFilledRegionAsync(node, requestId),
                    "copy_elements" => await HandleCopyElementsAsync(node, requestId),
                    "mirror_elements" => await HandleMirrorElementsAsync(node, requestId),
                    "create_view_filter" => await HandleCreateViewFilterAsync(node, requestId),
                    "list_view_filters" => await HandleListViewFiltersAsync(node, requestId),
                    "remove_view_filter" => await HandleRemoveViewFilterAsync(node, requestId),
                    "cleanup_agent_artifacts" => await HandleCleanupArtifactsAsync(node, requestId),
                    _ => Error(requestId, $"Unknown action '{action}'", "unknown_action")
                };

            }
            catch (Exception ex) when (FamilyDeclinedException.Unwrap(ex) is { } declined)
            {
                // A family decline: the agent gets which family, what kind
                // of decline and why, and the pipe stays alive.
                System.Diagnostics.Trace.TraceInformation(
                    $"[Dralelor.Pipe] Declined: {declined.Message}");
                // Catch filters are tried from top to bottom, and the first filter whose Unwrap
                // yields a value handles the exception. An exception recognised by several filters
                // is therefore answered as the earliest kind, here a family decline.
                return PipePlacementProvenance.Decline(
                    requestId, declined.FamilyRequested,
                    declined.Kind,
                    declined.Why);
            }
            catch (Exception ex) when (WorksharedCentralRefusal.Unwrap(ex) is { } wsc)
            {
                // A handler refused to edit a workshared central model.
                System.Diagnostics.Trace.TraceInformation(
                    $"[Dralelor.Pipe] Workshared central refused: {wsc.Message}");
                // Answered as an ordinary error whose code is workshared_central, with the
                // exception's message passed to the agent unchanged.
                return Error(requestId, wsc.Message, "workshared_central");
            }
            catch (Exception ex) when (StaleListingRefusal.Unwrap(ex) is { } stale)
            {
                // The cleanup's revision guard at the write: the listing
                // was stale, so the write refuses with the guard's payload.
                System.Diagnostics.Trace.TraceInformation(
                    $"[Dralelor.Pipe] Stale listing refused in the write: {stale.Message}");
                // The answer is the cleanup guard's payload for the stale listing, not the generic
                // error shape.
                return RefusalJson(CleanupGuard.Payload(requestId, stale.Stale));
            }
            catch (Exception ex) when (PredicateRefusal.Unwrap(ex) is { } predicateRefusal)
            {
                // A predicate refusal raised inside a handler answers with
                // its machine-readable payload.
                System.Diagnostics.Trace.TraceInformation(
                    $"[Dralelor.Pipe] Predicate refused: {predicateRefusal.Message}");
                // The predicate refusal supplies its own payload object for this requestId,
                // serialized with the shared options.
                return JsonSerializer.Serialize(
                    predicateRefusal.Payload(requestId), JsonOpts);
            }
            catch (Exception ex)
            {
                // Any other exception is logged in full, including its stack trace, but the agent
                // only receives the message.
                System.Diagnostics.Trace.TraceError($"[Dralelor.Pipe] Dispatch failed: {ex}");
                // No error code is passed here, unlike the refusals above, so this answer carries
                // whatever Error uses when no code is given.
                return Error(requestId, ex.Message);
            }
        }

        /// <summary>
        /// Answers get_capabilities on the calling thread from version data, the action catalogue
        /// and the bundled-family inventory, without marshalling to Revit.
        /// </summary>
        private static string HandleCapabilities(string requestId)
        {
            PluginVersionInfo.VersionData commit = PluginVersionInfo.Current;
            System.Collections.Generic.Dictionary<string, object> snapshot;
            // The bundled-family read touches the filesystem. It is isolated so its failure only
            // drops the inventory from the answer.
            try
            {
                snapshot = Dralelor.RevitPlugin.Revit.BundledFamilies.Snapshot(
                    Dralelor.RevitPlugin.Revit.FamilyEnsurer.BundleFamiliesDir(),
                    System.IO.File.Exists);
            }
            catch (Exception readFailure)
            {
                // A filesystem failure answers without the inventory key
                // rather than failing the whole answer.
                System.Diagnostics.Trace.TraceWarning(
                    $"[Dralelor.Pipe] Could not read the bundled-family snapshot for " +
                    $"get_capabilities: {readFailure.Message}. Answering without it.");
                // Null is passed to the catalogue snapshot below as the inventory argument, so the
                // answer is built without it.
                snapshot = null;
            }

            // The same variable is reused: the bundled-family dictionary goes in as the last
            // argument and the full catalogue snapshot comes back. The assembly version becomes
            // null if the assembly name has no version.
            snapshot = PipeActionCatalogue.Snapshot(
                commit.Version,
                commit.CommitHash,
                typeof(PipeDispatcher).Assembly.GetName().Version?.ToString(),
                PluginVersionInfo.Configuration,
                PluginVersionInfo.DebugDefined,
                snapshot);
            // The log falls back to "(no id)" for an empty requestId and reports the catalogue's
            // action count.
            System.Diagnostics.Trace.TraceInformation(
                $"[Dralelor.Pipe] get_capabilities {(requestId.Length > 0 ? requestId : "(no id)")} " +
                $"answered: door=pipe, v{commit.Version} " +
                $"({commit.CommitHash}), {PipeActionCatalogue.All.Count} actions");
            return CapabilitiesJson(requestId, snapshot);
        }

        /// <summary>
        /// The response body of get_capabilities, built from the catalogue
        /// snapshot.
        /// </summary>
        internal static string CapabilitiesJson(
            string requestId,
            System.Collections.Generic.Dictionary<string, object> snapshot) =>
            JsonSerializer.Serialize(
                Dralelor.RevitPlugin.Models.CapabilitiesResponse.FromSnapshot(requestId, snapshot),
                JsonOpts);

        /// <summary>
        /// Answers echo on the calling thread without touching Revit, which is why marshalled is
        /// false.
        /// </summary>
        private static string HandleEcho(JsonNode node, string requestId)
        {
            // The payload is re-serialized with ToJsonString, so the response carries it as a JSON
            // string of the original JSON text, or null when the request has no payload.
            return JsonSerializer.Serialize(new
            {
                type = "echo_response",
                requestId,
                payload = node["payload"]?.ToJsonString(),
                marshalled = false
            }, JsonOpts);
        }

        /// <summary>
        /// Like echo, but it first waits for an empty marshal onto the Revit thread and reports the
        /// round-trip time. The wait is not bounded, unlike the probe.
        /// </summary>
        private static async System.Threading.Tasks.Task<string> HandleEchoMarshalAsync(
            JsonNode node,
            string requestId)
        {
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            // The empty action does no Revit work, so the measured time is the cost of reaching
            // the API thread and returning.
            await RevitTask.RunAsync(() => { });
            sw.Stop();
            return JsonSerializer.Serialize(new
            {
                type = "echo_response",
                requestId,
                payload = node["payload"]?.ToJsonString(),
                marshalled = true,
                marshalMs = sw.Elapsed.TotalMilliseconds
            }, JsonOpts);
        }

        /// <summary>
        /// Reports whether the Revit API thread answers an empty marshal within a time budget,
        /// together with pipe and mode diagnostics. It never waits longer than the budget.
        /// </summary>
        private static async System.Threading.Tasks.Task<string> HandleProbeAsync(JsonNode node, string requestId)
        {
            // The default budget is 750 ms, clamped to the range 50 to 5000. A request of 20
            // becomes 50 and 10000 becomes 5000. A non-numeric budgetMs makes GetValue throw,
            // which becomes an error answer.
            int budgetMs = Math.Clamp(node["budgetMs"]?.GetValue<int>() ?? 750, 50, 5000);
            // Read before the probe's own marshal, which goes straight to RevitTask rather than
            // through Marshal and so is never counted.
            int inFlight = Volatile.Read(ref _inFlight);

            // A no-op marshal raced against the budget; the observer keeps a
            // late fault from going unobserved.
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            // This marshal may still be queued after the budget runs out. It is left running
            // rather than cancelled.
            var task = RevitTask.RunAsync(_ => 0);
            // Reading Exception marks a late fault as observed, so an abandoned probe task does
            // not surface as an unobserved task exception.
            task.ContinueWith(
                t => { _ = t.Exception; },
                System.Threading.Tasks.TaskScheduler.Default);
            // For example, with a 750 ms budget, if the API thread is busy for two seconds the
            // delay finishes first and the probe answers busy after about 750 ms.
            var finished = await System.Threading.Tasks.Task.WhenAny(task, System.Threading.Tasks.Task.Delay(budgetMs));
            sw.Stop();
            // Idle requires the marshal both to win the race and to complete successfully. A
            // faulted or cancelled marshal reports busy even when it finished first.
            bool idle = ReferenceEquals(finished, task) && task.IsCompletedSuccessfully;

            // The busy form's marshalMs is null.
            System.Collections.Generic.Dictionary<string, object> body = new System.Collections.Generic.Dictionary<string, object>
            {
                ["type"] = "probe_response",
                ["requestId"] = requestId,
                ["pipe"] = "alive",
                ["revitThread"] = idle ? "idle" : "busy",
                ["marshalMs"] = idle ? Math.Round(sw.Elapsed.TotalMilliseconds, 1) : (double?)null,
                ["idleAgeMs"] = ApiThreadPulse.IdleAgeMs,
                ["budgetMs"] = budgetMs,
                ["inFlight"] = inFlight,
                ["mode"] = WriteGate.ModeSnapshot(PipeConnections.Current.Value, PipeConnections.CurrentRelayIdentity.Value),
                // The process identity, so a caller can tell whether the
                // pipe server is still the same process.
                ["pid"] = System.Environment.ProcessId,
            };
            // The busy answer still reports idleAgeMs, budgetMs and inFlight, so a caller can
            // judge how long the thread has been occupied.
            return JsonSerializer.Serialize(body, JsonOpts);
        }

        /// <summary>
        /// Marshals with an anonymous result type, not a string, so Marshal applies no not-ready
        /// deadline and this call waits for the API thread indefinitely.
        /// </summary>
        private static async System.Threading.Tasks.Task<string> HandleHelloAsync(string requestId) =>
            JsonSerializer.Serialize(await Marshal(app =>
            {
                // The active document may be null (no document open); nulls
                // are the honest answer.
                Document? active = app.ActiveUIDocument?.Document;
                // The active document is recorded only when one exists. With no document open
                // nothing is recorded, and the document fields below are null.
                if (active is not null) AnsweringDocument.Record(active);
                // The level count uses a collector filtered by the Level class, so it counts every
                // level in the active document regardless of view.
                return new
                {
                    type = "hello_response",
                    requestId,
                    revitVersion = app.Application.VersionNumber,
                    revitBuild = app.Application.VersionBuild,
                    docTitle = active?.Title,
                    docPath = active?.PathName,
                    levelCount = active is null
                        ? (int?)null
                        : new FilteredElementCollector(active)
                            .OfClass(typeof(Level)).GetElementCount(),
                    pid = System.Environment.ProcessId,
                };
            }), JsonOpts);
    }
}
