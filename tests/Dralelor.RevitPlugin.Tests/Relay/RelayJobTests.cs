/*
 * Sends request frames from the relay to the add-in's client and checks the replies and their
 * effect on a document that the PipeHost opens for each test. It covers the capability list, read
 * queries, agent_dispatch carrying pipe actions, writes under an armed Autonomous mode, level and
 * grid creation, mode changes sent up to the relay, the Melnetro readback, and the gates that
 * refuse work. Payload queries need the client paired with a project first, and PairAsync does
 * that only when no project is held. WriteGate mode and AuthOkFields are global, so tests that
 * change them restore them in finally.
 */
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Dralelor.Relay;
using Dralelor.RevitPlugin.LocalPipe;
using Dralelor.RevitPlugin.Revit;
using Dralelor.RevitPlugin.Support;
using Dralelor.RevitPlugin.WebSocket;
using Xunit;

namespace Dralelor.RevitPlugin.Tests.Relay
{
    /// <summary>
    /// The relay jobs: frames the relay stand-in sends reach MessageHandler through the add-in's own
    /// client, joined as the start joins it, against the stand-in host serving an open document.
    /// </summary>
    [Collection("Relay")]
    public class RelayJobTests
    {
        private readonly RelayFixture _fixture;
        /// <summary>
        /// A single host instance, and xUnit builds this class anew for each test, so every test
        /// opens its own document in it.
        /// </summary>
        private readonly PipeHost _host = PipeHost.Instance;
        private readonly Document _doc;
        private readonly long _levelId;

        public RelayJobTests(RelayFixture fixture)
        {
            _fixture = fixture;
            _doc = _host.NewDocument("Relay jobs");
            // The level built here at elevation 10 is the known element that the query, parameter
            // and walls tests look for by id.
            _levelId = _host.Build(_doc, () => Level.Create(_doc, 10).Id.Value);
        }

        private RelayServer Relay => _fixture.Relay;

        private static string? Str(JsonNode? node) =>
            node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

        /// <summary>
        /// Parses the request text into a JsonObject and awaits the relay's reply to it.
        /// </summary>
        private Task<JsonObject> Ask(string json) => Relay.RequestAsync(JsonNode.Parse(json)!.AsObject());

        /// <summary>
        /// Wraps a pipe payload in an agent_dispatch frame. The principal defaults to the relay's
        /// own user so it passes the principal check, and a null pairingId is written as a JSON
        /// null property.
        /// </summary>
        private string Dispatch(string requestId, string payload, string? userId = null, string? pairingId = null) =>
            new JsonObject
            {
                ["action"] = "agent_dispatch",
                ["requestId"] = requestId,
                ["principal"] = new JsonObject { ["userId"] = userId ?? Relay.UserId },
                ["pairingId"] = pairingId,
                ["callerLabel"] = "Relay test agent",
                ["payload"] = JsonNode.Parse(payload),
            }.ToJsonString();

        /// <summary>Pairs the open document with a project, as App reports it on connect.</summary>
        private async Task PairAsync(PluginWebSocketClient client)
        {
            // The joined client can outlive a test with its project still set, so the round trip
            // is skipped when a project is already held.
            if (!string.IsNullOrEmpty(client.CurrentProjectId))
                return;
            await client.SendSetActiveProjectAsync("p-jobs", _doc.Title, _doc.CreationGUID.ToString(), null);
            // Waits until the relay has the frame, so the queries that follow do not race the
            // pairing.
            await Relay.WaitForFrameAsync(f => Str(f["type"]) == "set_active_project" && Str(f["projectId"]) == "p-jobs");
        }

        [Fact]
        public async Task GetCapabilities_DescribesTheWebSocketDoor()
        {
            await _fixture.ConnectJoinedAsync();

            // get_capabilities is answered without pairing, since this test never calls PairAsync.
            var reply = await Ask("{\"action\":\"get_capabilities\",\"requestId\":\"w1\"}");

            Assert.Equal("capabilities_response", Str(reply["type"]));
            Assert.Equal("websocket", Str(reply["door"]));
            // Collects each entry's action name; an entry without a string action becomes null and
            // simply matches nothing.
            var actions = reply["actions"]!.AsArray().Select(a => Str(a!["action"])).ToList();
            Assert.Contains("agent_dispatch", actions);
            Assert.Contains("query_levels", actions);
        }

        [Fact]
        public async Task PayloadQueries_AnswerFromTheOpenDocument()
        {
            // Payload queries are refused without a pairing, as Gates_RefuseWhatTheyGuard shows,
            // so pairing comes first.
            await PairAsync(await _fixture.ConnectJoinedAsync());

            var levels = await Ask("{\"action\":\"query_levels\",\"requestId\":\"w3-levels\"}");
            Assert.Equal("levels_response", Str(levels["type"]));
            // The JSON id is cast to long so it can be compared with the ElementId value of the
            // level built in the constructor.
            Assert.Contains(levels["levels"]!.AsArray(), l => (long)l!["id"]! == _levelId);

            var document = await Ask("{\"action\":\"query_document_info\",\"requestId\":\"w3-doc\"}");
            Assert.Equal(_doc.Title, Str(document["document"]!["title"]));

            // The constructor's level is the target because it is the only element id the test
            // knows.
            var parameters = await Ask($"{{\"action\":\"get_parameters\",\"requestId\":\"w3-params\",\"targetElementId\":{_levelId}}}");
            Assert.True((bool)parameters["result"]!["success"]!);

            // Each action goes out with only action and requestId, and only the reply type is
            // checked, so every one must answer even when no filter is given.
            foreach (var (action, type) in new[]
            {
                ("query_wall_types", "wall_types_response"), ("query_families", "families_response"),
                ("query_view_info", "view_info_response"), ("query_elements", "elements_response"),
                ("query_by_sync_id", "elements_response"), ("query_by_ctai_id", "elements_response"),
                ("reconcile_elements", "elements_response"), ("query_materials", "materials_response"),
                ("query_wall_geometry", "wall_geometry_response"), ("extract_walls_near", "walls_near_response"),
            })
            {
                var reply = await Ask($"{{\"action\":\"{action}\",\"requestId\":\"w3-{action}\"}}");
                Assert.Equal(type, Str(reply["type"]));
            }
        }

        [Fact]
        public async Task AgentDispatch_CarriesPipeActions_AndAgentCancelAnswers()
        {
            await _fixture.ConnectJoinedAsync();

            // The outer reply is a result frame, and the inner action's own reply sits under
            // payload with the inner requestId, which shows the payload ran as a pipe request.
            var mode = await Ask(Dispatch("w2-mode", "{\"action\":\"get_mode\",\"requestId\":\"inner-mode\"}"));
            Assert.Equal("result", Str(mode["type"]));
            Assert.Equal("done", Str(mode["status"]));
            Assert.Equal("inner-mode", Str(mode["payload"]!["requestId"]));
            Assert.NotNull(mode["payload"]!["mode"]);

            var walls = await Ask(Dispatch("w2-walls", "{\"action\":\"read_walls\",\"requestId\":\"inner-walls\"}"));
            Assert.Equal("done", Str(walls["status"]));
            // read_walls lists levels under elementId, not under id as query_levels does.
            Assert.Contains(walls["payload"]!["levels"]!.AsArray(), l => (long)l!["elementId"]! == _levelId);

            // A capture carried by agent_dispatch goes up to the relay's artifact store.
            var capture = await Ask(Dispatch("w2-capture", "{\"action\":\"capture_view\",\"requestId\":\"inner-capture\"}"));
            Assert.Equal("done", Str(capture["status"]));
            // The artifact must be stored by the relay against the outer requestId w2-capture, not
            // the inner one, with a PNG content type.
            var artifactId = Str(capture["payload"]!["artifact"]!["artifactId"]);
            Assert.Contains(Relay.Artifacts, a => a.ArtifactId == artifactId && a.RequestId == "w2-capture" && a.ContentType == "image/png");

            // Cancelling an id with nothing running answers unknown_request instead of failing.
            var cancel = await Ask("{\"action\":\"agent_cancel\",\"requestId\":\"w2-nothing-running\"}");
            Assert.Equal("cancel_result", Str(cancel["type"]));
            Assert.Equal("unknown_request", Str(cancel["outcome"]));
        }

        /// <summary>
        /// Connects first, then lets the fixture run the body against this document under
        /// Autonomous mode.
        /// </summary>
        private async Task UnderAutonomousAsync(Func<Task> body)
        {
            await _fixture.ConnectJoinedAsync();
            await _fixture.UnderAutonomousAsync(_doc, body);
        }

        [Fact]
        public Task AgentDispatchWrite_UnderAnArmedEntitledAutonomous_AppliesToTheDocument() => UnderAutonomousAsync(async () =>
        {
            // The dispatch carries a pairingId, and with it the write is applied at once, shown by
            // autoApplied below.
            var reply = await Ask(Dispatch("w2-level",
                "{\"action\":\"create_level\",\"requestId\":\"inner-level\",\"name\":\"Relayed level\",\"elevationMm\":6000}",
                pairingId: "pair-relay"));

            Assert.Equal("done", Str(reply["status"]));
            Assert.True((bool)reply["payload"]!["writeResult"]!["autoApplied"]!);
            // answeredFrom names the document that served the request by its CreationGUID.
            Assert.Equal(_doc.CreationGUID.ToString(), Str(reply["answeredFrom"]!["documentGuid"]));
            // The level must exist by name in the document, not only in the reply.
            Assert.True(_host.Read(() => new FilteredElementCollector(_doc).OfClass(typeof(Level))
                .Cast<Level>().Any(l => l.Name == "Relayed level")));
        });

        [Fact]
        public Task CreateBatch_CarriedByAgentDispatch_BuildsTheWall() => UnderAutonomousAsync(async () =>
        {
            // The escaped \\\" in the C# text becomes \" in the JSON, so the wall type name ends
            // in an inch mark.
            var batch = await Ask(Dispatch("w4-batch",
                "{\"action\":\"create_batch\",\"requestId\":\"inner-batch\",\"elements\":[{\"action\":\"create_wall\",\"bimElementId\":\"w1\","
                + "\"p1\":{\"x\":0,\"y\":0,\"z\":0},\"p2\":{\"x\":20,\"y\":0,\"z\":0},\"wallType\":\"Generic - 8\\\"\",\"levelName\":\"Level 1\",\"heightFt\":10}]}",
                pairingId: "pair-relay"));

            Assert.Equal("done", Str(batch["status"]));
            // The batch reply carries summary and created at its top level, not under payload as
            // the single actions do.
            Assert.Equal(1, (int)batch["summary"]!["created"]!);
            Assert.Null(batch["created"]![0]!["warnings"]); // the provenance pass ran through
            // The created revitElementId is looked up again in the document to prove a Wall exists
            // there.
            var wallId = (long)batch["created"]![0]!["revitElementId"]!;
            Assert.True(_host.Read(() => _doc.GetElement(new ElementId(wallId)) is Wall));
        });

        [Fact]
        public Task DuplicateType_CarriedByAgentDispatch_AddsTheType() => UnderAutonomousAsync(async () =>
        {
            var reply = await Ask(Dispatch("w6-type",
                "{\"action\":\"duplicate_type\",\"requestId\":\"inner-type\",\"type\":\"Generic - 8\\\"\",\"newName\":\"Relayed copy\"}",
                pairingId: "pair-relay"));

            Assert.Equal("done", Str(reply["status"]));
            Assert.True((bool)reply["payload"]!["writeResult"]!["autoApplied"]!);
            Assert.True(_host.Read(() => new FilteredElementCollector(_doc).OfClass(typeof(WallType))
                .Cast<WallType>().Any(t => t.Name == "Relayed copy")));
        });

        [Fact]
        public Task LoadFamily_CarriedByAgentDispatch_RefusesARootedPath() => UnderAutonomousAsync(async () =>
        {
            // The path is absolute and points into the bundle's families folder, and load_family
            // under agent_dispatch refuses rooted paths with path_not_managed.
            var path = Path.Combine(FamilyEnsurer.BundleFamiliesDir()!, "DRALELOR_Pile-Round.rfa");
            var payload = new JsonObject { ["action"] = "load_family", ["requestId"] = "inner-load", ["path"] = path };

            var reply = await Ask(Dispatch("w7-load", payload.ToJsonString(), pairingId: "pair-relay"));

            Assert.Equal("refused", Str(reply["status"]));
            Assert.Equal("path_not_managed", Str(reply["error"]));
            // The document holds no Family afterwards, so nothing was loaded before the refusal.
            Assert.False(_host.Read(() => new FilteredElementCollector(_doc).OfClass(typeof(Family)).Any()));
        });

        [Fact]
        public async Task LevelsAndGrids_FromTheWebApp_AreCreated()
        {
            // Levels here take elevationFt, while create_level under agent_dispatch takes
            // elevationMm.
            await PairAsync(await _fixture.ConnectJoinedAsync());

            var levels = await Ask("{\"action\":\"create_levels\",\"requestId\":\"w5-levels\",\"levels\":[{\"name\":\"Relay L9\",\"elevationFt\":90}]}");
            Assert.Equal("create_levels_response", Str(levels["type"]));
            Assert.Contains(levels["created"]!.AsArray(), l => Str(l!["name"]) == "Relay L9");

            // One grid labelled R1 runs 30 along y from the origin, and only its label is checked
            // in the reply.
            var grids = await Ask("{\"action\":\"create_grids\",\"requestId\":\"w5-grids\",\"grids\":[{\"label\":\"R1\",\"p1\":{\"x\":0,\"y\":0},\"p2\":{\"x\":0,\"y\":30}}]}");
            Assert.Equal("create_grids_response", Str(grids["type"]));
            Assert.Contains(grids["created"]!.AsArray(), g => Str(g!["label"]) == "R1");
        }

        [Fact]
        public async Task ModeChange_IsPutOnTheWire()
        {
            var client = await _fixture.ConnectJoinedAsync();
            // App.OnStartup joins the gate's mode changes to the client this way.
            ModeSignal.Wire(client, () => { });
            try
            {
                // Each SetMode must reach the relay as a mode_changed frame; the finally puts
                // Confirm back, which sends one more frame.
                WriteGate.SetMode(WriteMode.ReadOnly);
                await Relay.WaitForFrameAsync(f => Str(f["type"]) == "mode_changed" && Str(f["mode"]) == "read_only");
            }
            finally
            {
                WriteGate.SetMode(WriteMode.Confirm);
            }

            // Reached only when the read_only wait succeeded; it shows the restoring call was sent
            // too.
            await Relay.WaitForFrameAsync(f => Str(f["type"]) == "mode_changed" && Str(f["mode"]) == "confirm");
        }

        [Fact]
        public async Task Melnetro_EnabledByAuthOk_ReadsBackTheOpenDocument()
        {
            var client = await _fixture.ConnectJoinedAsync();
            // AuthOkFields only reach the next auth_ok, so the client disconnects and joins again
            // to pick up melnetroEnabled.
            Relay.AuthOkFields["melnetroEnabled"] = true;
            try
            {
                await client.DisconnectAsync();
                await _fixture.ConnectJoinedAsync();
                // client is the object ConnectJoinedAsync returned before, now reconnected, which
                // is why its flag shows the new auth_ok.
                Assert.True(client.MelnetroEnabled);
                await PairAsync(client);

                var reply = await Ask("{\"action\":\"readback_melnetro\",\"requestId\":\"w8-readback\"}");

                Assert.Equal("readback_melnetro_response", Str(reply["type"]));
                Assert.Equal(_doc.Title, Str(reply["documentTitle"]));
            }
            finally
            {
                // Removed before disconnecting so later joins start without Melnetro.
                Relay.AuthOkFields.Remove("melnetroEnabled");
                await client.DisconnectAsync();
            }
        }

        [Fact]
        public async Task Gates_RefuseWhatTheyGuard()
        {
            var client = await _fixture.ConnectJoinedAsync();

            // No pairing: payload queries wait for set_active_project.
            client.ClearActiveProject();
            var unpaired = await Ask("{\"action\":\"query_levels\",\"requestId\":\"g-unpaired\"}");
            Assert.Equal("query_refused", Str(unpaired["type"]));
            Assert.Equal("no_active_project_pairing", Str(unpaired["status"]));

            // Read-only mode: payload writes are refused before any work.
            await PairAsync(client);
            // Paired first, so the refusal below can only come from the mode and not from the
            // pairing gate.
            WriteGate.SetMode(WriteMode.ReadOnly);
            try
            {
                // set_parameters is a write, so in ReadOnly mode it is refused with status
                // read_only_mode before any work.
                var readOnly = await Ask($"{{\"action\":\"set_parameters\",\"requestId\":\"g-readonly\",\"targetElementId\":{_levelId},\"parameterValues\":{{\"Comments\":\"x\"}}}}");
                Assert.Equal("query_refused", Str(readOnly["type"]));
                Assert.Equal("read_only_mode", Str(readOnly["status"]));
            }
            finally
            {
                WriteGate.SetMode(WriteMode.Confirm);
            }

            // Principal mismatch: agent_dispatch must name the authenticated user.
            var mismatch = await Ask(Dispatch("g-principal", "{\"action\":\"get_mode\",\"requestId\":\"inner-p\"}", userId: "someone-else"));
            Assert.Equal("refused", Str(mismatch["status"]));
            Assert.Equal("principal_mismatch", Str(mismatch["error"]));

            // Melnetro not enabled for the organisation.
            var melnetro = await Ask("{\"action\":\"author_melnetro\",\"requestId\":\"g-melnetro\"}");
            Assert.Equal("melnetro_refused", Str(melnetro["type"]));
            Assert.Equal("melnetro_not_enabled", Str(melnetro["status"]));

            // Mandatory update carried by auth_ok: payload work pauses.
            Relay.AuthOkFields["latestVersion"] = "99.0.0";
            Relay.AuthOkFields["updateUrl"] = "https://downloads.ixvatia.com/plugin/99.0.0";
            Relay.AuthOkFields["updateSeverity"] = "mandatory";
            try
            {
                await client.DisconnectAsync();
                await _fixture.ConnectJoinedAsync();
                await PairAsync(client);
                // query_levels, answered normally in the earlier tests, now gets update_required
                // with the latest version.
                var update = await Ask("{\"action\":\"query_levels\",\"requestId\":\"g-update\"}");
                Assert.Equal("update_required", Str(update["type"]));
                Assert.Equal("99.0.0", Str(update["latestVersion"]));
            }
            finally
            {
                Relay.AuthOkFields.Remove("latestVersion");
                Relay.AuthOkFields.Remove("updateUrl");
                Relay.AuthOkFields.Remove("updateSeverity");
                await client.DisconnectAsync();
            }
        }
    }
}
