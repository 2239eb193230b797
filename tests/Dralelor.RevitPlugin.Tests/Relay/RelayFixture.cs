using Autodesk.Revit.DB;
using Dralelor.Relay;
using Dralelor.RevitPlugin.LocalPipe;
using Dralelor.RevitPlugin.Models;
using Dralelor.RevitPlugin.Support;
using Dralelor.RevitPlugin.WebSocket;
using Xunit;

namespace Dralelor.RevitPlugin.Tests.Relay
{
    /// <summary>The one relay fixture: the relay stand-in on 127.0.0.1 for every relay job test.</summary>
    public sealed class RelayFixture : IAsyncLifetime
    {
        private bool _joined;

        public RelayServer Relay { get; } = new();

        public Task InitializeAsync()
        {
            // The client reads settings.json on auth_ok; tests get a file of their own.
            ConnectionSettings.ProcessWideSettingsPathForTests ??= Path.Combine(
                Path.GetTempPath(), "dralelor-relay-tests-" + Guid.NewGuid().ToString("N"), "settings.json");
            return Relay.StartAsync();
        }

        public async Task DisposeAsync()
        {
            // The joined client is the process-wide one: it must not go on reconnecting to a relay that is gone.
            if (_joined)
                await PluginWebSocketClient.Instance.DisconnectAsync();
            await Relay.DisposeAsync();
        }

        /// <summary>
        /// A client of the add-in's own, connected through its ServerUrl setting with a token the
        /// relay issued, as the Connect command does.
        /// </summary>
        internal async Task<PluginWebSocketClient> ConnectAsync(string transport = "websocket", string? token = null)
        {
            var client = new PluginWebSocketClient();
            await client.ConnectAsync(Relay.ServerUrl, token ?? Relay.IssueAccessToken(), transport);
            return client;
        }

        /// <summary>
        /// The add-in's client, joined to MessageHandler as the start joins it (ClientWiring) and
        /// connected to the relay with a token it issued; reused while it stays connected.
        /// </summary>
        internal async Task<PluginWebSocketClient> ConnectJoinedAsync()
        {
            _joined = true;
            var client = PluginWebSocketClient.Instance;
            ClientWiring.EnsureWired(client);
            // A later connection of another client takes the relay's add-in slot; join again when it is gone.
            if (client.IsConnected && Relay.ConnectedTransport is null)
                await client.DisconnectAsync();
            if (!client.IsConnected)
                await client.ConnectAsync(Relay.ServerUrl, Relay.IssueAccessToken(), "websocket");
            return client;
        }

        /// <summary>
        /// Runs <paramref name="body"/> under Autonomous as a person gets it: the account stand-in
        /// answers paid because this call says so, and the grant is armed for the next relayed agent
        /// on <paramref name="doc"/> as the ribbon's picker does; the agent's first frame with a
        /// pairing claims it.
        /// </summary>
        internal async Task UnderAutonomousAsync(Document doc, Func<Task> body)
        {
            var target = ArmTarget.WaitingForNextAgent("the next relayed agent");
            void Arm() => WriteGate.SetMode(WriteMode.Autonomous, target.ConnId, WriteGate.DefaultTtlMinutes,
                doc.CreationGUID.ToString(), doc.Title, target.Label, target.GrantIdentity,
                awaitFirstRelayClaim: target.IsUnboundGrant, relayOnlyWait: target.RelayOnlyWait,
                documentKey: DocumentKey.For(doc.PathName));
            var token = Relay.IssueAccessToken();
            try
            {
                // The account endpoint answers no entitlement: arming does not hold.
                await AutonomyEntitlement.RefreshCoreAsync(credentialsOverride: (token, Relay.BaseUrl));
                Arm();
                Assert.Equal(WriteMode.Confirm, WriteGate.Current());

                Relay.SetEntitlement(true);
                await AutonomyEntitlement.RefreshCoreAsync(credentialsOverride: (token, Relay.BaseUrl));
                Arm();
                Assert.Equal(WriteMode.Autonomous, WriteGate.Current());
                await body();
            }
            finally
            {
                WriteGate.SetMode(WriteMode.Confirm);
                Relay.SetEntitlement(false, null);
                AutonomyEntitlement.SeedForTests(false, null, null);
            }
        }
    }

    /// <summary>Relay tests change process-wide state (the entitlement verdict), so they run alone.</summary>
    [CollectionDefinition("Relay", DisableParallelization = true)]
    public sealed class RelayCollection : ICollectionFixture<RelayFixture>
    {
    }
}
