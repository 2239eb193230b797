/*
 * Sends structural write actions through the shared PipeHost and checks both the JSON reply and
 * the model it leaves behind. Each test starts its own document and arms Autonomous on a fresh
 * connection before sending anything. Column and Bar build the anonymous argument objects in
 * metres: a square outline of four Line segments 3 m high, and vertical bars from 0.05 to 2.95 m.
 * Every model read, from the Rebar collector to bounding boxes, goes through _host.Read. Send logs
 * each action with its reply, so a failed assertion can be matched to what came back.
 */
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Xunit;
using Xunit.Abstractions;

namespace Dralelor.RevitPlugin.Tests.LocalPipe
{
    /// <summary>CXR column hosts, their reinforcement and the foundation batch, sent through
    /// PipeDispatcher.DispatchAsync as Autonomous.</summary>
    public class StructureJobsTests
    {
        /// <summary>
        /// One host instance is shared by every test; isolation comes from each test calling
        /// NewDocument, not from a new host.
        /// </summary>
        private readonly PipeHost _host = PipeHost.Instance;
        private readonly ITestOutputHelper _out;

        public StructureJobsTests(ITestOutputHelper output) => _out = output;

        /// <summary>
        /// Awaits the reply before logging it as "action -&gt; json", so the log shows exactly the
        /// object the assertions read.
        /// </summary>
        private async Task<JsonObject> Send(string action, object args)
        {
            var reply = await _host.SendAsync(action, args);
            _out.WriteLine(action + " -> " + reply.ToJsonString());
            return reply;
        }

        /// <summary>
        /// One straight segment at z = 0 in metres; four of them, each starting where the last
        /// ended, close the column's outline.
        /// </summary>
        private static object Line(double x0, double y0, double x1, double y1) =>
            new { kind = "line", points = new[] { new { x = x0, y = y0, z = 0.0 }, new { x = x1, y = y1, z = 0.0 } } };

        /// <summary>A 400 x 400 mm column, 3 m tall, on Level 1: rectangular, so the bundled column family hosts it
        /// unless the bundle asks for a DirectShape; with bars, they are baked inline.</summary>
        private static object Column(string columnId, string? strategy = null, double? rotationDeg = null, params object[] rebar) => new
        {
            columnId,
            levelName = "Level 1",
            position = new { x = 0.0, y = 0.0, z = 0.0 },
            rotationDeg,
            includeReinforcement = rebar.Length > 0,
            bundle = new
            {
                host_concrete_element_id = columnId,
                host_strategy = strategy,
                rebar,
                concrete_solids = new[]
                {
                    new
                    {
                        // The solid carries the same host_concrete_element_id as the bundle, which
                        // ties outline and bars to one column; the loop spans -0.2 to 0.2 on both
                        // axes.
                        solid_id = columnId + "-s", host_concrete_element_id = columnId, category = "OST_StructuralColumns",
                        outer_loop = new[] { Line(-0.2, -0.2, 0.2, -0.2), Line(0.2, -0.2, 0.2, 0.2), Line(0.2, 0.2, -0.2, 0.2), Line(-0.2, 0.2, -0.2, -0.2) },
                        base_elevation_m = 0.0, height_m = 3.0,
                    },
                },
            },
        };

        /// <summary>
        /// A straight longitudinal bar at (x, y) in metres, stopping 0.05 m short of base and top;
        /// offsets of ±0.15 keep it inside the 0.2 half-width.
        /// </summary>
        private static object Bar(string id, double x, double y) => new
        {
            rebar_id = id, role = "longitudinal", bar_designation = "16M", bar_diameter_m = 0.016,
            centerline = new[] { new { x, y, z = 0.05 }, new { x, y, z = 2.95 } },
        };

        /// <summary>
        /// Collects every Rebar in the document, so counts include bars from every column the test
        /// made.
        /// </summary>
        private List<Rebar> Rebars(Document doc) =>
            _host.Read(() => new FilteredElementCollector(doc).OfClass(typeof(Rebar)).Cast<Rebar>().ToList());

        [Fact]
        public async Task CreateCxrColumnHost_MakesOneHostPerColumn()
        {
            var doc = _host.NewDocument();
            // The armed account is disposed when the test ends, because of await using.
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());

            var a = await Send("create_cxr_column_host", Column("C1"));
            // C2 asks for a DirectShape turned 45 degrees with two bars, so includeReinforcement
            // is true and the bars are baked in the same call.
            var b = await Send("create_cxr_column_host", Column("C2", "directshape", 45, Bar("b1", -0.15, -0.15), Bar("b2", 0.15, 0.15)));

            Assert.Equal("bench_result", (string?)a["type"]);
            // The host id comes from writeResult.doorA.hostElementId; two different ids show each
            // column gets its own host.
            long hostA = (long)a["writeResult"]!["doorA"]!["hostElementId"]!;
            long hostB = (long)b["writeResult"]!["doorA"]!["hostElementId"]!;
            Assert.NotEqual(hostA, hostB);
            Assert.NotNull(_host.Read(() => doc.GetElement(new ElementId(hostA))));
            // The DirectShape host holds its bars and is turned 45 degrees: its box is the square's diagonal wide.
            var shape = Assert.IsType<DirectShape>(_host.Read(() => doc.GetElement(new ElementId(hostB))));
            // C1 has no bars, so exactly two Rebars exist, and both must report hostB as their
            // host.
            Assert.Equal(new[] { hostB, hostB }, Rebars(doc).Select(r => _host.Read(() => r.GetHostId().Value)));
            // Worked: the half-diagonal of the 0.4 m square is 0.2·√2 ≈ 0.2828 m, and at 0.3048 m
            // per foot that is ≈ 0.928 ft, compared to six places.
            Assert.Equal(0.2 * Math.Sqrt(2) / 0.3048, _host.Read(() => shape.get_BoundingBox(null).Max.X), 6);
        }

        [Fact]
        public async Task CreateCxrColumnHost_MissingColumnId_IsRefused()
        {
            var doc = _host.NewDocument();
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());

            // Only levelName is sent, so the refusal must name the missing columnId.
            var reply = await Send("create_cxr_column_host", new { levelName = "Level 1" });

            Assert.Equal("error_response", (string?)reply["type"]);
            Assert.Contains("columnId", (string?)reply["message"]);
        }

        [Theory]
        [InlineData("family")]
        [InlineData("directshape")]
        public async Task BakeCxrReinforcement_PlacesEachBarInTheHost(string strategy)
        {
            var doc = _host.NewDocument();
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());
            // The bake addresses its host by columnId, so the host has to exist first.
            await Send("create_cxr_column_host", Column("C1", strategy));

            var reply = await Send("bake_cxr_reinforcement", new { columnId = "C1", rebar = new[] { Bar("b1", -0.15, -0.15), Bar("b2", 0.15, -0.15), Bar("b3", 0.15, 0.15) } });

            Assert.Equal("bench_result", (string?)reply["type"]);
            // "changed" counts the bars written, three here, matching the Rebars found afterwards.
            Assert.Equal(3, (int?)reply["writeResult"]!["changed"]);
            Assert.Equal(3, Rebars(doc).Count);
        }

        [Fact]
        public async Task CreateBatch_PlacesFootingsAndPilesAndReportsTheBadRow()
        {
            var doc = _host.NewDocument();
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());

            // The last row names a level that does not exist; the batch as a whole still answers
            // bench_result and places the other three rows.
            var reply = await Send("create_batch", new
            {
                elements = new object[]
                {
                    new { action = "create_footing", structuralRole = "pad", bimElementId = "F1", levelName = "Level 1", position = new { x = 0.0, y = 0.0, z = 0.0 }, widthFt = 4.0, lengthFt = 4.0, thicknessFt = 1.5 },
                    new { action = "create_footing", structuralRole = "pad", bimElementId = "F2", levelName = "Level 1", position = new { x = 20.0, y = 0.0, z = 0.0 }, widthFt = 5.0, lengthFt = 5.0, thicknessFt = 1.5 },
                    new { action = "create_pile", bimElementId = "P1", levelName = "Level 1", position = new { x = 0.0, y = 20.0, z = 0.0 }, diameterFt = 1.5, depthFt = 30.0 },
                    new { action = "create_footing", structuralRole = "pad", bimElementId = "F3", levelName = "No Such Level", position = new { x = 40.0, y = 0.0, z = 0.0 }, widthFt = 4.0, lengthFt = 4.0, thicknessFt = 1.5 },
                },
            });

            Assert.Equal("bench_result", (string?)reply["type"]);
            var placed = _host.Read(() => new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                .Select(i => i.Category.BuiltInCategory).ToList());
            Assert.Equal(3, placed.Count);
            // The pile is counted under OST_StructuralFoundation too, so all three placed
            // instances share that category.
            Assert.Equal(3, placed.Count(c => c == BuiltInCategory.OST_StructuralFoundation));
            // The refused row is identified by its bimElementId somewhere in the reply.
            Assert.Contains("F3", reply.ToJsonString());
            // The pile's plan box is its 1.5 ft diameter; its 30 ft length runs down.
            var pile = _host.Read(() => new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                .Single(i => ((LocationPoint)i.Location).Point.Y > 10).get_BoundingBox(null));
            Assert.Equal(1.5, pile.Max.X - pile.Min.X, 6);
            Assert.Equal(1.5, pile.Max.Y - pile.Min.Y, 6);
            Assert.Equal(30.0, pile.Max.Z - pile.Min.Z, 6);
        }
    }
}
