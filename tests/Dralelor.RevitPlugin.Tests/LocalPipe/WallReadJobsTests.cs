/*
 * Sends wall read actions through the shared PipeHost against the small model Walls builds, and
 * compares reply fields with values read from the model directly. Walls returns wall ids in
 * creation order and level ids in elevation order. read_walls reports a document version, and
 * read_changes takes that version back as sinceVersion. The final theory sends wrongly named
 * arguments and checks that the error names the right parameter and the element count does not
 * move.
 */
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Xunit;

namespace Dralelor.RevitPlugin.Tests.LocalPipe
{
    /// <summary>Through the pipe: walls, wall assemblies, host framing, changes since a version.</summary>
    public class WallReadJobsTests
    {
        private readonly PipeHost host = PipeHost.Instance;

        /// <summary>Two walls meeting at a corner on Level 1 and one wall on Level 2.</summary>
        private (Document Doc, long[] Walls, long[] Levels) Walls()
        {
            var doc = host.NewDocument();
            var (walls, levels) = host.Build(doc, () =>
            {
                var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).ToList();
                var wallType = new FilteredElementCollector(doc).OfClass(typeof(WallType)).First().Id;
                // Each wall's base line sits at its level's elevation; height 10 ft, offset 0, not
                // flipped, not structural.
                Wall Make(double x0, double y0, double x1, double y1, Level level) =>
                    Wall.Create(doc, Line.CreateBound(new XYZ(x0, y0, level.Elevation), new XYZ(x1, y1, level.Elevation)), wallType, level.Id, 10, 0, false, false);
                // walls[0] runs from (0,0) to (20,0) and walls[1] starts at its end, forming the
                // corner; walls[2] is 12 ft long on levels[1].
                return (new[] { Make(0, 0, 20, 0, levels[0]).Id.Value, Make(20, 0, 20, 15, levels[0]).Id.Value, Make(0, 0, 12, 0, levels[1]).Id.Value },
                        levels.Select(l => l.Id.Value).ToArray());
            });
            return (doc, walls, levels);
        }

        [Fact]
        public async Task QueryWallGeometry_MeasuresTheWall()
        {
            var (doc, walls, _) = Walls();

            // walls[1] runs from (20,0) to (20,15), so its length is 15 ft.
            var reply = await host.SendAsync("query_wall_geometry", new { wallElementId = walls[1] });

            var geometry = reply["geometry"]!;
            Assert.True((bool)geometry["success"]!);
            Assert.Equal(15.0, (double)geometry["wallLengthFt"]!, 6);
            Assert.Equal(10.0, (double)geometry["wallHeightFt"]!, 6);
            Assert.Equal("Level 1", (string?)geometry["levelName"]);
            // The expected type name is read from the model rather than hard-coded.
            Assert.Equal(host.Read(() => doc.GetElement(new ElementId(walls[1])).Name), (string?)geometry["wallTypeName"]);
        }

        [Fact]
        public async Task ReadWallAssembly_ReadsTheWallItsJoinsAndItsTypesLayers()
        {
            var (doc, walls, _) = Walls();
            // The layer count is read from the type's compound structure before the call, so the
            // reply can be compared with it.
            var layers = host.Read(() => ((Wall)doc.GetElement(new ElementId(walls[0]))).WallType.GetCompoundStructure().LayerCount);

            var reply = await host.SendAsync("read_wall_assembly", new { elementId = walls[0] });

            var assembly = reply["assembly"]!;
            Assert.Equal(walls[0], (long)assembly["wall"]!["elementId"]!);
            // walls[1] begins where walls[0] ends, so it is the only wall joined at that end.
            Assert.Equal(new[] { walls[1] }, assembly["wall"]!["joinedAtEnd"]!.AsArray().Select(i => (long)i!));
            Assert.Equal(10.0, (double)assembly["wall"]!["heightFt"]!, 6);
            Assert.Equal(layers, assembly["wallType"]!["layers"]!.AsArray().Count);
        }

        [Fact]
        public async Task ReadWalls_PagesTheWallsByLevel()
        {
            var (_, walls, levels) = Walls();

            var all = await host.SendAsync("read_walls");
            var upper = await host.SendAsync("read_walls", new { levelIds = new[] { levels[1] } });

            // Levels come in elevation order: two walls on the lower one, one on the upper.
            Assert.Equal(new[] { 2, 1 }, all["levels"]!.AsArray().Select(l => (int)l!["wallCount"]!));
            // Unfiltered, the walls come back in creation order.
            Assert.Equal(walls, all["walls"]!.AsArray().Select(w => (long)w!["wall"]!["elementId"]!));
            Assert.Equal(new[] { walls[2] }, upper["walls"]!.AsArray().Select(w => (long)w!["wall"]!["elementId"]!));
            Assert.True((long)all["version"]! > 0);
        }

        [Fact]
        public async Task ReadWalls_OfAnUnknownLevelSaysWhichIdIsNotALevel()
        {
            var (_, walls, _) = Walls();

            // A wall id is passed where a level id belongs; the reply's code is level_not_found
            // and its message names that id.
            var reply = await host.SendAsync("read_walls", new { levelIds = new[] { walls[0] } });

            Assert.Equal("level_not_found", (string?)reply["code"]);
            Assert.Contains(walls[0].ToString(), (string?)reply["message"]);
        }

        [Fact]
        public async Task ReadChanges_ListsTheWallsChangedSinceAReadWallsVersion()
        {
            var (doc, walls, _) = Walls();
            var read = await host.SendAsync("read_walls");
            var version = (long)read["version"]!;
            // After the version is taken, walls[0] is raised to 12 ft and walls[2] is deleted in
            // one Build.
            host.Build(doc, () =>
            {
                ((Wall)doc.GetElement(new ElementId(walls[0]))).get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM).Set(12.0);
                doc.Delete(new ElementId(walls[2]));
                return 0;
            });

            var reply = await host.SendAsync("read_changes", new { sinceVersion = version });

            Assert.Equal("bench_result", (string?)reply["type"]);
            // No reset is reported and the version moves past the one read; both the edited and
            // the deleted ids appear in the reply.
            Assert.Null(reply["reset"]);
            Assert.True((long)reply["version"]! > version);
            var json = reply.ToJsonString();
            Assert.Contains(walls[0].ToString(), json);
            Assert.Contains(walls[2].ToString(), json);
            Assert.Equal(12.0, host.Read(() => ((Wall)doc.GetElement(new ElementId(walls[0]))).get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM).AsDouble()), 6);
        }

        [Fact]
        public async Task ReadHostFraming_ReadsTheHostsExtentAndJoins()
        {
            var (_, walls, _) = Walls();

            // A single hostId answers with hostFraming, while a hostIds list answers with
            // hostFramings, one entry per id.
            var one = await host.SendAsync("read_host_framing", new { hostId = walls[0] });
            var many = await host.SendAsync("read_host_framing", new { hostIds = walls.Take(2).ToArray() });

            var framing = one["hostFraming"]!;
            // walls[0] is 20 ft long, its only joined wall is walls[1], and no framing members
            // have been placed.
            Assert.Equal(20.0, (double)framing["host"]!["lengthFt"]!, 6);
            Assert.Equal(walls[1], (long)framing["joinedWalls"]![0]!["elementId"]!);
            Assert.Empty(framing["members"]!.AsArray());
            Assert.Equal(2, many["hostFramings"]!.AsArray().Count);
        }

        /// <summary>
        /// Each row sends a near-miss argument name, and the message must quote the name the action
        /// expects.
        /// </summary>
        [Theory]
        [InlineData("query_wall_geometry", "{\"elementId\":1}", "wallElementId")]
        [InlineData("read_wall_assembly", "{\"wallElementId\":1}", "elementId")]
        [InlineData("read_changes", "{\"sinceVersion\":\"3\"}", "sinceVersion")]
        [InlineData("read_host_framing", "{\"wallId\":1}", "hostId")]
        public async Task AMissingParameter_IsNamedAndNothingIsRead(string action, string args, string named)
        {
            var (doc, _, _) = Walls();
            var count = host.Read(() => new FilteredElementCollector(doc).GetElementCount());

            var reply = await host.SendAsync(action, JsonNode.Parse(args));

            Assert.Equal("error_response", (string?)reply["type"]);
            Assert.Contains($"'{named}'", (string?)reply["message"]);
            // An unchanged element count shows the refused call built nothing.
            Assert.Equal(count, host.Read(() => new FilteredElementCollector(doc).GetElementCount()));
        }
    }
}
