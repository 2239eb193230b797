/*
 * Calls WallPagePlan's static helpers directly, with no document, to pin down the rules read_walls
 * pages by. Those rules are argument parsing, the level filter, per-level counts, tags and the
 * byte budget. The budget test feeds its cursor back into ParseArgs, showing both sides agree on
 * where the next page starts.
 */
using System.Text.Json.Nodes;
using Dralelor.RevitPlugin.LocalPipe;
using Xunit;

namespace Dralelor.RevitPlugin.Tests.LocalPipe
{
    /// <summary>The paging rules read_walls rests on: its arguments, the level filter and the page budget.</summary>
    public class WallPagePlanTests
    {
        [Fact]
        public void ParseArgs_ReadsTheFilterCursorAndMeasureFlag()
        {
            var args = WallPagePlan.ParseArgs(JsonNode.Parse("{\"levelIds\":[7,7,9],\"cursor\":\"120\",\"measureAll\":true}")!, out _, out _);
            Assert.NotNull(args);
            // The repeated 7 is dropped; the ids are sorted before comparing because their order
            // is not fixed.
            Assert.Equal(new long[] { 7, 9 }, args!.LevelIds!.Order());
            // The cursor names the first wall of the next page, and After is one below it: cursor
            // "120" gives 119.
            Assert.Equal(119, args.After);
            Assert.True(args.MeasureAll);

            var bare = WallPagePlan.ParseArgs(JsonNode.Parse("{}")!, out _, out _)!;
            Assert.Null(bare.LevelIds);
            Assert.False(bare.MeasureAll);

            // An empty levelIds list is refused rather than read as no filter, and a cursor that
            // is not a number is refused too; both give argument_shape.
            Assert.Null(WallPagePlan.ParseArgs(JsonNode.Parse("{\"levelIds\":[]}")!, out var message, out var code));
            Assert.Equal("argument_shape", code);
            Assert.Contains("levelIds", message);
            Assert.Null(WallPagePlan.ParseArgs(JsonNode.Parse("{\"cursor\":\"next\"}")!, out _, out code));
            Assert.Equal("argument_shape", code);
        }

        [Fact]
        public void LevelFilterCountsAndTags()
        {
            // With no filter every wall is listed, even one without a level; once a filter is set,
            // a wall without a level is left out.
            Assert.True(WallPagePlan.Listed(null, null));
            Assert.False(WallPagePlan.Listed(null, new HashSet<long> { 1 }));
            Assert.True(WallPagePlan.Listed(1, new HashSet<long> { 1 }));
            // Walls with no level are not counted, so only keys 1 and 2 appear.
            var counts = WallPagePlan.WallCountByLevel(new long?[] { 1, 1, null, 2 });
            Assert.Equal(2, counts[1]);
            Assert.Equal(1, counts[2]);
            Assert.Equal(2, counts.Count);
            Assert.Equal("level", WallPagePlan.Tag(true, false, true, false));
            Assert.Equal("opening", WallPagePlan.Tag(false, false, false, true));
            Assert.Equal("other", WallPagePlan.Tag(false, false, false, false));
        }

        [Fact]
        public void Budget_BreaksAtTheFirstWallThatDoesNotFitAndNamesItAsTheCursor()
        {
            // The budget starts with 1000 bytes already used.
            var budget = new WallPagePlan.Budget(1000);
            int half = (int)(WallPagePlan.PageLimitBytes / 2);
            // A single wall as large as the whole page limit is TooLarge on its own and is not
            // charged.
            Assert.Equal(WallPagePlan.Budget.Outcome.TooLarge, budget.Offer(5, (int)WallPagePlan.PageLimitBytes));
            Assert.Equal(WallPagePlan.Budget.Outcome.Fits, budget.Offer(6, half));
            Assert.Null(budget.NextCursor);
            // Worked: 1000 + half fits, but another half would pass the limit, so wall 8 breaks
            // the page, becomes the cursor and is not charged.
            Assert.Equal(WallPagePlan.Budget.Outcome.Break, budget.Offer(8, half));
            Assert.Equal("8", budget.NextCursor);
            Assert.Equal(1000 + half, budget.Used);

            // The next page resumes at the wall that broke this one.
            var next = WallPagePlan.ParseArgs(JsonNode.Parse($"{{\"cursor\":\"{budget.NextCursor}\"}}")!, out _, out _)!;
            // Cursor "8" parses to After 7, so wall 8 leads the next page.
            Assert.Equal(7, next.After);
        }
    }
}
