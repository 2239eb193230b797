/*
 * Creates MEP content through the pipe on a fresh document: pipes and ducts, fittings, wires and
 * fabrication parts. Most tests first arm autonomous mode for a registered connection through
 * ArmAutonomousAsync and keep it for the test's scope with await using. Send logs each action with
 * its JSON reply to the test output, and Run builds a create_mep_curve request on Level 1 and
 * returns the new element's id. Lengths go out in millimetres. Read-backs divide by 304.8 to
 * compare with Revit's internal feet. The fabrication tests load a service into RevitHost before
 * sending.
 */
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Xunit;
using Xunit.Abstractions;

namespace Dralelor.RevitPlugin.Tests.LocalPipe
{
    /// <summary>MEP runs, fittings and wires, sent through PipeDispatcher.DispatchAsync as Autonomous.</summary>
    public class MepJobsTests
    {
        private readonly PipeHost _host = PipeHost.Instance;
        private readonly ITestOutputHelper _out;

        public MepJobsTests(ITestOutputHelper output) => _out = output;

        /// <summary>
        /// Writes every reply to the test output so a failing assertion can be traced to the raw
        /// JSON.
        /// </summary>
        private async Task<JsonObject> Send(string action, object args)
        {
            var reply = await _host.SendAsync(action, args);
            _out.WriteLine(action + " -> " + reply.ToJsonString());
            return reply;
        }

        /// <summary>
        /// Sends a horizontal run at z = 2700 mm from (x0,y0) to (x1,y1). A null systemType goes
        /// out as a JSON null property.
        /// </summary>
        private async Task<long> Run(string kind, double x0, double y0, double x1, double y1, string? systemType = null)
        {
            var request = new JsonObject
            {
                ["kind"] = kind, ["level"] = "Level 1", ["systemType"] = systemType,
                ["start"] = new JsonObject { ["x"] = x0, ["y"] = y0, ["z"] = 2700.0 }, ["end"] = new JsonObject { ["x"] = x1, ["y"] = y1, ["z"] = 2700.0 },
            };
            // Ducts are rectangular, 600 by 300 mm; every other kind gets a 100 mm diameter.
            if (kind == "duct") { request["width"] = 600; request["height"] = 300; } else request["diameter"] = 100;
            // A refused run has no writeResult, so the indexing throws and the test fails at the
            // call that sent it.
            return (long)(await Send("create_mep_curve", request))["writeResult"]!["elementId"]!;
        }

        [Fact]
        public async Task CreateMepCurve_MakesAPipeAndADuct()
        {
            var doc = _host.NewDocument();
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());

            var pipe = await Run("pipe", 0, 0, 4000, 0, "Domestic Cold Water");
            var duct = await Run("duct", 0, 2000, 6000, 2000);

            var p = _host.Read(() => (Pipe)doc.GetElement(new ElementId(pipe)));
            // A 4000 mm pipe should be 4000 / 304.8 ≈ 13.123 feet long, checked to six decimals.
            Assert.Equal(4000 / 304.8, _host.Read(() => ((LocationCurve)p.Location).Curve.Length), 6);
            Assert.Equal("Domestic Cold Water", _host.Read(() => doc.GetElement(p.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM).AsElementId()).Name));
            var d = Assert.IsType<Duct>(_host.Read(() => doc.GetElement(new ElementId(duct))));
            // The duct's 600 mm width becomes 600 / 304.8 ≈ 1.969 feet.
            Assert.Equal(600 / 304.8, _host.Read(() => d.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM).AsDouble()), 6);
        }

        [Fact]
        public async Task CreateMepCurve_UnknownKind_IsRefused()
        {
            var doc = _host.NewDocument();
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());

            // "hose" is not a known curve kind, so the request should be refused before anything
            // is built.
            var reply = await Send("create_mep_curve", new { kind = "hose", level = "Level 1", start = new { x = 0, y = 0, z = 0 }, end = new { x = 1000, y = 0, z = 0 } });

            Assert.Equal("error_response", (string?)reply["type"]);
            // No MEPCurve of any kind was left in the document.
            Assert.Empty(_host.Read(() => new FilteredElementCollector(doc).OfClass(typeof(MEPCurve)).ToElementIds()));
        }

        [Fact]
        public async Task ConnectMepFitting_JoinsTwoPipesWithAnElbow_AndABranchWithATakeoff()
        {
            var doc = _host.NewDocument();
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());
            // Pipe a ends at (3000,0) and pipe b starts there, so their connectors coincide where
            // the elbow goes.
            var a = await Run("pipe", 0, 0, 3000, 0);
            var b = await Run("pipe", 3000, 0, 3000, 3000);

            var reply = await Send("connect_mep_fitting", new
            {
                fitting = "elbow",
                connectors = new[] { new { elementId = a, connectorIndex = 1 }, new { elementId = b, connectorIndex = 0 } },
            });

            Assert.Equal("bench_result", (string?)reply["type"]);
            // The elbow is the only family instance in the fresh document, and every one of its
            // connectors is joined.
            var fitting = Assert.Single(_host.Read(() => new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().ToList()));
            Assert.True(_host.Read(() => fitting.MEPModel.ConnectorManager.Connectors.Cast<Connector>().All(c => c.IsConnected)));

            // The branch runs down x = 1500, above the middle of pipe a, and stops 300 mm short of
            // it, so the takeoff has to reach the trunk.
            var branch = await Run("pipe", 1500, 1500, 1500, 300);
            var takeoff = (await Send("connect_mep_fitting", new
            {
                fitting = "takeoff", connectors = new[] { new { elementId = branch, connectorIndex = 1 } }, trunk = new { elementId = a },
            }))["writeResult"]!;

            // No deviation is reported, so the takeoff landed where the branch pointed.
            Assert.Null(takeoff["deviation"]);
            // The connected ids list the branch first and the trunk second.
            Assert.Equal(new[] { branch, a }, takeoff["connectedElementIds"]!.AsArray().Select(n => (long)n!));
        }

        [Fact]
        public async Task CreateWire_RunsThroughThePointsInAPlan()
        {
            var doc = _host.NewDocument();
            // Creates a floor plan on Level 1 from the first floor-plan view family type, because
            // the wire is drawn in a view and needs its id.
            var plan = _host.Build(doc, () => ViewPlan.Create(doc,
                new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().First(t => t.ViewFamily == ViewFamily.FloorPlan).Id,
                new FilteredElementCollector(doc).OfClass(typeof(Level)).First(l => l.Name == "Level 1").Id));
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());

            var reply = await Send("create_wire", new
            {
                viewId = plan.Id.Value, wiringType = "chamfer",
                points = new[] { new { x = 0, y = 0, z = 0 }, new { x = 2000, y = 0, z = 0 }, new { x = 2000, y = 1500, z = 0 } },
            });

            Assert.Equal("bench_result", (string?)reply["type"]);
            var wire = Assert.Single(_host.Read(() => new FilteredElementCollector(doc).OfClass(typeof(Wire)).Cast<Wire>().ToList()));
            Assert.Equal(plan.Id, _host.Read(() => wire.OwnerViewId));
            // Three points give a wire with three vertices, owned by the plan.
            Assert.Equal(3, _host.Read(() => wire.NumberOfVertices));
        }

        [Fact]
        public async Task ListFabricationServices_ListsTheLoadedButtons()
        {
            var doc = _host.NewDocument();
            // Loads a "Low Pressure Supply" service with the buttons "Straight" and "Elbow"; no
            // autonomy is armed because listing is a read.
            Autodesk.Revit.UI.RevitHost.LoadFabricationService(doc, "Low Pressure Supply", "Straight", "Elbow");

            var reply = await Send("list_fabrication_services", new { });

            var text = reply["fabricationServices"]!.ToJsonString();
            Assert.Contains("Low Pressure Supply", text);
            Assert.Contains("Straight", text);
            Assert.Contains("Elbow", text);
        }

        [Fact]
        public async Task ListFabricationServices_NoConfigurationLoaded_IsRefused()
        {
            var doc = _host.NewDocument();

            var reply = await Send("list_fabrication_services", new { });

            Assert.Equal("fabrication_configuration_missing", (string?)reply["code"]);
            // With nothing loaded, the refusal also states that no configuration is present.
            Assert.Equal(false, (bool?)reply["configurationPresent"]);
        }

        [Fact]
        public async Task CreateFabricationPart_MakesPartsOfTheButtonsAtTheirPoints()
        {
            var doc = _host.NewDocument();
            Autodesk.Revit.UI.RevitHost.LoadFabricationService(doc, "Low Pressure Supply", "Straight", "Elbow");
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());

            var a = await Send("create_fabrication_part", new { service = "Low Pressure Supply", button = "Straight", width = 400, height = 300, level = "Level 1", at = new { x = 1000, y = 0, z = 2700 } });
            var b = await Send("create_fabrication_part", new { service = "Low Pressure Supply", button = "Elbow", width = 400, height = 300, level = "Level 1", at = new { x = 3000, y = 0, z = 2700 } });

            Assert.Equal("bench_result", (string?)a["type"]);
            var parts = _host.Read(() => new FilteredElementCollector(doc).OfClass(typeof(FabricationPart)).Cast<FabricationPart>().ToList());
            // The names are sorted before comparing, so the order the parts were created does not
            // matter.
            Assert.Equal(new[] { "Elbow", "Straight" }, _host.Read(() => parts.Select(p => p.Name).OrderBy(n => n).ToArray()));
            var elbow = parts.Single(p => p.Name == "Elbow");
            // The elbow placed at 3000 mm has its origin at 3000 / 304.8 ≈ 9.843 feet.
            Assert.Equal(3000 / 304.8, _host.Read(() => elbow.Origin.X), 6);
        }
    }
}
