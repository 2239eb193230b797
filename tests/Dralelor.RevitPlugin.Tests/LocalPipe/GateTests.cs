/*
 * Drives the pipe through the shared PipeHost against a fresh document holding two walls, once
 * under each blocking state: write mode Off, write mode ReadOnly, and an open PendingConfirmation.
 * Each test changes that process-wide gate state, sends its requests, checks the refusal code, and
 * checks that the walls are untouched. It then restores Confirm mode or ends the confirmation in
 * finally, so later tests on the same host start unblocked.
 */
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Dralelor.RevitPlugin.LocalPipe;
using Xunit;

namespace Dralelor.RevitPlugin.Tests.LocalPipe
{
    /// <summary>The pipe's refusals under Off, Read-only and a pending confirmation, each once.</summary>
    public class GateTests
    {
        private readonly PipeHost host = PipeHost.Instance;

        /// <summary>
        /// Builds two walls inside host.Build, on the lowest level and with the first wall type:
        /// one from (0,0,0) to (20,0,0), and one from there to (20,15,0). It returns their ids as
        /// long values so they can go straight into request payloads.
        /// </summary>
        private (Document Doc, long[] Walls) TwoWalls()
        {
            var doc = host.NewDocument();
            var walls = host.Build(doc, () =>
            {
                var level = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).First();
                var wallType = new FilteredElementCollector(doc).OfClass(typeof(WallType)).First().Id;
                return new[]
                {
                    Wall.Create(doc, Line.CreateBound(new XYZ(0, 0, 0), new XYZ(20, 0, 0)), wallType, level.Id, 10, 0, false, false).Id.Value,
                    Wall.Create(doc, Line.CreateBound(new XYZ(20, 0, 0), new XYZ(20, 15, 0)), wallType, level.Id, 10, 0, false, false).Id.Value,
                };
            });
            return (doc, walls);
        }

        /// <summary>
        /// Reads each wall's instance Comments parameter through the host's read path; null or
        /// empty means no write reached the element.
        /// </summary>
        private string?[] Comments(Document doc, long[] ids) => host.Read(() => ids
            .Select(id => doc.GetElement(new ElementId(id)).get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).AsString())
            .ToArray());

        [Fact]
        public async Task Off_RefusesReadsAndAnswersOnlyTheModeAndTheHello()
        {
            var (doc, walls) = TwoWalls();
            // The mode is global, so the finally block puts it back to Confirm even when an
            // assertion throws.
            WriteGate.SetMode(WriteMode.Off);
            try
            {
                var read = await host.SendAsync("bench_query", new { category = "Walls" });
                var mode = await host.SendAsync("get_mode");
                var hello = await host.SendAsync("client_hello", new { client = new { kind = "cli", label = "agent" }, autonomousRequested = true });

                Assert.Equal("error_response", (string?)read["type"]);
                Assert.Equal("agent_off", (string?)read["code"]);
                Assert.Equal("off", (string?)mode["mode"]!["mode"]);
                // Under Off the mode reply leaves writesEnabled out entirely, rather than sending
                // false.
                Assert.Null(mode["mode"]!["writesEnabled"]);
                Assert.Equal("agent_off", (string?)hello["autonomousRequest"]);
                // Both walls still exist, so nothing sent under Off touched the model.
                Assert.Equal(2, host.Read(() => new FilteredElementCollector(doc).OfClass(typeof(Wall)).GetElementCount()));
            }
            finally
            {
                WriteGate.SetMode(WriteMode.Confirm);
            }
        }

        [Fact]
        public async Task ReadOnly_RefusesAWriteAndLeavesTheModel()
        {
            var (doc, walls) = TwoWalls();
            WriteGate.SetMode(WriteMode.ReadOnly);
            try
            {
                // Asks to set Comments to "agent" on both walls while the mode forbids writes.
                var reply = await host.SendAsync("write_set_param", new { elementIds = walls, parameter = "Comments", value = "agent" });

                var result = reply["writeResult"]!;
                Assert.True((bool)result["refused"]!);
                Assert.Equal("read_only", (string?)result["mode"]);
                // The refusal reports zero changed elements, and the Comments read below confirm
                // it.
                Assert.Equal(0, (int)result["changed"]!);
                Assert.All(Comments(doc, walls), c => Assert.True(string.IsNullOrEmpty(c)));
            }
            finally
            {
                WriteGate.SetMode(WriteMode.Confirm);
            }
        }

        [Fact]
        public async Task PendingConfirmation_RefusesAnotherWriteWhileTheModalWaits()
        {
            var (doc, walls) = TwoWalls();
            // Opens a confirmation with the id "waiting-1" that lasts five minutes, so the pipe
            // sees a modal still waiting; End in finally clears it for later tests.
            PendingConfirmation.Begin("waiting-1", DateTimeOffset.UtcNow, TimeSpan.FromMinutes(5));
            try
            {
                var reply = await host.SendAsync("write_set_param", new { elementIds = walls, parameter = "Comments", value = "agent" });

                Assert.Equal("pending_confirmation", (string?)reply["code"]);
                // The refusal names the waiting request's id, so the caller can tell which write
                // holds the modal.
                Assert.Equal("waiting-1", (string?)reply["pendingConfirmation"]!["writeRequestId"]);
                Assert.All(Comments(doc, walls), c => Assert.True(string.IsNullOrEmpty(c)));
            }
            finally
            {
                PendingConfirmation.End();
            }
        }
    }
}
