/*
 * Exercises the sheet, view, graphics and annotation jobs. Each test sets up a document, usually a
 * floor plan of Level 1 with two walls from PlanWithWalls. It then arms an Autonomous account,
 * sends jobs through the pipe and reads the model back through _host.Read to check what was made
 * or changed. Sheets are created through the create_sheet job, and their ids, like filter ids,
 * flow from one reply's writeResult into the next payload. Refusal tests pair an error_response
 * check with a model check that nothing was written.
 */
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Xunit;
using Xunit.Abstractions;

namespace Dralelor.RevitPlugin.Tests.LocalPipe
{
    /// <summary>Sheets, views, graphics, tags and annotation, sent through PipeDispatcher.DispatchAsync
    /// as Autonomous.</summary>
    public class SheetViewJobsTests
    {
        private readonly PipeHost _host = PipeHost.Instance;
        private readonly ITestOutputHelper _out;

        public SheetViewJobsTests(ITestOutputHelper output) => _out = output;

        /// <summary>
        /// Sends one job, logs the action and the reply JSON to the test output, and returns the
        /// reply.
        /// </summary>
        private async Task<JsonObject> Send(string action, object args)
        {
            var reply = await _host.SendAsync(action, args);
            _out.WriteLine(action + " -> " + reply.ToJsonString());
            return reply;
        }

        /// <summary>
        /// Collects every element of class T in doc and casts it, all inside one _host.Read. The
        /// list is empty when there are none.
        /// </summary>
        private List<T> All<T>(Document doc) where T : Element =>
            _host.Read(() => new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>().ToList());

        /// <summary>A floor plan of Level 1 holding two walls, shown in front.</summary>
        private (Document Doc, ViewPlan Plan, long[] Walls) PlanWithWalls()
        {
            var doc = _host.NewDocument();
            // Build returns the lambda's tuple, so the new plan and both wall ids come back from
            // the model-building step.
            var (plan, walls) = _host.Build(doc, () =>
            {
                var level = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().First(l => l.Name == "Level 1");
                var type = new FilteredElementCollector(doc).OfClass(typeof(WallType)).First(t => t.Name == "Generic - 8\"");
                // The first floor-plan view family type found is used for the new plan of Level 1.
                var vft = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().First(t => t.ViewFamily == ViewFamily.FloorPlan);
                var p = ViewPlan.Create(doc, vft.Id, level.Id);
                // The two walls form an L: 20 along x from the origin, then 15 along y from that
                // end, both 10 high.
                var a = Wall.Create(doc, Line.CreateBound(new XYZ(0, 0, 0), new XYZ(20, 0, 0)), type.Id, level.Id, 10, 0, false, false);
                var b = Wall.Create(doc, Line.CreateBound(new XYZ(20, 0, 0), new XYZ(20, 15, 0)), type.Id, level.Id, 10, 0, false, false);
                return (p, new[] { a.Id.Value, b.Id.Value });
            });
            // ShowView is called on the new plan before the tuple is returned, so every test using
            // this helper starts with that plan shown.
            Autodesk.Revit.UI.RevitHost.ShowView(doc, plan);
            return (doc, plan, walls);
        }

        /// <summary>
        /// Creates a sheet through the pipe and returns writeResult.sheetId. Every caller arms an
        /// Autonomous account before calling it.
        /// </summary>
        private async Task<long> Sheet(string name, string number) =>
            (long)(await Send("create_sheet", new { name, number }))["writeResult"]!["sheetId"]!;

        [Fact]
        public async Task CreateSheet_AddsNumberedSheets()
        {
            var doc = _host.NewDocument();
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());

            await Send("create_sheet", new { name = "Plans", number = "A101" });
            await Send("create_sheet", new { name = "Sections", number = "A201" });

            var sheets = All<ViewSheet>(doc);
            Assert.Equal(2, sheets.Count);
            // Numbers are sorted before comparing, so the order in which the collector returns
            // sheets does not matter.
            Assert.Equal(new[] { "A101", "A201" }, _host.Read(() => sheets.Select(s => s.SheetNumber).OrderBy(n => n).ToArray()));
        }

        [Fact]
        public async Task WriteRenameSheets_RenamesTheSheetOfThatName()
        {
            var doc = _host.NewDocument();
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());
            var a = await Sheet("Plans", "A101");
            var b = await Sheet("Sections", "A201");

            // fromName is read back from the sheet element's Name rather than assumed. Sheet b
            // checks that only the sheet with that name is renamed.
            var reply = await Send("write_rename_sheets", new { fromName = _host.Read(() => doc.GetElement(new ElementId(a)).Name), toName = "Floor Plans" });

            Assert.Equal("bench_result", (string?)reply["type"]);
            Assert.Equal("Floor Plans", _host.Read(() => doc.GetElement(new ElementId(a)).Name));
            Assert.NotEqual("Floor Plans", _host.Read(() => doc.GetElement(new ElementId(b)).Name));
        }

        [Fact]
        public async Task SetSheetIdentity_SetsNumberAndNameById()
        {
            var doc = _host.NewDocument();
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());
            var a = await Sheet("Plans", "A101");
            await Sheet("Sections", "A201");

            // Number and name are set in one job by sheet id, and changed counts the sheets
            // altered, here 1.
            var reply = await Send("set_sheet_identity", new { sheetId = a, number = "A102", name = "Ground Floor" });

            Assert.Equal(1, (int?)reply["writeResult"]!["changed"]);
            var sheet = _host.Read(() => (ViewSheet)doc.GetElement(new ElementId(a)));
            Assert.Equal("A102", _host.Read(() => sheet.SheetNumber));
            Assert.Equal("Ground Floor", _host.Read(() => sheet.Name));
        }

        [Fact]
        public async Task SetSheetIdentity_NumberHeldByAnotherSheet_IsRefused()
        {
            var doc = _host.NewDocument();
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());
            var a = await Sheet("Plans", "A101");
            await Sheet("Sections", "A201");

            // A201 already belongs to the other sheet.
            var reply = await Send("set_sheet_identity", new { sheetId = a, number = "A201" });

            // A missing changed value counts as 0, so the job may omit it or report 0, but
            // writeResult itself must be present.
            Assert.Equal(0, (int?)reply["writeResult"]!["changed"] ?? 0);
            Assert.Equal("A101", _host.Read(() => ((ViewSheet)doc.GetElement(new ElementId(a))).SheetNumber));
        }

        [Fact]
        public async Task PlaceViewOnSheet_ThenSheetLayoutListsTheViewports()
        {
            var (doc, plan, _) = PlanWithWalls();
            // A second plan view is made from the first ceiling-plan view family type, on the same
            // level as plan, giving the sheet two views to place.
            var section = _host.Build(doc, () =>
            {
                var vft = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().First(t => t.ViewFamily == ViewFamily.CeilingPlan);
                return ViewPlan.Create(doc, vft.Id, plan.GenLevel.Id);
            });
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());
            var sheet = await Sheet("Plans", "A101");

            // Each view is placed by its own job, and only the first reply's changed count is
            // checked.
            var a = await Send("place_view_on_sheet", new { sheetId = sheet, viewId = plan.Id.Value });
            var b = await Send("place_view_on_sheet", new { sheetId = sheet, viewId = section.Id.Value });
            var layout = await Send("sheet_layout", new { sheetId = sheet });

            Assert.Equal(1, (int?)a["writeResult"]!["changed"]);
            var viewports = All<Viewport>(doc);
            Assert.Equal(2, viewports.Count);
            // Both viewports must be owned by the sheet.
            Assert.All(viewports, v => Assert.Equal(sheet, _host.Read(() => v.OwnerViewId.Value)));
            // sheet_layout is checked by finding each view id as text in the layout JSON.
            Assert.Contains(plan.Id.Value.ToString(), layout["layout"]!.ToJsonString());
            Assert.Contains(section.Id.Value.ToString(), layout["layout"]!.ToJsonString());
        }

        [Fact]
        public async Task PlaceViewOnSheet_MissingViewId_IsRefused()
        {
            var doc = _host.NewDocument();
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());
            var sheet = await Sheet("Plans", "A101");

            // viewId is left out, and the viewport check below requires the refusal to leave
            // nothing placed.
            var reply = await Send("place_view_on_sheet", new { sheetId = sheet });

            Assert.Equal("error_response", (string?)reply["type"]);
            Assert.Empty(All<Viewport>(doc));
        }

        [Fact]
        public async Task CreatePlanViews_OnePlanPerLevel()
        {
            var doc = _host.NewDocument();
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());

            // kind ceiling asks for ceiling plans, one per listed level, so changed is 2.
            var reply = await Send("create_plan_views", new { levels = new[] { "Level 1", "Level 2" }, kind = "ceiling" });

            Assert.Equal(2, (int?)reply["writeResult"]!["changed"]);
            var plans = All<ViewPlan>(doc).Where(v => v.ViewType == ViewType.CeilingPlan).ToList();
            // Only ceiling plans are counted and their level names are sorted, so any other plans
            // in the document do not affect the check.
            Assert.Equal(new[] { "Level 1", "Level 2" }, _host.Read(() => plans.Select(p => p.GenLevel.Name).OrderBy(n => n).ToArray()));
        }

        [Fact]
        public async Task SetViewScale_SetsTheNamedView()
        {
            var (doc, plan, _) = PlanWithWalls();
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());

            var reply = await Send("set_view_scale", new { viewId = plan.Id.Value, scale = 50 });

            Assert.Equal("bench_result", (string?)reply["type"]);
            Assert.Equal(50, _host.Read(() => plan.Scale));
        }

        [Fact]
        public async Task SetViewScale_MissingScale_IsRefused()
        {
            var (doc, plan, _) = PlanWithWalls();
            // The scale is read before the job so the refusal can be checked as leaving it
            // unchanged.
            int before = _host.Read(() => plan.Scale);
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());

            var reply = await Send("set_view_scale", new { viewId = plan.Id.Value });

            Assert.Equal("error_response", (string?)reply["type"]);
            Assert.Equal(before, _host.Read(() => plan.Scale));
        }

        [Fact]
        public async Task SetViewProperty_SetsDetailLevelAndDiscipline()
        {
            var (doc, plan, _) = PlanWithWalls();
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());

            // The strings fine and structural must map to ViewDetailLevel.Fine and
            // ViewDiscipline.Structural.
            var reply = await Send("set_view_property", new { viewId = plan.Id.Value, detailLevel = "fine", discipline = "structural" });

            Assert.Equal("bench_result", (string?)reply["type"]);
            Assert.Equal(ViewDetailLevel.Fine, _host.Read(() => plan.DetailLevel));
            Assert.Equal(ViewDiscipline.Structural, _host.Read(() => plan.Discipline));
        }

        /// <summary>
        /// An override counts as colored when any one of the projection line, surface foreground
        /// pattern or cut line colors is set. An element counts as cleared only when all three are
        /// null.
        /// </summary>
        private static bool Colored(OverrideGraphicSettings o) =>
            o.ProjectionLineColor != null || o.SurfaceForegroundPatternColor != null || o.CutLineColor != null;

        [Fact]
        public async Task ColorizeView_ThenClearViewOverrides()
        {
            var (doc, plan, walls) = PlanWithWalls();
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());

            var colored = await Send("colorize_view", new { viewId = plan.Id.Value, elementIds = walls });
            // The override state is captured before clear_view_overrides runs, so one test checks
            // both jobs on both walls.
            bool overridden = _host.Read(() => walls.All(id => Colored(plan.GetElementOverrides(new ElementId(id)))));
            var cleared = await Send("clear_view_overrides", new { viewId = plan.Id.Value, elementIds = walls });

            Assert.Equal("bench_result", (string?)colored["type"]);
            Assert.True(overridden);
            Assert.Equal("bench_result", (string?)cleared["type"]);
            Assert.True(_host.Read(() => walls.All(id => !Colored(plan.GetElementOverrides(new ElementId(id))))));
        }

        [Fact]
        public async Task ViewFilters_CreateListAndRemove()
        {
            var (doc, plan, _) = PlanWithWalls();
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());

            // The first filter colors matching walls and the second hides them; the ops used here
            // are equals and contains.
            var a = await Send("create_view_filter", new { viewId = plan.Id.Value, category = "Walls", parameter = "Comments", op = "equals", value = "demo", color = "#FF0000", name = "Demo walls" });
            var b = await Send("create_view_filter", new { viewId = plan.Id.Value, category = "Walls", parameter = "Mark", op = "contains", value = "X", hide = true, name = "Hidden marks" });
            var listed = await Send("list_view_filters", new { viewId = plan.Id.Value });
            // The plan's filter count is checked before removal.
            Assert.Equal(2, _host.Read(() => plan.GetFilters().Count));
            Assert.Contains("Demo walls", listed.ToJsonString());
            Assert.Contains("Hidden marks", listed.ToJsonString());

            // Removal is by the id taken from the first create reply's writeResult.filterId.
            var removed = await Send("remove_view_filter", new { viewId = plan.Id.Value, filterId = (long)a["writeResult"]!["filterId"]! });

            Assert.Equal("bench_result", (string?)removed["type"]);
            var left = _host.Read(() => plan.GetFilters().Select(id => doc.GetElement(id).Name).ToList());
            Assert.Single(left);
            // The remaining filter's name only has to contain Hidden marks, not equal it.
            Assert.Contains("Hidden marks", left.Single());
        }

        [Fact]
        public async Task CreateViewFilter_MissingParameter_IsRefused()
        {
            var (doc, plan, _) = PlanWithWalls();
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());

            // No parameter is sent. The message must mention parameter, and the plan must gain no
            // filter.
            var reply = await Send("create_view_filter", new { viewId = plan.Id.Value, category = "Walls", value = "demo" });

            Assert.Equal("error_response", (string?)reply["type"]);
            Assert.Contains("parameter", (string?)reply["message"]);
            Assert.Empty(_host.Read(() => plan.GetFilters()));
        }

        [Fact]
        public async Task RemoveViewFilter_UnknownName_RemovesNothing()
        {
            var (doc, plan, _) = PlanWithWalls();
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());
            await Send("create_view_filter", new { viewId = plan.Id.Value, category = "Walls", parameter = "Comments", op = "equals", value = "demo", name = "Demo walls" });

            // This time removal is by filterName, and the name matches no filter.
            var reply = await Send("remove_view_filter", new { viewId = plan.Id.Value, filterName = "No such filter" });

            // Passes unless confirmed is explicitly true, and the existing filter must still be on
            // the plan.
            Assert.NotEqual(true, (bool?)reply["writeResult"]?["confirmed"]);
            Assert.Equal(1, _host.Read(() => plan.GetFilters().Count));
        }

        [Fact]
        public async Task TagElements_TagsEachWallInThePlan()
        {
            var (doc, plan, walls) = PlanWithWalls();
            // Each run gets its own temp folder, named from the first 8 characters of a new GUID,
            // so the family file never lands in an earlier run's folder.
            var tagFile = Path.Combine(Path.GetTempPath(), "dralelor-t-" + Guid.NewGuid().ToString("N")[..8], "Wall Tag.rfa");
            Directory.CreateDirectory(Path.GetDirectoryName(tagFile)!);
            // Writes a family file that names a Wall Tag family in category OST_WallTags with one
            // type called Standard, so the document has a wall tag family loaded before
            // tag_elements runs.
            File.WriteAllText(tagFile, "{\"format\":\"revit-stand-in-document\",\"version\":1,\"isFamily\":true,\"elements\":[]," +
                "\"family\":{\"name\":\"Wall Tag\",\"category\":\"OST_WallTags\",\"types\":[{\"name\":\"Standard\"}]}}");
            // LoadFamily must return true. The folder is deleted right after loading, so the tag
            // job works from the loaded family and not from the file.
            Assert.True(_host.Build(doc, () => doc.LoadFamily(tagFile, null, out _)));
            Directory.Delete(Path.GetDirectoryName(tagFile)!, true);
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());

            var reply = await Send("tag_elements", new { viewId = plan.Id.Value, elementIds = walls });

            Assert.Equal("bench_result", (string?)reply["type"]);
            var tags = All<IndependentTag>(doc);
            // There must be one tag per wall id sent, so 2, all owned by the plan.
            Assert.Equal(2, tags.Count);
            Assert.All(tags, t => Assert.Equal(plan.Id, _host.Read(() => t.OwnerViewId)));
        }

        [Fact]
        public async Task CreateDetailLines_DrawsEverySegmentInTheView()
        {
            var (doc, plan, _) = PlanWithWalls();
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());

            // Two polylines are sent: three points give two segments and two points give one, so 3
            // detail lines in all.
            var reply = await Send("create_detail_lines", new
            {
                viewId = plan.Id.Value,
                polylines = new[] { new[] { new { x = 0, y = 0 }, new { x = 2000, y = 0 }, new { x = 2000, y = 1000 } }, new[] { new { x = 0, y = 3000 }, new { x = 1000, y = 3000 } } },
            });

            Assert.Equal(3, (int?)reply["writeResult"]!["changed"]);
            var lines = All<CurveElement>(doc).OfType<DetailCurve>().ToList();
            Assert.Equal(3, lines.Count);
            Assert.All(lines, l => Assert.Equal(plan.Id, _host.Read(() => l.OwnerViewId)));
        }

        [Fact]
        public async Task CreateFilledRegion_AddsARegionWithAHole()
        {
            var (doc, plan, _) = PlanWithWalls();
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());
            // Builds the four corners of an axis-aligned square with side s and its lower-left
            // corner at (x0, x0), listed in order around the square.
            object[] Square(double x0, double s) => new object[] { new { x = x0, y = x0 }, new { x = x0 + s, y = x0 }, new { x = x0 + s, y = x0 + s }, new { x = x0, y = x0 + s } };

            // The hole, spanning 1000 to 1500 on both axes, lies inside the 0 to 3000 boundary.
            var reply = await Send("create_filled_region", new { viewId = plan.Id.Value, boundary = Square(0, 3000), holes = new[] { Square(1000, 500) } });

            Assert.Equal("bench_result", (string?)reply["type"]);
            var region = Assert.Single(All<FilledRegion>(doc));
            Assert.Equal(plan.Id, _host.Read(() => region.OwnerViewId));
            // The region must have two boundaries: the outer square and the hole.
            Assert.Equal(2, _host.Read(() => region.GetBoundaries().Count));
        }

        [Fact]
        public async Task CreateViewFromSet_MakesA3DViewOfTheElements()
        {
            var (doc, plan, walls) = PlanWithWalls();
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());
            // The 3D view count is taken first because the document may already hold 3D views; the
            // job must add exactly one.
            int before = All<View3D>(doc).Count;

            var reply = await Send("create_view_from_set", new { elementIds = walls, name = "Walls", emphasis = "highlight" });

            Assert.Equal("bench_result", (string?)reply["type"]);
            Assert.Equal(before + 1, All<View3D>(doc).Count);
        }

        [Fact]
        public async Task MaterializeSelectionFilter_SavesTheIds()
        {
            var (doc, plan, walls) = PlanWithWalls();
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());

            var reply = await Send("materialize_selection_filter", new { elementIds = walls, name = "Two walls" });

            Assert.Equal("bench_result", (string?)reply["type"]);
            var filter = Assert.Single(All<SelectionFilterElement>(doc));
            // Ids are sorted on both sides, so the order in which they are saved does not matter.
            Assert.Equal(walls.OrderBy(i => i), _host.Read(() => filter.GetElementIds().Select(i => i.Value).OrderBy(i => i).ToArray()));
        }
    }
}
