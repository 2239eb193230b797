/*
 * Tests the read-only query and inspection actions sent through the pipe host: each one builds a
 * small model, sends an action and checks the JSON reply against values read from the model. Most
 * tests share the Walls setup of three walls, two meeting at a corner and one far off, so
 * nearness, interference and duplicate checks have a known answer. StampedFloors writes sync ids
 * onto floors for the tests that look elements up by stamp. The class belongs to the "Relay"
 * collection and receives the relay fixture, which the preflight test connects before sending. The
 * final theory checks that a missing or malformed argument is named in an error reply and that the
 * model is left unchanged.
 */
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Dralelor.RevitPlugin.Revit;
using Dralelor.RevitPlugin.Tests.Relay;
using Xunit;

namespace Dralelor.RevitPlugin.Tests.LocalPipe
{
    /// <summary>Through the pipe: query and inspect the model.</summary>
    [Collection("Relay")]
    public class QueryJobsTests
    {
        /// <summary>
        /// One pipe host instance is shared by every test; each test still creates its own
        /// document.
        /// </summary>
        private readonly PipeHost host = PipeHost.Instance;
        /// <summary>
        /// Relay fixture shared through the "Relay" collection, so these tests do not run in
        /// parallel with other tests of that collection.
        /// </summary>
        private readonly RelayFixture relay;

        public QueryJobsTests(RelayFixture relay) => this.relay = relay;

        /// <summary>Two walls meeting at a corner on Level 1, and a third apart from them, 50 ft away.</summary>
        private (Document Doc, long[] Walls) Walls()
        {
            // All three walls use the lowest level and the first wall type, so every wall shares
            // one type. Wall 0 runs 20 ft along X, wall 1 runs 15 ft along Y from its end, and
            // wall 2 runs from x 70 to 90, 50 ft from the corner.
            var doc = host.NewDocument();
            var walls = host.Build(doc, () =>
            {
                var level = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).First();
                var wallType = new FilteredElementCollector(doc).OfClass(typeof(WallType)).First().Id;
                Wall Make(double x0, double y0, double x1, double y1) =>
                    Wall.Create(doc, Line.CreateBound(new XYZ(x0, y0, 0), new XYZ(x1, y1, 0)), wallType, level.Id, 10, 0, false, false);
                return new[] { Make(0, 0, 20, 0).Id.Value, Make(20, 0, 20, 15).Id.Value, Make(70, 0, 90, 0).Id.Value };
            });
            return (doc, walls);
        }

        /// <summary>
        /// Treats a reply node as a JSON array; the null-forgiving operator means a missing node
        /// throws here, so the test fails at this call.
        /// </summary>
        private static JsonArray Rows(JsonNode? n) => n!.AsArray();

        [Fact]
        public async Task BenchQuery_CountsAndGroupsACategory()
        {
            var (doc, walls) = Walls();
            host.Build(doc, () =>
            {
                // Only wall 0 gets the comment "north", so grouping by Comments sees three walls
                // and the filter keeps one.
                doc.GetElement(new ElementId(walls[0])).get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).Set("north");
                return 0;
            });

            var all = await host.SendAsync("bench_query", new { category = "Walls", groupBy = "Comments" });
            var north = await host.SendAsync("bench_query", new { category = "Walls", filterParam = "Comments", filterEquals = "north", fields = new[] { "Length" } });

            // total counts every wall of the category (3); the filtered query counts only the one
            // commented wall.
            Assert.Equal(3, (int)all["result"]!["total"]!);
            Assert.Equal(1, (int)north["result"]!["total"]!);
            // Reading the comment back shows that the query left the parameter value as it was.
            Assert.Equal("north", host.Read(() => doc.GetElement(new ElementId(walls[0])).get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).AsString()));
        }

        [Fact]
        public async Task BenchSummaries_ListTheDocumentsViewsSheetsRoomsAssembliesWarningsAndFacts()
        {
            var doc = host.NewDocument("Summaries");
            var (walls, rooms, sheets, assembly) = host.Build(doc, () =>
            {
                var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).ToList();
                var planType = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().First(t => t.ViewFamily == ViewFamily.FloorPlan).Id;
                // One floor plan per level gives the views named "Level 1" and "Level 2".
                foreach (var level in levels) ViewPlan.Create(doc, planType, level.Id);
                var wallType = new FilteredElementCollector(doc).OfClass(typeof(WallType)).First().Id;
                var walls = new[]
                {
                    Wall.Create(doc, Line.CreateBound(new XYZ(0, 0, 0), new XYZ(20, 0, 0)), wallType, levels[0].Id, 10, 0, false, false).Id,
                    Wall.Create(doc, Line.CreateBound(new XYZ(20, 0, 0), new XYZ(20, 15, 0)), wallType, levels[0].Id, 10, 0, false, false).Id,
                };
                // One room on each of the two lowest levels, placed at (5, 5) ft in plan.
                var rooms = new[] { doc.Create.NewRoom(levels[0], new UV(5, 5)).Id.Value, doc.Create.NewRoom(levels[1], new UV(5, 5)).Id.Value };
                var sheets = new[] { ViewSheet.Create(doc, ElementId.InvalidElementId), ViewSheet.Create(doc, ElementId.InvalidElementId) };
                sheets[0].SheetNumber = "A101";
                sheets[1].SheetNumber = "A102";
                // The assembly groups both walls and is the only one in the document, so the
                // assemblies list must have exactly one row.
                var assembly = AssemblyInstance.Create(doc, walls, new ElementId(BuiltInCategory.OST_Walls)).Id.Value;
                return (walls, rooms, sheets.Select(v => v.Id.Value).ToArray(), assembly);
            });

            var views = await host.SendAsync("bench_views");
            var sheetList = await host.SendAsync("bench_sheets");
            var roomList = await host.SendAsync("bench_rooms");
            var assemblies = await host.SendAsync("bench_assemblies");
            var warnings = await host.SendAsync("bench_warnings");
            var info = await host.SendAsync("bench_docinfo");

            var names = Rows(views["views"]).Select(v => (string)v!["name"]!).ToList();
            // Ordinal sorting puts "{3D}" after the letters because '{' has a higher code than any
            // letter; the two sheets are views too and show as "Unnamed".
            Assert.Equal(new[] { "Level 1", "Level 2", "Unnamed", "Unnamed", "{3D}" }, names.OrderBy(n => n, StringComparer.Ordinal));
            // The views list must cover every View element in the document, sheets included.
            Assert.Equal(host.Read(() => new FilteredElementCollector(doc).OfClass(typeof(View)).GetElementCount()), names.Count);
            Assert.Equal(new[] { "A101", "A102" }, Rows(sheetList["sheets"]).Select(r => (string)r!["number"]!).OrderBy(n => n));
            Assert.Equal(rooms, Rows(roomList["rooms"]).Select(r => (long)r!["id"]!).OrderBy(i => i));
            Assert.Equal(assembly, (long)Rows(assemblies["assemblies"]).Single()!["id"]!);
            Assert.Equal(0, (int)warnings["warnings"]!["warningCount"]!);
            Assert.Equal("Summaries", (string?)info["docInfo"]!["title"]);
            // The reply's creationGuid must be the document's own creation GUID in its string
            // form.
            Assert.Equal(host.Read(() => doc.CreationGUID.ToString()), (string?)info["docInfo"]!["creationGuid"]);
        }

        [Fact]
        public async Task BenchUiState_ReportsTheViewInFrontAndTheSelection()
        {
            var (doc, walls) = Walls();
            // Selects walls 0 and 1 in the active UI document, so the reported selection count is
            // 2.
            host.Read(() => { RevitHost.UIApplication.ActiveUIDocument.Selection.SetElementIds(walls.Take(2).Select(i => new ElementId(i)).ToList()); return 0; });

            var reply = await host.SendAsync("bench_uistate");

            var state = reply["uiState"]!;
            // A new document opens on its {3D} view, which is the view in front.
            Assert.Equal("{3D}", (string?)state["activeView"]);
            Assert.Equal(2, (int)state["selectionCount"]!);
            Assert.Equal(host.Read(() => doc.ActiveView.Id.Value), (long)state["activeViewId"]!);
        }

        [Fact]
        public async Task ModelInventory_CountsElementsByCategoryAndType()
        {
            var (doc, _) = Walls();

            var reply = await host.SendAsync("model_inventory");

            // The inventory names categories in lower case, so the wall row is found as "walls".
            var walls = Rows(reply["inventory"]!["categories"]).Single(c => (string?)c!["category"] == "walls")!;
            Assert.Equal(host.Read(() => new FilteredElementCollector(doc).OfClass(typeof(Wall)).GetElementCount()), (int)walls["count"]!);
            // All three walls share one type, so the top type carries the whole count of 3.
            Assert.Equal(3, (int)walls["topTypes"]![0]!["count"]!);
        }

        [Fact]
        public async Task ModelAudit_FindsDuplicateMarks()
        {
            var (doc, walls) = Walls();
            host.Build(doc, () =>
            {
                // Walls 0 and 1 get the same mark "W1" and wall 2 keeps none, so exactly one
                // duplicate group is expected.
                foreach (var id in walls.Take(2)) doc.GetElement(new ElementId(id)).get_Parameter(BuiltInParameter.ALL_MODEL_MARK).Set("W1");
                return 0;
            });

            var reply = await host.SendAsync("model_audit");

            var audit = reply["audit"]!;
            Assert.True((bool)reply["ok"]!);
            var mark = Rows(audit["duplicateMarks"]).Single()!;
            Assert.Equal("W1", (string?)mark["mark"]);
            // The group's ids are sorted before comparing, so the order the audit lists them in
            // does not matter.
            Assert.Equal(walls.Take(2), Rows(mark["elementIds"]).Select(i => (long)i!).OrderBy(i => i));
        }

        [Fact]
        public async Task InspectElements_DescribesEachListedElement()
        {
            var (_, walls) = Walls();

            // The id 999999 is expected not to exist, so it counts neither as live nor as a row.
            var reply = await host.SendAsync("inspect_elements", new { elementIds = walls.Append(999999).ToArray() });

            var inspect = reply["inspect"]!;
            Assert.Equal(3, (int)inspect["live"]!);
            // Rows must come back in the requested order of the walls, without a row for the
            // unknown id.
            Assert.Equal(walls, Rows(inspect["rows"]).Select(r => (long)r!["id"]!));
            Assert.All(Rows(inspect["rows"]), r => Assert.Equal("Level 1", (string?)r!["level"]));
        }

        [Fact]
        public async Task GetGeometry_GivesEachElementsCurveAndBox()
        {
            var (doc, walls) = Walls();

            var reply = await host.SendAsync("get_geometry", new { elementIds = walls.Take(2).ToArray() });

            var rows = Rows(reply["geometry"]!["elements"]);
            Assert.Equal(2, rows.Count);
            // Rows follow the request order: wall 0 is 20 ft long, and wall 1 runs along +Y, which
            // gives a direction of 90 degrees.
            Assert.Equal(20.0, (double)rows[0]!["lengthFt"]!, 6);
            Assert.Equal(90.0, (double)rows[1]!["directionDeg"]!, 6);
            Assert.Equal(host.Read(() => ((LocationCurve)doc.GetElement(new ElementId(walls[1])).Location).Curve.Length), (double)rows[1]!["lengthFt"]!, 6);
        }

        [Fact]
        public async Task CheckInterference_PairsOnlyOverlappingSolids()
        {
            var (_, walls) = Walls();

            // All three walls are checked; only walls 0 and 1 share a corner, so exactly one pair
            // is reported.
            var reply = await host.SendAsync("check_interference", new { elementIds = walls });

            var result = reply["interference"]!;
            Assert.Equal(3, (int)result["targetsChecked"]!);
            var pair = Rows(result["pairs"]).Single()!;
            // The pair's two ids are sorted, so the test does not depend on which one the reply
            // calls a or b.
            Assert.Equal(new[] { walls[0], walls[1] }, new[] { (long)pair["aId"]!, (long)pair["bId"]! }.OrderBy(i => i));
        }

        [Fact]
        public async Task DescribeParameters_SummarisesTheParametersOfTheTargets()
        {
            var (doc, walls) = Walls();

            var reply = await host.SendAsync("describe_parameters", new { elementIds = walls });

            var info = reply["paramInfo"]!;
            Assert.Equal(3, (int)info["targetCount"]!);
            // Length has a value on all three walls and is read-only, while Comments can be
            // written on all three.
            var length = Rows(info["parameters"]).Single(p => (string?)p!["name"] == "Length")!;
            Assert.Equal(3, (int)length["withValue"]!);
            Assert.True((bool)length["readOnly"]!);
            var comments = Rows(info["parameters"]).Single(p => (string?)p!["name"] == "Comments")!;
            Assert.Equal(3, (int)comments["writableCount"]!);
            // A type parameter's writability is read on the type that carries it.
            var typeComments = Rows(info["parameters"]).Single(p => (string?)p!["name"] == "Type Comments")!;
            Assert.Equal(3, (int)typeComments["writableCount"]!);
        }

        [Fact]
        public async Task ListTypeOptions_OffersTheTypesEachTargetCanTake()
        {
            var (doc, walls) = Walls();
            var wallTypes = host.Read(() => new FilteredElementCollector(doc).OfClass(typeof(WallType)).GetElementCount());

            // Only the first two walls are targets; each may take any wall type in the document,
            // so every options list has the full count.
            var reply = await host.SendAsync("list_type_options", new { elementIds = walls.Take(2).ToArray() });

            var targets = Rows(reply["typeOptions"]!["targets"]);
            Assert.Equal(2, targets.Count);
            Assert.All(targets, t => Assert.Equal(wallTypes, Rows(t!["options"]).Count));
        }

        [Fact]
        public async Task ListTypes_ListsACategorysTypesAndWhichAreInUse()
        {
            var (doc, _) = Walls();

            var reply = await host.SendAsync("list_types", new { category = "Walls" });

            var rows = Rows(reply["types"]!["rows"]);
            Assert.Equal(host.Read(() => new FilteredElementCollector(doc).OfClass(typeof(WallType)).GetElementCount()), rows.Count);
            // Every wall uses the first wall type, so exactly one type row is marked in use.
            Assert.Single(rows, r => (bool)r!["inUse"]!);
        }

        [Fact]
        public async Task ElementsNear_FindsWhatLiesWithinTheRadius()
        {
            var (_, walls) = Walls();

            // With a 5 ft radius around wall 0 only wall 1, which touches it, is found; with 100
            // ft, wall 2, 50 ft past the corner, is found too.
            var reply = await host.SendAsync("elements_near", new { elementIds = new[] { walls[0] }, radius = new { value = 5, unit = "ft" } });
            var wide = await host.SendAsync("elements_near", new { elementIds = new[] { walls[0] }, radius = new { value = 100, unit = "ft" } });

            Assert.Equal(new[] { walls[1] }, Rows(reply["near"]!["ids"]).Select(i => (long)i!));
            Assert.Contains(walls[2], Rows(wide["near"]!["ids"]).Select(i => (long)i!));
        }

        [Fact]
        public async Task ExtractWallsNear_GivesTheWallsAndTheirFramesNearTheSelection()
        {
            var (_, walls) = Walls();

            // A 2 ft radius around wall 0 reaches wall 1 at the corner but not the distant wall 2;
            // the selected wall is itself part of the answer.
            var reply = await host.SendAsync("extract_walls_near", new { selectedWallIds = new[] { walls[0] }, radiusFt = 2.0 });

            var rows = Rows(reply["walls"]);
            // wall_id values are strings, so the expected ids are turned into strings and both
            // lists are sorted before comparing.
            Assert.Equal(new[] { walls[0].ToString(), walls[1].ToString() }, rows.Select(r => (string)r!["wall_id"]!).OrderBy(s => s));
            Assert.Equal(15.0, (double)rows.Single(r => (string?)r!["wall_id"] == walls[1].ToString())!["wall_length"]!, 6);
        }

        [Fact]
        public async Task ReadInstanceParams_ReadsEveryInstanceParameterWithItsValue()
        {
            var (doc, walls) = Walls();
            // Set returns a bool, which the build hands back and the test ignores.
            host.Build(doc, () => doc.GetElement(new ElementId(walls[1])).get_Parameter(BuiltInParameter.ALL_MODEL_MARK).Set("W2"));

            var reply = await host.SendAsync("read_instance_params", new { elementId = walls[1] });

            var parameters = Rows(reply["instance"]!["parameters"]);
            Assert.Equal("W2", (string?)parameters.Single(p => (string?)p!["name"] == "Mark")!["value"]);
            // Length is reported in feet: wall 1 runs from (20, 0) to (20, 15), so 15.
            Assert.Equal(15.0, (double)parameters.Single(p => (string?)p!["name"] == "Length")!["value"]!, 6);
        }

        [Fact]
        public async Task ReadConnectors_ReadsEachMepElementsConnectors()
        {
            var (doc, walls) = Walls();
            // Two ducts at 9 ft height on the lowest level, using the first duct type and first
            // mechanical system type: one 10 ft along X, one 10 ft along Y from its end.
            var ducts = host.Build(doc, () =>
            {
                var level = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).First();
                var ductType = new FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Mechanical.DuctType)).First().Id;
                var system = new FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Mechanical.MechanicalSystemType)).First().Id;
                return new[]
                {
                    Autodesk.Revit.DB.Mechanical.Duct.Create(doc, system, ductType, level.Id, new XYZ(0, 0, 9), new XYZ(10, 0, 9)).Id.Value,
                    Autodesk.Revit.DB.Mechanical.Duct.Create(doc, system, ductType, level.Id, new XYZ(10, 0, 9), new XYZ(10, 10, 9)).Id.Value,
                };
            });

            // The request mixes the two ducts, a wall that has no connectors and an id that does
            // not exist, so each reply list gets something.
            var reply = await host.SendAsync("read_connectors", new { elementIds = ducts.Append(walls[0]).Append(999999).ToArray() });

            var connectors = reply["connectors"]!;
            var rows = Rows(connectors["elements"]);
            Assert.Equal(ducts, rows.Select(r => (long)r!["elementId"]!));
            Assert.All(rows, r => Assert.Equal(2, Rows(r!["connectors"]).Count));
            // The second duct's second connector is its end at (10, 10, 9) ft, reported in
            // millimetres: 10 × 304.8 = 3048 and 9 × 304.8 = 2743.2.
            Assert.Equal(new[] { 3048.0, 3048.0, 2743.2 }, Rows(Rows(rows[1]!["connectors"])[1]!["originMm"]).Select(v => (double)v!));
            Assert.Equal(new[] { walls[0] }, Rows(connectors["noConnectors"]).Select(i => (long)i!));
            Assert.Equal(new long[] { 999999 }, Rows(connectors["missing"]).Select(i => (long)i!));
        }

        [Fact]
        public async Task ReadPartSources_NamesTheWallEachPartCameFrom()
        {
            var (doc, walls) = Walls();
            var parts = host.Build(doc, () =>
            {
                // Parts are made from walls 0 and 1; the part ids are then collected per wall in
                // that order.
                PartUtils.CreateParts(doc, walls.Take(2).Select(i => new ElementId(i)).ToList());
                return walls.Take(2).SelectMany(w => PartUtils.GetAssociatedParts(doc, new ElementId(w), false, true)).Select(p => p.Value).ToArray();
            });

            // Wall 2 is passed in with the parts; it is not a part, so it must come back under
            // notParts.
            var reply = await host.SendAsync("read_part_sources", new { partIds = parts.Append(walls[2]).ToArray() });

            var rows = Rows(reply["partSources"]!["parts"]);
            Assert.Equal(parts, rows.Select(r => (long)r!["partId"]!));
            // The first source of each part must be one of the two walls it was made from;
            // duplicates are dropped and the ids sorted before comparing.
            Assert.Equal(walls.Take(2), rows.Select(r => (long)r!["sources"]![0]!["elementId"]!).Distinct().OrderBy(i => i));
            Assert.Equal(new[] { walls[2] }, Rows(reply["partSources"]!["notParts"]).Select(i => (long)i!));
        }

        [Fact]
        public async Task ReadBindableCategories_SaysWhichCategoriesTakeProjectParameters()
        {
            // Only a document is needed here; the walls it creates are not used by the request.
            Walls();

            // A category name that is not known is returned under unknown instead of failing the
            // whole request.
            var reply = await host.SendAsync("read_bindable_categories", new { categories = new[] { "OST_Walls", "OST_Doors", "OST_NoSuchThing" } });

            var answer = reply["bindableCategories"]!;
            Assert.Equal(new[] { "OST_Walls", "OST_Doors" }, Rows(answer["categories"]).Select(c => (string)c!["category"]!));
            Assert.All(Rows(answer["categories"]), c => Assert.True((bool)c!["allowsBoundParameters"]!));
            Assert.Equal(new[] { "OST_NoSuchThing" }, Rows(answer["unknown"]).Select(c => (string)c!));
        }

        [Fact]
        public async Task GetElementOverrides_ReadsEachElementsOverridesInTheView()
        {
            var (doc, walls) = Walls();
            host.Build(doc, () =>
            {
                // Only wall 0 gets an override in the active view, a red projection line colour,
                // so wall 1's overrides must read as empty.
                doc.ActiveView.SetElementOverrides(new ElementId(walls[0]), new OverrideGraphicSettings().SetProjectionLineColor(new Color(255, 0, 0)));
                return 0;
            });

            var reply = await host.SendAsync("get_element_overrides", new { elementIds = walls.Take(2).ToArray() });

            var rows = Rows(reply["elementOverrides"]!["rows"]);
            Assert.False((bool)rows.Single(r => (long)r!["elementId"]! == walls[0])!["isEmpty"]!);
            Assert.True((bool)rows.Single(r => (long)r!["elementId"]! == walls[1])!["isEmpty"]!);
        }

        [Fact]
        public async Task ListGlobalParameters_ListsTheDocumentsGlobals()
        {
            var doc = host.NewDocument();
            host.Build(doc, () =>
            {
                // Two length globals are created; the names are sorted before comparing, so the
                // listing order does not matter.
                GlobalParameter.Create(doc, "Wall Height", SpecTypeId.Length);
                GlobalParameter.Create(doc, "Floor Gap", SpecTypeId.Length);
                return 0;
            });

            var reply = await host.SendAsync("list_global_parameters");

            var globals = reply["globalParameters"]!;
            Assert.Equal(2, (int)globals["count"]!);
            Assert.Equal(new[] { "Floor Gap", "Wall Height" }, Rows(globals["rows"]).Select(r => (string)r!["name"]!).OrderBy(n => n));
        }

        [Fact]
        public async Task QueryMaterials_FiltersTheDocumentsMaterialsByName()
        {
            var doc = host.NewDocument();
            var all = host.Read(() => new FilteredElementCollector(doc).OfClass(typeof(Material)).GetElementCount());

            var every = await host.SendAsync("query_materials");
            // The lower-case filter "concrete" matches the capitalised material name, so name
            // matching here is not case-sensitive; exactly one material is expected to match.
            var concrete = await host.SendAsync("query_materials", new { filter = "concrete" });

            Assert.Equal(all, Rows(every["materials"]).Count);
            Assert.Equal("Concrete, Cast-in-Place gray", (string?)Rows(concrete["materials"]).Single()!["name"]);
        }

        [Fact]
        public async Task QueryLevels_ListsLevelsWithTheirElevations()
        {
            var doc = host.NewDocument();
            // A new document has levels at 0 and 10 ft; the level created at 22.5 ft must be
            // listed with them.
            host.Build(doc, () => Level.Create(doc, 22.5));

            var reply = await host.SendAsync("query_levels");

            Assert.Equal("levels_response", (string?)reply["type"]);
            Assert.Equal(new[] { 0.0, 10.0, 22.5 }, Rows(reply["levels"]).Select(l => (double)l!["elevation"]!).OrderBy(e => e));
        }

        /// <summary>Three floors on Level 1, side by side, stamped with Sync IDs ref-a, ref-b, ref-c.</summary>
        private (Document Doc, long[] Floors) StampedFloors()
        {
            // Floors are 10 by 10 ft squares starting at x = i × 20, so they sit at 0, 20 and 40
            // ft with 10 ft gaps between them.
            var doc = host.NewDocument();
            var floors = host.Build(doc, () =>
            {
                // The shared parameters must exist in the document before WriteSyncId can stamp
                // any element.
                SharedParameterHelper.EnsureSharedParameters(doc);
                var level = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).First();
                var floorType = new FilteredElementCollector(doc).OfClass(typeof(FloorType)).First().Id;
                return new[] { "ref-a", "ref-b", "ref-c" }.Select((syncId, i) =>
                {
                    var x = i * 20.0;
                    var loop = CurveLoop.Create(new List<Curve>
                    {
                        Line.CreateBound(new XYZ(x, 0, 0), new XYZ(x + 10, 0, 0)),
                        Line.CreateBound(new XYZ(x + 10, 0, 0), new XYZ(x + 10, 10, 0)),
                        Line.CreateBound(new XYZ(x + 10, 10, 0), new XYZ(x, 10, 0)),
                        Line.CreateBound(new XYZ(x, 10, 0), new XYZ(x, 0, 0)),
                    });
                    var floor = Floor.Create(doc, new List<CurveLoop> { loop }, floorType, level.Id);
                    SharedParameterHelper.WriteSyncId(floor, syncId);
                    return floor.Id.Value;
                }).ToArray();
            });
            return (doc, floors);
        }

        [Fact]
        public async Task QueryBySyncId_FindsTheElementsCarryingTheSyncIds()
        {
            // The second item holds floor ids even though the variable is named walls.
            var (doc, walls) = StampedFloors();

            // "ref-none" is on no element, so only the floors with ref-a and ref-c come back.
            var reply = await host.SendAsync("query_by_sync_id", new { syncIds = new[] { "ref-a", "ref-c", "ref-none" } });

            var json = reply["elements"]!.ToJsonString();
            Assert.Equal(2, Rows(reply["elements"]).Count);
            // Reads the stamp back from the third floor to show that ref-c was written where the
            // search should find it.
            Assert.Equal("ref-c", host.Read(() => SharedParameterHelper.ReadSyncId(doc.GetElement(new ElementId(walls[2])))));
            Assert.Contains(walls[0].ToString(), json);
            Assert.Contains(walls[2].ToString(), json);
        }

        [Fact]
        public async Task ReconcileElements_SaysWhichSyncIdsAndIdsStillExist()
        {
            var (doc, walls) = StampedFloors();

            // Two refs and two ids are asked for, and each gets its own row, so 4 rows: ref-a
            // resolves to floor 0, ref-gone does not exist, floor 2's id maps back to ref-c and
            // 999999 does not exist.
            var reply = await host.SendAsync("reconcile_elements", new { elementRefs = new[] { "ref-a", "ref-gone" }, revitIds = new[] { walls[2], 999999 } });

            var rows = Rows(reply["reconcileList"]!["rows"]);
            Assert.Equal(4, rows.Count);
            Assert.Equal(walls[0], (long)rows.Single(r => (string?)r!["requested"]!["elementRef"] == "ref-a")!["revitId"]!);
            Assert.False((bool)rows.Single(r => (string?)r!["requested"]!["elementRef"] == "ref-gone")!["exists"]!);
            Assert.Equal("ref-c", (string?)rows.Single(r => (long?)r!["requested"]!["revitId"] == walls[2])!["elementRef"]);
            Assert.False((bool)rows.Single(r => (long?)r!["requested"]!["revitId"] == 999999)!["exists"]!);
        }

        [Fact]
        public async Task ListByStamp_ListsTheElementsOfOnePlan()
        {
            var (doc, walls) = Walls();
            host.Build(doc, () =>
            {
                // Walls 0 and 1 are stamped with plan-1 and wall 2 with plan-2; the list for
                // plan-1 must hold the first two ids and not the third.
                SharedParameterHelper.EnsureSharedParameters(doc);
                SharedParameterHelper.WritePlanFingerprint(doc.GetElement(new ElementId(walls[0])), "plan-1");
                SharedParameterHelper.WritePlanFingerprint(doc.GetElement(new ElementId(walls[1])), "plan-1");
                SharedParameterHelper.WritePlanFingerprint(doc.GetElement(new ElementId(walls[2])), "plan-2");
                return 0;
            });

            var reply = await host.SendAsync("list_by_stamp", new { plan = "plan-1" });

            Assert.Equal("bench_result", (string?)reply["type"]);
            var json = reply["stampList"]!.ToJsonString();
            Assert.Contains(walls[0].ToString(), json);
            Assert.Contains(walls[1].ToString(), json);
            Assert.DoesNotContain(walls[2].ToString(), json);
        }

        [Fact]
        public async Task PreflightUpdateTargets_ClassifiesEachUpdateAgainstTheModel()
        {
            var (doc, walls) = Walls();
            // The relay is connected and joined before the preflight request is sent.
            await relay.ConnectJoinedAsync();

            // Four entries: an update whose wall exists, an update whose id is absent, an update
            // with no bimElementId and a create, which is not an update.
            var reply = await host.SendAsync("preflight_update_targets", new
            {
                elements = new object[]
                {
                    new { action = "update_wall", bimElementId = "b-1", revitElementId = walls[0] },
                    new { action = "update_wall", bimElementId = "b-2", revitElementId = 999999L },
                    new { action = "update_wall", revitElementId = walls[1] },
                    new { action = "create_wall", bimElementId = "b-3" },
                },
            });

            var preflight = reply["updatePreflight"]!;
            // Only the three update entries are counted and classified, in request order, as
            // resolves, stale and unanchored.
            Assert.Equal(3, (int)preflight["updateCount"]!);
            Assert.Equal(new[] { "resolves", "stale", "unanchored" }, Rows(preflight["rows"]).Select(r => (string)r!["decision"]!));
            Assert.Equal("clean", (string?)preflight["verdict"]);
            // The wall count is unchanged, so the preflight only classified the entries and did
            // not change the model.
            Assert.Equal(3, host.Read(() => new FilteredElementCollector(doc).OfClass(typeof(Wall)).GetElementCount()));
        }

        /// <summary>
        /// Each row sends arguments that lack one required parameter, give it under another name
        /// or, as with the blank plan, leave it empty; the third value is the parameter name the
        /// error must quote.
        /// </summary>
        [Theory]
        [InlineData("bench_query", "{\"groupBy\":\"Comments\"}", "category")]
        [InlineData("elements_near", "{\"elementIds\":[1]}", "radius")]
        [InlineData("extract_walls_near", "{\"radiusFt\":2}", "selectedWallIds")]
        [InlineData("read_instance_params", "{\"elementIds\":[1]}", "elementId")]
        [InlineData("read_part_sources", "{\"elementIds\":[1]}", "partIds")]
        [InlineData("read_bindable_categories", "{}", "categories")]
        [InlineData("query_by_sync_id", "{\"syncId\":\"a\"}", "syncIds")]
        [InlineData("reconcile_elements", "{\"elementRefs\":[]}", "elementRefs")]
        [InlineData("list_by_stamp", "{\"plan\":\" \"}", "plan")]
        public async Task AMissingParameter_IsNamedAndNothingIsRead(string action, string args, string named)
        {
            var (doc, _) = Walls();
            // The element count before the request is compared with the count after, to show that
            // the failed request left the model unchanged.
            var count = host.Read(() => new FilteredElementCollector(doc).GetElementCount());

            var reply = await host.SendAsync(action, JsonNode.Parse(args));

            Assert.Equal("error_response", (string?)reply["type"]);
            // The message must contain the parameter name in single quotes, for example 'radius'.
            Assert.Contains($"'{named}'", (string?)reply["message"]);
            Assert.Equal(count, host.Read(() => new FilteredElementCollector(doc).GetElementCount()));
        }
    }
}
