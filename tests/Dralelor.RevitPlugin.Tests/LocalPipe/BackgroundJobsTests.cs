using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Dralelor.RevitPlugin.LocalPipe;
using Xunit;

namespace Dralelor.RevitPlugin.Tests.LocalPipe
{
    /// <summary>The background jobs that run here: the write audit chain (B11).</summary>
    public class BackgroundJobsTests
    {
        private readonly PipeHost host = PipeHost.Instance;

        [Fact]
        public async Task AuditChain_LinksEachAppliedWriteToTheOneBefore()
        {
            var doc = host.NewDocument();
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
            var conn = host.Connect();
            try
            {
                await using var account = await host.ArmAutonomousAsync(conn);

                var first = (await host.SendAsync("write_set_param", new { elementIds = walls, parameter = "Comments", value = "first" }))["writeResult"]!;
                var second = (await host.SendAsync("write_set_param", new { elementIds = walls, parameter = "Comments", value = "second" }))["writeResult"]!;

                Assert.True((bool)first["autoApplied"]!);
                Assert.Equal(2, (int)second["changed"]!);
                Assert.Equal((long)first["auditSeq"]! + 1, (long)second["auditSeq"]!);
                Assert.Equal((string?)first["auditHash"], (string?)second["auditPrevHash"]);
                Assert.NotEqual((string?)first["auditHash"], (string?)second["auditHash"]);
                Assert.All(walls, id => Assert.Equal("second",
                    host.Read(() => doc.GetElement(new ElementId(id)).get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).AsString())));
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
