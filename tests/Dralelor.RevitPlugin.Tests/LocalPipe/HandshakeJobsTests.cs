/*
 * Sends the pipe's non-mutating actions through the shared PipeHost: capability listing, echo with
 * and without marshalling onto the Revit API thread, probe, document hello, the client's
 * self-declaration, mode, bundled families, categories, naming prefix and the confirm dialog. The
 * constructor calls WriteGate.InitFromEnvironment. xUnit builds a new instance for every test, so
 * each test begins in the boot mode. Tests that change other shared state undo it in finally: a
 * registered connection, the naming prefix, or the scripted task-dialog answer.
 */
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Dralelor.RevitPlugin.LocalPipe;
using Xunit;

namespace Dralelor.RevitPlugin.Tests.LocalPipe
{
    /// <summary>Through the pipe: handshake, liveness, mode, the client's declaration, the yes/no question.</summary>
    public class HandshakeJobsTests
    {
        /// <summary>
        /// The single host instance is shared with every other test class, so state left here
        /// reaches them.
        /// </summary>
        private readonly PipeHost host = PipeHost.Instance;

        /// <summary>Each test starts from the boot mode, whatever grant an earlier test left armed.</summary>
        public HandshakeJobsTests() => WriteGate.InitFromEnvironment();

        [Fact]
        public async Task GetCapabilities_ListsEveryCatalogueActionWithItsShape()
        {
            // Only a fresh document is needed; the capability list does not depend on its
            // contents.
            host.NewDocument();

            var reply = await host.SendAsync("get_capabilities");

            Assert.Equal("capabilities_response", (string?)reply["type"]);
            Assert.Equal("pipe", (string?)reply["door"]);
            var plugin = reply["plugin"]!;
            // The version string must end in "+" followed by the reported commit hash.
            Assert.EndsWith("+" + (string?)plugin["commitHash"], (string?)plugin["version"]); // the source revision, not "local"
            var actions = reply["actions"]!.AsArray().Select(a => (string)a!["action"]!).ToList();
            // The reply lists as many actions as PipeActionCatalogue.All holds.
            Assert.Equal(PipeActionCatalogue.All.Count, actions.Count);
            Assert.Contains("read_walls", actions);
            var setParam = reply["actions"]!.AsArray().Single(a => (string?)a!["action"] == "write_set_param")!;
            // write_set_param is flagged as mutating, which is what separates it from the read
            // actions.
            Assert.True((bool)setParam["mutates"]!);
        }

        [Fact]
        public async Task Echo_ReturnsThePayloadWithAndWithoutTheApiThread()
        {
            host.NewDocument();

            var plain = await host.SendAsync("echo", new { payload = new { a = 1, b = new[] { 1, 2 } } });
            var marshalled = await host.SendAsync("echo_marshal", new { payload = new[] { "x", "y" } });

            Assert.Equal("echo_response", (string?)plain["type"]);
            // The payload comes back as compact JSON text with its fields in the order they were
            // sent.
            Assert.Equal("{\"a\":1,\"b\":[1,2]}", (string?)plain["payload"]);
            Assert.False((bool)plain["marshalled"]!);
            Assert.Equal("[\"x\",\"y\"]", (string?)marshalled["payload"]);
            Assert.True((bool)marshalled["marshalled"]!);
            // Only the marshalled echo reports a time, and that time is never negative.
            Assert.True((double)marshalled["marshalMs"]! >= 0);
        }

        [Fact]
        public async Task Probe_FindsTheApiThreadIdleAndClampsTheBudget()
        {
            host.NewDocument();

            // Asks for a 10 ms budget, which the reply below raises to 50.
            var reply = await host.SendAsync("probe", new { budgetMs = 10 });

            Assert.Equal("probe_response", (string?)reply["type"]);
            Assert.Equal("alive", (string?)reply["pipe"]);
            Assert.Equal("idle", (string?)reply["revitThread"]);
            Assert.Equal(50, (int)reply["budgetMs"]!);
            // The probe reports "confirm" because the constructor reset the gate to its boot mode.
            Assert.Equal("confirm", (string?)reply["mode"]!["mode"]);
            Assert.Equal(Environment.ProcessId, (int)reply["pid"]!);
        }

        [Fact]
        public async Task HelloRevit_DescribesTheDocumentInFront()
        {
            var doc = host.NewDocument("Hello front");
            host.Build(doc, () => Level.Create(doc, 20.0));
            // Counts the levels after adding one at elevation 20.0, so the reply's levelCount can
            // be compared with what the document really holds.
            var levels = host.Read(() => new FilteredElementCollector(doc).OfClass(typeof(Level)).GetElementCount());

            var reply = await host.SendAsync("hello_revit");

            Assert.Equal("hello_response", (string?)reply["type"]);
            Assert.Equal("Hello front", (string?)reply["docTitle"]);
            // A new document already holds two levels, so the one created above makes three.
            Assert.Equal(3, levels);
            Assert.Equal(levels, (int)reply["levelCount"]!);
            Assert.Equal("2025", (string?)reply["revitVersion"]);
        }

        [Fact]
        public async Task ClientHello_RecordsTheClientAndItsAutonomyRequestWithoutGranting()
        {
            host.NewDocument();
            // Registers a connection so the hello can be checked against that connection's row in
            // PipeConnections.
            var conn = host.Connect();
            try
            {
                var reply = await host.SendAsync("client_hello", new
                {
                    client = new { kind = "cli", label = "two agents' runner", workspace = "/w" },
                    autonomousRequested = true,
                });

                Assert.Equal("recorded", (string?)reply["clientHello"]);
                // Autonomy is only recorded as pending here; the mode check below shows it stays
                // Confirm.
                Assert.Equal("pending", (string?)reply["autonomousRequest"]);
                var row = PipeConnections.Snapshot().Single(c => c.ConnId == conn.ConnId);
                Assert.Equal("cli", row.Declared!.Kind);
                Assert.Equal("two agents' runner", row.Declared.Label);
                Assert.Equal(WriteMode.Confirm, WriteGate.Current());
            }
            finally
            {
                // Unregisters the connection and sets PipeConnections.Current back to 0, so later
                // tests see no leftover client.
                PipeConnections.Unregister(conn.ConnId);
                PipeConnections.Current.Value = 0;
            }
        }

        [Fact]
        public async Task GetMode_AnswersTheBootModeAndItsBudgets()
        {
            host.NewDocument();

            var reply = await host.SendAsync("get_mode");

            var mode = reply["mode"]!;
            // The mode reply comes back typed bench_result, not a dedicated mode type.
            Assert.Equal("bench_result", (string?)reply["type"]);
            Assert.Equal("confirm", (string?)mode["mode"]);
            Assert.True((bool)mode["writesEnabled"]!);
            Assert.False((bool)mode["autoApplies"]!);
            // In the boot mode a single write may delete at most 25 elements.
            Assert.Equal(25, (int)mode["budgets"]!["deletePerWriteCeiling"]!["value"]!);
        }

        [Fact]
        public async Task ListBundledFamilies_NamesEachBundledFamilyAndWhetherItShips()
        {
            host.NewDocument();

            var reply = await host.SendAsync("list_bundled_families");

            var families = reply["bundledFamilies"]!["families"]!.AsArray();
            Assert.True(families.Count > 1);
            Assert.Contains(families, f => (string?)f!["kind"] == "ColumnRect" && ((string)f["fileName"]!).EndsWith(".rfa"));
            // Every family entry states whether its file is present.
            Assert.All(families, f => Assert.NotNull(f!["present"]));
            // Every family but the one still awaiting its file ships beside the add-in.
            Assert.All(families, f => Assert.Equal((string?)f!["kind"] != "TagMultiCategory", (bool)f["present"]!));
        }

        [Fact]
        public async Task BenchCategories_ListsTheQueryableCategories()
        {
            host.NewDocument();

            var reply = await host.SendAsync("bench_categories");

            var categories = reply["categories"]!.AsArray().Select(c => (string)c!).ToList();
            Assert.Contains("walls", categories);
            Assert.Contains("doors", categories);
            // No category name appears twice.
            Assert.Equal(categories.Count, categories.Distinct().Count());
        }

        [Fact]
        public async Task SetNamingPrefix_SetsAndDisablesThePrefixOfWhatAgentsName()
        {
            host.NewDocument();
            try
            {
                var set = await host.SendAsync("set_naming_prefix", new { prefix = "ZZ" });
                // An empty prefix turns the naming prefix off instead of setting an empty one.
                var off = await host.SendAsync("set_naming_prefix", new { prefix = "" });

                // "ZZ" is stored as "ZZ " with a trailing space, ready to go in front of a name.
                Assert.Equal("ZZ ", (string?)set["namingPrefix"]!["prefix"]);
                Assert.False((bool)set["namingPrefix"]!["disabled"]!);
                Assert.Equal("", (string?)off["namingPrefix"]!["prefix"]);
                Assert.True((bool)off["namingPrefix"]!["disabled"]!);
            }
            finally
            {
                // The prefix setting is shared, so a null prefix is sent to reset it for later
                // tests.
                await host.SendAsync("set_naming_prefix", new { prefix = (string?)null });
            }
        }

        [Fact]
        public async Task Confirm_AsksTheUserThroughRevitsTaskDialog()
        {
            host.NewDocument();
            // Scripts the task dialog to answer Yes; it is set back to null in finally so later
            // dialogs are not answered automatically.
            RevitHost.TaskDialogAnswer = TaskDialogResult.Yes;
            try
            {
                // Records how many dialogs were already shown, so Skip below isolates the one this
                // request opens.
                var before = RevitHost.ShownTaskDialogs.Count;

                var reply = await host.SendAsync("confirm", new { title = "Rename 2 sheets?", message = "A101, A102" });

                Assert.Equal("confirm_response", (string?)reply["type"]);
                Assert.True((bool)reply["confirmed"]!);
                var shown = RevitHost.ShownTaskDialogs.Skip(before).Single();
                Assert.Equal("Rename 2 sheets?", shown.MainInstruction);
                Assert.Equal("A101, A102", shown.MainContent);
            }
            finally
            {
                RevitHost.TaskDialogAnswer = null;
            }
        }
    }
}
