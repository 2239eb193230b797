/*
 * Tests element editing end to end: parameter sets, type changes, move, rotate, copy, mirror,
 * flip, group, split, and type and material duplication, each sent through the pipe against a
 * fresh document and checked by reading geometry or parameters back. The assertions rely on
 * host.Walls laying wall i along X from (0, 5i) to (10, 5i) in feet, and Shape adds a 2 ft square
 * box at the origin so edits are checked on a non-wall element too. Refusals come either as error
 * replies, checked by AssertError, or as declined writes with a rejected code and no change,
 * checked by AssertDeclined. A failure-posting updater shows that an error at commit rolls the
 * whole edit back.
 */
using Autodesk.Revit.DB;
using Dralelor.RevitPlugin.LocalPipe;
using Xunit;

namespace Dralelor.RevitPlugin.Tests.LocalPipe
{
    /// <summary>The element edit jobs through PipeDispatcher.DispatchAsync, armed Autonomous.</summary>
    public class EditJobsTests : IDisposable
    {
        private readonly PipeHost host = PipeHost.Instance;
        private PipeConnectionInfo? client;

        /// <summary>Registers the test's client connection, forgotten again in Dispose.</summary>
        private PipeConnectionInfo Connect() => client = host.Connect();

        /// <summary>Puts the gate back to its boot mode and forgets the client, for the tests that follow.</summary>
        public void Dispose()
        {
            // Runs first, so the mode set by arming never reaches the next test.
            WriteGate.InitFromEnvironment();
            if (client is not null) PipeConnections.Unregister(client.ConnId);
        }

        /// <summary>
        /// Reads the instance Comments; it is null until set, which the tests use to spot untouched
        /// walls.
        /// </summary>
        private static string Comment(Element e) => e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).AsString();

        private static (XYZ Start, XYZ End) Ends(Wall w)
        {
            // Reads the end points of the wall's location curve.
            var c = ((LocationCurve)w.Location).Curve;
            return (c.GetEndPoint(0), c.GetEndPoint(1));
        }

        /// <summary>
        /// Compares X and Y only, within 1e-6 ft; Z is ignored.
        /// </summary>
        private static bool Near(XYZ a, double x, double y) => Math.Abs(a.X - x) < 1e-6 && Math.Abs(a.Y - y) < 1e-6;

        /// <summary>A 2 x 2 x 3 ft direct shape from the origin, made through create_direct_shape.</summary>
        private async Task<DirectShape> Shape(Document doc)
        {
            // Corners in feet of a 2 by 2 ft square at z 0, extruded 3 ft up below.
            var square = new[] { new { x = 0.0, y = 0.0, z = 0.0 }, new { x = 2.0, y = 0.0, z = 0.0 }, new { x = 2.0, y = 2.0, z = 0.0 }, new { x = 0.0, y = 2.0, z = 0.0 } };
            var reply = await host.SendAsync("create_direct_shape", new { kind = "fill", generationId = "g1", planFingerprint = "p1", items = new[] { new
            {
                bimElementId = "a", fillId = "f-a", materialName = "Concrete, Cast-in-Place gray", ownerRef = "owner-1", profile = square, extrusion = new { x = 0.0, y = 0.0, z = 3.0 },
            } } });
            // The reply's shapes object maps each bimElementId to the new element's id; "a" is the
            // one item sent.
            return (DirectShape)host.Read(() => doc.GetElement(new ElementId((long)PipeHost.Result(reply)["shapes"]!["a"]!)));
        }

        /// <summary>The low corner of every direct shape's box.</summary>
        private List<XYZ> Mins(Document doc) => host.Read(() => new FilteredElementCollector(doc).OfClass(typeof(DirectShape))
            .Select(e => e.get_BoundingBox(null).Min).ToList());

        private List<Wall> AllWalls(Document doc) => host.Read(() => new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>().ToList());

        [Fact]
        public async Task WriteSetParam_SetsTheParameterOnEveryTarget()
        {
            var doc = host.NewDocument();
            var walls = host.Walls(doc, 3);
            var conn = Connect();
            await using var account = await host.ArmAutonomousAsync(conn);

            // Walls 0 and 1 get Comments set; wall 2 is left out and must stay null.
            var reply = await host.SendAsync("write_set_param", new { elementIds = new[] { walls[0].Id.Value, walls[1].Id.Value }, parameter = "Comments", value = "edited" });

            PipeHost.Result(reply);
            Assert.Equal(new[] { "edited", "edited", null }, host.Read(() => walls.Select(Comment).ToArray()));
        }

        [Fact]
        public async Task WriteSetParams_SetsSeveralParametersOnOneElement()
        {
            var doc = host.NewDocument();
            var walls = host.Walls(doc, 2);
            var conn = Connect();
            await using var account = await host.ArmAutonomousAsync(conn);

            // @params escapes the C# keyword, so the field is named params in the request.
            var reply = await host.SendAsync("write_set_params", new
            {
                elementId = walls[1].Id.Value,
                @params = new[] { new { parameter = "Comments", value = "two" }, new { parameter = "Mark", value = "W-2" } },
            });

            PipeHost.Result(reply);
            var (comments, mark, other) = host.Read(() => (Comment(walls[1]),
                walls[1].get_Parameter(BuiltInParameter.ALL_MODEL_MARK).AsString(), Comment(walls[0])));
            Assert.Equal("two", comments);
            Assert.Equal("W-2", mark);
            // Wall 0 was not named and keeps no comment.
            Assert.Null(other);
        }

        [Fact]
        public async Task WriteSetParams_DeclinesAnUnknownElement()
        {
            var doc = host.NewDocument();
            host.Walls(doc, 2);
            var conn = Connect();
            await using var account = await host.ArmAutonomousAsync(conn);

            var reply = await host.SendAsync("write_set_params", new { elementId = 987654321L, @params = new[] { new { parameter = "Comments", value = "x" } } });

            // The reply is searched as text for the reject code and for the missing id.
            Assert.Contains("targets_not_found", reply.ToJsonString());
            Assert.Contains("987654321", reply.ToJsonString());
        }

        [Fact]
        public async Task WriteChangeType_RetypesTheTargets()
        {
            var doc = host.NewDocument();
            var walls = host.Walls(doc, 3);
            // A duplicate of the walls' own type, made directly so it exists before arming.
            var other = host.Build(doc, () => ((WallType)doc.GetElement(walls[0].GetTypeId())).Duplicate("Other wall"));
            var conn = Connect();
            await using var account = await host.ArmAutonomousAsync(conn);

            var reply = await host.SendAsync("write_change_type", new { typeId = other.Id.Value, elementIds = new[] { walls[0].Id.Value, walls[2].Id.Value } });

            PipeHost.Result(reply);
            var types = host.Read(() => walls.Select(w => w.GetTypeId()).ToList());
            Assert.Equal(other.Id, types[0]);
            // Wall 1 was not listed and keeps its original type.
            Assert.NotEqual(other.Id, types[1]);
            Assert.Equal(other.Id, types[2]);
        }

        [Fact]
        public async Task WriteMove_MovesTheTargetsByTheDistance()
        {
            var doc = host.NewDocument();
            var walls = host.Walls(doc, 3);
            var conn = Connect();
            await using var account = await host.ArmAutonomousAsync(conn);
            var shape = await Shape(doc);

            // dx is 3 ft, so walls 0 and 1 start at (3, 0) and (3, 5) and the shape's low corner
            // moves to (3, 0); wall 2 is not listed and stays at (0, 10).
            var reply = await host.SendAsync("write_move", new { elementIds = new[] { walls[0].Id.Value, walls[1].Id.Value, shape.Id.Value }, dx = 3, units = "ft" });

            PipeHost.Result(reply);
            var starts = host.Read(() => walls.Select(w => Ends(w).Start).ToList());
            Assert.True(Near(starts[0], 3, 0), $"{starts[0]}");
            Assert.True(Near(starts[1], 3, 5), $"{starts[1]}");
            Assert.True(Near(starts[2], 0, 10), $"{starts[2]}");
            Assert.True(Near(Assert.Single(Mins(doc)), 3, 0), $"{Mins(doc)[0]}");
        }

        [Fact]
        public async Task RotateElement_TurnsTheTargetsAboutTheCentre()
        {
            var doc = host.NewDocument();
            var walls = host.Walls(doc, 2);
            var conn = Connect();
            await using var account = await host.ArmAutonomousAsync(conn);
            var shape = await Shape(doc);

            // A 90 degree turn about the origin maps (x, y) to (-y, x): wall 0's end (10, 0) goes
            // to (0, 10), wall 1 goes to (-5, 0)-(-5, 10), and the shape's square spanning 0..2 in
            // X and Y ends up spanning -2..0 in X, so its low corner is (-2, 0).
            var reply = await host.SendAsync("rotate_element", new
            {
                elementIds = walls.Select(w => w.Id.Value).Append(shape.Id.Value).ToArray(), center = new { x = 0, y = 0 }, angleDeg = 90, units = "ft",
            });

            PipeHost.Result(reply);
            var ends = host.Read(() => walls.Select(Ends).ToList());
            Assert.True(Near(ends[0].End, 0, 10), $"{ends[0].End}");
            Assert.True(Near(ends[1].Start, -5, 0), $"{ends[1].Start}");
            Assert.True(Near(ends[1].End, -5, 10), $"{ends[1].End}");
            Assert.True(Near(Assert.Single(Mins(doc)), -2, 0), $"{Mins(doc)[0]}");
        }

        [Fact]
        public async Task CopyElements_CopiesTheTargetsByTheOffset()
        {
            var doc = host.NewDocument();
            var walls = host.Walls(doc, 2);
            var conn = Connect();
            await using var account = await host.ArmAutonomousAsync(conn);
            var shape = await Shape(doc);

            // Copies are offset 20 ft in Y: the wall copies start at (0, 20) and (0, 25), the
            // originals stay to make four walls, and the shape copy's low corner is (0, 20).
            var reply = await host.SendAsync("copy_elements", new
            {
                elementIds = walls.Select(w => w.Id.Value).Append(shape.Id.Value).ToArray(), offset = new { x = 0, y = 20, z = 0 }, units = "ft",
            });

            PipeHost.Result(reply);
            var all = AllWalls(doc);
            Assert.Equal(4, all.Count);
            var starts = host.Read(() => all.Select(w => Ends(w).Start).ToList());
            Assert.Contains(starts, s => Near(s, 0, 20));
            Assert.Contains(starts, s => Near(s, 0, 25));
            Assert.True(Near(host.Read(() => Ends(walls[0]).Start), 0, 0));
            // Rounded to six places so the tuples compare exactly; the original shape is expected
            // first in collector order.
            Assert.Equal(new[] { (0.0, 0.0), (0.0, 20.0) }, Mins(doc).Select(m => (Math.Round(m.X, 6), Math.Round(m.Y, 6))));
        }

        [Fact]
        public async Task MirrorElements_MirrorsCopiesAcrossTheAxis()
        {
            var doc = host.NewDocument();
            var walls = host.Walls(doc, 2);
            var conn = Connect();
            await using var account = await host.ArmAutonomousAsync(conn);
            var shape = await Shape(doc);

            // Mirroring across the line y = -10 maps y to -20 - y, so the wall copies start at y
            // -20 and -25 beside the originals at 0 and 5, and the shape's box from y 0..2 becomes
            // -22..-20.
            var reply = await host.SendAsync("mirror_elements", new
            {
                elementIds = walls.Select(w => w.Id.Value).Append(shape.Id.Value).ToArray(),
                axis = new { start = new { x = 0, y = -10 }, end = new { x = 10, y = -10 } },
                units = "ft",
            });

            PipeHost.Result(reply);
            var all = AllWalls(doc);
            Assert.Equal(4, all.Count);
            var ys = host.Read(() => all.Select(w => Math.Round(Ends(w).Start.Y, 6)).OrderBy(y => y).ToList());
            Assert.Equal(new[] { -25.0, -20.0, 0.0, 5.0 }, ys);
            Assert.Equal(new[] { (0.0, 0.0), (0.0, -22.0) }, Mins(doc).Select(m => (Math.Round(m.X, 6), Math.Round(m.Y, 6))));
        }

        [Fact]
        public async Task FlipWall_FlipsEveryNamedWall()
        {
            var doc = host.NewDocument();
            var walls = host.Walls(doc, 3);
            var conn = Connect();
            await using var account = await host.ArmAutonomousAsync(conn);

            var reply = await host.SendAsync("flip_wall", new { elementIds = new[] { walls[0].Id.Value, walls[2].Id.Value } });

            PipeHost.Result(reply);
            // Only the listed walls are flipped; wall 1 stays unflipped.
            Assert.Equal(new[] { true, false, true }, host.Read(() => walls.Select(w => w.Flipped).ToArray()));
        }

        [Fact]
        public async Task CreateGroup_GroupsTheElementsUnderTheName()
        {
            var doc = host.NewDocument();
            var walls = host.Walls(doc, 3);
            var conn = Connect();
            await using var account = await host.ArmAutonomousAsync(conn);

            var reply = await host.SendAsync("create_group", new { elementIds = new[] { walls[0].Id.Value, walls[1].Id.Value }, name = "Pair" });

            PipeHost.Result(reply);
            var group = host.Read(() => new FilteredElementCollector(doc).OfClass(typeof(Group)).Cast<Group>().Single());
            // Members are compared by sorted id, so member order does not matter; the group type
            // takes the requested name.
            Assert.Equal(new[] { walls[0].Id, walls[1].Id }, host.Read(() => group.GetMemberIds().OrderBy(i => i.Value).ToList()));
            Assert.Equal("Pair", host.Read(() => group.GroupType.Name));
        }

        [Fact]
        public async Task SplitWall_SplitsTheWallAgainstTheCrossingWall()
        {
            var doc = host.NewDocument();
            var walls = host.Walls(doc, 1);
            // A crossing wall at x = 4 from y -5 to 5, of the same type and 10 ft high, meets wall
            // 0 at u = 4 ft along its length.
            var through = host.Build(doc, () => Wall.Create(doc, Line.CreateBound(new XYZ(4, -5, 0), new XYZ(4, 5, 0)),
                walls[0].GetTypeId(), PipeHost.Level1(doc), 10, 0, false, false));
            var conn = Connect();
            await using var account = await host.ArmAutonomousAsync(conn);

            var reply = await host.SendAsync("split_wall", new { wallId = walls[0].Id.Value, throughWallId = through.Id.Value, splitUFt = 4.0 });

            PipeHost.Result(reply);
            var all = AllWalls(doc);
            Assert.Equal(3, all.Count);
            var along = host.Read(() => all.Where(w => w.Id != through.Id).Select(w => Ends(w)).OrderBy(e => e.Start.X).ToList());
            // Sorted by start X, the first piece runs from the origin to at most x = 4 and the
            // second from at least x = 4 to (10, 0), within 1e-6 ft.
            Assert.True(Near(along[0].Start, 0, 0) && along[0].End.X <= 4 + 1e-6, $"{along[0].Start} {along[0].End}");
            Assert.True(along[1].Start.X >= 4 - 1e-6 && Near(along[1].End, 10, 0), $"{along[1].Start} {along[1].End}");
        }

        [Fact]
        public async Task DuplicateType_AddsTheTypeWithItsValues()
        {
            var doc = host.NewDocument();
            var walls = host.Walls(doc, 2);
            var baseTypeId = walls[0].GetTypeId();
            var conn = Connect();
            await using var account = await host.ArmAutonomousAsync(conn);

            // set names parameters by display name and gives the new type's values.
            var reply = await host.SendAsync("duplicate_type", new { typeId = baseTypeId.Value, newName = "Copied wall", set = new Dictionary<string, string> { ["Type Comments"] = "copied" } });

            PipeHost.Result(reply);
            var types = host.Read(() => new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>().ToList());
            var copy = Assert.Single(types, t => t.Name == "Copied wall");
            // The source type is still there beside the copy.
            Assert.Contains(types, t => t.Id == baseTypeId);
            Assert.Equal("copied", host.Read(() => copy.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_COMMENTS).AsString()));
        }

        [Fact]
        public async Task DuplicateMaterial_AddsTheMaterialUnderTheNewName()
        {
            var doc = host.NewDocument();
            // The first material in the fresh document serves as the source; which one it is does
            // not matter.
            var source = host.Read(() => new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>().First());
            int before = host.Read(() => new FilteredElementCollector(doc).OfClass(typeof(Material)).GetElementCount());
            var conn = Connect();
            await using var account = await host.ArmAutonomousAsync(conn);

            var reply = await host.SendAsync("duplicate_material", new { sourceMaterialName = source.Name, newName = "Copied material", materialClass = "Concrete" });

            PipeHost.Result(reply);
            var materials = host.Read(() => new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>().ToList());
            // Exactly one material is added, and materialClass is read back from it.
            Assert.Equal(before + 1, materials.Count);
            var copy = Assert.Single(materials, m => m.Name == "Copied material");
            Assert.Equal("Concrete", host.Read(() => copy.MaterialClass));
        }

        /// <summary>The reply is an error naming the mistake.</summary>
        private static void AssertError(System.Text.Json.Nodes.JsonObject reply, string fragment)
        {
            // The reply is an error_response whose message holds the fragment.
            Assert.Equal("error_response", (string?)reply["type"]);
            Assert.Contains(fragment, (string?)reply["message"]);
        }

        /// <summary>The write was declined with the code and changed nothing.</summary>
        private static void AssertDeclined(System.Text.Json.Nodes.JsonObject reply, string code)
        {
            // A declined write still returns a normal result, carrying the code in rejected with
            // changed at 0.
            var result = PipeHost.Result(reply);
            Assert.Equal(code, (string?)result["rejected"]);
            Assert.Equal(0, (int)result["changed"]!);
        }

        [Fact]
        public async Task WriteSetParam_DeclinesAParameterTheTargetsLack()
        {
            var doc = host.NewDocument();
            var walls = host.Walls(doc, 2);
            var conn = Connect();
            await using var account = await host.ArmAutonomousAsync(conn);

            // No wall has this parameter, so the targets exist but none can take the value:
            // cannot_apply.
            var reply = await host.SendAsync("write_set_param", new { elementIds = walls.Select(w => w.Id.Value).ToArray(), parameter = "No Such Param", value = "x" });

            AssertDeclined(reply, "cannot_apply");
            // LookupParameter still finds nothing, so the decline added no parameter.
            Assert.All(host.Read(() => walls.Select(w => w.LookupParameter("No Such Param")).ToList()), Assert.Null);
        }

        [Fact]
        public async Task WriteChangeType_DeclinesTargetsAlreadyOfThatType()
        {
            var doc = host.NewDocument();
            var walls = host.Walls(doc, 2);
            var typeId = walls[0].GetTypeId();
            var conn = Connect();
            await using var account = await host.ArmAutonomousAsync(conn);

            // Both walls already have this type, so the change is a no_op and is declined.
            var reply = await host.SendAsync("write_change_type", new { typeId = typeId.Value, elementIds = walls.Select(w => w.Id.Value).ToArray() });

            AssertDeclined(reply, "no_op");
            Assert.All(host.Read(() => walls.Select(w => w.GetTypeId()).ToList()), id => Assert.Equal(typeId, id));
        }

        [Fact]
        public async Task WriteMove_RefusesUnknownUnits()
        {
            var doc = host.NewDocument();
            var walls = host.Walls(doc, 2);

            // Not armed: unknown units are refused as an error, and wall 0 still starts at the
            // origin.
            var reply = await host.SendAsync("write_move", new { elementIds = walls.Select(w => w.Id.Value).ToArray(), dx = 1, units = "furlong" });

            AssertError(reply, "Unknown units 'furlong'");
            Assert.True(Near(host.Read(() => Ends(walls[0]).Start), 0, 0));
        }

        [Fact]
        public async Task RotateElement_RefusesAZeroAngle()
        {
            var doc = host.NewDocument();
            var walls = host.Walls(doc, 2);

            // Sent without units and without arming; a zero angle is an error, and wall 0's end
            // stays at (10, 0).
            var reply = await host.SendAsync("rotate_element", new { elementIds = walls.Select(w => w.Id.Value).ToArray(), center = new { x = 0, y = 0 }, angleDeg = 0 });

            AssertError(reply, "'angleDeg' must be non-zero");
            Assert.True(Near(host.Read(() => Ends(walls[0]).End), 10, 0));
        }

        [Fact]
        public async Task CopyElements_DeclinesWhenNoTargetResolves()
        {
            var doc = host.NewDocument();
            host.Walls(doc, 2);
            var conn = Connect();
            await using var account = await host.ArmAutonomousAsync(conn);

            // Neither id exists, so with no target resolved the copy is declined and the wall
            // count stays at two.
            var reply = await host.SendAsync("copy_elements", new { elementIds = new[] { 987654321L, 987654322L }, offset = new { x = 1, y = 0, z = 0 } });

            AssertDeclined(reply, "targets_not_found");
            Assert.Equal(2, AllWalls(doc).Count);
        }

        [Fact]
        public async Task MirrorElements_RefusesAMissingAxis()
        {
            var doc = host.NewDocument();
            var walls = host.Walls(doc, 2);

            // With no axis given the request is an error and no mirrored copies appear.
            var reply = await host.SendAsync("mirror_elements", new { elementIds = walls.Select(w => w.Id.Value).ToArray() });

            AssertError(reply, "requires an 'axis'");
            Assert.Equal(2, AllWalls(doc).Count);
        }

        [Fact]
        public async Task FlipWall_RefusesAnUnknownId()
        {
            var doc = host.NewDocument();
            var walls = host.Walls(doc, 2);
            var conn = Connect();
            await using var account = await host.ArmAutonomousAsync(conn);

            // One unknown id among the targets fails the whole request, so even the valid wall 0
            // is not flipped.
            var reply = await host.SendAsync("flip_wall", new { elementIds = new[] { walls[0].Id.Value, 987654321L } });

            AssertError(reply, "no element with id 987654321");
            Assert.All(host.Read(() => walls.Select(w => w.Flipped).ToList()), Assert.False);
        }

        [Fact]
        public async Task CreateGroup_RefusesAnUnknownId()
        {
            var doc = host.NewDocument();
            var walls = host.Walls(doc, 2);
            var conn = Connect();
            await using var account = await host.ArmAutonomousAsync(conn);

            // One unknown member id likewise means no group is made.
            var reply = await host.SendAsync("create_group", new { elementIds = new[] { walls[0].Id.Value, 987654321L } });

            AssertError(reply, "no element with id 987654321");
            Assert.Equal(0, host.Read(() => new FilteredElementCollector(doc).OfClass(typeof(Group)).GetElementCount()));
        }

        [Fact]
        public async Task SplitWall_RefusesAThroughWallThatDoesNotCross()
        {
            var doc = host.NewDocument();
            var walls = host.Walls(doc, 2);
            var conn = Connect();
            await using var account = await host.ArmAutonomousAsync(conn);

            // Wall 1 runs parallel at y = 5, so the split point at u = 4 on wall 0 is not on it;
            // the reply carries split_point_off_through and wall 0 still ends at (10, 0).
            var reply = await host.SendAsync("split_wall", new { wallId = walls[0].Id.Value, throughWallId = walls[1].Id.Value, splitUFt = 4.0 });

            Assert.Equal("split_point_off_through", (string?)reply["code"]);
            Assert.Equal(2, AllWalls(doc).Count);
            Assert.True(Near(host.Read(() => Ends(walls[0]).End), 10, 0));
        }

        [Fact]
        public async Task DuplicateType_RefusesANameTheFamilyHas()
        {
            var doc = host.NewDocument();
            var walls = host.Walls(doc, 2);
            var typeId = walls[0].GetTypeId();
            // The new name is the source type's own name, which the family already has.
            string name = host.Read(() => doc.GetElement(typeId).Name);
            int before = host.Read(() => new FilteredElementCollector(doc).OfClass(typeof(WallType)).GetElementCount());

            var reply = await host.SendAsync("duplicate_type", new { typeId = typeId.Value, newName = name });

            AssertError(reply, "already exists");
            Assert.Equal(before, host.Read(() => new FilteredElementCollector(doc).OfClass(typeof(WallType)).GetElementCount()));
        }

        [Fact]
        public async Task DuplicateMaterial_RefusesAnUnknownSource()
        {
            var doc = host.NewDocument();
            int before = host.Read(() => new FilteredElementCollector(doc).OfClass(typeof(Material)).GetElementCount());

            // No material has this name, so nothing is copied and the count is unchanged.
            var reply = await host.SendAsync("duplicate_material", new { sourceMaterialName = "No Such Material", newName = "Copied material" });

            AssertError(reply, "No material is named 'No Such Material'");
            Assert.Equal(before, host.Read(() => new FilteredElementCollector(doc).OfClass(typeof(Material)).GetElementCount()));
        }

        /// <summary>An error failure the test's updater posts on every wall a transaction modifies.</summary>
        private static readonly FailureDefinitionId WallFault = new(Guid.NewGuid());

        /// <summary>
        /// Runs once, before any test in the class, so the failure definition exists before the
        /// updater can post it; the fresh Guid keeps it apart from any other definition in the
        /// session.
        /// </summary>
        static EditJobsTests() => FailureDefinition.CreateFailureDefinition(WallFault, FailureSeverity.Error, "Test fault: wall edits are refused");

        /// <summary>Posts <see cref="WallFault"/> during the commit, as an add-in's updater may.</summary>
        private sealed class WallFaultUpdater : IUpdater
        {
            /// <summary>
            /// A random add-in id and updater id, so this updater cannot collide with any other
            /// registered one.
            /// </summary>
            private readonly UpdaterId id = new(new AddInId(Guid.NewGuid()), Guid.NewGuid());
            /// <summary>
            /// Posts the failure against every element the transaction modified; with Error
            /// severity the commit cannot go through as it stands.
            /// </summary>
            public void Execute(UpdaterData data) => data.GetDocument().PostFailure(new FailureMessage(WallFault).SetFailingElements(data.GetModifiedElementIds()));
            public string GetAdditionalInformation() => "test";
            public ChangePriority GetChangePriority() => ChangePriority.Annotations;
            public UpdaterId GetUpdaterId() => id;
            public string GetUpdaterName() => "Wall fault";
        }

        [Fact]
        public async Task WriteSetParam_RollsBackWhenRevitReportsAnErrorAtCommit()
        {
            var doc = host.NewDocument();
            var walls = host.Walls(doc, 2);
            var conn = Connect();
            await using var account = await host.ArmAutonomousAsync(conn);
            var updater = new WallFaultUpdater();
            // host.Read needs a function with a result, so the registry calls return 0; the
            // updater is registered as optional and triggers on any change to any wall.
            host.Read(() =>
            {
                UpdaterRegistry.RegisterUpdater(updater, true);
                UpdaterRegistry.AddTrigger(updater.GetUpdaterId(), new ElementClassFilter(typeof(Wall)), Element.GetChangeTypeAny());
                return 0;
            });
            System.Text.Json.Nodes.JsonObject reply;
            try
            {
                // The write runs while the updater is live, so its commit meets WallFault.
                reply = await host.SendAsync("write_set_param", new { elementIds = walls.Select(w => w.Id.Value).ToArray(), parameter = "Comments", value = "edited" });
            }
            finally
            {
                // Unregistered in finally, so later tests' wall edits are not refused.
                host.Read(() => { UpdaterRegistry.UnregisterUpdater(updater.GetUpdaterId()); return 0; });
            }

            var result = PipeHost.Result(reply);
            // The reply reports a rollback with zero changes and carries the failure's text as its
            // reason.
            Assert.True((bool)result["rolledBack"]!);
            Assert.Equal(0, (int)result["changed"]!);
            Assert.Contains("Test fault: wall edits are refused", (string?)result["reason"]);
            // Both Comments stay null and both walls remain, so nothing from the failed
            // transaction survived.
            Assert.Equal(new string?[] { null, null }, host.Read(() => walls.Select(Comment).ToArray()));
            Assert.Equal(2, AllWalls(doc).Count);
        }
    }
}
