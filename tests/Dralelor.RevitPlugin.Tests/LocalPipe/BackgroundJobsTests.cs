/*
 * Drives the add-in's document-event jobs end to end through the shared PipeHost. Each test builds
 * a fresh document with two walls, then edits it or raises an event on it, such as a sync with
 * central, a posted failure or a close. It then checks the result through pipe requests or static
 * readers. Setup changes go through host.Build, so each one commits in its own transaction, and
 * read-back runs through host.Read on the API thread.
 */
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Dralelor.RevitPlugin.LocalPipe;
using Dralelor.RevitPlugin.Revit;
using Xunit;

namespace Dralelor.RevitPlugin.Tests.LocalPipe
{
    /// <summary>
    /// The background jobs that run here, started by the document events the stand-in Revit raises:
    /// the change journal, the edit marker and the loss-cause record, the cache drops,
    /// the grant's end when its document closes and the write audit chain.
    /// </summary>
    public class BackgroundJobsTests
    {
        /// <summary>
        /// The host is process-wide, so documents, caches, the write gate and the connection
        /// registry outlive each test; tests isolate themselves by making new documents rather than
        /// by resetting state.
        /// </summary>
        private readonly PipeHost host = PipeHost.Instance;

        /// <summary>
        /// Makes an L of two 10 ft high walls in one transaction: 20 ft along X, then 15 ft along Y
        /// from that end. They sit on the lowest level and use the first wall type the collector
        /// returns. The ids come back as raw long values so they can go straight into pipe request
        /// arguments.
        /// </summary>
        private (Document Doc, long[] Walls) TwoWalls(string? title = null)
        {
            var doc = host.NewDocument(title);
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
        /// Reads the instance Comments parameter on the API thread; tests use it to prove that an
        /// edit or write really reached the model.
        /// </summary>
        private string? Comments(Document doc, long id) =>
            host.Read(() => doc.GetElement(new ElementId(id)).get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).AsString());

        [Fact]
        public async Task ChangeJournal_StartsAgainWhenTheDocumentSynchronisesWithCentral()
        {
            var (doc, walls) = TwoWalls();
            // The journal position is captured before the edit, so the later read_changes asks for
            // everything after it.
            var version = (long)(await host.SendAsync("read_walls"))["version"]!;
            host.Build(doc, () => doc.GetElement(new ElementId(walls[0])).get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).Set("edited"));

            // Syncing after the edit means the journal cannot answer incrementally from the old
            // version; the reply must carry a reset with reason document_synced and a newer
            // version, while the edit itself survives.
            RevitHost.SynchronizeWithCentral(doc);
            var reply = await host.SendAsync("read_changes", new { sinceVersion = version });

            Assert.True((bool)reply["reset"]!);
            Assert.Equal("document_synced", (string?)reply["reason"]);
            Assert.True((long)reply["version"]! > version);
            Assert.Equal("edited", Comments(doc, walls[0]));
        }

        [Fact]
        public void EditMarker_MarksAgentElementsAPersonEdits()
        {
            var (doc, walls) = TwoWalls();
            // The agent's own write stamps both walls, inside its write scope as the write path does.
            host.Read(() =>
            {
                // The scope is entered before the transaction starts, so this commit counts as the
                // agent's own write; walls[0] therefore stays without a user-edit time.
                using var scope = AgentWriteScope.Enter();
                using var tx = new Transaction(doc, "agent write");
                tx.Start();
                foreach (var id in walls)
                {
                    var wall = doc.GetElement(new ElementId(id));
                    AgentProvenance.Stamp(wall, "wall", "test", AgentStateHash.Of(wall));
                }
                return tx.Commit();
            });

            // This commit runs outside any agent scope, so the edit marker treats it as a person's
            // edit of walls[1] only.
            host.Build(doc, () => doc.GetElement(new ElementId(walls[1])).get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).Set("moved by hand"));

            var marks = host.Read(() => walls.Select(id => AgentProvenance.ReadStamps(doc.GetElement(new ElementId(id))).Stamp!.Value.UserEditedUtc).ToArray());
            Assert.True(string.IsNullOrEmpty(marks[0]));
            Assert.False(string.IsNullOrEmpty(marks[1]));
            Assert.Equal("moved by hand", Comments(doc, walls[1]));
        }

        [Fact]
        public void LossCauseRecord_BeginsAtAFailureAndIsDroppedWhenTheDocumentCloses()
        {
            // A unique title keeps this document apart from those left open by earlier tests in
            // the shared host.
            var (doc, walls) = TwoWalls("Loss cause " + Guid.NewGuid().ToString("N")[..8]);
            Assert.Null(host.Read(() => LossCauseCapture.CoverageStartOf(doc)));

            // Coverage is null before this point; posting the failure inside a committed
            // transaction is what starts it, and closing the document must clear it again.
            host.Build(doc, () => doc.PostFailure(new FailureMessage(new FailureDefinitionId(Guid.Parse(LossCauseLog.PartsNotIntersectedGuid)))
                .SetFailingElements(walls.Select(id => new ElementId(id)).ToList())));
            var covered = host.Read(() => LossCauseCapture.CoverageStartOf(doc));
            RevitHost.Close(doc);

            Assert.NotNull(covered);
            Assert.Null(host.Read(() => LossCauseCapture.CoverageStartOf(doc)));
        }

        [Fact]
        public async Task CacheDrop_ForgetsTheHostFramingScanWhenTheDocumentCloses()
        {
            var (doc, walls) = TwoWalls();
            await host.SendAsync("read_host_framing", new { hostIds = walls });
            // The count is taken after the scan; closing must remove exactly one entry, so the
            // scan of both walls is held as a single cached entry.
            var cached = HostFramingScanCache.Shared.Count;

            RevitHost.Close(doc);

            Assert.True(cached > 0);
            Assert.Equal(cached - 1, HostFramingScanCache.Shared.Count);
        }

        [Fact]
        public async Task Grant_EndsWhenItsDocumentCloses()
        {
            var (bound, _) = TwoWalls();
            var (other, _) = TwoWalls();
            var conn = host.Connect();
            try
            {
                // The grant is bound to one document by its CreationGUID and title. Closing the
                // other document must leave it in place, and closing this one drops the mode back
                // to confirm.
                WriteGate.SetMode(WriteMode.Autonomous, conn.ConnId, 30,
                    documentGuid: host.Read(() => bound.CreationGUID.ToString()), documentTitle: bound.Title);

                RevitHost.Close(other);
                var stillHeld = await host.SendAsync("get_mode");
                RevitHost.Close(bound);
                var ended = await host.SendAsync("get_mode");

                Assert.Equal("autonomous", (string?)stillHeld["mode"]!["mode"]);
                Assert.Equal("confirm", (string?)ended["mode"]!["mode"]);

                // A grant stopped before its document closes stays Off.
                var (stopped, _) = TwoWalls();
                WriteGate.SetMode(WriteMode.Autonomous, conn.ConnId, 30,
                    documentGuid: host.Read(() => stopped.CreationGUID.ToString()), documentTitle: stopped.Title);
                // Stopping before the close yields off rather than confirm, so the close handler
                // does not override a stopped gate.
                WriteGate.Stop();
                RevitHost.Close(stopped);
                Assert.Equal("off", (string?)(await host.SendAsync("get_mode"))["mode"]!["mode"]);
            }
            finally
            {
                // Gate mode, the registered connection and the current connection id are all
                // process-wide, so they are restored even when an assertion fails.
                WriteGate.SetMode(WriteMode.Confirm);
                PipeConnections.Unregister(conn.ConnId);
                PipeConnections.Current.Value = 0;
            }
        }

        [Fact]
        public async Task AuditChain_LinksEachAppliedWriteToTheOneBefore()
        {
            var (doc, walls) = TwoWalls();
            var conn = host.Connect();
            try
            {
                // await using disposes the account server when the test ends.
                await using var account = await host.ArmAutonomousAsync(conn);

                var first = (await host.SendAsync("write_set_param", new { elementIds = walls, parameter = "Comments", value = "first" }))["writeResult"]!;
                var second = (await host.SendAsync("write_set_param", new { elementIds = walls, parameter = "Comments", value = "second" }))["writeResult"]!;

                Assert.True((bool)first["autoApplied"]!);
                Assert.Equal(2, (int)second["changed"]!);
                // The chain rule: each applied write's sequence number is one more than the last,
                // and its previous hash equals the last write's hash. Hashes still differ when the
                // same walls and parameter are written twice.
                Assert.Equal((long)first["auditSeq"]! + 1, (long)second["auditSeq"]!);
                Assert.Equal((string?)first["auditHash"], (string?)second["auditPrevHash"]);
                Assert.NotEqual((string?)first["auditHash"], (string?)second["auditHash"]);
                Assert.All(walls, id => Assert.Equal("second", Comments(doc, id)));
            }
            finally
            {
                WriteGate.SetMode(WriteMode.Confirm);
                PipeConnections.Unregister(conn.ConnId);
                PipeConnections.Current.Value = 0;
            }
        }
    }
}
