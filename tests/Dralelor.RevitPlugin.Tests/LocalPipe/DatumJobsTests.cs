/*
 * Drives the level and grid creation actions through the shared PipeHost. Each test opens a fresh
 * document, registers a client connection, arms it Autonomous for the length of the test, sends
 * its requests, and then reads the model back to see what Revit holds. Lengths go in as
 * millimetres or feet and come back from the Revit API in feet, so each check divides millimetres
 * by 304.8.
 */
using Autodesk.Revit.DB;
using Xunit;
using Xunit.Abstractions;

namespace Dralelor.RevitPlugin.Tests.LocalPipe
{
    /// <summary>Levels and grids, sent through PipeDispatcher.DispatchAsync as Autonomous.</summary>
    public class DatumJobsTests
    {
        private readonly PipeHost _host = PipeHost.Instance;
        private readonly ITestOutputHelper _out;

        public DatumJobsTests(ITestOutputHelper output) => _out = output;

        [Fact]
        public async Task CreateLevel_AddsLevelsAtTheirElevations()
        {
            var doc = _host.NewDocument();
            var conn = _host.Connect();
            await using var account = await _host.ArmAutonomousAsync(conn);

            // 6096 mm is 20 ft and -3048 mm is -10 ft, the elevations checked below; the negative
            // value shows a level may sit below zero.
            var a = await _host.SendAsync("create_level", new { name = "Level 3", elevationMm = 6096 });
            var b = await _host.SendAsync("create_level", new { name = "Basement", elevationMm = -3048 });
            _out.WriteLine(a.ToJsonString()); _out.WriteLine(b.ToJsonString());

            // A create_level reply reports exactly one changed element in its writeResult.
            Assert.Equal(1, (int?)a["writeResult"]?["changed"]);
            var levels = _host.Read(() => new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .ToDictionary(l => l.Name, l => l.Elevation));
            // The fresh document already holds two levels, as the refusal test counts, so two
            // added levels make four.
            Assert.Equal(4, levels.Count);
            Assert.Equal(20.0, levels["Level 3"], 6);
            Assert.Equal(-10.0, levels["Basement"], 6);
        }

        [Fact]
        public async Task CreateLevel_NameTaken_IsRefused()
        {
            var doc = _host.NewDocument();
            var conn = _host.Connect();
            await using var account = await _host.ArmAutonomousAsync(conn);

            // Level 2 is one of the fresh document's two starting levels, so the name clashes even
            // though 9000 mm is a free elevation.
            var reply = await _host.SendAsync("create_level", new { name = "Level 2", elevationMm = 9000 });
            _out.WriteLine(reply.ToJsonString());

            Assert.Equal("error_response", (string?)reply["type"]);
            Assert.Contains("already exists", (string?)reply["message"]);
            // The level count is still two, so the refused request added nothing.
            Assert.Equal(2, _host.Read(() => new FilteredElementCollector(doc).OfClass(typeof(Level)).GetElementCount()));
        }

        [Fact]
        public async Task CreateGrid_AddsNamedGridLines()
        {
            var doc = _host.NewDocument();
            var conn = _host.Connect();
            await using var account = await _host.ArmAutonomousAsync(conn);

            // Both grids run 12000 mm along Y; grid B is 6000 mm over in X.
            var a = await _host.SendAsync("create_grid", new { name = "A", start = new { x = 0, y = 0 }, end = new { x = 0, y = 12000 } });
            var b = await _host.SendAsync("create_grid", new { name = "B", start = new { x = 6000, y = 0 }, end = new { x = 6000, y = 12000 } });
            _out.WriteLine(a.ToJsonString()); _out.WriteLine(b.ToJsonString());

            var grids = _host.Read(() => new FilteredElementCollector(doc).OfClass(typeof(Grid)).Cast<Grid>()
                .ToDictionary(g => g.Name, g => g.Curve.GetEndPoint(0).X));
            Assert.Equal(2, grids.Count);
            // 6000 / 304.8 is about 19.685 ft, the X of grid B's first end point; 6 is the decimal
            // precision xUnit compares to.
            Assert.Equal(6000 / 304.8, grids["B"], 6);
        }

        [Fact]
        public async Task CreateLevels_AddsEachLevelOfTheList()
        {
            var doc = _host.NewDocument();
            var conn = _host.Connect();
            await using var account = await _host.ArmAutonomousAsync(conn);

            // create_levels takes a list, with elevations already in feet, so 20.0 and 30.0 are
            // stored as given.
            var reply = await _host.SendAsync("create_levels", new { levels = new[] { new { name = "L3", elevationFt = 20.0 }, new { name = "L4", elevationFt = 30.0 } } });
            _out.WriteLine(reply.ToJsonString());

            // Each created level is listed under writeResult.doorA.created, so the two requested
            // give two entries.
            Assert.Equal(2, reply["writeResult"]!["doorA"]!["created"]!.AsArray().Count);
            var levels = _host.Read(() => new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .ToDictionary(l => l.Name, l => l.Elevation));
            Assert.Equal(4, levels.Count);
            Assert.Equal(30.0, levels["L4"], 6);
        }
    }
}
