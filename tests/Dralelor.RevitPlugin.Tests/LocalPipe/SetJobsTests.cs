/*
 * Tests the element-set jobs, which keep named sets of element ids per document in
 * ElementSetStore. Each test builds three walls, sends set jobs through host.SendAsync, then
 * checks the reply's counts and reads the stored ids straight from the store. Sets are addressed
 * by handle, and jobs such as set_combine, set_filter and set_inspect name sets made by earlier
 * set_create calls, so each test creates its sources first. None of these tests arms an Autonomous
 * account.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Dralelor.RevitPlugin.LocalPipe;
using Xunit;

namespace Dralelor.RevitPlugin.Tests.LocalPipe
{
    /// <summary>The element-set jobs through PipeDispatcher.DispatchAsync.</summary>
    public class SetJobsTests
    {
        private readonly PipeHost host = PipeHost.Instance;

        /// <summary>Three walls on Level 1; the first two carry the comment "keep".</summary>
        private (Document doc, List<long> ids) ThreeWalls()
        {
            // Each call makes a fresh document. Ids are returned in wall order, which the
            // order-sensitive assertions below rely on.
            var doc = host.NewDocument();
            var walls = host.Walls(doc, 3);
            host.Build(doc, () =>
            {
                // Only walls 0 and 1 get the comment, so a filter on Comments = keep selects two
                // of the three and leaves out wall 2.
                foreach (var w in walls.Take(2)) w.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).Set("keep");
                return 0;
            });
            return (doc, walls.Select(w => w.Id.Value).ToList());
        }

        /// <summary>
        /// Reads a set's member ids in the order the store gives them. Assert.Equal on these lists
        /// compares order as well as content.
        /// </summary>
        private List<long> Stored(Document doc, string handle) => host.Read(() => ElementSetStore.Get(doc, handle).ToList());

        [Fact]
        public async Task SetCreate_KeepsTheCategoryMembersThatPassTheFilter()
        {
            var (doc, ids) = ThreeWalls();

            // category is sent lowercase here, while inspect rows report "Walls", so the lookup
            // must accept that spelling.
            var reply = await host.SendAsync("set_create", new { name = "kept", category = "walls", filterParam = "Comments", filterEquals = "keep" });

            Assert.Equal("kept", (string?)reply["set"]!["handle"]);
            Assert.Equal(2, (int)reply["set"]!["count"]!);
            // The stored order must match wall creation order: ids 0 then 1.
            Assert.Equal(ids.Take(2), Stored(doc, "kept"));
        }

        [Fact]
        public async Task SetFromSelection_KeepsTheSelectedElements()
        {
            var (doc, ids) = ThreeWalls();
            // Walls 0 and 2 are selected in the active UI document, so the set can be checked to
            // skip wall 1 and keep the selection order.
            host.Read(() => { RevitHost.UIApplication.ActiveUIDocument.Selection.SetElementIds(new[] { new ElementId(ids[0]), new ElementId(ids[2]) }); return 0; });

            var reply = await host.SendAsync("set_from_selection", new { name = "picked" });

            Assert.Equal(2, (int)reply["set"]!["count"]!);
            Assert.Equal(new[] { ids[0], ids[2] }, Stored(doc, "picked"));
        }

        [Fact]
        public async Task SetCombine_SubtractsOneSetFromAnother()
        {
            var (doc, ids) = ThreeWalls();
            await host.SendAsync("set_create", new { name = "all", category = "walls" });
            await host.SendAsync("set_create", new { name = "kept", category = "walls", filterParam = "Comments", filterEquals = "keep" });

            // subtract gives a minus b: all three walls minus the two kept ones leaves only wall
            // 2, so the count is 1.
            var reply = await host.SendAsync("set_combine", new { name = "rest", a = "all", b = "kept", op = "subtract" });

            Assert.Equal(1, (int)reply["set"]!["count"]!);
            Assert.Equal(new[] { ids[2] }, Stored(doc, "rest"));
        }

        [Fact]
        public async Task SetCombine_RefusesAnUnknownOp()
        {
            ThreeWalls();
            await host.SendAsync("set_create", new { name = "all", category = "walls" });

            // No name is sent, and the error message must name the rejected op.
            var reply = await host.SendAsync("set_combine", new { a = "all", b = "all", op = "xor" });

            Assert.Equal("error_response", (string?)reply["type"]);
            Assert.Contains("Unknown set op 'xor'", (string?)reply["message"]);
        }

        [Fact]
        public async Task SetFilter_KeepsTheMembersMatchingTheWherePredicate()
        {
            var (doc, ids) = ThreeWalls();
            await host.SendAsync("set_create", new { name = "all", category = "walls" });

            // The where list holds predicates made of parameter, op and value; this op is spelled
            // eq.
            var reply = await host.SendAsync("set_filter", new
            {
                handle = "all", name = "filtered",
                where = new[] { new { parameter = "Comments", op = "eq", value = "keep" } },
            });

            Assert.Equal(2, (int)reply["set"]!["count"]!);
            Assert.Equal(ids.Take(2), Stored(doc, "filtered"));
            // The source set still has all three members, so filtering writes a new set and leaves
            // its input as it was.
            Assert.Equal(3, Stored(doc, "all").Count);
        }

        [Fact]
        public async Task SetList_ListsTheDocumentsSetsWithTheirCounts()
        {
            var (doc, _) = ThreeWalls();
            await host.SendAsync("set_create", new { name = "all", category = "walls" });
            await host.SendAsync("set_create", new { name = "kept", category = "walls", filterParam = "Comments", filterEquals = "keep" });

            var reply = await host.SendAsync("set_list");

            var sets = reply["sets"]!.AsArray().ToDictionary(s => (string)s!["handle"]!, s => (int)s!["count"]!);
            // Dictionary equality ignores order, so only each handle's count is checked: 3 for all
            // and 2 for kept.
            Assert.Equal(new Dictionary<string, int> { ["all"] = 3, ["kept"] = 2 }, sets);
            Assert.Equal(2, host.Read(() => ElementSetStore.List(doc).Count));
        }

        [Fact]
        public async Task SetInspect_PagesTheMembersWithTheAskedFields()
        {
            var (_, ids) = ThreeWalls();
            await host.SendAsync("set_create", new { name = "all", category = "walls" });

            // offset 1 and limit 2 over three members give the second and third walls. total stays
            // at the full set size of 3, not the page size.
            var reply = await host.SendAsync("set_inspect", new { handle = "all", fields = new[] { "Comments" }, offset = 1, limit = 2 });

            var page = reply["inspect"]!;
            Assert.Equal("all", (string?)page["handle"]);
            Assert.Equal(3, (int)page["total"]!);
            var rows = page["rows"]!.AsArray();
            Assert.Equal(new[] { ids[1], ids[2] }, rows.Select(r => (long)r!["id"]!));
            // Row 0 is wall 1, which carries keep. Rows also carry a category field that was not
            // asked for in fields.
            Assert.Equal("keep", (string?)rows[0]!["Comments"]);
            Assert.Equal("Walls", (string?)rows[1]!["category"]);
        }

        [Fact]
        public async Task SetInspect_RefusesAnUnknownHandle()
        {
            ThreeWalls();

            var reply = await host.SendAsync("set_inspect", new { handle = "nowhere" });

            Assert.Equal("error_response", (string?)reply["type"]);
            Assert.Contains("No element set 'nowhere'", (string?)reply["message"]);
        }

        [Fact]
        public async Task SetDelete_ForgetsTheSetAndLeavesTheOthers()
        {
            var (doc, _) = ThreeWalls();
            await host.SendAsync("set_create", new { name = "all", category = "walls" });
            await host.SendAsync("set_create", new { name = "kept", category = "walls", filterParam = "Comments", filterEquals = "keep" });

            var reply = await host.SendAsync("set_delete", new { handle = "kept" });

            Assert.True((bool)reply["deleted"]!["removed"]!);
            // Only the kept handle is removed; the set all remains.
            Assert.Equal(new[] { "all" }, host.Read(() => ElementSetStore.List(doc).Select(s => s.Handle).ToList()));
            // Deleting a set leaves the walls themselves in the model.
            Assert.Equal(3, host.Read(() => new FilteredElementCollector(doc).OfClass(typeof(Wall)).GetElementCount()));
        }

        [Fact]
        public async Task SetCreate_RefusesAnUnknownCategory()
        {
            var (doc, _) = ThreeWalls();

            var reply = await host.SendAsync("set_create", new { name = "odd", category = "unicorns" });

            Assert.Equal("error_response", (string?)reply["type"]);
            Assert.Contains("Unknown category 'unicorns'", (string?)reply["message"]);
            // A refused create stores no set for the document.
            Assert.Empty(host.Read(() => ElementSetStore.List(doc)));
        }
    }
}
