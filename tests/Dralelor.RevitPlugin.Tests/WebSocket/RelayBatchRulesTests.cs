using System.Text.Json.Nodes;
using Dralelor.RevitPlugin.LocalPipe;
using Dralelor.RevitPlugin.Models;
using Dralelor.RevitPlugin.Revit;
using Dralelor.RevitPlugin.WebSocket;
using Xunit;

namespace Dralelor.RevitPlugin.Tests.WebSocket
{
    /// <summary>The pure rules the relay's create_batch and set_compound_structure rest on.</summary>
    public class RelayBatchRulesTests
    {
        private static CreatedElement Row(string action, string? outcome = ElementOutcome.Created) =>
            new(0, 100, action, Outcome: outcome);

        private static FramingIdentityGuard.Decision Licensed(long[]? replaced, long[]? layers = null) =>
            new(null, FramingIdentityGuard.HostWrite.None, Replaced: replaced, ReplacedLayer: layers);

        [Theory]
        [InlineData("place_framing", "replaced")]
        [InlineData("place_framing_in_host", "replaced")]
        [InlineData("place_insulation_batt", "created")]
        [InlineData("create_wall", "created")]
        public void ForRow_FramingReplacement_MarksOnlyFramingRows(string action, string expected)
        {
            var row = ReplacedIdentityProjection.ForRow(Row(action), Licensed(new long[] { 5, 7 }));
            Assert.Equal(expected, row.Outcome);
        }

        [Theory]
        [InlineData("place_wall_layer", "replaced")]
        [InlineData("place_wall_layer_outline", "replaced")]
        [InlineData("place_framing", "created")]
        public void ForRow_LayerOnlyReplacement_MarksOnlyLayerRows(string action, string expected)
        {
            var row = ReplacedIdentityProjection.ForRow(Row(action), Licensed(new long[] { 7 }, new long[] { 7 }));
            Assert.Equal(expected, row.Outcome);
        }

        [Fact]
        public void ForRow_NothingReplacedOrNotCreated_KeepsTheRow()
        {
            var created = Row("place_framing");
            Assert.Same(created, ReplacedIdentityProjection.ForRow(created, null));
            Assert.Same(created, ReplacedIdentityProjection.ForRow(created, Licensed(null)));
            var rolledBack = Row("place_framing", ElementOutcome.RolledBack);
            Assert.Same(rolledBack, ReplacedIdentityProjection.ForRow(rolledBack, Licensed(new long[] { 5 })));
        }

        [Fact]
        public void StampReadback_CountsEveryElement_AndStampFactsOnlyWhenStamped()
        {
            var readback = new AgentStampReadback();
            readback.Observe("division_piece", true, true, true, false);
            readback.Observe("division_piece", true, false, true, true);
            readback.Observe("division_maker", false, true, true, true);
            Assert.Equal((3, 1, 2, 1), readback.Counts);
        }

        [Theory]
        [InlineData("divide_wall_layer", true)]
        [InlineData("create_wall_parts", true)]
        [InlineData("offset_part_face", true)]
        [InlineData("place_framing", false)]
        [InlineData("update_wall", false)]
        public void PreProvenanceClassifierRow_IsTheInPlaceRows(string action, bool expected)
        {
            Assert.Equal(expected, BatchActionClassifier.PreProvenanceClassifierRow(action));
        }

        [Fact]
        public void PipeBatch_ParsesTheRequest_AndNamesWhatItTouches()
        {
            var batch = PipeBatchPlan.Parse(JsonNode.Parse(
                "{\"action\":\"create_batch\",\"requestId\":\"r1\",\"elements\":[" +
                "{\"action\":\"create_footing\"},{\"action\":\"create_pile\"},{\"action\":\"create_footing\"}]}")!);
            Assert.Equal("r1", batch.RequestId);
            Assert.Equal(3, PipeBatchPlan.AffectedCount(batch));
            Assert.Equal("3 elements (create_footing ×2, create_pile ×1)", PipeBatchPlan.Summary(batch));
        }

        [Fact]
        public void PipeBatch_Result_IsPartialWithAFailure_AndCountsLandedRows()
        {
            var created = new List<CreatedElement>
            {
                new(0, 11, "create_footing", Outcome: ElementOutcome.Created),
                new(1, 12, "create_pile", Outcome: ElementOutcome.RolledBack),
            };
            var failed = new List<FailureDetail> { new(2, "create_pile", "bad input") };
            var result = Assert.IsType<ResultResponse>(
                PipeBatchPlan.Result("r1", created, failed, 42, Array.Empty<string>()));
            Assert.Equal("partial", result.Status);
            Assert.Equal(new ResultSummary(1, 1, 42), result.Summary);
            Assert.Null(result.LoadedFamilies);
            var done = Assert.IsType<ResultResponse>(
                PipeBatchPlan.Result("r2", new List<CreatedElement>(), new List<FailureDetail>(), 1, new[] { "F" }));
            Assert.Equal("done", done.Status);
            Assert.Null(done.Created);
            Assert.Equal(new List<string> { "F" }, done.LoadedFamilies);
        }
    }
}
