using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Dralelor.Relay;
using Dralelor.RevitPlugin.LocalPipe;
using Revit.Async;
using Xunit;

// The host, the write gate and the pipe registry are process-wide, as they are in Revit.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dralelor.RevitPlugin.Tests
{
    /// <summary>
    /// The one host fixture: Revit's part for the pipe job tests. It starts the stand-in Revit,
    /// initialises RevitTask, boots the write gate and joins the document events as App.OnStartup
    /// does; requests go through PipeDispatcher.DispatchAsync, exactly what PipeServer calls for
    /// each request line.
    /// </summary>
    public sealed class PipeHost
    {
        private static readonly Lazy<PipeHost> Shared = new(() => new PipeHost());

        public static PipeHost Instance => Shared.Value;

        private PipeHost()
        {
            RevitHost.Start();
            RevitTask.Initialize(RevitHost.UIControlledApplication);
            WriteGate.InitFromEnvironment();
            // The Revit half of App.OnStartup (document events, updaters): the background jobs hang on it.
            RevitHost.Invoke(_ => new App().WireDocumentEvents(RevitHost.UIControlledApplication));
        }

        /// <summary>A new project document in front, as when the user opens one.</summary>
        public Document NewDocument(string? title = null)
        {
            var doc = RevitHost.NewProjectDocument(title ?? "Test " + Guid.NewGuid().ToString("N")[..8]);
            RevitHost.Activate(doc);
            return doc;
        }

        /// <summary>Runs work on the API thread (test setup and read-back).</summary>
        public T Read<T>(Func<T> work) => RevitHost.Invoke(_ => work());

        /// <summary>Changes the document in a transaction of the test's own, on the API thread.</summary>
        public T Build<T>(Document doc, Func<T> work) => RevitHost.Invoke(_ =>
        {
            using var tx = new Transaction(doc, "test setup");
            tx.Start();
            var result = work();
            tx.Commit();
            return result;
        });

        /// <summary>The lowest level of <paramref name="doc"/> (Level 1).</summary>
        internal static ElementId Level1(Document doc) =>
            new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).First().Id;

        /// <summary><paramref name="count"/> 10 ft walls of the default type on Level 1, 5 ft apart along Y.</summary>
        internal List<Wall> Walls(Document doc, int count) => Build(doc, () =>
        {
            var typeId = doc.GetDefaultElementTypeId(ElementTypeGroup.WallType);
            var level = Level1(doc);
            return Enumerable.Range(0, count)
                .Select(i => Wall.Create(doc, Line.CreateBound(new XYZ(0, i * 5, 0), new XYZ(10, i * 5, 0)), typeId, level, 10, 0, false, false))
                .ToList();
        });

        /// <summary>The write result of a reply; fails the test when there is none.</summary>
        internal static JsonNode Result(JsonObject reply) =>
            reply["writeResult"] ?? throw new Xunit.Sdk.XunitException("no writeResult: " + reply.ToJsonString());

        /// <summary>Sends one request line and parses the reply line.</summary>
        public async Task<JsonObject> SendAsync(string action, object? args = null)
        {
            var request = args is null ? new JsonObject() : JsonSerializer.SerializeToNode(args)!.AsObject();
            request["action"] = action;
            request["requestId"] ??= Guid.NewGuid().ToString("N");
            var reply = await PipeDispatcher.DispatchAsync(request.ToJsonString());
            return JsonNode.Parse(reply)!.AsObject();
        }

        /// <summary>
        /// Registers a client connection on the calling flow, as PipeServer does for each client it
        /// accepts; requests sent afterwards on this flow come from that connection.
        /// </summary>
        internal PipeConnectionInfo Connect()
        {
            var stream = new NamedPipeServerStream("dralelor-test-" + Guid.NewGuid().ToString("N"));
            var conn = PipeConnections.Register(stream);
            PipeConnections.Current.Value = conn.ConnId;
            return conn;
        }

        /// <summary>
        /// Arms Autonomous for a connected client as the ribbon would: the account stand-in answers
        /// paid because this call says so, the user pairs the client for a while, and the client's
        /// hello presents its key. Returns the relay stand-in serving the account endpoint.
        /// </summary>
        internal async Task<RelayServer> ArmAutonomousAsync(PipeConnectionInfo conn)
        {
            // An earlier test's grant is claimed by its own key; boot the gate again so this
            // client arms a grant of its own.
            WriteGate.InitFromEnvironment();
            var account = new RelayServer();
            await account.StartAsync();
            account.SetEntitlement(autonomy: true);
            AutonomyEntitlement.MeBaseUrlOverrideForTests = account.BaseUrl;
            await AutonomyEntitlement.RefreshAsync(() =>
                AutonomyEntitlement.RefreshCoreAsync(null, (account.IssueAccessToken(), account.BaseUrl)));

            var key = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
            PairedClientStore.Remember(conn, key, grantTtlMinutes: 30);
            var hello = await SendAsync("client_hello", new { client = new { kind = "test", label = "tests" }, clientKey = key });
            Assert.Equal("bench_result", (string?)hello["type"]);
            return account;
        }
    }
}
