/*
 * Sends the assembly actions through the pipe host as an armed autonomous connection, then reads
 * the document back to see what was written. For each test, Model builds a fresh document holding
 * a loaded A1 title block type and four walls in two joined pairs. The helpers create assemblies
 * from those walls and collect the assemblies that exist. Each test arms autonomous mode with
 * await using, so the grant ends when the test does. Every reply is written to the test output, so
 * a failing exchange can be read afterwards.
 */
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;
using Xunit.Abstractions;

namespace Dralelor.RevitPlugin.Tests.LocalPipe
{
    /// <summary>Assemblies and their shop drawings, sent through PipeDispatcher.DispatchAsync as Autonomous.</summary>
    public class AssemblyJobsTests
    {
        private readonly PipeHost _host = PipeHost.Instance;
        private readonly ITestOutputHelper _out;

        public AssemblyJobsTests(ITestOutputHelper output) => _out = output;

        /// <summary>
        /// Writes the action name and the raw JSON reply to the test output, then returns the reply
        /// unchanged.
        /// </summary>
        private async Task<JsonObject> Send(string action, object args)
        {
            var reply = await _host.SendAsync(action, args);
            _out.WriteLine(action + " -> " + reply.ToJsonString());
            return reply;
        }

        /// <summary>A document with four walls and a title block type loaded, as a project template carries one.</summary>
        private (Document Doc, long[] Walls) Model()
        {
            var doc = _host.NewDocument();
            var family = RevitHost.NewFamilyDocument("A1 metric");
            // The title block is made in a separate family document. Its category is set to title
            // blocks and one type named A1 is added inside a transaction, and the family is then
            // loaded into the project.
            _host.Read(() =>
            {
                using (var tx = new Transaction(family, "title block"))
                {
                    tx.Start();
                    family.OwnerFamily.FamilyCategory = Category.GetCategory(family, BuiltInCategory.OST_TitleBlocks);
                    family.FamilyManager.NewType("A1");
                    tx.Commit();
                }
                family.LoadFamily(doc, null);
                // Once loaded, the family document is closed without saving; the project keeps its
                // loaded copy of the family.
                return family.Close(false);
            });
            var walls = _host.Build(doc, () =>
            {
                var level = new FilteredElementCollector(doc).OfClass(typeof(Level)).First(l => l.Name == "Level 1");
                var type = new FilteredElementCollector(doc).OfClass(typeof(WallType)).First(t => t.Name == "Generic - 8\"");
                // The walls form two L-shaped pairs in Revit's internal units: one pair meets at
                // (10,0) and the other at (40,0). Each wall is 10 high on Level 1. Tests use
                // walls[..2] and walls[2..] as the members of separate assemblies.
                return new[] { (0.0, 0.0, 10.0, 0.0), (10, 0, 10, 8), (30, 0, 40, 0), (40, 0, 40, 8) }
                    .Select(s => Wall.Create(doc, Line.CreateBound(new XYZ(s.Item1, s.Item2, 0), new XYZ(s.Item3, s.Item4, 0)), type.Id, level.Id, 10, 0, false, false).Id.Value)
                    .ToArray();
            });
            return (doc, walls);
        }

        /// <summary>
        /// Creates an assembly through the pipe and returns the new id read from
        /// writeResult.assemblyId.
        /// </summary>
        private async Task<long> Assembly(long[] members) =>
            (long)(await Send("create_assembly", new { elementIds = members }))["writeResult"]!["assemblyId"]!;

        private List<AssemblyInstance> Assemblies(Document doc) =>
            _host.Read(() => new FilteredElementCollector(doc).OfClass(typeof(AssemblyInstance)).Cast<AssemblyInstance>().ToList());

        [Fact]
        public async Task CreateAssembly_GroupsTheMembers()
        {
            var (doc, walls) = Model();
            // Disposing the armed account at the end of the test hands write mode back, so the
            // next test starts unarmed.
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());

            var reply = await Send("create_assembly", new { elementIds = walls[..2] });

            // On success the reply type is bench_result; refusals in the other tests come back as
            // error_response or carry a code.
            Assert.Equal("bench_result", (string?)reply["type"]);
            var assembly = Assert.Single(Assemblies(doc));
            // The member ids are sorted before the comparison, which matches walls[..2] as long as
            // the two wall ids were issued in ascending order.
            Assert.Equal(walls[..2], _host.Read(() => assembly.GetMemberIds().Select(i => i.Value).OrderBy(i => i).ToArray()));
        }

        [Fact]
        public async Task CreateAssembly_UnknownId_IsRefused()
        {
            var (doc, walls) = Model();
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());

            // One good id sits next to one absent from the model. The whole request is refused,
            // and no assembly is made from the valid wall alone.
            var reply = await Send("create_assembly", new { elementIds = new[] { walls[0], 999999L } });

            Assert.Equal("error_response", (string?)reply["type"]);
            Assert.Empty(Assemblies(doc));
        }

        [Fact]
        public async Task RenameAssembly_RenamesItsType()
        {
            var (doc, walls) = Model();
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());
            var a = await Assembly(walls[..2]);
            var b = await Assembly(walls[2..]);

            var reply = await Send("rename_assembly", new { assemblyId = a, name = "Frame A" });

            Assert.Equal("bench_result", (string?)reply["type"]);
            // The rename lands on the assembly's type name, and b's type, a separate one, keeps
            // its own name.
            Assert.Equal("Frame A", _host.Read(() => ((AssemblyInstance)doc.GetElement(new ElementId(a))).AssemblyTypeName));
            Assert.NotEqual("Frame A", _host.Read(() => ((AssemblyInstance)doc.GetElement(new ElementId(b))).AssemblyTypeName));
        }

        [Fact]
        public async Task RenameAssembly_NameHeldByAnother_IsRefused()
        {
            var (doc, walls) = Model();
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());
            var a = await Assembly(walls[..2]);
            var b = await Assembly(walls[2..]);
            await Send("rename_assembly", new { assemblyId = a, name = "Frame A" });

            // a's type already holds Frame A, so giving b the same name is refused with
            // name_taken, and b's name is left as it was.
            var reply = await Send("rename_assembly", new { assemblyId = b, name = "Frame A" });

            Assert.Equal("name_taken", (string?)reply["code"]);
            Assert.NotEqual("Frame A", _host.Read(() => ((AssemblyInstance)doc.GetElement(new ElementId(b))).AssemblyTypeName));
        }

        [Fact]
        public async Task BuildAssemblySheet_ThenAssemblyLayoutListsItsViews()
        {
            var (doc, walls) = Model();
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());
            var a = await Assembly(walls[..2]);

            // The sheet must be tied to the assembly through AssociatedAssemblyInstanceId and hold
            // at least two placed views. assembly_layout, asked afterwards, must list the sheet's
            // id.
            var reply = await Send("build_assembly_sheet", new { assemblyId = a, sheetNumber = "SD-1", sheetName = "Frame shop drawing" });
            var layout = await Send("assembly_layout", new { assemblyId = a });

            Assert.Equal("bench_result", (string?)reply["type"]);
            var sheet = Assert.Single(_host.Read(() => new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().ToList()));
            Assert.Equal("SD-1", _host.Read(() => sheet.SheetNumber));
            Assert.Equal(a, _host.Read(() => sheet.AssociatedAssemblyInstanceId.Value));
            Assert.True(_host.Read(() => new FilteredElementCollector(doc).OfClass(typeof(Viewport)).GetElementCount()) >= 2);
            Assert.Contains(sheet.Id.Value.ToString(), layout["layout"]!.ToJsonString());
        }

        [Fact]
        public async Task BuildAssemblySheet_SecondSheet_IsRefused()
        {
            var (doc, walls) = Model();
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());
            var a = await Assembly(walls[..2]);
            // sheetName is left out here, so the action works without it. The second build for the
            // same assembly is then refused with assembly_has_sheet, and the sheet count stays at
            // one.
            await Send("build_assembly_sheet", new { assemblyId = a, sheetNumber = "SD-1" });

            var reply = await Send("build_assembly_sheet", new { assemblyId = a, sheetNumber = "SD-2" });

            Assert.Equal("assembly_has_sheet", (string?)reply["code"]);
            Assert.Single(_host.Read(() => new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).ToElementIds()));
        }

        [Fact]
        public async Task ReproduceAssemblySheet_MirrorsTheReferenceDrawing()
        {
            var (doc, walls) = Model();
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());
            var reference = await Assembly(walls[..2]);
            var target = await Assembly(walls[2..]);
            await Send("build_assembly_sheet", new { assemblyId = reference, sheetNumber = "SD-1" });

            // The reference assembly's sheet is the pattern for the target. Afterwards both
            // assemblies own a sheet, so the reference keeps its own sheet.
            var reply = await Send("reproduce_assembly_sheet", new { targetAssemblyId = target, referenceAssemblyId = reference });

            Assert.Equal("bench_result", (string?)reply["type"]);
            var sheets = _host.Read(() => new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().Select(s => s.AssociatedAssemblyInstanceId.Value).ToList());
            Assert.Contains(target, sheets);
            Assert.Contains(reference, sheets);
        }
    }
}
