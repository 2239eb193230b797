/*
 * Checks the relay's write actions end to end. A request frame goes to the add-in's client and
 * runs against a new document from the PipeHost, and the test then reads the document back through
 * the host to confirm the change. PairedAsync joins the shared client and pairs it when no project
 * is held. Writes sent through agent_dispatch run inside the fixture's Autonomous wrapper with a
 * pairingId, while direct web-app writes carry none. Tests that switch on Melnetro through
 * AuthOkFields reconnect to take it up and remove the field in finally.
 */
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Dralelor.Relay;
using Dralelor.RevitPlugin.LocalPipe;
using Dralelor.RevitPlugin.Support;
using Dralelor.RevitPlugin.WebSocket;
using Xunit;

namespace Dralelor.RevitPlugin.Tests.Relay
{
    /// <summary>
    /// The relay write jobs: frames the relay stand-in sends reach MessageHandler through the add-in's
    /// own client, joined as the start joins it, and change the open document of the stand-in host.
    /// </summary>
    [Collection("Relay")]
    public class RelayWriteJobTests
    {
        private readonly RelayFixture _fixture;
        private readonly PipeHost _host = PipeHost.Instance;
        private readonly Document _doc;

        public RelayWriteJobTests(RelayFixture fixture)
        {
            _fixture = fixture;
            _doc = _host.NewDocument("Relay writes");
        }

        private RelayServer Relay => _fixture.Relay;

        private static string? Str(JsonNode? node) =>
            node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

        private Task<JsonObject> Ask(string json) => Relay.RequestAsync(JsonNode.Parse(json)!.AsObject());

        /// <summary>The joined client, paired with a project as App reports it on connect.</summary>
        private async Task<PluginWebSocketClient> PairedAsync()
        {
            var client = await _fixture.ConnectJoinedAsync();
            // set_active_project is sent only when the client has no project yet, then the test
            // waits until the relay has it, so the next request is not refused for lack of
            // pairing.
            if (string.IsNullOrEmpty(client.CurrentProjectId))
            {
                await client.SendSetActiveProjectAsync("p-writes", _doc.Title, _doc.CreationGUID.ToString(), null);
                await Relay.WaitForFrameAsync(f => Str(f["type"]) == "set_active_project" && Str(f["projectId"]) == "p-writes");
            }
            return client;
        }

        /// <summary>
        /// Reads a level property by exact name inside a host read; Single throws if the name is
        /// missing or appears twice, which fails the test there.
        /// </summary>
        private T Level<T>(string name, Func<Level, T> read) => _host.Read(() =>
            read(new FilteredElementCollector(_doc).OfClass(typeof(Level)).Cast<Level>().Single(l => l.Name == name)));

        [Fact]
        public async Task UpdateLevel_FromTheWebApp_RenamesAndMovesLevels()
        {
            await PairedAsync();
            // The id of Level 2 is held so the test can check that the rename keeps the same
            // element.
            var level2 = Level("Level 2", l => l.Id.Value);

            // Three entries: one found by element id and renamed to Roof at 14 ft, one matched by
            // name only and moved to 1 ft, and one with no match, which lands in notFound without
            // failing the request.
            var reply = await Ask("{\"action\":\"update_level\",\"requestId\":\"u1\",\"levels\":["
                + $"{{\"name\":\"Roof\",\"elevationFt\":14,\"revitElementId\":{level2}}},"
                + "{\"name\":\"Level 1\",\"elevationFt\":1},"
                + "{\"name\":\"No such level\",\"elevationFt\":30}]}");

            Assert.Equal("update_levels_response", Str(reply["type"]));
            Assert.Equal(2, reply["updated"]!.AsArray().Count);
            Assert.Equal("No such level", Str(reply["notFound"]![0]!["name"]));
            Assert.Equal(level2, Level("Roof", l => l.Id.Value));
            // Elevation is read in feet and compared to six decimal places against the elevationFt
            // sent.
            Assert.Equal(14, Level("Roof", l => l.Elevation), 6);
            Assert.Equal(1, Level("Level 1", l => l.Elevation), 6);
        }

        private async Task UnderAutonomousAsync(Func<Task> body)
        {
            await PairedAsync();
            await _fixture.UnderAutonomousAsync(_doc, body);
        }

        /// <summary>
        /// Every dispatch here names the relay's own user and the fixed pairingId pair-writes, so
        /// it passes the principal check and qualifies for the Autonomous grant.
        /// </summary>
        private string Dispatch(string requestId, string payload) =>
            new JsonObject
            {
                ["action"] = "agent_dispatch",
                ["requestId"] = requestId,
                ["principal"] = new JsonObject { ["userId"] = Relay.UserId },
                ["pairingId"] = "pair-writes",
                ["callerLabel"] = "Relay write agent",
                ["payload"] = JsonNode.Parse(payload),
            }.ToJsonString();

        [Fact]
        public Task SetCompoundStructure_CarriedByAPairedAgent_RewritesTheWallType() => UnderAutonomousAsync(async () =>
        {
            // The wall type is taken by its name, which ends in an inch mark, and First throws if
            // the document lacks it.
            var typeId = _host.Read(() => new FilteredElementCollector(_doc).OfClass(typeof(WallType)).Cast<WallType>()
                .First(t => t.Name == "Generic - 8\"").Id.Value);
            // Both materials are made in one Build; only the second's return value comes back, and
            // the layers refer to both by name.
            _host.Build(_doc, () => { Material.Create(_doc, "Relay Concrete"); return Material.Create(_doc, "Relay Plaster"); });

            // The layers are listed Finish1 then Structure, and the test expects GetLayers to
            // return them in that same order.
            var reply = await Ask(Dispatch("c1", "{\"action\":\"set_compound_structure\",\"requestId\":\"inner-c1\","
                + $"\"wallTypeId\":{typeId},\"layers\":["
                + "{\"function\":\"Finish1\",\"thicknessFt\":0.05,\"materialName\":\"Relay Plaster\"},"
                + "{\"function\":\"Structure\",\"thicknessFt\":0.6,\"materialName\":\"Relay Concrete\"}]}"));

            Assert.Equal("set_compound_structure_result", Str(reply["type"]));
            Assert.Equal("c1", Str(reply["requestId"]));
            Assert.True((bool)reply["success"]!);
            // totalWidthFt is the sum of the layer thicknesses: 0.05 + 0.6 = 0.65.
            Assert.Equal(0.65, (double)reply["totalWidthFt"]!, 6);
            // Function, material name and width are read back from the stored type, not taken from
            // the reply.
            var layers = _host.Read(() => ((WallType)_doc.GetElement(new ElementId(typeId))).GetCompoundStructure().GetLayers()
                .Select(l => (l.Function, _doc.GetElement(l.MaterialId)?.Name, l.Width)).ToList());
            Assert.Equal(new[] { MaterialFunctionAssignment.Finish1, MaterialFunctionAssignment.Structure }, layers.Select(l => l.Function));
            Assert.Equal(new[] { "Relay Plaster", "Relay Concrete" }, layers.Select(l => l.Name));
            Assert.Equal(new[] { 0.05, 0.6 }, layers.Select(l => l.Width));
        });

        /// <summary>
        /// A direct web-app write carries no pairing, so no grant can be held for it: even under an
        /// armed Autonomous it goes to the confirm modal. The modal is WPF, which cannot load here,
        /// so the reply is the query_error of that failure and nothing is applied.
        /// </summary>
        [Fact]
        public Task DirectPayloadWrites_CarryNoPairing_GoToTheConfirmModal() => UnderAutonomousAsync(async () =>
        {
            // Any wall type and any level will do as targets, since each request must stop before
            // it changes anything.
            var (typeId, levelId) = _host.Read(() => (
                new FilteredElementCollector(_doc).OfClass(typeof(WallType)).First().Id.Value,
                new FilteredElementCollector(_doc).OfClass(typeof(Level)).First().Id.Value));

            // Three direct writes, each with its own argument names and none with a pairingId.
            foreach (var (action, args) in new[]
            {
                ("duplicate_type", $"\"sourceTypeId\":{typeId},\"newTypeName\":\"Direct copy\""),
                ("load_family", "\"familyName\":\"Direct family\",\"rfaPath\":\"/nowhere/Direct family.rfa\""),
                ("set_parameters", $"\"targetElementId\":{levelId},\"parameterValues\":{{\"Comments\":\"direct\"}}"),
            })
            {
                var reply = await Ask($"{{\"action\":\"{action}\",\"requestId\":\"d-{action}\",{args}}}");
                Assert.Equal("query_error", Str(reply["type"]));
                // The error text must name PresentationFramework, the assembly whose load fails.
                Assert.Contains("PresentationFramework", Str(reply["error"]));
            }

            // All three must hold together: no Direct copy type, no Direct family, and an empty
            // Comments value on the level.
            Assert.True(_host.Read(() =>
                !new FilteredElementCollector(_doc).OfClass(typeof(WallType)).Any(t => t.Name == "Direct copy")
                && !new FilteredElementCollector(_doc).OfClass(typeof(Family)).Any(f => f.Name == "Direct family")
                && string.IsNullOrEmpty(_doc.GetElement(new ElementId(levelId)).LookupParameter("Comments")?.AsString())));
        });

        [Fact]
        public async Task AuthorMelnetro_EnabledByAuthOk_DrawsTheBaselines()
        {
            var client = await _fixture.ConnectJoinedAsync();
            Relay.AuthOkFields["melnetroEnabled"] = true;
            // A new folder under the temp path, named by a GUID in N format so no two runs share
            // it; the file inside is left for the action to write.
            var readback = Path.Combine(Path.GetTempPath(), "dralelor-melnetro-" + Guid.NewGuid().ToString("N"), "readback.json");
            try
            {
                // Disconnecting and calling PairedAsync rejoins, so the new auth_ok carries
                // melnetroEnabled, and pairing is sent again only if the client holds no project.
                await client.DisconnectAsync();
                await PairedAsync();
                Assert.True(client.MelnetroEnabled);

                // JsonSerializer.Serialize quotes and escapes the path so backslashes stay valid
                // JSON. The detections give one level, L0 at 0 mm, and two runs in millimetres:
                // 4000 along x, then 3000 along y from that end point.
                var reply = await Ask("{\"action\":\"author_melnetro\",\"requestId\":\"m1\",\"readbackPath\":"
                    + System.Text.Json.JsonSerializer.Serialize(readback) + ",\"detections\":{"
                    + "\"project\":{\"name\":\"Relay flat\"},"
                    + "\"levels\":[{\"id\":\"L0\",\"name\":\"Level 1\",\"elevation_mm\":0}],"
                    + "\"runs\":["
                    + "{\"id\":\"r1\",\"level_id\":\"L0\",\"baseline_mm\":{\"start\":[0,0],\"end\":[4000,0]}},"
                    + "{\"id\":\"r2\",\"level_id\":\"L0\",\"baseline_mm\":{\"start\":[4000,0],\"end\":[4000,3000]}}]}}");

                Assert.Equal("author_melnetro_response", Str(reply["type"]));
                Assert.Equal("done", Str(reply["status"]));
                Assert.Equal(readback, Str(reply["readbackPath"]));
                Assert.True(File.Exists(readback));
                // Each created baseline must be a CurveElement owned by the view named Level 1,
                // which ties the lines to that level's view.
                var lines = reply["baselinesCreated"]!.AsArray().Select(b => (long)b!["elementId"]!).ToList();
                Assert.Equal(2, lines.Count);
                Assert.All(lines, id => Assert.Equal("Level 1", _host.Read(() =>
                    _doc.GetElement(((CurveElement)_doc.GetElement(new ElementId(id))).OwnerViewId).Name)));
            }
            finally
            {
                Relay.AuthOkFields.Remove("melnetroEnabled");
                await client.DisconnectAsync();
                // Deletes the whole GUID folder, readback file included, and only if it was
                // created.
                if (Directory.Exists(Path.GetDirectoryName(readback)))
                    Directory.Delete(Path.GetDirectoryName(readback)!, recursive: true);
            }
        }

        [Fact]
        public async Task CxrColumnHostThenBake_FromTheWebApp_PlacesTheColumnAndPutsBarsInIt()
        {
            await PairedAsync();
            // Builds a closed 0.4 by 0.4 square from four line segments; (i + 1) % 4 wraps the
            // last corner back to the first, so at i = 3 the segment runs from (0, 0.4) to (0, 0).
            var square = new JsonArray();
            var corners = new[] { (0.0, 0.0), (0.4, 0.0), (0.4, 0.4), (0.0, 0.4) };
            for (var i = 0; i < 4; i++)
            {
                var (x0, y0) = corners[i];
                var (x1, y1) = corners[(i + 1) % 4];
                square.Add(new JsonObject
                {
                    ["kind"] = "line",
                    ["points"] = new JsonArray(
                        new JsonObject { ["x"] = x0, ["y"] = y0, ["z"] = 0 },
                        new JsonObject { ["x"] = x1, ["y"] = y1, ["z"] = 0 }),
                });
            }
            // The host request carries the column id C-bake, a position and one concrete solid
            // that uses the square as its outer loop, with a base of 0 and a height of 3.
            var host = await Relay.RequestAsync(new JsonObject
            {
                ["action"] = "create_cxr_column_host",
                ["requestId"] = "b-host",
                ["columnId"] = "C-bake",
                ["position"] = new JsonObject { ["x"] = 5, ["y"] = 5, ["z"] = 0 },
                ["levelName"] = "Level 1",
                ["bundle"] = new JsonObject
                {
                    ["host_concrete_element_id"] = "C-bake",
                    ["concrete_solids"] = new JsonArray(new JsonObject
                    {
                        ["solid_id"] = "s1",
                        ["host_concrete_element_id"] = "C-bake",
                        ["outer_loop"] = square,
                        ["base_elevation_m"] = 0,
                        ["height_m"] = 3,
                    }),
                },
            });
            Assert.Equal("create_cxr_column_host_response", Str(host["type"]));
            Assert.Equal("C-bake", Str(host["columnId"]));
            // The host element id is kept so the bars can be checked against it.
            var hostId = (long)host["hostElementId"]!;
            Assert.True(_host.Read(() => _doc.GetElement(new ElementId(hostId)) != null));

            // A longitudinal 16M bar at (x, y) whose centreline runs from z 0.05 to 2.95, inside
            // the solid's height of 0 to 3.
            JsonObject Bar(string id, double x, double y) => new()
            {
                ["rebar_id"] = id,
                ["role"] = "longitudinal",
                ["bar_designation"] = "16M",
                ["bar_diameter_m"] = 0.016,
                ["centerline"] = new JsonArray(
                    new JsonObject { ["x"] = x, ["y"] = y, ["z"] = 0.05 },
                    new JsonObject { ["x"] = x, ["y"] = y, ["z"] = 2.95 }),
            };
            // The bake names the column only by columnId, so the add-in must find the host made
            // above from C-bake. The two bars sit at (0.05, 0.05) and (0.35, 0.35), each 0.05 in
            // from a corner of the 0 to 0.4 square.
            var reply = await Relay.RequestAsync(new JsonObject
            {
                ["action"] = "bake_cxr_reinforcement",
                ["requestId"] = "b1",
                ["columnId"] = "C-bake",
                ["rebar"] = new JsonArray(Bar("b-1", 0.05, 0.05), Bar("b-2", 0.35, 0.35)),
            });

            Assert.Equal("bake_cxr_reinforcement_response", Str(reply["type"]));
            var ids = reply["createdRebarIds"]!.AsArray().Select(i => (long)i!).ToList();
            Assert.Equal(2, ids.Count);
            // Each created Rebar's GetHostId must equal the host element id, so both bars were
            // placed in that column.
            Assert.All(ids, id => Assert.Equal(hostId, _host.Read(() => ((Autodesk.Revit.DB.Structure.Rebar)_doc.GetElement(new ElementId(id))).GetHostId().Value)));
        }
    }
}
