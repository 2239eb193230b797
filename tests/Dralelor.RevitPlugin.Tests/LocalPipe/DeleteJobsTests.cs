/*
 * Covers the deleting actions: single and set deletes, a clean-up of agent-made artifacts that
 * sweeps only after a dry run's total and digest are handed back, and a purge of views placed on
 * no sheet. Tests that write register a connection and arm it Autonomous, and Dispose resets the
 * gate from the environment and unregisters that connection, since PipeHost, the gate and the
 * registry are shared by every test. Each test compares element ids before and after, so a refusal
 * must leave the model exactly as it was.
 */
using Autodesk.Revit.DB;
using Dralelor.RevitPlugin.LocalPipe;
using Xunit;

namespace Dralelor.RevitPlugin.Tests.LocalPipe
{
    /// <summary>The delete and clean-up jobs through PipeDispatcher.DispatchAsync, armed Autonomous.</summary>
    public class DeleteJobsTests : IDisposable
    {
        private readonly PipeHost host = PipeHost.Instance;
        private PipeConnectionInfo? client;

        /// <summary>Registers the test's client connection, forgotten again in Dispose.</summary>
        private PipeConnectionInfo Connect() => client = host.Connect();

        /// <summary>Puts the gate back to its boot mode and forgets the client, for the tests that follow.</summary>
        public void Dispose()
        {
            // Runs first, so the mode set by arming never carries into the next test.
            WriteGate.InitFromEnvironment();
            // Null when the test never connected, as in the refusals sent without arming.
            if (client is not null) PipeConnections.Unregister(client.ConnId);
        }

        /// <summary>
        /// Sorted by id value, so the list compares to an expected array whatever order the
        /// collector returns.
        /// </summary>
        private List<ElementId> WallIds(Document doc) =>
            host.Read(() => new FilteredElementCollector(doc).OfClass(typeof(Wall)).ToElementIds().OrderBy(i => i.Value).ToList());

        [Fact]
        public async Task WriteDelete_DeletesTheOneElement()
        {
            var doc = host.NewDocument();
            // The walls come back in creation order; walls[1] is the middle one.
            var walls = host.Walls(doc, 3);
            var conn = Connect();
            await using var account = await host.ArmAutonomousAsync(conn);

            var reply = await host.SendAsync("write_delete", new { elementId = walls[1].Id.Value });

            PipeHost.Result(reply);
            // Only the first and third walls remain, in id order.
            Assert.Equal(new[] { walls[0].Id, walls[2].Id }, WallIds(doc));
        }

        [Fact]
        public async Task WriteDeleteSet_DeletesEveryListedElement()
        {
            var doc = host.NewDocument();
            var walls = host.Walls(doc, 3);
            var conn = Connect();
            await using var account = await host.ArmAutonomousAsync(conn);

            var reply = await host.SendAsync("write_delete_set", new { revitIds = new[] { walls[0].Id.Value, walls[2].Id.Value } });

            PipeHost.Result(reply);
            Assert.Equal(new[] { walls[1].Id }, WallIds(doc));
        }

        [Fact]
        public async Task WriteDeleteSet_ReportsMissingIdsAndDeletesNothing()
        {
            var doc = host.NewDocument();
            var walls = host.Walls(doc, 2);
            var conn = Connect();
            await using var account = await host.ArmAutonomousAsync(conn);

            // 987654321 matches no element in the fresh document; the set pairs it with one real
            // wall.
            var reply = await host.SendAsync("write_delete_set", new { revitIds = new[] { walls[0].Id.Value, 987654321L } });

            // The result names the missing id and both walls survive, so one bad id stops the
            // whole set rather than deleting the rest.
            Assert.Contains("987654321", PipeHost.Result(reply).ToJsonString());
            Assert.Equal(walls.Select(w => w.Id), WallIds(doc));
        }

        [Fact]
        public async Task CleanupAgentArtifacts_DeletesWhatTheDryRunListed()
        {
            var doc = host.NewDocument();
            // This sheet is made straight through the API rather than through the pipe, and the
            // sweep must keep it.
            var userSheet = host.Build(doc, () => ViewSheet.Create(doc, ElementId.InvalidElementId));
            var conn = Connect();
            await using var account = await host.ArmAutonomousAsync(conn);
            // The two sheets made through create_sheet are the ones the sweep is expected to find.
            PipeHost.Result(await host.SendAsync("create_sheet", new { name = "Agent A", number = "AG-1" }));
            PipeHost.Result(await host.SendAsync("create_sheet", new { name = "Agent B", number = "AG-2" }));

            // The dry run reports total and listingDigest; the live sweep sends both back as
            // expectedTotal and expectedDigest, tying the deletion to the listing just seen.
            var dry = PipeHost.Result(await host.SendAsync("cleanup_agent_artifacts", new { dryRun = true }));
            var live = await host.SendAsync("cleanup_agent_artifacts", new
            {
                dryRun = false, expectedTotal = (int)dry["total"]!, expectedDigest = (string)dry["listingDigest"]!,
            });

            // wouldDelete counts the two pipe-made sheets and not the one made directly.
            Assert.Equal(2, (int)dry["wouldDelete"]!);
            PipeHost.Result(live);
            var sheets = host.Read(() => new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).ToElementIds().ToList());
            // Only the directly made sheet is left.
            Assert.Equal(new[] { userSheet.Id }, sheets);
        }

        [Fact]
        public async Task CleanupAgentArtifacts_LiveSweepWithoutTheTokenIsRefused()
        {
            // Sent with no fresh document and no armed connection; a live sweep lacking
            // expectedTotal is refused with an error.
            var reply = await host.SendAsync("cleanup_agent_artifacts", new { dryRun = false });

            Assert.Equal("error_response", (string?)reply["type"]);
            Assert.Contains("requires 'expectedTotal'", (string?)reply["message"]);
        }

        [Fact]
        public async Task PurgeUnusedDocs_DeletesUnplacedPlansAndKeepsPlacedOnes()
        {
            var doc = host.NewDocument();
            // Three floor plans on Level 1; only c is placed on a sheet through a viewport, so a
            // and b are the unused ones.
            var (unplaced, placed) = host.Build(doc, () =>
            {
                var planType = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                    .First(t => t.ViewFamily == ViewFamily.FloorPlan).Id;
                var level = PipeHost.Level1(doc);
                var a = ViewPlan.Create(doc, planType, level);
                var b = ViewPlan.Create(doc, planType, level);
                var c = ViewPlan.Create(doc, planType, level);
                var sheet = ViewSheet.Create(doc, ElementId.InvalidElementId);
                Viewport.Create(doc, sheet.Id, c.Id, XYZ.Zero);
                return (new[] { a.Id, b.Id }, c.Id);
            });
            var conn = Connect();
            await using var account = await host.ArmAutonomousAsync(conn);

            var dry = PipeHost.Result(await host.SendAsync("purge_unused_docs", new { dryRun = true }));
            var reply = await host.SendAsync("purge_unused_docs", new { dryRun = false });

            // Ids of the views the dry run would delete, read from each row's viewId.
            var listed = dry["views"]!.AsArray().Select(v => (long)v!["viewId"]!).ToList();
            Assert.Contains(unplaced[0].Value, listed);
            Assert.Contains(unplaced[1].Value, listed);
            Assert.DoesNotContain(placed.Value, listed);
            PipeHost.Result(reply);
            // The active view is read with the remaining views; when the document has one, the
            // purge must keep it.
            var (activeView, left) = host.Read(() => (doc.ActiveView?.Id, new FilteredElementCollector(doc).OfClass(typeof(View)).ToElementIds().ToList()));
            Assert.DoesNotContain(unplaced[0], left);
            Assert.DoesNotContain(unplaced[1], left);
            Assert.Contains(placed, left);
            if (activeView is not null) Assert.Contains(activeView, left);
        }

        [Fact]
        public async Task WriteDelete_RefusesAnUnknownId()
        {
            var doc = host.NewDocument();
            var walls = host.Walls(doc, 2);

            // Sent without arming: the unknown id comes back as an error and both walls stay.
            var reply = await host.SendAsync("write_delete", new { elementId = 987654321L });

            Assert.Equal("error_response", (string?)reply["type"]);
            Assert.Contains("No element with id 987654321", (string?)reply["message"]);
            Assert.Equal(walls.Select(w => w.Id), WallIds(doc));
        }

        [Fact]
        public async Task PurgeUnusedDocs_DeclinesWhenNothingIsUnused()
        {
            var doc = host.NewDocument();
            var views = host.Read(() => new FilteredElementCollector(doc).OfClass(typeof(View)).ToElementIds().OrderBy(i => i.Value).ToList());
            // The dry run is sent before arming and finds nothing to delete in a fresh document.
            Assert.Equal(0, (int)PipeHost.Result(await host.SendAsync("purge_unused_docs", new { dryRun = true }))["wouldDelete"]!);
            var conn = Connect();
            await using var account = await host.ArmAutonomousAsync(conn);

            var reply = await host.SendAsync("purge_unused_docs", new { dryRun = false });

            var result = PipeHost.Result(reply);
            // With nothing unused the live purge is declined rather than failed: confirmed false,
            // changed 0, and the view ids are identical.
            Assert.False((bool)result["confirmed"]!);
            Assert.Equal(0, (int)result["changed"]!);
            Assert.Equal(views, host.Read(() => new FilteredElementCollector(doc).OfClass(typeof(View)).ToElementIds().OrderBy(i => i.Value).ToList()));
        }
    }
}
