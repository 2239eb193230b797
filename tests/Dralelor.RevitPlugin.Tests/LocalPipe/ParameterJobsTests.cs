/*
 * Sends the parameter-definition jobs through the pipe: project parameters, global parameters and
 * the plugin's own control parameters. The write cases run with autonomy armed for a registered
 * client. Connect stores that client, so Dispose can unregister it and reset WriteGate to its boot
 * mode after each test. The two helpers walk doc.ParameterBindings to check the bindings the jobs
 * leave behind. The empty-name cases check refusals without arming.
 */
using Autodesk.Revit.DB;
using Dralelor.RevitPlugin.LocalPipe;
using Dralelor.RevitPlugin.Revit;
using Xunit;

namespace Dralelor.RevitPlugin.Tests.LocalPipe
{
    /// <summary>The parameter-definition jobs through PipeDispatcher.DispatchAsync, armed Autonomous.</summary>
    public class ParameterJobsTests : IDisposable
    {
        private readonly PipeHost host = PipeHost.Instance;
        /// <summary>
        /// Stays null in tests that never connect, so Dispose skips unregistering.
        /// </summary>
        private PipeConnectionInfo? client;

        /// <summary>Registers the test's client connection, forgotten again in Dispose.</summary>
        private PipeConnectionInfo Connect() => client = host.Connect();

        /// <summary>Puts the gate back to its boot mode and forgets the client, for the tests that follow.</summary>
        public void Dispose()
        {
            WriteGate.InitFromEnvironment();
            if (client is not null) PipeConnections.Unregister(client.ConnId);
        }

        /// <summary>The categories the project binds the named parameter to, or null when it is not bound.</summary>
        private static List<string>? BoundCategories(Document doc, string name)
        {
            // Each step's Key is the parameter definition and Current is its binding, cast here to
            // ElementBinding to reach the categories.
            var it = doc.ParameterBindings.ForwardIterator();
            while (it.MoveNext())
                if (it.Key.Name == name)
                    return ((ElementBinding)it.Current).Categories.Cast<Category>().Select(c => c.Name).OrderBy(n => n).ToList();
            return null;
        }

        private static int BindingCount(Document doc)
        {
            // Counts every binding, whatever its type.
            int n = 0;
            var it = doc.ParameterBindings.ForwardIterator();
            while (it.MoveNext()) n++;
            return n;
        }

        [Fact]
        public async Task CreateProjectParameter_BindsItToEveryNamedCategory()
        {
            var doc = host.NewDocument();
            var walls = host.Walls(doc, 2);
            var conn = Connect();
            await using var account = await host.ArmAutonomousAsync(conn);

            var reply = await host.SendAsync("create_project_parameter", new { name = "Fire Zone", type = "text", categories = new[] { "Walls", "Floors" } });

            PipeHost.Result(reply);
            Assert.Equal(new[] { "Floors", "Walls" }, host.Read(() => BoundCategories(doc, "Fire Zone")));
            // Both walls now carry the new parameter, which shows the binding reaches existing
            // instances.
            Assert.All(host.Read(() => walls.Select(w => w.LookupParameter("Fire Zone")).ToList()), Assert.NotNull);
        }

        [Fact]
        public async Task CreateProjectParameter_RefusesAnEmptyName()
        {
            // A name of only a space is refused as if it were empty; no document is built and no
            // autonomy is armed.
            var reply = await host.SendAsync("create_project_parameter", new { name = " ", categories = new[] { "Walls" } });

            Assert.Equal("error_response", (string?)reply["type"]);
            Assert.Contains("requires 'name'", (string?)reply["message"]);
        }

        [Fact]
        public async Task CreateGlobalParameter_CreatesItWithTheValue()
        {
            var doc = host.NewDocument();
            var conn = Connect();
            await using var account = await host.ArmAutonomousAsync(conn);

            var first = await host.SendAsync("create_global_parameter", new { name = "Grid Spacing", type = "length", value = 1200, units = "mm" });
            var second = await host.SendAsync("create_global_parameter", new { name = "Phase Label", type = "text", value = "North" });

            PipeHost.Result(first);
            PipeHost.Result(second);
            var (spacing, label) = host.Read(() =>
            {
                var s = (GlobalParameter)doc.GetElement(GlobalParametersManager.FindByName(doc, "Grid Spacing"));
                var l = (GlobalParameter)doc.GetElement(GlobalParametersManager.FindByName(doc, "Phase Label"));
                return (((DoubleParameterValue)s.GetValue()).Value, ((StringParameterValue)l.GetValue()).Value);
            });
            // The 1200 mm value is stored in feet: 1200 / 304.8 ≈ 3.937.
            Assert.Equal(1200 / 304.8, spacing, 6);
            Assert.Equal("North", label);
        }

        [Fact]
        public async Task EnsureDralelorParameters_BindsTheMissingControlParameters()
        {
            var doc = host.NewDocument();
            // Counts the bindings before the job, so the test only needs to see more afterwards,
            // not an exact number.
            int before = host.Read(() => BindingCount(doc));
            var conn = Connect();
            await using var account = await host.ArmAutonomousAsync(conn);

            var reply = await host.SendAsync("ensure_dralelor_parameters");

            PipeHost.Result(reply);
            Assert.True(host.Read(() => BindingCount(doc)) > before);
            // The binding report finds no parameter left to write once the job has run.
            Assert.Equal(0, host.Read(() => SharedParameterHelper.ReadBindingReport(doc).ParametersToWrite));
        }

        [Fact]
        public async Task CreateGlobalParameter_RefusesAnEmptyName()
        {
            var doc = host.NewDocument();

            var reply = await host.SendAsync("create_global_parameter", new { name = "", type = "text", value = "x" });

            Assert.Equal("error_response", (string?)reply["type"]);
            Assert.Contains("requires 'name'", (string?)reply["message"]);
            // The refused request leaves the document with no global parameters.
            Assert.Empty(host.Read(() => GlobalParametersManager.GetAllGlobalParameters(doc)));
        }
    }
}
