/*
 * Drives the schedule jobs end to end. Each test builds a document and arms an Autonomous account
 * where it writes. It then sends a job through the pipe host by action name with an
 * anonymous-object payload, and checks both the JSON reply and the Revit model read back through
 * _host.Read. Most tests start from WallSchedule, which creates three walls and then a wall
 * schedule through create_schedule, so the schedule id in every later payload comes from that
 * job's writeResult. Field order matters throughout: FieldNames and GetField(i) read columns by
 * index, so the seeded field list fixes which index each column holds.
 */
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Xunit;
using Xunit.Abstractions;

namespace Dralelor.RevitPlugin.Tests.LocalPipe
{
    /// <summary>Schedules — create, read, edit, export and place — sent through PipeDispatcher.DispatchAsync
    /// (writes as Autonomous).</summary>
    public class ScheduleJobsTests
    {
        /// <summary>
        /// One host is shared by every test here, but each test starts from a fresh document of its
        /// own, made by NewDocument directly or through WallSchedule.
        /// </summary>
        private readonly PipeHost _host = PipeHost.Instance;
        private readonly ITestOutputHelper _out;

        public ScheduleJobsTests(ITestOutputHelper output) => _out = output;

        /// <summary>
        /// Sends one job and writes the action and the raw reply JSON to the test output, so a
        /// failing assertion can be read against what came back. The reply is returned unchanged.
        /// </summary>
        private async Task<JsonObject> Send(string action, object args)
        {
            var reply = await _host.SendAsync(action, args);
            _out.WriteLine(action + " -> " + reply.ToJsonString());
            return reply;
        }

        /// <summary>A document with three walls of two types, and a wall schedule made through the pipe.</summary>
        private async Task<(Document Doc, long Schedule)> WallSchedule(params string[] fields)
        {
            var doc = _host.NewDocument();
            // The walls are built directly in the model, not through the pipe. Build hands back
            // the lambda's result, which WallSchedule does not need, so the lambda returns 0.
            _host.Build(doc, () =>
            {
                var level = new FilteredElementCollector(doc).OfClass(typeof(Level)).First(l => l.Name == "Level 1");
                var generic = new FilteredElementCollector(doc).OfClass(typeof(WallType)).First(t => t.Name == "Generic - 8\"");
                var brick = new FilteredElementCollector(doc).OfClass(typeof(WallType)).First(t => t.Name == "Exterior - Brick on Mtl. Stud");
                // Two walls are of the generic type: 20 along x from the origin, then 10 along y
                // from that end. One wall is brick. All are 10 high on Level 1, so later tests
                // expect two rows naming the generic type and one naming the brick type.
                Wall.Create(doc, Line.CreateBound(new XYZ(0, 0, 0), new XYZ(20, 0, 0)), generic.Id, level.Id, 10, 0, false, false);
                Wall.Create(doc, Line.CreateBound(new XYZ(20, 0, 0), new XYZ(20, 10, 0)), generic.Id, level.Id, 10, 0, false, false);
                Wall.Create(doc, Line.CreateBound(new XYZ(0, 10, 0), new XYZ(20, 10, 0)), brick.Id, level.Id, 10, 0, false, false);
                return 0;
            });
            // The schedule itself is made through the pipe, so every caller arms an Autonomous
            // account before calling this. fields is the params array, and it is empty when no
            // names are given.
            var reply = await Send("create_schedule", new { category = "Walls", name = "Wall list", fields });
            // The new schedule's id is read from writeResult.scheduleId. The null-forgiving casts
            // make a reply without that value throw rather than yield an id.
            return (doc, (long)reply["writeResult"]!["scheduleId"]!);
        }

        /// <summary>
        /// Returns the live definition of the schedule with this id. Callers still wrap their
        /// property reads of it in _host.Read.
        /// </summary>
        private ScheduleDefinition Definition(Document doc, long id) =>
            _host.Read(() => ((ViewSchedule)doc.GetElement(new ElementId(id))).Definition);

        /// <summary>
        /// Returns column names in column order, from index 0 to GetFieldCount() - 1, so list
        /// equality checks both which fields exist and where they sit. A schedule with no fields
        /// gives an empty list.
        /// </summary>
        private List<string> FieldNames(Document doc, long id) => _host.Read(() =>
        {
            var def = ((ViewSchedule)doc.GetElement(new ElementId(id))).Definition;
            return Enumerable.Range(0, def.GetFieldCount()).Select(i => def.GetField(i).GetName()).ToList();
        });

        [Fact]
        public async Task CreateSchedule_SeedsTheGivenFields()
        {
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());
            var (doc, id) = await WallSchedule("Type", "Length");

            var schedule = _host.Read(() => (ViewSchedule)doc.GetElement(new ElementId(id)));
            // The payload names the category as the string "Walls", and the schedule must end up
            // on the built-in walls category.
            Assert.Equal(new ElementId(BuiltInCategory.OST_Walls), _host.Read(() => schedule.Definition.CategoryId));
            Assert.Equal(new[] { "Type", "Length" }, FieldNames(doc, id));
        }

        [Fact]
        public async Task CreateSchedule_UnknownCategory_IsRefused()
        {
            var doc = _host.NewDocument();
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());

            // No fields are sent. The collector check below requires that the refused job leaves
            // no ViewSchedule behind.
            var reply = await Send("create_schedule", new { category = "Spaceships", name = "Nope" });

            Assert.Equal("error_response", (string?)reply["type"]);
            Assert.Empty(_host.Read(() => new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).ToElementIds()));
        }

        [Fact]
        public async Task ReadSchedule_ListsARowPerWall()
        {
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());
            var (doc, id) = await WallSchedule("Type", "Length");

            var reply = await Send("read_schedule", new { scheduleId = id });

            Assert.Equal("bench_result", (string?)reply["type"]);
            // Type names are matched against the whole reply text. The generic type is matched
            // only up to its inch mark, because serialized JSON escapes the double quote and the
            // full name never appears literally.
            Assert.Contains("Exterior - Brick on Mtl. Stud", reply.ToJsonString());
            Assert.Contains("Generic - 8", reply.ToJsonString());
        }

        [Fact]
        public async Task ScheduleFields_ListsTheColumns()
        {
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());
            var (doc, id) = await WallSchedule("Type", "Length");

            // schedule_fields looks a schedule up by name, so the name is read back from the
            // element rather than assumed to be the one sent to create_schedule.
            var reply = await Send("schedule_fields", new { scheduleName = _host.Read(() => doc.GetElement(new ElementId(id)).Name) });

            var text = reply["fields"]!.ToJsonString();
            Assert.Contains("Type", text);
            Assert.Contains("Length", text);
        }

        [Fact]
        public async Task ScheduleFields_UnknownSchedule_IsRefused()
        {
            var doc = _host.NewDocument();

            // No Autonomous account is armed for this job; the unknown name must still produce an
            // error_response.
            var reply = await Send("schedule_fields", new { scheduleName = "No such schedule" });

            Assert.Equal("error_response", (string?)reply["type"]);
        }

        [Fact]
        public async Task ListSchedules_ListsEverySchedule()
        {
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());
            var (doc, id) = await WallSchedule("Type");
            // A second schedule, of another category and with no fields, so list_schedules must
            // report more than the one made by WallSchedule.
            var second = (long)(await Send("create_schedule", new { category = "Floors", name = "Floor list" }))["writeResult"]!["scheduleId"]!;

            var reply = await Send("list_schedules", new { });

            var text = reply["scheduleList"]!.ToJsonString();
            // Ids are matched as text inside the serialized scheduleList.
            Assert.Contains(id.ToString(), text);
            Assert.Contains(second.ToString(), text);
        }

        [Fact]
        public async Task AddAndRemoveScheduleField()
        {
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());
            var (doc, id) = await WallSchedule("Type", "Length");

            // The field list is captured between the two jobs, so one test checks both steps.
            // Comments is appended after Type and Length, and removing Length leaves Type then
            // Comments.
            var added = await Send("add_schedule_field", new { scheduleId = id, field = "Comments" });
            var afterAdd = FieldNames(doc, id);
            var removed = await Send("remove_schedule_field", new { scheduleId = id, field = "Length" });

            Assert.Equal(new[] { "Type", "Length", "Comments" }, afterAdd);
            Assert.Equal(new[] { "Type", "Comments" }, FieldNames(doc, id));
        }

        [Fact]
        public async Task AddScheduleField_UnknownField_ChangesNothing()
        {
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());
            var (doc, id) = await WallSchedule("Type", "Length");

            var reply = await Send("add_schedule_field", new { scheduleId = id, field = "No Such Parameter" });

            // Passes when writeResult is missing, when confirmed is absent, or when confirmed is
            // false; only an explicit true fails. The job may therefore either return an error or
            // report an unconfirmed write.
            Assert.NotEqual(true, (bool?)reply["writeResult"]?["confirmed"]);
            // The field list must still be exactly the seeded one, in the same order.
            Assert.Equal(new[] { "Type", "Length" }, FieldNames(doc, id));
        }

        [Fact]
        public async Task AddScheduleFilter_ThenClearScheduleFilters()
        {
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());
            var (doc, id) = await WallSchedule("Type", "Length");

            // Filter values are sent as strings, even for the numeric Length comparison; the op
            // names used here are equals and greater.
            await Send("add_schedule_filter", new { scheduleId = id, field = "Type", op = "equals", value = "Generic - 8\"" });
            await Send("add_schedule_filter", new { scheduleId = id, field = "Length", op = "greater", value = "5" });
            // The count is taken between the adds and the clear, so one test checks both: 2 after
            // the two add_schedule_filter calls and 0 after clear_schedule_filters.
            int filters = _host.Read(() => Definition(doc, id).GetFilterCount());
            var cleared = await Send("clear_schedule_filters", new { scheduleId = id });

            Assert.Equal(2, filters);
            Assert.Equal(0, _host.Read(() => Definition(doc, id).GetFilterCount()));
        }

        [Fact]
        public async Task AddScheduleSortGroup_ThenClearScheduleSortGroups()
        {
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());
            var (doc, id) = await WallSchedule("Type", "Length");

            // header = true is sent only with the first sort group, and order = desc only with the
            // second. As with filters, the count of 2 is read before clearing.
            await Send("add_schedule_sort_group", new { scheduleId = id, field = "Type", header = true });
            await Send("add_schedule_sort_group", new { scheduleId = id, field = "Length", order = "desc" });
            int sorts = _host.Read(() => Definition(doc, id).GetSortGroupFieldCount());
            await Send("clear_schedule_sort_groups", new { scheduleId = id });

            Assert.Equal(2, sorts);
            Assert.Equal(0, _host.Read(() => Definition(doc, id).GetSortGroupFieldCount()));
        }

        [Fact]
        public async Task SetScheduleItemized_TurnsOffItemizeAndOnGrandTotal()
        {
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());
            var (doc, id) = await WallSchedule("Type", "Length");

            // Both flags go in one job, and the asserts read IsItemized and ShowGrandTotal back
            // from the definition.
            var reply = await Send("set_schedule_itemized", new { scheduleId = id, itemize = false, grandTotal = true });

            Assert.Equal("bench_result", (string?)reply["type"]);
            Assert.False(_host.Read(() => Definition(doc, id).IsItemized));
            Assert.True(_host.Read(() => Definition(doc, id).ShowGrandTotal));
        }

        [Fact]
        public async Task SetScheduleField_SetsHeadingAndHidden()
        {
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());
            var (doc, id) = await WallSchedule("Type", "Length");

            // Length sits at index 1 because WallSchedule seeded Type then Length. Index 0 must
            // stay visible, so hidden applies only to the named field.
            var reply = await Send("set_schedule_field", new { scheduleId = id, field = "Length", heading = "Run", hidden = true });

            Assert.Equal("bench_result", (string?)reply["type"]);
            var field = _host.Read(() => Definition(doc, id).GetField(1));
            Assert.Equal("Run", _host.Read(() => field.ColumnHeading));
            Assert.True(_host.Read(() => field.IsHidden));
            Assert.False(_host.Read(() => Definition(doc, id).GetField(0).IsHidden));
        }

        [Fact]
        public async Task AddCombinedField_AddsOneColumnOfTwoParameters()
        {
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());
            var (doc, id) = await WallSchedule("Type", "Length");

            // Two parameters become one column: the field count grows from 2 to 3, not 4, and the
            // new column sits at index 2 with the given heading.
            var reply = await Send("add_combined_field", new { scheduleId = id, fields = new[] { "Comments", "Length" }, heading = "Comments and length", separator = " / " });

            Assert.Equal("bench_result", (string?)reply["type"]);
            Assert.Equal(3, FieldNames(doc, id).Count);
            Assert.Equal("Comments and length", _host.Read(() => Definition(doc, id).GetField(2).ColumnHeading));
        }

        [Fact]
        public async Task ExportSchedule_GivesTheRowsAsCsv()
        {
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());
            var (doc, id) = await WallSchedule("Type", "Length");

            // The reply carries export.format and export.path, and the test reads the written file
            // from that path.
            var reply = await Send("export_schedule", new { scheduleId = id, format = "csv" });

            Assert.Equal("csv", (string?)reply["export"]!["format"]);
            var text = File.ReadAllText((string)reply["export"]!["path"]!);
            // Exactly two lines must name the generic type, one per generic wall, so each wall
            // keeps its own row. The substring stops before the inch mark so the count holds
            // however the CSV writes the double quote.
            Assert.Equal(2, text.Split('\n').Count(line => line.Contains("Generic - 8")));
            Assert.Contains("Exterior - Brick on Mtl. Stud", text);
            Assert.Contains("Generic - 8", text);
        }

        [Fact]
        public async Task PlaceScheduleOnSheet_AddsAScheduleInstance()
        {
            await using var account = await _host.ArmAutonomousAsync(_host.Connect());
            var (doc, id) = await WallSchedule("Type", "Length");
            // The sheet is made through create_sheet, and its id comes from writeResult.sheetId.
            var sheet = (long)(await Send("create_sheet", new { name = "Schedules", number = "S1" }))["writeResult"]!["sheetId"]!;

            var reply = await Send("place_schedule_on_sheet", new { sheetId = sheet, scheduleId = id });

            Assert.Equal("bench_result", (string?)reply["type"]);
            // Assert.Single requires exactly one ScheduleSheetInstance in the document and returns
            // it for the id checks.
            var placed = Assert.Single(_host.Read(() => new FilteredElementCollector(doc).OfClass(typeof(ScheduleSheetInstance)).Cast<ScheduleSheetInstance>().ToList()));
            Assert.Equal(id, _host.Read(() => placed.ScheduleId.Value));
            // The instance's owner view must be the sheet, just as its ScheduleId must be the
            // schedule that was placed.
            Assert.Equal(sheet, _host.Read(() => placed.OwnerViewId.Value));
        }
    }
}
