/*
 * Drives view capture and view switching through the shared PipeHost against the model Model
 * builds. Each test then checks the reply fields and whether the view in front changed. Model
 * creates its walls and plans inside host.Build and returns their ids as raw longs, ready to drop
 * into JSON arguments. Most tests end by asserting the active view is still "{3D}". That is how
 * they show a capture, a render of another view or a failed switch leaves the front view alone.
 */
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace Dralelor.RevitPlugin.Tests.LocalPipe
{
    /// <summary>Through the pipe: capture the view in front, a set, a named view; switch views.</summary>
    public class ViewCaptureJobsTests
    {
        private readonly PipeHost host = PipeHost.Instance;

        /// <summary>A document with three walls on Level 1 and a floor plan of each level; the 3D view stays in front.</summary>
        private (Document Doc, long[] Walls, long[] Plans) Model()
        {
            var doc = host.NewDocument();
            var (walls, plans) = host.Build(doc, () =>
            {
                // Levels are ordered by elevation, so levels[0] is the lowest and plans[1] belongs
                // to the level the tests expect to be named "Level 2".
                var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).ToList();
                var wallType = new FilteredElementCollector(doc).OfClass(typeof(WallType)).First().Id;
                var planType = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                    .First(t => t.ViewFamily == ViewFamily.FloorPlan).Id;
                // Each wall is 10 ft high with no offset, not flipped and not structural; a and b
                // meet at (20, 0), while c stands apart at y = 40.
                var a = Wall.Create(doc, Line.CreateBound(new XYZ(0, 0, 0), new XYZ(20, 0, 0)), wallType, levels[0].Id, 10, 0, false, false);
                var b = Wall.Create(doc, Line.CreateBound(new XYZ(20, 0, 0), new XYZ(20, 15, 0)), wallType, levels[0].Id, 10, 0, false, false);
                var c = Wall.Create(doc, Line.CreateBound(new XYZ(0, 40, 0), new XYZ(60, 40, 0)), wallType, levels[0].Id, 10, 0, false, false);
                // One floor plan per level, in the same elevation order, kept as long ids.
                var plans = levels.Select(l => ViewPlan.Create(doc, planType, l.Id).Id.Value).ToArray();
                return (new[] { a.Id.Value, b.Id.Value, c.Id.Value }, plans);
            });
            return (doc, walls, plans);
        }

        [Fact]
        public async Task CaptureView_ExportsTheViewInFrontToAnImage()
        {
            var (doc, _, _) = Model();

            // No view is named, so the capture uses the view in front at 256 pixels.
            var reply = await host.SendAsync("capture_view", new { method = "export_image", pixelSize = 256 });

            Assert.Equal("capture_response", (string?)reply["type"]);
            Assert.True((long)reply["bytes"]! > 0);
            Assert.True(File.Exists((string)reply["path"]!));
            Assert.Equal("{3D}", host.Read(() => doc.ActiveView.Name));
        }

        [Fact]
        public async Task CaptureView_OfAnUnknownMethodSaysSo()
        {
            Model();

            // "photograph" is not a capture method; the error quotes it back.
            var reply = await host.SendAsync("capture_view", new { method = "photograph" });

            Assert.Equal("error_response", (string?)reply["type"]);
            Assert.Contains("Unknown capture method 'photograph'", (string?)reply["message"]);
        }

        [Fact]
        public async Task ExportTxnProbe_TriesEveryTransactionLadderAndLeavesTheModelAsItWas()
        {
            var (doc, _, _) = Model();
            // The element count taken before the probe must match the count after, showing its
            // transactions leave no elements behind.
            var count = host.Read(() => new FilteredElementCollector(doc).GetElementCount());

            var reply = await host.SendAsync("export_txn_probe");

            Assert.Equal("export_txn_probe_response", (string?)reply["type"]);
            Assert.Equal("{3D}", (string?)reply["activeView"]);
            var ladders = reply["ladders"]!.AsArray();
            // The probe reports three ladders, and every one must come back Ok.
            Assert.Equal(3, ladders.Count);
            Assert.All(ladders, l => Assert.True((bool)l!["Ok"]!));
            Assert.Equal(count, host.Read(() => new FilteredElementCollector(doc).GetElementCount()));
        }

        [Fact]
        public async Task CaptureSet_CapturesTheListedElementsInTheViewInFront()
        {
            var (doc, walls, _) = Model();

            // walls[0] is listed twice; a memberCount of 2 shows duplicate ids are merged.
            var reply = await host.SendAsync("capture_set", new { elementIds = new[] { walls[0], walls[1], walls[0] }, highlight = "isolate" });

            Assert.Equal("capture_set", (string?)reply["method"]);
            Assert.Equal(2, (int)reply["memberCount"]!);
            Assert.True((bool)reply["highlighted"]!);
            Assert.True(File.Exists((string)reply["path"]!));
            // The isolate used for the capture is temporary and must be off again once the capture
            // returns.
            Assert.False(host.Read(() => doc.ActiveView.IsTemporaryHideIsolateActive()));
        }

        [Fact]
        public async Task RenderView_ExportsANamedViewWithoutSwitchingToIt()
        {
            var (doc, _, _) = Model();

            // Lowercase "level 2" still finds the view, and the reply gives its real name "Level
            // 2".
            var reply = await host.SendAsync("render_view", new { viewName = "level 2", pixelSize = 256 });

            Assert.Equal("capture_view", (string?)reply["method"]);
            Assert.Equal("Level 2", (string?)reply["view"]);
            Assert.True((long)reply["bytes"]! > 0);
            Assert.True(File.Exists((string)reply["path"]!));
            Assert.Equal("{3D}", host.Read(() => doc.ActiveView.Name));
        }

        [Fact]
        public async Task RenderView_WithoutAViewSaysWhatItNeeds()
        {
            Model();

            // Neither viewId nor viewName is sent, and the error says one of them is required.
            var reply = await host.SendAsync("render_view", new { pixelSize = 256 });

            Assert.Equal("error_response", (string?)reply["type"]);
            Assert.Contains("requires viewId or viewName", (string?)reply["message"]);
        }

        [Fact]
        public async Task ActivateView_BringsTheViewToFront()
        {
            var (doc, _, plans) = Model();

            // plans[1] is the second level's floor plan.
            var reply = await host.SendAsync("activate_view", new { viewId = plans[1] });

            Assert.True((bool)reply["activated"]!);
            Assert.Equal("Level 2", (string?)reply["viewName"]);
            Assert.Equal("{3D}", (string?)reply["previousView"]);
            // The check goes through RevitHost.UIApplication's active UI document, the same front
            // view the reply's previousView refers to.
            Assert.Equal(plans[1], host.Read(() => RevitHost.UIApplication.ActiveUIDocument.ActiveView.Id.Value));
        }

        [Fact]
        public async Task ActivateView_OfAnUnknownNameChangesNothing()
        {
            var (doc, _, _) = Model();

            // No view is named "Level 9"; the error names it and the front view stays "{3D}".
            var reply = await host.SendAsync("activate_view", new { viewName = "Level 9" });

            Assert.Equal("error_response", (string?)reply["type"]);
            Assert.Contains("Level 9", (string?)reply["message"]);
            Assert.Equal("{3D}", host.Read(() => doc.ActiveView.Name));
        }
    }
}
