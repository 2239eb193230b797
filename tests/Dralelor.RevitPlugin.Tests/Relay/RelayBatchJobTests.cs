/*
 * Runs create_batch end to end over the relay. Each test joins the add-in's client, arms
 * Autonomous on its own document and wraps the batch in agent_dispatch. It then reads back each
 * built element by the revitElementId its created row reports. The row helpers build JSON in feet,
 * and the walls they make stand on Level 1 at 10 ft. LoadFamily writes a one-type family file to a
 * temp folder and loads it, so door and window rows can name a family type. The last test chains
 * batches, feeding a wall's sync id into later part rows as ownerRef.
 */
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Dralelor.Relay;
using Dralelor.RevitPlugin.LocalPipe;
using Dralelor.RevitPlugin.Revit;
using Dralelor.RevitPlugin.Support;
using Xunit;
using Xunit.Abstractions;

namespace Dralelor.RevitPlugin.Tests.Relay
{
    /// <summary>
    /// `create_batch` carried by `agent_dispatch` to MessageHandler.ProcessBatchAsync through the
    /// add-in's own client, under an armed, entitled Autonomous, against the stand-in host.
    /// </summary>
    [Collection("Relay")]
    public class RelayBatchJobTests
    {
        /// <summary>
        /// The fixture is shared by the "Relay" collection; it holds the relay server and the
        /// connect and arm helpers.
        /// </summary>
        private readonly RelayFixture _fixture;
        private readonly ITestOutputHelper _out;
        private readonly PipeHost _host = PipeHost.Instance;
        private readonly Document _doc;

        public RelayBatchJobTests(RelayFixture fixture, ITestOutputHelper output)
        {
            _fixture = fixture;
            _out = output;
            // The first eight hex digits of a new Guid keep each test's document title distinct.
            _doc = _host.NewDocument("Relay batch " + Guid.NewGuid().ToString("N")[..8]);
        }

        private RelayServer Relay => _fixture.Relay;

        /// <summary>
        /// Gives null for a missing node, for a node that is not a value, or for a non-string
        /// value, so assertions compare with null instead of throwing.
        /// </summary>
        private static string? Str(JsonNode? node) =>
            node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

        /// <summary>Sends one create_batch inside agent_dispatch, armed as the ribbon arms Autonomous.</summary>
        private async Task<JsonObject> BatchAsync(string requestId, JsonArray elements)
        {
            // The client joins before arming, and the request is sent only inside
            // UnderAutonomousAsync, so the batch always runs armed.
            await _fixture.ConnectJoinedAsync();
            // The lambda always assigns the reply before this method returns it.
            JsonObject reply = null!;
            await _fixture.UnderAutonomousAsync(_doc, async () =>
            {
                // The outer requestId names the dispatch; the inner one gets an "inner-" prefix so
                // the two can be told apart in the log.
                reply = await Relay.RequestAsync(new JsonObject
                {
                    ["action"] = "agent_dispatch",
                    ["requestId"] = requestId,
                    ["principal"] = new JsonObject { ["userId"] = Relay.UserId },
                    ["pairingId"] = "pair-batch",
                    ["callerLabel"] = "Relay batch agent",
                    ["payload"] = new JsonObject { ["action"] = "create_batch", ["requestId"] = "inner-" + requestId, ["elements"] = elements },
                });
                _out.WriteLine(reply.ToJsonString());
            });
            return reply;
        }

        private static JsonObject P(double x, double y, double z = 0) => new() { ["x"] = x, ["y"] = y, ["z"] = z };

        /// <summary>
        /// The default type is Generic - 8"; every wall goes on Level 1 at 10 ft.
        /// </summary>
        private static JsonObject Wall(string id, JsonObject p1, JsonObject p2, string type = "Generic - 8\"") => new()
        {
            ["action"] = "create_wall", ["bimElementId"] = id, ["p1"] = p1, ["p2"] = p2,
            ["wallType"] = type, ["levelName"] = "Level 1", ["heightFt"] = 10,
        };

        /// <summary>Loads a family of the category with one type, as the user loads one from the library.</summary>
        private void LoadFamily(string name, BuiltInCategory category, string type)
        {
            // A fresh temp folder per load keeps two loads of the same family name from sharing a
            // file.
            var path = Path.Combine(Path.GetTempPath(), "dralelor-t-" + Guid.NewGuid().ToString("N")[..8], name + ".rfa");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, new JsonObject
            {
                ["format"] = "revit-stand-in-document", ["version"] = 1, ["title"] = name, ["isFamily"] = true, ["elements"] = new JsonArray(),
                ["family"] = new JsonObject
                {
                    ["name"] = name, ["category"] = category.ToString(),
                    ["types"] = new JsonArray(new JsonObject { ["name"] = type }),
                },
            }.ToJsonString());
            // The load runs inside Build and must return true; the folder is deleted as soon as
            // the load returns.
            Assert.True(_host.Build(_doc, () => _doc.LoadFamily(path, null, out _)));
            Directory.Delete(Path.GetDirectoryName(path)!, true);
        }

        private T Get<T>(JsonObject reply, int row) where T : Element
        {
            // Finds the created entry whose index is the row; Single fails if it is missing or
            // repeated, and the element must be of type T.
            var id = (long)reply["created"]!.AsArray().Single(c => (int)c!["index"]! == row)!["revitElementId"]!;
            return _host.Read(() => Assert.IsAssignableFrom<T>(_doc.GetElement(new ElementId(id))));
        }

        [Fact]
        public async Task CreateBatch_RowsOfEveryKind_AreBuiltAndTheBadRowFails()
        {
            // Each family gets one type, referenced by rows as "Family : Type".
            LoadFamily("Single-Flush", BuiltInCategory.OST_Doors, "36\" x 80\"");
            LoadFamily("Fixed", BuiltInCategory.OST_Windows, "36\" x 48\"");
            // A freeform open bar in metres, 1 m long along x at z 0.075, attached to the footing
            // row below.
            var bar = new JsonObject
            {
                ["rebar_id"] = "F1-b1", ["role"] = "freeform", ["rebar_style"] = "Standard", ["is_closed"] = false,
                ["bar_designation"] = "15M", ["bar_diameter_m"] = 0.016,
                ["paths"] = new JsonArray(new JsonArray(new JsonObject { ["kind"] = "line", ["points"] = new JsonArray(P(-0.5, 0, 0.075), P(0.5, 0, 0.075)) })),
            };

            // Nine rows: indices 0 to 7 are valid, and row 8 names an owner wall that does not
            // exist.
            var reply = await BatchAsync("b-kinds", new JsonArray
            {
                Wall("W1", P(0, 0), P(20, 0)),
                Wall("W2", P(20, 0), P(20, 15)),
                new JsonObject { ["action"] = "place_door", ["bimElementId"] = "D1", ["position"] = P(5, 0), ["hostWallIndex"] = 0, ["familyType"] = "Single-Flush : 36\" x 80\"", ["levelName"] = "Level 1" },
                new JsonObject { ["action"] = "place_window", ["bimElementId"] = "N1", ["position"] = P(20, 7), ["hostWallIndex"] = 1, ["familyType"] = "Fixed : 36\" x 48\"", ["levelName"] = "Level 1", ["sillHeightFt"] = 3 },
                new JsonObject { ["action"] = "place_column", ["bimElementId"] = "C1", ["position"] = P(10, 7), ["shape"] = "rect", ["widthFt"] = 1.5, ["depthFt"] = 1.5, ["heightFt"] = 10, ["levelName"] = "Level 1" },
                new JsonObject
                {
                    ["action"] = "create_footing", ["bimElementId"] = "F1", ["structuralRole"] = "pad", ["position"] = P(10, 7), ["levelName"] = "Level 1",
                    ["widthFt"] = 4, ["lengthFt"] = 4, ["thicknessFt"] = 1.5, ["footingRebar"] = new JsonArray(bar),
                },
                new JsonObject
                {
                    ["action"] = "create_floor", ["bimElementId"] = "S1", ["levelName"] = "Level 1", ["floorType"] = "Generic 12\"",
                    ["contours"] = new JsonArray(new JsonArray(P(0, 0), P(20, 0), P(20, 15), P(0, 15))),
                },
                new JsonObject { ["action"] = "create_room", ["bimElementId"] = "R1", ["position"] = P(10, 7), ["levelName"] = "Level 1", ["label"] = "Office", ["roomNumber"] = "101" },
                new JsonObject { ["action"] = "create_wall_parts", ["bimElementId"] = "X1", ["ownerRef"] = "no-such-wall" },
            });

            // One failed row makes the status "partial" rather than "done", while the eight good
            // rows are still created.
            Assert.Equal("partial", Str(reply["status"]));
            Assert.Equal(8, (int)reply["summary"]!["created"]!);
            var created = reply["created"]!.AsArray();
            // Created entries keep batch order 0 to 7, and the single failure is row 8 with
            // host_not_found.
            Assert.Equal(Enumerable.Range(0, 8), created.Select(c => (int)c!["index"]!));
            Assert.All(created, c => Assert.Equal("created", Str(c!["outcome"])));
            var failure = Assert.Single(reply["failures"]!.AsArray());
            Assert.Equal(8, (int)failure!["index"]!);
            Assert.Equal("host_not_found", Str(failure["code"]));

            var w1 = Get<Wall>(reply, 0);
            var w2 = Get<Wall>(reply, 1);
            _host.Read(() =>
            {
                Assert.Equal("Generic - 8\"", w1.WallType.Name);
                Assert.Equal("Level 1", _doc.GetElement(w1.LevelId).Name);
                return 0;
            });
            // hostWallIndex refers to a batch row: the door names row 0, so it is hosted by W1,
            // and the window names row 1, so it is hosted by W2.
            var door = Get<FamilyInstance>(reply, 2);
            var window = Get<FamilyInstance>(reply, 3);
            var column = Get<FamilyInstance>(reply, 4);
            var footing = Get<FamilyInstance>(reply, 5);
            _host.Read(() =>
            {
                Assert.Equal(BuiltInCategory.OST_Doors, door.Category.BuiltInCategory);
                Assert.Equal("36\" x 80\"", door.Symbol.Name);
                Assert.Equal(w1.Id, door.Host.Id);
                Assert.Equal(BuiltInCategory.OST_Windows, window.Category.BuiltInCategory);
                Assert.Equal(w2.Id, window.Host.Id);
                Assert.Equal(BuiltInCategory.OST_StructuralColumns, column.Category.BuiltInCategory);
                Assert.Equal(BuiltInCategory.OST_StructuralFoundation, footing.Category.BuiltInCategory);
                // Every placed instance reports the same level as W1, Level 1.
                Assert.All(new[] { door, window, column, footing }, i => Assert.Equal(w1.LevelId, i.LevelId));
                return 0;
            });
            // The footing's entry lists createdRebarIds, and every id must be a Rebar hosted on
            // that footing.
            var rebarIds = created.Single(c => (int)c!["index"]! == 5)!["createdRebarIds"]!.AsArray()
                .Select(id => (long)id!).ToList();
            Assert.NotEmpty(rebarIds);
            Assert.True(_host.Read(() => rebarIds.All(id => _doc.GetElement(new ElementId(id)) is Rebar r
                && r.GetHostId() == footing.Id)));
            // The floor keeps its named type and sits on W1's level.
            var floor = Get<Floor>(reply, 6);
            Assert.Equal("Generic 12\"", _host.Read(() => floor.FloorType.Name));
            Assert.Equal(w1.LevelId, _host.Read(() => floor.LevelId));
            // The room keeps the roomNumber it was given.
            var room = Get<Room>(reply, 7);
            Assert.Equal("101", _host.Read(() => room.Number));
        }

        [Fact]
        public async Task CreateBatch_VerticalStudAndTurnedColumn_LandAsAsked()
        {
            var reply = await BatchAsync("b-upright", new JsonArray
            {
                new JsonObject
                {
                    // A vertical stud from z 0 to z 8 ft, placed by start and end points rather
                    // than by a position.
                    ["action"] = "place_framing", ["bimElementId"] = "V1", ["familyType"] = "DRALELOR_Timber-Stud : 2x4",
                    ["startPoint"] = P(5, 5, 0), ["endPoint"] = P(5, 5, 8), ["levelName"] = "Level 1",
                },
                new JsonObject { ["action"] = "place_column", ["bimElementId"] = "C2", ["position"] = P(10, 7), ["shape"] = "rect", ["widthFt"] = 1, ["depthFt"] = 2, ["heightFt"] = 10, ["levelName"] = "Level 1", ["rotationDeg"] = -30 },
            });

            Assert.Equal("done", Str(reply["status"]));
            // The stud's top stays on its own level even with Level 2 above it.
            var stud = Get<FamilyInstance>(reply, 0);
            // A top at exactly 8 ft shows the stud keeps its end point rather than reaching the
            // level above.
            Assert.Equal(8, _host.Read(() => stud.get_BoundingBox(null).Max.Z), 6);
            // A negative angle turns the column clockwise.
            var column = Get<FamilyInstance>(reply, 1);
            // Worked: -30 degrees is -π/6 ≈ -0.5236 radians on the column's location.
            Assert.Equal(-Math.PI / 6, _host.Read(() => ((LocationPoint)column.Location).Rotation), 6);
        }

        [Fact]
        public async Task CreateBatch_WallPartsThenDivideWallLayer_DividesTheLayersParts()
        {
            // A layered partition type; the part count later shows it has three layers.
            var made = await BatchAsync("b-wall", new JsonArray { Wall("PW", P(0, 0), P(20, 0), "Interior - 4 7/8\" Partition (1-hr)") });
            var wall = Get<Wall>(made, 0);
            // The wall's sync id is what later rows pass as ownerRef, so it must be present.
            var syncId = _host.Read(() => wall.ReadSyncId());
            Assert.False(string.IsNullOrEmpty(syncId));

            var parts = await BatchAsync("b-parts", new JsonArray
            {
                new JsonObject { ["action"] = "create_wall_parts", ["bimElementId"] = "PW-parts", ["ownerRef"] = syncId },
            });
            Assert.Equal("done", Str(parts["status"]));
            // One leaf per layer, so three layers give three parts.
            Assert.Equal(new[] { 1, 1, 1 }, parts["created"]![0]!["actionResult"]!["layers"]!.AsArray().Select(l => (int)l!["leafCount"]!));
            var layerParts = _host.Read(() => PartUtils.GetAssociatedParts(_doc, wall.Id, false, true).ToList());
            Assert.Equal(3, layerParts.Count);

            // A piece's extent is in the wall frame's u (along the wall) and v (up) coordinates,
            // in feet.
            var piece = (string id, double u0, double u1) => new JsonObject
            {
                ["pieceId"] = id, ["fillId"] = "fill-" + id, ["stockSize"] = "4x10",
                ["extent"] = new JsonObject { ["uMin"] = u0, ["uMax"] = u1, ["vMin"] = 0, ["vMax"] = 10 },
            };
            var divided = await BatchAsync("b-divide", new JsonArray
            {
                new JsonObject
                {
                    // Layer 1 is checked by function, thickness (3.625 in / 12 ≈ 0.302 ft) and
                    // material before dividing; one joint at u = 10 splits the 20 ft layer into
                    // pieces 0–10 and 10–20.
                    ["action"] = "divide_wall_layer", ["bimElementId"] = "PW-core", ["ownerRef"] = syncId, ["layerIndex"] = 1,
                    ["layerCheck"] = new JsonObject { ["function"] = "Structure", ["thicknessFt"] = 3.625 / 12, ["materialName"] = "Metal Stud Layer" },
                    ["frame"] = new JsonObject { ["origin"] = P(0, 0), ["uAxis"] = P(1, 0), ["vAxis"] = P(0, 0, 1) },
                    ["gapFt"] = 0,
                    ["joints"] = new JsonArray(new JsonObject
                    {
                        ["jointId"] = "j1", ["start"] = new JsonObject { ["u"] = 10, ["v"] = 0 }, ["end"] = new JsonObject { ["u"] = 10, ["v"] = 10 },
                    }),
                    ["pieces"] = new JsonArray(piece("p1", 0, 10), piece("p2", 10, 20)),
                },
            });

            Assert.Equal("done", Str(divided["status"]));
            var pieceIds = divided["created"]![0]!["actionResult"]!["made"]!["partIds"]!.AsArray().Select(id => (long)id!).ToList();
            Assert.Equal(2, pieceIds.Count);
            var leaves = _host.Read(() => PartUtils.GetAssociatedParts(_doc, wall.Id, false, true).Select(id => id.Value).ToList());
            // Worked: three layer parts, with the core replaced by its two pieces, leave 2 + 2 = 4
            // leaf parts, and both new pieces are among them.
            Assert.Equal(4, leaves.Count);
            Assert.All(pieceIds, id => Assert.Contains(id, leaves));
            Assert.True(_host.Read(() => pieceIds.All(id => _doc.GetElement(new ElementId(id)) is Part)));
        }
    }
}
