/*
 * Sends the creation actions through the pipe host as an armed autonomous connection and counts or
 * reads the elements that result, each test on a new document. Lengths, heights and offsets go
 * over the pipe in millimetres. They are compared with Revit's internal feet by dividing or
 * multiplying by 304.8. The helpers build square boundaries, place walls and collect elements by
 * class. A refusal must come back as an error_response and leave no element added.
 */
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Xunit;
using Xunit.Abstractions;

namespace Dralelor.RevitPlugin.Tests.LocalPipe
{
    /// <summary>Walls, floors, ceilings, rooms, areas/spaces, separators, openings, shafts, direct shapes and
    /// curtain systems, sent through PipeDispatcher.DispatchAsync as Autonomous.</summary>
    public class CreationJobsTests
    {
        private readonly PipeHost _host = PipeHost.Instance;
        private readonly ITestOutputHelper _out;

        public CreationJobsTests(ITestOutputHelper output) => _out = output;

        /// <summary>
        /// Returns four corners, counter-clockwise from (x0,y0). For example,
        /// Square(1000,1000,1000) gives (1000,1000), (2000,1000), (2000,2000) and (1000,2000).
        /// </summary>
        private static object[] Square(double x0, double y0, double side) => new object[]
        {
            new { x = x0, y = y0 }, new { x = x0 + side, y = y0 }, new { x = x0 + side, y = y0 + side }, new { x = x0, y = y0 + side },
        };

        private async Task<JsonObject> Send(string action, object args)
        {
            var reply = await _host.SendAsync(action, args);
            _out.WriteLine(action + " -> " + reply.ToJsonString());
            return reply;
        }

        /// <summary>
        /// Collects elements inside a read. T must be a class the collector's class filter accepts,
        /// which is why rooms are gathered as SpatialElement below.
        /// </summary>
        private List<T> All<T>(Document doc) where T : Element =>
            _host.Read(() => new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>().ToList());

        /// <summary>
        /// Places a wall 3000 mm high of type Generic - 8" on Level 1 and returns the id from
        /// writeResult.elementId.
        /// </summary>
        private async Task<long> Wall(double x0, double y0, double x1, double y1)
        {
            var reply = await Send("create_wall", new
            {
                start = new { x = x0, y = y0 }, end = new { x = x1, y = y1 }, height = 3000, wallType = "Generic - 8\"", level = "Level 1",
            });
            return (long)reply["writeResult"]!["elementId"]!;
        }

        [Fact]
        public async Task CreateWall_AddsWallsOfTheGivenTypeAndLength()
        {
            var doc = _host.NewDocument();
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());

            var a = await Wall(0, 0, 6000, 0);
            var b = await Wall(6000, 0, 6000, 4000);

            var walls = All<Wall>(doc);
            Assert.Equal(2, walls.Count);
            var wb = walls.Single(w => w.Id.Value == b);
            Assert.Equal("Generic - 8\"", _host.Read(() => wb.WallType.Name));
            // Wall b runs from (6000,0) to (6000,4000), so it is 4000 mm long, or 4000 / 304.8 ≈
            // 13.123360 feet. The length is checked to six decimal places.
            Assert.Equal(4000 / 304.8, _host.Read(() => ((LocationCurve)wb.Location).Curve.Length), 6);
        }

        [Fact]
        public async Task CreateWall_UnknownLevel_IsRefusedAndAddsNothing()
        {
            var doc = _host.NewDocument();
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());

            // No level named Level 9 exists in the new document, so the whole action is refused
            // and no wall is left behind.
            var reply = await Send("create_wall", new
            {
                start = new { x = 0, y = 0 }, end = new { x = 3000, y = 0 }, height = 3000, wallType = "Generic - 8\"", level = "Level 9",
            });

            Assert.Equal("error_response", (string?)reply["type"]);
            Assert.Empty(All<Wall>(doc));
        }

        [Fact]
        public async Task CreateFloor_AddsFloorsWithAHole()
        {
            var doc = _host.NewDocument();
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());

            // The first floor has a 1000 mm square hole inside its 6000 mm boundary and is
            // reported as one changed element. The second floor has no holes and is placed on
            // Level 2.
            var a = await Send("create_floor", new { boundary = Square(0, 0, 6000), holes = new[] { Square(1000, 1000, 1000) }, floorType = "Generic 12\"", level = "Level 1" });
            var b = await Send("create_floor", new { boundary = Square(0, 0, 6000), floorType = "Generic 12\"", level = "Level 2" });

            Assert.Equal(1, (int?)a["writeResult"]!["changed"]);
            var floors = All<Floor>(doc);
            Assert.Equal(2, floors.Count);
            Assert.Equal(new[] { "Level 1", "Level 2" }, _host.Read(() => floors.Select(f => ((Level)doc.GetElement(f.LevelId)).Name).OrderBy(n => n).ToArray()));
        }

        [Fact]
        public async Task CreateCeiling_AddsCeilingsAtTheirOffsets()
        {
            var doc = _host.NewDocument();
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());

            await Send("create_ceiling", new { boundary = Square(0, 0, 4000), ceilingType = "Generic", level = "Level 1" });
            // One ceiling is sent with offset 2400 and one with none. The heights read back,
            // converted from feet to mm, must be 2400 and 2600, so a ceiling sent without an
            // offset sits 2600 mm above its level.
            await Send("create_ceiling", new { boundary = Square(5000, 0, 4000), ceilingType = "Generic", level = "Level 1", offset = 2400 });

            var ceilings = All<Ceiling>(doc);
            Assert.Equal(2, ceilings.Count);
            var offsets = _host.Read(() => ceilings.Select(c => c.get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM).AsDouble() * 304.8).OrderBy(v => v).ToArray());
            Assert.Equal(2400, offsets[0], 3);
            Assert.Equal(2600, offsets[1], 3);
        }

        [Fact]
        public async Task CreateRoom_PlacesNamedRoomsInsideWalls()
        {
            var doc = _host.NewDocument();
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());
            // The four walls enclose an 8000 by 6000 mm rectangle, and both room points below lie
            // inside that one enclosure.
            await Wall(0, 0, 8000, 0); await Wall(8000, 0, 8000, 6000); await Wall(8000, 6000, 0, 6000); await Wall(0, 6000, 0, 0);

            await Send("create_room", new { at = new { x = 2000, y = 3000 }, level = "Level 1", name = "Office", number = "101" });
            await Send("create_room", new { at = new { x = 6000, y = 3000 }, level = "Level 1", name = "Store", number = "102" });

            // Rooms are gathered as SpatialElement and narrowed with OfType<Room>, because the
            // collector's class filter takes SpatialElement rather than Room.
            var rooms = All<SpatialElement>(doc).OfType<Room>().ToList();
            Assert.Equal(2, rooms.Count);
            Assert.Equal(new[] { "101", "102" }, _host.Read(() => rooms.Select(r => r.Number).OrderBy(n => n).ToArray()));
            Assert.Contains("Office", _host.Read(() => rooms.Select(r => r.get_Parameter(BuiltInParameter.ROOM_NAME).AsString()).ToList()));
        }

        [Fact]
        public async Task CreateAreaOrSpace_AddsASpaceAndAnAreaWithItsBoundary()
        {
            var doc = _host.NewDocument();
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());

            // An area plan for Level 1 on the first area scheme is made first, so the area has a
            // plan view to be placed in.
            _host.Build(doc, () => ViewPlan.CreateAreaPlan(doc,
                new FilteredElementCollector(doc).OfClass(typeof(AreaScheme)).First().Id,
                new FilteredElementCollector(doc).OfClass(typeof(Level)).First(l => l.Name == "Level 1").Id));

            var space = await Send("create_area_or_space", new { kind = "space", at = new { x = 1000, y = 1000 }, level = "Level 1", name = "Plant" });
            // The area's 3000 mm square boundary becomes four area boundary lines, one per side,
            // while the space is sent with no boundary.
            var area = await Send("create_area_or_space", new { kind = "area", at = new { x = 1000, y = 1000 }, level = "Level 1", name = "Zone A", boundary = Square(0, 0, 3000) });

            Assert.Equal(1, (int?)space["writeResult"]!["changed"]);
            var spatial = All<SpatialElement>(doc);
            // The space and the area are both spatial elements, so two are found.
            Assert.Equal(2, spatial.Count);
            Assert.Equal(4, _host.Read(() => new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_AreaSchemeLines).GetElementCount()));
        }

        [Fact]
        public async Task CreateAreaOrSpace_UnknownKind_IsRefused()
        {
            var doc = _host.NewDocument();
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());

            // The kind zone is neither space nor area, so the reply isn't bench_result and no
            // spatial element is created.
            var reply = await Send("create_area_or_space", new { kind = "zone", at = new { x = 0, y = 0 }, level = "Level 1" });

            Assert.NotEqual("bench_result", (string?)reply["type"]);
            Assert.Empty(All<SpatialElement>(doc));
        }

        [Fact]
        public async Task CreateRoomSeparators_DrawsEverySegmentOfEveryPolyline()
        {
            var doc = _host.NewDocument();
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());

            // A floor plan on Level 1 is made first, so the separation lines have a plan view to
            // be drawn in.
            _host.Build(doc, () => ViewPlan.Create(doc,
                new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().First(t => t.ViewFamily == ViewFamily.FloorPlan).Id,
                new FilteredElementCollector(doc).OfClass(typeof(Level)).First(l => l.Name == "Level 1").Id));

            // Each polyline becomes one line per pair of neighbouring points. Three points give
            // two lines and two points give one, so three lines in all.
            var reply = await Send("create_room_separators", new
            {
                level = "Level 1",
                polylines = new[] { new[] { new { x = 0, y = 0 }, new { x = 4000, y = 0 }, new { x = 4000, y = 3000 } }, new[] { new { x = 0, y = 5000 }, new { x = 4000, y = 5000 } } },
            });

            Assert.Equal(3, (int?)reply["writeResult"]!["changed"]);
            Assert.Equal(3, _host.Read(() => new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_RoomSeparationLines).GetElementCount()));
        }

        [Fact]
        public async Task CreateOpeningWall_CutsRectanglesInAWall()
        {
            var doc = _host.NewDocument();
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());
            var wall = await Wall(0, 0, 8000, 0);

            // The two corners are opposite corners of a rectangle in the wall's plane, with x
            // along the wall and z upward. The first opening spans x 1000 to 2000 from the base to
            // 2100. The second spans x 4000 to 5500 from 900 to 2100.
            await Send("create_opening_wall", new { hostId = wall, corner1 = new { x = 1000, y = 0, z = 0 }, corner2 = new { x = 2000, y = 0, z = 2100 } });
            await Send("create_opening_wall", new { hostId = wall, corner1 = new { x = 4000, y = 0, z = 900 }, corner2 = new { x = 5500, y = 0, z = 2100 } });

            var openings = All<Opening>(doc);
            Assert.Equal(2, openings.Count);
            Assert.All(openings, o => Assert.Equal(wall, _host.Read(() => o.Host.Id.Value)));
        }

        [Fact]
        public async Task CreateOpeningWall_MissingHost_IsRefused()
        {
            var doc = _host.NewDocument();
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());

            // hostId is left out, so the error message must name it and no opening may be made.
            var reply = await Send("create_opening_wall", new { corner1 = new { x = 0, y = 0, z = 0 }, corner2 = new { x = 1000, y = 0, z = 2100 } });

            Assert.Equal("error_response", (string?)reply["type"]);
            Assert.Contains("hostId", (string?)reply["message"]);
            Assert.Empty(All<Opening>(doc));
        }

        [Fact]
        public async Task CreateOpeningHost_CutsAFloor()
        {
            var doc = _host.NewDocument();
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());
            var floor = await Send("create_floor", new { boundary = Square(0, 0, 6000), floorType = "Generic 12\"", level = "Level 1" });
            // The floor's id, read from writeResult.elementId, becomes the host of the opening.
            long floorId = (long)floor["writeResult"]!["elementId"]!;

            var reply = await Send("create_opening_host", new { hostId = floorId, boundary = Square(1000, 1000, 1200) });

            Assert.Equal(1, (int?)reply["writeResult"]!["changed"]);
            var opening = Assert.Single(All<Opening>(doc));
            Assert.Equal(floorId, _host.Read(() => opening.Host.Id.Value));
        }

        [Fact]
        public async Task CreateShaft_CutsFromBaseToTopLevel()
        {
            var doc = _host.NewDocument();
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());
            await Send("create_floor", new { boundary = Square(0, 0, 6000), floorType = "Generic 12\"", level = "Level 2" });

            // The shaft becomes a single Opening whose boundary has four curves, one for each side
            // of the 1500 mm square.
            var reply = await Send("create_shaft", new { boundary = Square(1000, 1000, 1500), baseLevel = "Level 1", topLevel = "Level 2" });

            Assert.Equal("bench_result", (string?)reply["type"]);
            var shaft = Assert.Single(All<Opening>(doc));
            Assert.Equal(4, _host.Read(() => shaft.BoundaryCurves.Size));
        }

        /// <summary>
        /// Builds one direct-shape item: a 2 by 2 square profile in the z = 0 plane starting at x,
        /// extruded 3 upward. Items at x 0 and 5 span 0..2 and 5..7, so they don't overlap.
        /// </summary>
        private static object ShapeItem(string id, double x) => new
        {
            bimElementId = id, fillId = "f-" + id, materialName = "Concrete, Cast-in-Place gray", ownerRef = "owner-1",
            profile = new[] { new { x, y = 0.0, z = 0.0 }, new { x = x + 2, y = 0.0, z = 0.0 }, new { x = x + 2, y = 2.0, z = 0.0 }, new { x, y = 2.0, z = 0.0 } },
            extrusion = new { x = 0.0, y = 0.0, z = 3.0 },
        };

        [Fact]
        public async Task CreateDirectShape_MakesOneShapePerItem()
        {
            var doc = _host.NewDocument();
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());

            // writeResult.shapes maps each item's bimElementId to the element made for it, and
            // shapes[1] is taken as b, the second in creation order.
            var reply = await Send("create_direct_shape", new { kind = "fill", generationId = "g1", planFingerprint = "p1", items = new[] { ShapeItem("a", 0), ShapeItem("b", 5) } });

            Assert.Equal(2, (int?)reply["writeResult"]!["changed"]);
            var shapes = All<DirectShape>(doc);
            Assert.Equal(2, shapes.Count);
            Assert.Equal((long)reply["writeResult"]!["shapes"]!["b"]!, shapes[1].Id.Value);
        }

        [Fact]
        public async Task CreateCurtainSystem_OnFacesOfTwoHosts()
        {
            var doc = _host.NewDocument();
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());
            // The two direct shapes created here serve as hosts, found again through their
            // bimElementIds a and b.
            var shapes = (await Send("create_direct_shape", new { kind = "fill", generationId = "g1", planFingerprint = "p1", items = new[] { ShapeItem("a", 0), ShapeItem("b", 5) } }))["writeResult"]!["shapes"]!;

            // Each face is picked on its host by its normal: the upward face of a and the face of
            // b pointing along +x. One curtain system of the named type must span both faces, and
            // its entry in writeResult.systems must report two panels.
            var reply = await Send("create_curtain_system", new
            {
                curtainSystemType = "5' x 10'",
                faces = new object[]
                {
                    new { hostId = (long)shapes["a"]!, face = new { normal = new { x = 0, y = 0, z = 1 } } },
                    new { hostId = (long)shapes["b"]!, face = new { normal = new { x = 1, y = 0, z = 0 } } },
                },
            });

            Assert.Equal("bench_result", (string?)reply["type"]);
            var system = Assert.Single(All<CurtainSystem>(doc));
            Assert.Equal("5' x 10'", _host.Read(() => doc.GetElement(system.GetTypeId()).Name));
            Assert.Equal(2, (int?)reply["writeResult"]!["systems"]![0]!["panelCount"]);
        }
    }
}
