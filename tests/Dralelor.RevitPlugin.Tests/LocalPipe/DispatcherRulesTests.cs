/*
 * Calls the pipe's pure decision helpers directly, with no Revit document: why a write that would
 * touch nothing is declined, how each catalogue action is classified on the wire, which requests a
 * pending confirmation blocks, how the connection registry keeps what a client says about itself,
 * when a vertical wall move is refused, and how placement provenance is read from a write reply's
 * JSON and spliced back into it. Only PipeConnections keeps shared state, so that test removes its
 * connection in a finally block.
 */
using Dralelor.RevitPlugin.LocalPipe;
using Xunit;

namespace Dralelor.RevitPlugin.Tests.LocalPipe
{
    /// <summary>The pure rules the pipe's write replies and placement reports rest on.</summary>
    public class DispatcherRulesTests
    {
        [Fact]
        public void WriteRejection_SaysWhyAnEmptyPreviewDidNotRun()
        {
            // ForTargets with false gives no_targets and with true gives targets_not_found.
            Assert.Equal("no_targets", WriteRejection.ForTargets(false));
            Assert.Equal("targets_not_found", WriteRejection.ForTargets(true));
            // For a set-parameter preview, 0 and 0 give targets_not_found while 3 and 3 give
            // cannot_apply.
            Assert.Equal("targets_not_found", WriteRejection.ForSetParameter(true, 0, 0));
            Assert.Equal("cannot_apply", WriteRejection.ForSetParameter(true, 3, 3));
            Assert.Equal("no_op", WriteRejection.ForChangeType(true, 2));
        }

        [Fact]
        public void PipeActionClassification_ClassifiesEveryCatalogueAction()
        {
            // Every action in PipeActionCatalogue.All must classify without throwing; the lambda's
            // result is discarded.
            Assert.All(PipeActionCatalogue.All, spec => PipeActionClassification.Of(spec.Action));
            string[] Wire(string action)
            {
                var c = PipeActionClassification.Of(action);
                // Each classification becomes three wire strings, in the order effect, reach,
                // document scope.
                return new[] { PipeActionClassification.Wire(c.Effect), PipeActionClassification.Wire(c.Reach), PipeActionClassification.Wire(c.DocScope) };
            }
            Assert.Equal(new[] { "write", "document", "target" }, Wire("write_move"));
            Assert.Equal(new[] { "none", "plugin", "none" }, Wire("echo"));
            Assert.Equal(new[] { "read", "application", "all" }, Wire("list_documents"));
            Assert.Equal(new[] { "session", "document", "target" }, Wire("set_create"));
            Assert.Equal(new[] { "write", "file_system", "file" }, Wire("open_document"));
            // An action the classification does not know throws ArgumentException instead of
            // getting a default.
            Assert.Throws<ArgumentException>(() => PipeActionClassification.Of("no_such_action"));
        }

        [Fact]
        public void PendingConfirmation_RefusesOnlyWhatWouldNeedAnotherModal()
        {
            // A confirmation pending for write_move, still open for five minutes.
            var open = new PendingConfirmation.Snapshot("w1", "write_move", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddMinutes(5));
            // With nothing pending, nothing is refused.
            Assert.False(PendingConfirmation.Refuses(null, "write_move"));
            Assert.True(PendingConfirmation.Refuses(open, "write_move"));
            // While it is open, write_move and confirm are refused, but read_walls and get_mode
            // below are not.
            Assert.True(PendingConfirmation.Refuses(open, "confirm"));
            Assert.False(PendingConfirmation.Refuses(open, "read_walls"));
            Assert.False(PendingConfirmation.Refuses(open, "get_mode"));
        }

        [Fact]
        public void PipeConnections_RecordWhatAClientSaysAboutItself()
        {
            // No connection is current when the test starts.
            Assert.Equal(0, PipeConnections.Current.Value);
            // A fresh pipe name on every run keeps this server stream from clashing with another.
            using var stream = new System.IO.Pipes.NamedPipeServerStream("dralelor-test-" + Guid.NewGuid().ToString("N"));
            var conn = PipeConnections.Register(stream);
            try
            {
                // Registered ids start above zero, so 0 never names a real connection.
                Assert.True(conn.ConnId > 0);
                PipeConnections.SetDeclaredIdentity(conn.ConnId, new ClientDeclaredIdentity("cli", "agent", "/w"));
                PipeConnections.SetPresentedKey(conn.ConnId, "key");
                // Setting an identity for id 0 must not add a row to the snapshot.
                PipeConnections.SetDeclaredIdentity(0, new ClientDeclaredIdentity("cli", "nobody", null));
                var row = PipeConnections.Snapshot().Single(c => c.ConnId == conn.ConnId);
                Assert.Equal("agent", row.Declared!.Label);
                Assert.Equal("key", row.PresentedKey);
                Assert.DoesNotContain(PipeConnections.Snapshot(), c => c.ConnId == 0);
            }
            finally
            {
                // Unregistering in finally keeps the shared registry clean even when an assertion
                // fails.
                PipeConnections.Unregister(conn.ConnId);
            }
            Assert.DoesNotContain(PipeConnections.Snapshot(), c => c.ConnId == conn.ConnId);
        }

        [Fact]
        public void WallDzMovePlan_RefusesOnlyAVerticalMoveThatNamesWalls()
        {
            // A zero dz, or an empty wall list, gives null, meaning no refusal.
            Assert.Null(WallDzMovePlan.Decide(0, new long[] { 1, 2 }));
            Assert.Null(WallDzMovePlan.Decide(300, System.Array.Empty<long>()));
            // Sixty walls with a 300 mm dz exceed WallIdCap, so the refusal lists only the capped
            // count, flags the truncation and keeps the dz.
            var refusal = WallDzMovePlan.Decide(300, Enumerable.Range(1, 60).Select(i => (long)i));
            Assert.NotNull(refusal);
            Assert.Equal(WallDzMovePlan.WallIdCap, refusal!.WallIds.Count);
            Assert.True(refusal.WallIdsTruncated);
            Assert.Equal(300, refusal.DzMm);
        }

        [Fact]
        public void PlacementProvenance_ReadsTheWriteReplyAndSplicesTheReport()
        {
            // A reply the write applied: confirmed true, one change, element 42, audit sequence 7
            // and a 20-character hash.
            const string applied = "{\"type\":\"bench_result\",\"requestId\":\"r\",\"writeResult\":" +
                "{\"confirmed\":true,\"changed\":1,\"elementId\":42,\"auditSeq\":7,\"auditHash\":\"0123456789abcdef0123\"}}";
            const string declined = "{\"type\":\"bench_result\",\"requestId\":\"r\",\"writeResult\":{\"confirmed\":false,\"changed\":0}}";

            Assert.True(PipePlacementProvenance.Applied(applied));
            Assert.False(PipePlacementProvenance.Applied(declined));
            Assert.Equal(new long[] { 42 }, PipePlacementProvenance.AppliedElementIds(applied));
            Assert.Empty(PipePlacementProvenance.AppliedElementIds(declined));
            // The audit entry is the sequence, a colon and the first 16 characters of the hash.
            Assert.Equal("7:0123456789abcdef", PipePlacementProvenance.AuditEntryOf(applied));

            // One element with one ref pairs directly with no gap; two elements with one ref leave
            // every slot null and return a non-null gap.
            var (one, noGap) = PipePlacementProvenance.PairElementRefs(1, "ref-1");
            Assert.Equal("ref-1", one[0]);
            Assert.Null(noGap);
            var (two, gap) = PipePlacementProvenance.PairElementRefs(2, "ref-1");
            Assert.All(two, r => Assert.Null(r));
            Assert.NotNull(gap);

            var row = PipePlacementProvenance.IdentityRow(42, "Walls", true, "ref-1", "ref-1", null, null, null, null, false, false);
            // The row's keys come in the order of IdentityFields.
            Assert.Equal(PipePlacementProvenance.IdentityFields, row.Keys.ToList());
            var spliced = System.Text.Json.Nodes.JsonNode.Parse(
                PipePlacementProvenance.SpliceIdentity(applied, new List<Dictionary<string, object?>> { row }))!;
            // The splice adds the rows as an identity array inside writeResult, where
            // syncIdStamped reads back true.
            Assert.True(spliced["writeResult"]!["identity"]![0]!["syncIdStamped"]!.GetValue<bool>());
        }
    }
}
