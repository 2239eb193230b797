/*
 * Drives PluginWebSocketClient against the fixture's RelayServer and checks both sides of each
 * exchange. It covers token refusal and success, the active-document and project frames and their
 * ack, the HTTP long-poll transport, update notices carried in auth_ok, the reconnect after a
 * token_expired error, and the account entitlement refresh. Each test that connects disconnects
 * and disposes its client in finally. Tests that change the relay's AuthOkFields or entitlement
 * put them back there too, because xUnit hands the same injected fixture to every test and a
 * leftover field would reach the next auth_ok.
 */
using System.Text.Json.Nodes;
using Dralelor.Relay;
using Dralelor.RevitPlugin.LocalPipe;
using Dralelor.RevitPlugin.Models;
using Dralelor.RevitPlugin.Update;
using Dralelor.RevitPlugin.WebSocket;
using Xunit;

namespace Dralelor.RevitPlugin.Tests.Relay
{
    /// <summary>The relay connection jobs, from PluginWebSocketClient.ConnectAsync to the relay stand-in.</summary>
    [Collection("Relay")]
    public class RelayConnectionTests
    {
        private readonly RelayFixture _fixture;

        public RelayConnectionTests(RelayFixture fixture)
        {
            _fixture = fixture;
        }

        private RelayServer Relay => _fixture.Relay;

        /// <summary>
        /// Returns the text of a JSON string value and null for anything else, such as a missing
        /// property, a number or an object, so frame predicates can compare with == without
        /// throwing on frames of another shape.
        /// </summary>
        private static string? Str(JsonNode? node) =>
            node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

        [Fact]
        public async Task ConnectAsync_RefusedTokenOnceThenIssuedToken_AuthOkCarriesTheUser()
        {
            // Guards the premise: if the relay's URL were not allowed, the refused connect below
            // would say nothing about the token.
            Assert.True(ConnectionSettings.IsServerUrlAllowed(Relay.ServerUrl));

            // The relay refuses a token it never issued, so the client stays disconnected and
            // keeps the refusal code in LastAuthRefusal.
            var refused = await _fixture.ConnectAsync(token: "a-token-the-relay-never-issued");
            Assert.False(refused.IsConnected);
            Assert.Equal("invalid_token", refused.LastAuthRefusal?.Code);
            refused.Dispose();

            // A token from IssueAccessToken is accepted, and auth_ok fills in the user and
            // organisation ids the relay holds.
            var token = Relay.IssueAccessToken();
            var client = await _fixture.ConnectAsync(token: token);
            try
            {
                Assert.True(client.IsConnected);
                Assert.Equal("ws", client.ActiveTransportName);
                Assert.Equal(Relay.UserId, client.ConnectedUserId);
                Assert.Equal(Relay.OrganizationId, client.ConnectedOrganizationId);
                // Relay.Authentications logs each attempt with its transport, token and raw reply,
                // so this ties the auth_ok to this exact token over ws.
                Assert.Contains(Relay.Authentications, a => a.Transport == "ws" && a.Token == token && a.Reply.Contains("\"auth_ok\""));
            }
            finally
            {
                await client.DisconnectAsync();
                client.Dispose();
            }
        }

        [Fact]
        public async Task SetActiveProjectAndActiveDocument_ReachTheRelay_ProjectAckSetsTheProject()
        {
            // Registers the name so LookupProjectName can resolve the id after the ack; the entry
            // stays in Relay.Projects after the test.
            Relay.Projects["p-b1"] = "Tower B1";
            var client = await _fixture.ConnectAsync();
            try
            {
                // RunContinuationsAsynchronously keeps the test's code after the await off the
                // thread that raises OnProjectAck, and TrySetResult ignores any second ack.
                var acked = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                client.OnProjectAck += id => acked.TrySetResult(id);

                // The relay waits below match frames by type and id, so they do not depend on
                // other frames the client sends around these two.
                await client.SendActiveDocumentChangedAsync(new ActiveDocumentSignal.Identity("guid-b1", "key-b1", "B1.rvt"));
                await client.SendSetActiveProjectAsync("p-b1", "B1.rvt", "guid-b1", "key-b1");

                var document = await Relay.WaitForFrameAsync(f => Str(f["type"]) == "active_document_changed" && Str(f["documentGuid"]) == "guid-b1");
                Assert.Equal("B1.rvt", Str(document["documentTitle"]));
                var project = await Relay.WaitForFrameAsync(f => Str(f["type"]) == "set_active_project" && Str(f["projectId"]) == "p-b1");
                Assert.Equal("key-b1", Str(project["documentKey"]));
                // The ten-second bound turns a missing ack into a TimeoutException instead of a
                // hung test.
                Assert.Equal("p-b1", await acked.Task.WaitAsync(TimeSpan.FromSeconds(10)));
                Assert.Equal("p-b1", client.CurrentProjectId);
                Assert.Equal("Tower B1", client.LookupProjectName("p-b1"));
            }
            finally
            {
                await client.DisconnectAsync();
                client.Dispose();
            }
        }

        [Fact]
        public async Task ConnectAsync_OverHttpLongPoll_CarriesFramesBothWays()
        {
            // Passing "http" makes the client connect by long poll, and auth_ok must still deliver
            // the user id over it.
            var client = await _fixture.ConnectAsync("http");
            try
            {
                Assert.True(client.IsConnected);
                Assert.Equal("http", client.ActiveTransportName);
                Assert.Equal(Relay.UserId, client.ConnectedUserId);

                var acked = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                client.OnProjectAck += id => acked.TrySetResult(id);
                // The document key is sent as null here, unlike the WebSocket test.
                await client.SendSetActiveProjectAsync("p-http", "H.rvt", "guid-h", null);

                await Relay.WaitForFrameAsync(f => Str(f["type"]) == "set_active_project" && Str(f["projectId"]) == "p-http");
                // The ack has to come down in a poll reply, and the bound here is 30 seconds
                // against 10 in the WebSocket test.
                Assert.Equal("p-http", await acked.Task.WaitAsync(TimeSpan.FromSeconds(30)));
                // Confirms the relay also saw the link as http, not only the client.
                Assert.Equal("http", Relay.ConnectedTransport);
            }
            finally
            {
                await client.DisconnectAsync();
                client.Dispose();
            }
        }

        [Fact]
        public async Task AuthOk_CarryingANewerVersion_RaisesTheUpdateNotice()
        {
            // These fields are merged into the relay's next auth_ok, and 99.0.0 is meant to be
            // newer than the running add-in.
            Relay.AuthOkFields["latestVersion"] = "99.0.0";
            Relay.AuthOkFields["updateUrl"] = "https://downloads.ixvatia.com/plugin/99.0.0";
            Relay.AuthOkFields["updateSeverity"] = "recommended";
            // A bare client instead of the fixture's, so the OnUpdateAvailable handler is attached
            // before ConnectAsync and catches the notice raised during the handshake.
            var client = new PluginWebSocketClient();
            UpdateInfo? notice = null;
            client.OnUpdateAvailable += info => notice = info;
            try
            {
                await client.ConnectAsync(Relay.ServerUrl, Relay.IssueAccessToken(), "websocket");

                Assert.True(client.IsConnected);
                Assert.NotNull(notice);
                Assert.Equal("99.0.0", client.LatestUpdateVersion);
                // The severity text recommended must map to UpdateSeverity.Recommended.
                Assert.Equal(UpdateSeverity.Recommended, client.ActiveUpdateSeverity);
            }
            finally
            {
                // Removed before disconnecting, so no later connect gets the update fields.
                Relay.AuthOkFields.Remove("latestVersion");
                Relay.AuthOkFields.Remove("updateUrl");
                Relay.AuthOkFields.Remove("updateSeverity");
                await client.DisconnectAsync();
                client.Dispose();
            }
        }

        [Fact]
        public async Task LiveTokenExpired_DropsTheLink_ClientReconnectsAndAuthsAgain()
        {
            var token = Relay.IssueAccessToken();
            var client = await _fixture.ConnectAsync(token: token);
            try
            {
                // Counts the earlier authentications with this token, so the check below can
                // demand exactly one more, made by the reconnect.
                var before = Relay.Authentications.Count(a => a.Token == token);
                var reconnected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                // Attached after the first connect, so only a later connection completes it.
                client.OnConnected += () => reconnected.TrySetResult();

                // The relay pushes auth_error token_expired on the live link, and the client must
                // drop it and sign in again by itself.
                await Relay.SendToPluginAsync(new JsonObject { ["type"] = "auth_error", ["error"] = "token_expired", ["message"] = "Token expired" });

                await reconnected.Task.WaitAsync(TimeSpan.FromSeconds(20));
                Assert.True(client.IsConnected);
                // before + 1 shows the reconnect reused the same token once; a second reconnect
                // would fail this equality.
                Assert.Equal(before + 1, Relay.Authentications.Count(a => a.Token == token));
            }
            finally
            {
                await client.DisconnectAsync();
                client.Dispose();
            }
        }

        [Fact]
        public async Task Entitlement_FromTheAccountEndpoint_NoneUntilTheTestSetsIt()
        {
            var token = Relay.IssueAccessToken();
            try
            {
                // credentialsOverride passes the token and the relay's base URL directly, and the
                // relay starts with entitlement off, so Decide reports unavailable.
                await AutonomyEntitlement.RefreshCoreAsync(credentialsOverride: (token, Relay.BaseUrl));
                Assert.False(AutonomyEntitlement.Decide().Available);

                // With entitlement switched on, the same token now yields Available and the
                // account type field_bim.
                Relay.SetEntitlement(true);
                await AutonomyEntitlement.RefreshCoreAsync(credentialsOverride: (token, Relay.BaseUrl));
                Assert.True(AutonomyEntitlement.Decide().Available);
                Assert.Equal("field_bim", AutonomyEntitlement.AccountType);

                // A refresh with an unissued token ends unavailable, so a failed refresh does not
                // keep the earlier grant.
                await AutonomyEntitlement.RefreshCoreAsync(credentialsOverride: ("a-token-the-relay-never-issued", Relay.BaseUrl));
                Assert.False(AutonomyEntitlement.Decide().Available);
            }
            finally
            {
                // Both the relay and the static AutonomyEntitlement state are reset, since the
                // static state would otherwise carry into other tests.
                Relay.SetEntitlement(false, null);
                AutonomyEntitlement.SeedForTests(false, null, null);
            }
        }
    }
}
