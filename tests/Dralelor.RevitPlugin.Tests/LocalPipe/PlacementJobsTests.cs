/*
 * Tests that the place_family_instance, place_in_host and place_on_curve actions, sent through the
 * pipe host after arming an autonomous account, really create family instances in the model. Each
 * test makes a new document, loads a family written to a temporary file, arms the account, sends
 * one or more placement requests with points in millimetres and then reads the placed instances
 * back. Lengths and coordinates read from the model are in feet, so the tests convert with 304.8
 * mm per foot.
 */
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;
using Xunit.Abstractions;

namespace Dralelor.RevitPlugin.Tests.LocalPipe
{
    /// <summary>Placing family instances (free, hosted, on a curve), sent through PipeDispatcher.DispatchAsync
    /// as Autonomous.</summary>
    public class PlacementJobsTests
    {
        /// <summary>
        /// Shared pipe host; every test in this class opens its own document through it.
        /// </summary>
        private readonly PipeHost _host = PipeHost.Instance;
        private readonly ITestOutputHelper _out;

        public PlacementJobsTests(ITestOutputHelper output) => _out = output;

        /// <summary>
        /// Sends an action and writes the action name with its raw JSON reply to the test output,
        /// so a failing assertion can be traced to the reply.
        /// </summary>
        private async Task<JsonObject> Send(string action, object args)
        {
            var reply = await _host.SendAsync(action, args);
            _out.WriteLine(action + " -> " + reply.ToJsonString());
            return reply;
        }

        /// <summary>Loads a family file of the category with the given types, as the user loads one from the library.</summary>
        private void LoadFamily(Document doc, string name, BuiltInCategory category, params string[] types) => LoadFamily(doc, name, category, null, types);

        /// <summary>
        /// A null placement leaves the family free-standing; a value such as "WorkPlaneBased" lets
        /// instances sit on a face. Each call writes into its own temporary folder named from the
        /// first 8 hex characters of a new GUID, so repeated loads of the same name never clash.
        /// </summary>
        private void LoadFamily(Document doc, string name, BuiltInCategory category, string? placement, string[] types)
        {
            var path = Path.Combine(Path.GetTempPath(), "dralelor-t-" + Guid.NewGuid().ToString("N")[..8], name + ".rfa");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Writes a JSON description of a family document holding one entry per requested type
            // name and no elements.
            File.WriteAllText(path, new JsonObject
            {
                ["format"] = "revit-stand-in-document", ["version"] = 1, ["title"] = name, ["isFamily"] = true, ["elements"] = new JsonArray(),
                ["family"] = new JsonObject
                {
                    ["name"] = name, ["category"] = category.ToString(), ["placement"] = placement,
                    ["types"] = new JsonArray(types.Select(t => (JsonNode)new JsonObject { ["name"] = t }).ToArray()),
                },
            }.ToJsonString());
            // Loading must succeed inside a build; the bool from LoadFamily is returned through
            // Build and asserted.
            Assert.True(_host.Build(doc, () => doc.LoadFamily(path, null, out _)));
            // The file is no longer needed once the family is in the document, so the whole
            // temporary folder is removed.
            Directory.Delete(Path.GetDirectoryName(path)!, true);
        }

        /// <summary>
        /// Every FamilyInstance in the document, read through the host so model access stays inside
        /// a read.
        /// </summary>
        private List<FamilyInstance> Instances(Document doc) =>
            _host.Read(() => new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().ToList());

        [Fact]
        public async Task PlaceFamilyInstance_PlacesEachTypeAtItsPoint()
        {
            var doc = _host.NewDocument();
            LoadFamily(doc, "Desk", BuiltInCategory.OST_Furniture, "1200 x 600", "1600 x 800");
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());

            // Both requests give points in millimetres; the second is at z 3048 mm, which is 10
            // ft, on Level 2.
            await Send("place_family_instance", new { type = "Desk : 1200 x 600", level = "Level 1", point = new { x = 1000, y = 2000, z = 0 } });
            await Send("place_family_instance", new { type = "Desk : 1600 x 800", level = "Level 2", point = new { x = 5000, y = 2000, z = 3048 } });

            var placed = Instances(doc);
            Assert.Equal(2, placed.Count);
            // Picks the instance by its type name, so the order in which the collector returns
            // instances does not matter.
            var second = _host.Read(() => placed.Single(i => i.Symbol.Name == "1600 x 800"));
            // 5000 mm / 304.8 = 16.404199 ft, compared to 6 decimal places.
            Assert.Equal(5000 / 304.8, _host.Read(() => ((LocationPoint)second.Location).Point.X), 6);
            Assert.Equal("Level 2", _host.Read(() => ((Level)doc.GetElement(second.LevelId)).Name));
        }

        [Fact]
        public async Task PlaceFamilyInstance_MissingLevel_IsRefused()
        {
            var doc = _host.NewDocument();
            LoadFamily(doc, "Desk", BuiltInCategory.OST_Furniture, "1200 x 600");
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());

            // No level is given, so the request must fail with an error reply and leave the model
            // without instances.
            var reply = await Send("place_family_instance", new { type = "Desk : 1200 x 600", point = new { x = 0, y = 0, z = 0 } });

            Assert.Equal("error_response", (string?)reply["type"]);
            Assert.Empty(Instances(doc));
        }

        [Fact]
        public async Task PlaceInHost_PutsDoorsIntoTheWall()
        {
            var doc = _host.NewDocument();
            LoadFamily(doc, "Single Door", BuiltInCategory.OST_Doors, "900 x 2100");
            // A 30 ft wall along the X axis on Level 1, 10 ft high, of the "Generic - 8"" type;
            // its id is returned from the build as a long for the requests.
            var wall = _host.Build(doc, () => Wall.Create(doc, Line.CreateBound(new XYZ(0, 0, 0), new XYZ(30, 0, 0)),
                new FilteredElementCollector(doc).OfClass(typeof(WallType)).First(t => t.Name == "Generic - 8\"").Id,
                new FilteredElementCollector(doc).OfClass(typeof(Level)).First(l => l.Name == "Level 1").Id, 10, 0, false, false).Id.Value);
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());

            // One door is placed by an offset of 1500 mm along the wall, the other by a point at
            // 6000 mm; both ways must end with the wall as host.
            await Send("place_in_host", new { type = "Single Door : 900 x 2100", hostId = wall, hostOffsetMm = 1500 });
            await Send("place_in_host", new { type = "Single Door : 900 x 2100", hostId = wall, point = new { x = 6000, y = 0, z = 0 } });

            var doors = Instances(doc);
            Assert.Equal(2, doors.Count);
            Assert.All(doors, d => Assert.Equal(wall, _host.Read(() => d.Host.Id.Value)));
        }

        [Fact]
        public async Task PlaceFamilyInstance_OnAWallFace_SitsOnTheFace()
        {
            var doc = _host.NewDocument();
            // The work-plane-based placement lets the sign be hosted on a wall face.
            LoadFamily(doc, "Sign", BuiltInCategory.OST_GenericModel, "WorkPlaneBased", new[] { "600 x 400" });
            var wall = _host.Walls(doc, 1)[0];
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());

            // The reply's placedMatchesRequest flag must be true for a sign asked for on the
            // wall's exterior face.
            var reply = await Send("place_family_instance", new { type = "Sign : 600 x 400", host = new { hostId = wall.Id.Value, face = "exterior" }, point = new { x = 1500, y = 0, z = 1200 } });

            Assert.True((bool?)PipeHost.Result(reply)["placedMatchesRequest"]);
            var sign = Instances(doc).Single();
            // The face lies half the wall's width from the wall line along its orientation vector,
            // so the expected point is the requested point shifted by that vector.
            var (point, face) = _host.Read(() => (((LocationPoint)sign.Location).Point, wall.Orientation * (wall.Width / 2)));
            // Expected point: x is 1500 mm in feet plus the face offset, y is the face offset
            // alone because the request gave y 0, and z is 1200 mm in feet.
            Assert.True(point.IsAlmostEqualTo(new XYZ(1500 / 304.8 + face.X, face.Y, 1200 / 304.8), 1e-6), point.ToString());
        }

        [Fact]
        public async Task PlaceOnCurve_PlacesBeamsAlongTheirLines()
        {
            var doc = _host.NewDocument();
            LoadFamily(doc, "W Shapes", BuiltInCategory.OST_StructuralFraming, "W12X26");
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());

            // Two beams at 10 ft elevation on Level 2: the first runs 6000 mm along X, the second
            // 4000 mm along Y from the first one's end.
            await Send("place_on_curve", new { type = "W Shapes : W12X26", level = "Level 2", structural = "beam", start = new { x = 0, y = 0, z = 3048 }, end = new { x = 6000, y = 0, z = 3048 } });
            await Send("place_on_curve", new { type = "W Shapes : W12X26", level = "Level 2", structural = "beam", start = new { x = 6000, y = 0, z = 3048 }, end = new { x = 6000, y = 4000, z = 3048 } });

            var beams = Instances(doc);
            Assert.Equal(2, beams.Count);
            // Curve lengths in feet are turned back into millimetres and sorted, so the check does
            // not rely on the order the instances come back in.
            var lengths = _host.Read(() => beams.Select(b => ((LocationCurve)b.Location).Curve.Length * 304.8).OrderBy(l => l).ToArray());
            Assert.Equal(4000, lengths[0], 3);
            Assert.Equal(6000, lengths[1], 3);
        }
    }
}
