using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Dralelor.RevitPlugin.Auth;
using Dralelor.RevitPlugin.Logging;
using Dralelor.RevitPlugin.Models;
using Dralelor.RevitPlugin.Support;
using Dralelor.RevitPlugin.Transport;
using Dralelor.RevitPlugin.Update;

namespace Dralelor.RevitPlugin.WebSocket
{
    /// <summary>
    /// WebSocket client that connects to the Dralelor server.
    /// Handles authentication, reconnection, and message routing.
    /// </summary>
    public sealed class PluginWebSocketClient : IDisposable
    {
        /// <summary>Interval between heartbeat pings.</summary>
        private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(30);

        private static readonly TimeSpan ReceiveTimeout = TimeSpan.FromSeconds(60);

        private static readonly int MaxReconnectAttempts = 10;

        /// <summary>
        /// Lazy's default mode builds the singleton once even under concurrent first access.
        /// </summary>
        private static readonly Lazy<PluginWebSocketClient> _instance = new(() => new PluginWebSocketClient());

        public static PluginWebSocketClient Instance => _instance.Value;

        private IPluginTransport? _transport;
        private string _preferredTransport = "auto";
        /// <summary>
        /// One permit: only one frame is written to the transport at a time.
        /// </summary>
        private readonly SemaphoreSlim _sendLock = new(1, 1);
        private CancellationTokenSource? _cts;
        // Incremented before every new reconnect loop so a receiver from a superseded
        // connection can exit quietly instead of double-firing OnDisconnected (see
        // IsCurrentGeneration at the receive loop's finally).
        private int _connectionGeneration;
        private System.Threading.Timer? _heartbeatTimer;
        // One-shot renewal timer, armed after auth_ok for transports other than
        // HTTP polling and re-armed after every renewal attempt.
        private System.Threading.Timer? _reauthTimer;
        private string _serverUrl = "";
        private string _token = "";
        private bool _shouldReconnect = true;
        private bool _isConnected;
        private int _reconnectAttempts;
        private bool _lastFailureWasServer;
        private ConnectFailureClass _lastFailureClass = ConnectFailureClass.Unknown;
        // The connection's real uptime — stamped at auth_ok, cleared at receive-loop teardown, read as the `disconnect` event's session_duration_s.
        private DateTime? _connectedAtUtc;
        // Transport chain state.
        private TransportPreference _activePreference = TransportPreference.Auto;
        private bool _lastProbeHttpsOk;
        // Whether the token presented on the last connect was freshly refreshed.
        private volatile bool _presentedFreshToken;
        private readonly Dictionary<string, string> _cachedProjects = new();
        private readonly object _projectsLock = new();

        /// <summary>Close code the relay uses when no auth message arrives in time; treated as retryable.</summary>
        internal const int RelayAuthTimeoutCloseCode = 4001;

        /// <summary>Close code for an authentication failure observed at the WebSocket layer.</summary>
        internal const int RelayAuthFailedCloseCode = 4003;

        /// <summary>Close code the relay uses for a server error during auth; treated as retryable.</summary>
        internal const int RelayServerErrorCloseCode = 4007;

        public event Action<string>? OnMessageReceived;
        public event Action<List<ProjectListItem>>? OnProjectsReceived;
        public event Action<string>? OnProjectAck;
        public event Action? OnConnected;
        public event Action<string>? OnDisconnected;
        public event Action<string>? OnError;
        public event Action<string>? OnStatusChanged;

        /// <summary>Why the connect loop cannot reach the cloud: raised on auth refusals and on server-side auth faults.</summary>
        internal event Action<DisconnectCause>? OnAuthRefused;

        /// <summary>The code and token freshness of the connect loop's last terminal auth refusal, null before any has arrived.</summary>
        internal AuthRefusal? LastAuthRefusal { get; private set; }

        /// <summary>The cause when the reconnect budget is spent: ServerError when the last failure was server-side, NetworkGaveUp otherwise.</summary>
        internal DisconnectCause ExhaustedCause => _lastFailureWasServer ? DisconnectCause.ServerError : DisconnectCause.NetworkGaveUp;

        /// <summary>Fired when the reconnect loop exhausts its budget.</summary>
        internal event Action? OnReconnectExhausted;

        /// <summary>Fired when the client stops trying: true when the retry budget is spent, false when an auth-time close is not retried.</summary>
        internal event Action<bool>? OnGaveUp;

        /// <summary>In-band async-job progress, raised by ReportBatchProgress.</summary>
        public event Action<int, int, string>? OnBatchProgress;

        /// <summary>Raised when auth_ok advertises an update for this plugin.</summary>
        public event Action<UpdateInfo>? OnUpdateAvailable;

        public bool IsConnected => _isConnected;
        public string? ActiveTransportName => _transport?.Name;

        /// <summary>HTTP base and bearer for direct relay calls. Null before the first connect or without a token.</summary>
        internal (string HttpBase, string Token)? RelayCredentials()
        {
            // Both a server URL and a token are needed. Until the first ConnectAsync, callers get
            // null.
            if (string.IsNullOrEmpty(_serverUrl) || string.IsNullOrEmpty(_token)) return null;
            return (HttpPollingTransport.DeriveHttpBase(_serverUrl), _token);
        }

        public string? ConnectedOrganizationId { get; private set; }
        public bool MelnetroEnabled { get; private set; }
        public string? ConnectedUserId { get; private set; }
        public string? ConnectedUserEmail { get; private set; }

        /// <summary>Who this credential authenticated as: email from the auth handshake, then this machine's
        /// sign-in stamp, then the raw id — the order UserDisplay.Name owns.</summary>
        public string? DisplayUser => UI.UserDisplay.Name(ConnectedUserEmail, StoredSignedInAs(), ConnectedUserId);

        /// <summary>This machine's last sign-in stamp — the second rung of the display fallback.</summary>
        internal static string? StoredSignedInAs() => ConnectionSettings.Load().SignedInAs;
        public string? LatestUpdateVersion { get; private set; }
        public string? UpdateUrl { get; private set; }
        public string? ReleaseNotesUrl { get; private set; }

        /// <summary>Severity of the update advertised at auth_ok; null when none.</summary>
        public UpdateSeverity? ActiveUpdateSeverity { get; private set; }

        /// <summary>
        /// The project the read/query tools currently target (set from
        /// project_ack and set_active_project).
        /// </summary>
        public string? CurrentProjectId => _currentProjectId;
        private volatile string? _currentProjectId;

        /// <summary>Internal constructor for Instance.</summary>
        internal PluginWebSocketClient()
        {
        }

        /// <summary>Look up cached project name by ID. Returns null if not cached.</summary>
        public string? LookupProjectName(string projectId)
        {
            lock (_projectsLock)
            {
                return _cachedProjects.TryGetValue(projectId, out var name) ? name : null;
            }
        }

        /// <summary>Raise OnBatchProgress with in-band job progress.</summary>
        public void ReportBatchProgress(int completed, int total, string action)
        {
            OnBatchProgress?.Invoke(completed, total, action);
        }

        // ---- Public API ----

        public async Task ConnectAsync(string serverUrl, string token, string preferredTransport = "auto")
        {
            // Same server, same token and already connected: nothing is reopened. OnConnected
            // still fires and auto-reconnect is re-enabled, so callers waiting on either proceed.
            if (_isConnected && _serverUrl == serverUrl && _token == token)
            {
                Trace.TraceInformation($"[WebSocket] Connect requested while already connected — no-op");
                PluginLogger.LogEvent("connect_noop", new[] { ("success", "true"), ("cancelled", "false") });
                _shouldReconnect = true;
                OnConnected?.Invoke();
                return;
            }
            _serverUrl = serverUrl;
            _token = token;
            _preferredTransport = preferredTransport;
            _shouldReconnect = true;
            _reconnectAttempts = 0;
            _lastFailureWasServer = false;
            _lastFailureClass = ConnectFailureClass.Unknown;
            // A fresh connect lays out its own transport chain; the sticky fallback
            // from a previous session must not leak across a token/server change or
            // an explicit re-scan.
            _activePreference = TransportSelector.Parse(preferredTransport);
            _lastProbeHttpsOk = false;
            await ConnectInternalAsync().ConfigureAwait(false);
        }

        /// <summary>Best-effort diagnostics for a failed connect: probe the refused upgrade and resolve the host, then log both.</summary>
        private async Task CaptureRefusalForensicsAsync(IPluginTransport? attempt, CancellationToken ct)
        {
            // Never let forensics itself throw into the connect path.
            try
            {
                var host = ServerHost(_serverUrl);
                // Probe the exact URL the transport last tried when it has one, else the
                // configured server URL.
                var refusal = await ConnectForensics.ProbeRefusalAsync(attempt?.LastAttemptUrl ?? _serverUrl, ct);
                var dns = await ConnectForensics.ResolveAddressesAsync(host, ct);
                var props = new List<(string, string)> { ("server_url_host", host) };
                if (dns != null) props.Add(("dns_addresses", dns));
                if (refusal != null) props.AddRange(refusal.ToProps());
                PluginLogger.LogEvent("ws_upgrade_forensics", props);
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("[WebSocket] Refusal forensics failed (non-fatal): " + ex.Message);
            }
        }

        private static string ServerHost(string url)
        {
            // Unparsable URLs log as "?" instead of throwing into the connect path.
            try { return new Uri(url).Host; } catch { return "?"; }
        }

        /// <summary>Would a connection to this cloud host go through a proxy?</summary>
        private static bool IsProxied(string wssUrl)
        {
            try
            {
                var u = new Uri(wssUrl);
                var https = new Uri($"https://{u.Host}:{(u.Port > 0 ? u.Port : 443)}");
                return EnvironmentSnapshot.IsProxiedFor(System.Net.Http.HttpClient.DefaultProxy, https);
            }
            catch { return false; }
        }

        /// <summary>Best-effort reply to an oversized inbound frame. The server correlates by the requestId recovered from the prefix, so the caller gets a typed refusal instead of waiting for its timeout.</summary>
        private async Task RefuseOversizeFrameAsync(FrameTooLargeException tooLarge)
        {
            // Matching runs outside the try below. An empty id still yields a refusal frame, just
            // one the server cannot correlate.
            var requestId = RecoverRequestId(tooLarge.Prefix);
            Trace.TraceWarning($"[WebSocket] Refusing oversized frame ({tooLarge.BytesSeen} bytes seen, " +
                $"limit 2097152), requestId='{requestId}'");
            PluginLogger.LogEvent("frame_refused",
                new[] { ("error", "frame_too_large"),
                ("bytes_seen", tooLarge.BytesSeen.ToString()),
                ("limit_bytes", 2097152.ToString()) });
            try
            {
                // 2097152 bytes is 2 MiB. The same figure is logged and sent so both sides agree
                // on the limit.
                await SendJsonAsync(new RefusedResponse(requestId, "frame_too_large", "result", "refused", 2097152));
            }
            catch (Exception ex)
            {
                Trace.TraceWarning($"[WebSocket] Could not send frame_too_large refusal: {ex.Message}");
            }
        }

        /// <summary>Pull the requestId out of a truncated frame prefix by field match — the whole frame is unparseable by construction. Empty when the prefix carries none.</summary>
        internal static string RecoverRequestId(string truncatedFrame)
        {
            // Field match on a truncated prefix, bounded at 250 ms so a large prefix cannot stall
            // the receive loop. Example: a prefix containing "requestId": "r-7" yields r-7.
            var m = System.Text.RegularExpressions.Regex.Match(
                truncatedFrame, "\"requestId\"\\s*:\\s*\"(?<id>[^\"]*)\"",
                System.Text.RegularExpressions.RegexOptions.None,
                System.TimeSpan.FromMilliseconds(250));
            return m.Success ? m.Groups["id"].Value : "";
        }

        /// <summary>Pure codec: serialize an outbound message.</summary>
        internal static string Serialize<T>(T message) =>
            System.Text.Json.JsonSerializer.Serialize(message, JsonOptions);

        /// <summary>Pure predicate: is <paramref name="loopGeneration"/> the current connection generation?</summary>
        public static bool IsCurrentGeneration(int loopGeneration, int currentGeneration) =>
            loopGeneration == currentGeneration;

        /// <summary>Whether a close during auth is worth a reconnect: our own auth-wait timeout, the relay's auth timeout (4001) or its server error (4007).</summary>
        internal static bool ShouldReconnectAfterAuthClose(int? closeCode, bool timedOut = false) =>
            timedOut || closeCode is RelayAuthTimeoutCloseCode or RelayServerErrorCloseCode;

        /// <summary>Whether a close during auth is a server-side fault: our own auth-wait timeout, 4003 or 4007.</summary>
        internal static bool IsServerFaultAuthClose(int? closeCode, bool timedOut) =>
            timedOut || closeCode is RelayAuthFailedCloseCode or RelayServerErrorCloseCode;

        /// <summary>Back off, then connect again, and fire OnReconnectExhausted once the budget is gone.</summary>
        private async Task TryReconnectAsync()
        {
            // When _shouldReconnect is false (breaker opened, user disconnect, or auth refusal),
            // bail out quietly.
            if (!_shouldReconnect || _reconnectAttempts >= MaxReconnectAttempts)
            {
                // Exhaustion is reported only while reconnect is still wanted. A stop by
                // DisconnectAsync or an auth refusal returns silently.
                if (_shouldReconnect && _reconnectAttempts >= MaxReconnectAttempts)
                {
                    Trace.TraceWarning("[WebSocket] Max reconnect attempts reached, giving up");
                    PluginLogger.LogEvent("reconnect_exhausted", new[] { ("attempts", _reconnectAttempts.ToString()) });
                    TelemetryContext.EndAttempt();
                    OnReconnectExhausted?.Invoke();
                    OnGaveUp?.Invoke(true);
                }
                return;
            }

            // Bumped before the delay and reset only by auth_ok or a new ConnectAsync, so failures
            // anywhere in the chain draw on one budget.
            _reconnectAttempts++;
            // Backoff doubles per attempt and is capped at 30 s. The counter is bumped first, so
            // attempt 1 waits 2 s, then 4, 8 and 16 s, and attempts 5–10 wait 30 s each: 210 s in
            // all before the budget is spent.
            var delay = TimeSpan.FromSeconds(Math.Min(Math.Pow(2, _reconnectAttempts), 30));
            PluginLogger.LogEvent("reconnect_attempt",
                new[] { ("attempt", _reconnectAttempts.ToString()),
                ("max", MaxReconnectAttempts.ToString()),
                ("delay_s", ((int)delay.TotalSeconds).ToString()) });
            OnStatusChanged?.Invoke($"Reconnecting ({_reconnectAttempts}/{MaxReconnectAttempts})...");
            Trace.TraceInformation($"[WebSocket] Reconnecting in {delay.TotalSeconds}s (attempt {_reconnectAttempts}/{MaxReconnectAttempts})...");
            await Task.Delay(delay).ConfigureAwait(false);
            await ConnectInternalAsync().ConfigureAwait(false);
        }

        /// <summary>The HTTP status a refused upgrade carried, read from the transport's diagnostics; null when there is none.</summary>
        private static int? UpgradeStatus(IPluginTransport? attempt)
        {
            // The first http_status entry that parses as an integer wins; none gives null.
            foreach (var (key, value) in attempt?.DiagnosticProps ?? [])
                if (key == "http_status" && int.TryParse(value, out var status)) return status;
            return null;
        }

        /// <summary>Run the classified probe once, on the first failed attempt, to turn a bare connect failure into a failure class; returns the error slug. Skipped on reconnects.</summary>
        private async Task<string> ClassifyFailureSlugAsync(Exception ex)
        {
            // The probe runs only when no retry has been counted yet. Later attempts reuse the
            // cached class and HTTPS verdict.
            if (_reconnectAttempts == 0)
            {
                try
                {
                    var (cls, result) = await ConnectDiagnostics.RunClassifiedProbeAsync(_serverUrl);
                    _lastFailureClass = cls;
                    // Cached for the transport fallback: a healthy HTTPS verdict means
                    // the network is fine and only the upgrade was refused.
                    _lastProbeHttpsOk = result.HttpsOk;
                }
                catch (Exception probeEx)
                {
                    Trace.TraceWarning($"[WebSocket] Connect probe failed: {probeEx.Message}");
                    // If the probe itself throws, classify from the original connect exception.
                    // The HTTPS verdict is then treated as unhealthy, so no fallback is taken on
                    // its strength.
                    _lastFailureClass = ConnectDiagnostics.ClassifyFromException(ex);
                    _lastProbeHttpsOk = false;
                }
            }
            // Unknown maps to the generic slug. Example: a probe verdict of Unknown reports
            // "connection_failed".
            return _lastFailureClass == ConnectFailureClass.Unknown
                ? "connection_failed"
                : ConnectDiagnostics.Slug(_lastFailureClass);
        }

        // ---- Connection loop ----

        private async Task ConnectInternalAsync()
        {
            // Bumped before anything else so the receive loop and the renewal timer from the
            // previous connection see a stale generation and stand down. Both capture this value.
            var generation = ++_connectionGeneration;
            IPluginTransport? transport = null;
            try
            {
                // Cancelling the old source stops the previous receive loop and any in-flight
                // refresh or open before a new source is made.
                _cts?.Cancel();
                _cts?.Dispose();
                _cts = new CancellationTokenSource();
                var ct = _cts.Token;
                // Read once so the transport created and the fallback decision below refer to the
                // same preference.
                var preference = _activePreference;
                _transport?.Dispose();
                _transport = null;
                var opening = TransportSelector.Create(preference);
                transport = opening;
                var proxied = IsProxied(_serverUrl);
                OnStatusChanged?.Invoke("Connecting");
                Trace.TraceInformation($"[WebSocket] Connecting to {_serverUrl} via {transport.Name}...");
                PluginLogger.LogEvent("ws_connect_attempted",
                    new[] { ("server_url_host", ServerHost(_serverUrl)),
                    ("proxy_detected", proxied ? "true" : "false"),
                    ("transport", transport.Name) });
                OnStatusChanged?.Invoke("Authenticating");

                // Refresh the token and open the transport off the calling context.
                // Opening authenticates and returns the server's auth response.
                var url = _serverUrl;
                var openToken = _token;
                // Refresh and open run on the thread pool, off the caller's context. The token
                // that was actually presented replaces _token when it differs, and its freshness
                // is kept for AuthRefusal.
                var responseJson = await Task.Run(async () =>
                {
                    var (presentedToken, presentedFresh) = await TokenRefresh.FreshAsync(openToken, ct).ConfigureAwait(false);
                    if (presentedToken != openToken) _token = presentedToken;
                    _presentedFreshToken = presentedFresh;
                    return await opening.OpenAsync(url, presentedToken, ct).ConfigureAwait(false);
                }).ConfigureAwait(false);

                using var doc = JsonDocument.Parse(responseJson);
                var type = doc.RootElement.GetProperty("type").GetString();

                if (type == "auth_error")
                {
                    var authError = doc.RootElement.GetProperty("message").GetString();
                    Trace.TraceError($"[WebSocket] Auth failed: {authError}");
                    PluginLogger.LogEvent("auth_error");

                    var code = ConnectFailure.AuthErrorCode(doc.RootElement);
                    var cause = ConnectFailure.FromAuthError(code);
                    // Retryable causes (server-side auth faults) go back through the backoff loop
                    // instead of stopping.
                    if (ConnectFailure.IsRetryable(cause))
                    {
                        Trace.TraceWarning("[WebSocket] Auth not finished: server_error - reconnecting");
                        _lastFailureWasServer = true;
                        _isConnected = false;
                        OnStatusChanged?.Invoke("Connection failed");
                        OnAuthRefused?.Invoke(cause);
                        OnError?.Invoke("server_error");
                        transport.Dispose();
                        await TryReconnectAsync().ConfigureAwait(false);
                        return;
                    }
                    // Recorded only for terminal refusals, and before the events below, so
                    // handlers can read the code and whether the presented token was freshly
                    // refreshed.
                    LastAuthRefusal = new AuthRefusal(code, PresentedFreshToken: _presentedFreshToken);
                    Trace.TraceWarning($"[WebSocket] Auth refused: cause={cause}");
                    OnStatusChanged?.Invoke("Auth failed");
                    OnAuthRefused?.Invoke(cause);
                    OnError?.Invoke("auth_failed");
                    await transport.CloseAsync().ConfigureAwait(false);
                    transport.Dispose();
                    // DisconnectAsync clears _shouldReconnect, so the pending reconnect loop stops
                    // here. The caller decides whether to try again.
                    await DisconnectAsync();
                    // The server refused us; the caller owns the reconnect budget and the circuit breaker.
                    _shouldReconnect = false;
                }
                else if (type == "auth_ok")
                {
                    // _transport is published only after auth_ok. Until then SendJsonMeasuredAsync
                    // sees no open transport and sends nothing.
                    _transport = transport;
                    // Capture authoritative org + email directly from the auth_ok payload.
                    var userId = doc.RootElement.TryGetProperty("userId", out var uidProp) ? uidProp.GetString() : null;
                    var orgId = doc.RootElement.TryGetProperty("organizationId", out var orgProp) ? orgProp.GetString() : null;
                    var email = doc.RootElement.TryGetProperty("email", out var emailProp) ? emailProp.GetString() : null;
                    var latestVersion = doc.RootElement.TryGetProperty("latestVersion", out var latestProp) ? latestProp.GetString() : null;
                    var updateUrl = doc.RootElement.TryGetProperty("updateUrl", out var urlProp) ? urlProp.GetString() : null;
                    var updateSeverity = doc.RootElement.TryGetProperty("updateSeverity", out var severityProp) ? severityProp.GetString() : null;
                    var releaseNotesUrl = doc.RootElement.TryGetProperty("releaseNotesUrl", out var notesProp) ? notesProp.GetString() : null;
                    // Used only for a diagnostic warning below.
                    var minSupported = doc.RootElement.TryGetProperty("minSupportedVersion", out var minProp) ? minProp.GetString() : null;
                    // Only a JSON boolean changes the server telemetry setting. Absent or other
                    // kinds leave it as cached.
                    if (doc.RootElement.TryGetProperty("telemetryEnabled", out var telemetryProp) &&
                        (telemetryProp.ValueKind == JsonValueKind.True || telemetryProp.ValueKind == JsonValueKind.False))
                    {
                        // Optional flag: absent/malformed leaves the cached server setting alone.
                        TelemetryClient.Instance.SetServerEnabled(telemetryProp.GetBoolean());
                    }
                    // Lenient by design: key absent or any non-true value disables the feature.
                    var melnetroEnabled = doc.RootElement.TryGetProperty("melnetroEnabled", out var mflxProp) && mflxProp.ValueKind == JsonValueKind.True;

                    ConnectedUserId = userId;
                    ConnectedOrganizationId = orgId;
                    ConnectedUserEmail = email;
                    MelnetroEnabled = melnetroEnabled;

                    _isConnected = true;
                    // A successful auth resets the budget. It also means a later failure runs the
                    // classified probe again, since that probe keys off attempt 0.
                    _reconnectAttempts = 0;
                    _lastFailureWasServer = false;
                    _connectedAtUtc = DateTime.UtcNow;

                    PluginLogger.LogEvent("auth_ok");

                    // Name and email share one ordered rule (UserDisplay): email, then the sign-in stamp, then the raw id.
                    var displayUser = UI.UserDisplay.Name(email, StoredSignedInAs(), userId);
                    OnStatusChanged?.Invoke(string.IsNullOrEmpty(displayUser)
                        ? "Connected"
                        : $"Connected as {displayUser}");
                    Trace.TraceInformation("[WebSocket] Authenticated successfully");
                    OnConnected?.Invoke();

                    // The first ping goes out 30 s after auth, then every 30 s. SendPingAsync
                    // catches everything, so the async callback cannot throw on the timer thread.
                    _heartbeatTimer = new System.Threading.Timer(
                        async _ => await SendPingAsync(),
                        null,
                        HeartbeatInterval,
                        HeartbeatInterval);

                    // Transports other than HTTP polling renew the token ahead of its expiry over the live link.
                    if (_transport is not HttpPollingTransport)
                        ArmReauth(ReauthSchedule.DueIn(ReauthSchedule.JwtExpiry(_token), DateTime.UtcNow), generation);

                    // Update advisory from auth_ok; evaluation failures never block the connection.
                    try
                    {
                        var decision = UpdateComparison.Evaluate(
                            PluginVersionInfo.Current.Version, latestVersion, updateSeverity);
                        if (decision.HasUpdate)
                        {
                            ActiveUpdateSeverity = decision.Severity;
                            LatestUpdateVersion = latestVersion;
                            UpdateUrl = updateUrl;
                            ReleaseNotesUrl = releaseNotesUrl;
                            // Only a warning: the server's severity decides whether the update is
                            // mandatory.
                            if (decision.Severity != UpdateSeverity.Mandatory &&
                                UpdateComparison.IsBelowMinSupported(
                                    PluginVersionInfo.Current.Version, minSupported))
                            {
                                Trace.TraceWarning(
                                    $"[WebSocket] Plugin is below server minSupportedVersion '{minSupported}' " +
                                    $"but severity is {decision.Severity}, not mandatory — respecting the server.");
                            }
                            OnUpdateAvailable?.Invoke(new UpdateInfo(
                                latestVersion, updateUrl, releaseNotesUrl, decision.Severity));
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceWarning("[WebSocket] Update advisory evaluation failed (ignored): " + ex.Message);
                    }

                    // Start the receive loop now that we're authenticated.
                    _ = Task.Run(() => ReceiveLoopAsync(_cts.Token, generation));
                }
                else
                {
                    // An unknown auth response type schedules no reconnect from this branch.
                    Trace.TraceError($"[WebSocket] Unexpected auth response: {type}");
                    await transport.CloseAsync().ConfigureAwait(false);
                    transport.Dispose();
                    OnStatusChanged?.Invoke("Connection failed");
                    OnError?.Invoke("auth_failed");
                }
            }
            catch (AuthResponseMissingException preAuthLoss)
            {
                // The connection closed or timed out before the auth response arrived.
                var closeCode = preAuthLoss.CloseCode?.ToString() ?? "-";
                // Close outcomes: our own auth-wait timeout and 4007 reconnect and count as
                // server-side; 4001 reconnects but counts as network; 4003 counts as server-side
                // but is not retried; any other code or no code is neither and ends in
                // OnGaveUp(false).
                var willReconnect = ShouldReconnectAfterAuthClose(preAuthLoss.CloseCode, preAuthLoss.TimedOut);
                var serverGoodbye = IsServerFaultAuthClose(preAuthLoss.CloseCode, preAuthLoss.TimedOut);
                var head = preAuthLoss.TimedOut
                    ? "[WebSocket] No auth response within the reply bound"
                    : $"[WebSocket] No auth response received (close {closeCode} '{preAuthLoss.CloseReason}')";
                Trace.TraceError(head + (preAuthLoss.CloseCode == RelayAuthTimeoutCloseCode ? " - the relay's auth timer fired before our auth frame arrived; reconnecting" : willReconnect ? " - reconnecting" : ""));
                PluginLogger.LogEvent("auth_no_response",
                    new[] { ("close_code", closeCode),
                    ("timed_out", preAuthLoss.TimedOut ? "true" : "false"),
                    ("will_reconnect", willReconnect ? "true" : "false") });
                transport?.Dispose();
                _isConnected = false;
                _lastFailureWasServer = serverGoodbye;
                OnStatusChanged?.Invoke("Connection failed");
                if (serverGoodbye) OnAuthRefused?.Invoke(DisconnectCause.ServerError);
                OnError?.Invoke(serverGoodbye ? "server_error" : "connection_failed");
                // When no reconnect is scheduled, OnGaveUp(false) tells listeners that an
                // auth-time close ended the attempts.
                if (willReconnect) await TryReconnectAsync().ConfigureAwait(false);
                else OnGaveUp?.Invoke(false);
            }
            catch (OperationCanceledException)
            {
                Trace.TraceInformation("[WebSocket] Connect cancelled");
                PluginLogger.LogEvent("ws_connect_cancelled");
                _isConnected = false;
            }
            catch (Exception ex)
            {
                Trace.TraceError($"[WebSocket] Connection failed: {ex.Message}");
                // A connect failure is attributable to the network, not a server
                // auth refusal.
                _lastFailureWasServer = false;
                // Every transport's exception surface, flattened — "connection refused", DNS, TLS, upgrade refusals.
                var props = TransportErrorDetail.Describe(ex);
                props.Add(("proxy_detected", IsProxied(_serverUrl) ? "true" : "false"));
                props.Add(("transport", transport?.Name ?? "?"));
                props.AddRange(transport?.DiagnosticProps ?? []);
                PluginLogger.LogEvent("ws_upgrade_failed", props, ex.Message);

                // On the first attempt over a WebSocket transport, capture forensics on the refused upgrade.
                if (_reconnectAttempts == 0 && transport is not HttpPollingTransport)
                    await CaptureRefusalForensicsAsync(transport, _cts?.Token ?? default).ConfigureAwait(false);

                // Set _isConnected=false here. Otherwise the icon keeps spinning "Connected" while we're silently retrying.
                _isConnected = false;
                // This must run before NextPreference below. On the first attempt it runs the
                // probe that sets _lastProbeHttpsOk, which the fallback rule reads.
                var failSlug = await ClassifyFailureSlugAsync(ex).ConfigureAwait(false);
                // The fallback rule reads the upgrade status and the WebSocket error code together with the probe verdict.
                var upgradeStatus = UpgradeStatus(transport);
                var webSocketErrorCode = TransportErrorDetail.FindInner<WebSocketException>(ex)?.WebSocketErrorCode.ToString();
                var fallback = TransportSelector.NextPreference(
                    _activePreference,
                    attemptWasUpgradeBased: transport is not HttpPollingTransport,
                    httpsOk: _lastProbeHttpsOk,
                    httpStatus: upgradeStatus,
                    wsErrorCode: webSocketErrorCode);
                // The fallback sticks. _activePreference carries into every reconnect of this
                // session and is only reset by the next ConnectAsync.
                if (fallback != _activePreference)
                {
                    Trace.TraceInformation($"[WebSocket] Upgrade refused but HTTPS is healthy — falling back to {TransportSelector.ToSettingValue(fallback)}");
                    PluginLogger.LogEvent("transport_fallback",
                        new[] { ("from", TransportSelector.ToSettingValue(_activePreference)),
                        ("to", TransportSelector.ToSettingValue(fallback)),
                        ("classification", ConnectDiagnostics.Slug(_lastFailureClass)) });
                    _activePreference = fallback;
                }
                if (!ReferenceEquals(transport, _transport)) transport?.Dispose();
                OnStatusChanged?.Invoke("Connection failed");
                OnError?.Invoke(failSlug);
                await TryReconnectAsync().ConfigureAwait(false);
            }
        }

        // ---- Send ----

        /// <summary>
        /// Send a message to the server. Thread-safe (lock keeps WS frames
        /// from interleaving when a caller fires two sends concurrently).
        /// </summary>
        public async Task SendJsonAsync<T>(T message) =>
            await SendJsonMeasuredAsync(message).ConfigureAwait(false);

        /// <summary>Send a message and report its serialized size. Returns 0 when the connection is not open (nothing was sent).</summary>
        internal async Task<int> SendJsonMeasuredAsync<T>(T message)
        {
            // Snapshot _transport once. ReceiveLoopAsync sets _transport=null
            // on disconnect; a concurrent SendJsonAsync between check and use
            // would throw NullReferenceException.
            var transport = _transport;
            // A single snapshot guards against the receive loop nulling _transport between check
            // and use. When not open, nothing is thrown; the 0 return tells callers nothing was
            // sent.
            if (transport?.IsOpen != true)
            {
                Trace.TraceWarning("[WebSocket] Cannot send — not connected");
                return 0;
            }
            var json = Serialize(message);
            // Serialising before taking the lock keeps the critical section to the transport write
            // alone, so frames from concurrent senders never interleave.
            await _sendLock.WaitAsync().ConfigureAwait(false);
            try { await transport.SendAsync(json, _cts?.Token ?? default).ConfigureAwait(false); }
            finally { _sendLock.Release(); }
            return BatchTiming.FrameBytes(json);
        }

        /// <summary>A live <c>auth_error</c> frame's error code, or null for anything else. A non-null return means the server has cancelled the session and the receive loop ends so the client reconnects.</summary>
        internal static string? LiveAuthErrorCode(string message)
        {
            // Cheap type check first, so ordinary frames are never fully parsed here.
            if (FrameType.Of(message) != "auth_error") return null;
            try
            {
                using var doc = JsonDocument.Parse(message);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object ||
                    !root.TryGetProperty("type", out var t) || t.ValueKind != JsonValueKind.String ||
                    t.GetString() != "auth_error")
                    return null;
                // Unrecognised codes collapse to "unknown", so the logged value set stays bounded.
                return ConnectFailure.AuthErrorCode(root) switch
                {
                    "invalid_token" => "invalid_token",
                    "token_expired" => "token_expired",
                    "plugin_version_rejected" => "plugin_version_rejected",
                    _ => "unknown",
                };
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>Start/restart the one-shot renewal timer; a null <paramref name="dueIn"/> just cancels the pending one.</summary>
        private void ArmReauth(TimeSpan? dueIn, int generation)
        {
            System.Threading.Timer? next = null;
            if (dueIn is { } due)
                next = new System.Threading.Timer(
                    async _ => await ReauthAsync(generation).ConfigureAwait(false),
                    null,
                    due,
                    Timeout.InfiniteTimeSpan);
            // Swapping via Interlocked and disposing the displaced timer keeps at most one renewal
            // pending. An infinite period makes each timer fire once.
            System.Threading.Interlocked.Exchange(ref _reauthTimer, next)?.Dispose();
        }

        /// <summary>Push a freshly rotated bearer to the relay over the already-authenticated link. The token is never logged.</summary>
        private async Task ReauthAsync(int generation)
        {
            // A timer armed by a superseded connection, or one firing while the link is down,
            // returns without re-arming, so stale renewal chains die out.
            if (!IsCurrentGeneration(generation, _connectionGeneration) || _transport?.IsOpen != true)
                return;

            var current = _token;
            var expiry = ReauthSchedule.JwtExpiry(current);
            try
            {
                // Rotate ahead of the token's own expiry.
                var fresh = await TokenRefresh.AheadAsync(ReauthSchedule.Lead, _cts?.Token ?? default).ConfigureAwait(false);
                // The generation can move on while the refresh is awaited. Re-check so an old
                // chain never sends on a newer connection.
                if (!IsCurrentGeneration(generation, _connectionGeneration)) return; // disposed mid-refresh
                var freshExpiry = ReauthSchedule.JwtExpiry(fresh);

                // Strict advance only: a token that does not expire later than the current one is not sent.
                if (fresh is not null && fresh != current &&
                    (expiry is null || freshExpiry > expiry))
                {
                    // _token is replaced only once the frame has actually gone out. A zero-byte
                    // result (link down) keeps the old token and falls through to the retry.
                    if (await SendJsonMeasuredAsync(new ReauthMessage(fresh, "reauth")).ConfigureAwait(false) > 0)
                    {
                        _token = fresh;
                        PluginLogger.LogEvent("reauth_sent");
                        ArmReauth(ReauthSchedule.DueIn(freshExpiry, DateTime.UtcNow), generation);
                        return;
                    }
                }
                PluginLogger.LogEvent("reauth_deferred",
                    new[] { ("reason", fresh is null ? "no_token" : "not_newer") });
            }
            catch (OperationCanceledException)
            {
                // Cancellation means the connection is being torn down, so no retry is armed.
                return;
            }
            catch (Exception ex)
            {
                Trace.TraceWarning($"[WebSocket] Reauth failed ({ex.GetType().Name}): {ex.Message}");
                PluginLogger.LogEvent("reauth_deferred", new[] { ("reason", ex.GetType().Name) });
            }

            // Schedule a retry.
            ArmReauth(ReauthSchedule.RetryIn(expiry, DateTime.UtcNow), generation);
        }

        // ---- Private ----

        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true,
        };

        private async Task ReceiveLoopAsync(CancellationToken ct, int generation)
        {
            try
            {
                while (_transport?.IsOpen == true && !ct.IsCancellationRequested)
                {
                    string? message;
                    try
                    {
                        message = await ReceiveStringAsync();
                    }
                    catch (FrameTooLargeException tooLarge)
                    {
                        await RefuseOversizeFrameAsync(tooLarge);
                        // If the transport drained the frame the connection carries on; otherwise it is unusable, so end the loop as a receive failure would.
                        if (tooLarge.ChannelUnusable) break;
                        continue;
                    }
                    // Null means the transport closed, or there is no transport or token source.
                    if (message is null) break;

                    switch (FrameType.Of(message))
                    {
                        case "pong":
                            break;
                        // The return still runs the finally below. With _shouldReconnect still
                        // true, it reconnects through ConnectInternalAsync, which refreshes the
                        // token first. An auth_error whose body fails this check falls to the
                        // default case and goes to the bridge as an ordinary message.
                        case "auth_error" when LiveAuthErrorCode(message) is { } liveAuthError:
                            // A live auth_error ends this connection; the finally below runs the reconnect with a fresh token.
                            Trace.TraceWarning($"[WebSocket] Live auth_error '{liveAuthError}' - reconnecting with a fresh token");
                            PluginLogger.LogEvent("auth_error_live", new[] { ("error", liveAuthError) });
                            return;
                        case "projects_response":
                            HandleProjectsResponse(message);
                            break;
                        case "project_ack":
                            HandleProjectAck(message);
                            break;
                        default:
                            // command / notification / unknown — all flow to the bridge.
                            OnMessageReceived?.Invoke(message);
                            message = null;
                            break;
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (WebSocketException ex)
            {
                Trace.TraceError($"[WebSocket] Receive error: {ex.Message}");
                OnError?.Invoke("network_error");
            }
            catch (Exception ex)
            {
                Trace.TraceError($"[WebSocket] Receive loop failed ({ex.GetType().Name}): {ex.Message}");
                PluginLogger.LogEvent("receive_loop_error", new[] { ("exception_type", ex.GetType().Name) });
                OnError?.Invoke("network_error");
            }
            finally
            {
                // If this loop is from an old connection whose generation has already been superseded by a newer ConnectInternalAsync, exit quietly — the newer attempt owns _isConnected/_transport now.
                if (!IsCurrentGeneration(generation, _connectionGeneration))
                {
                    Trace.TraceInformation($"[WebSocket] Receive loop gen={generation} superseded by gen={_connectionGeneration} — exiting quietly");
                }
                else
                {
                    _isConnected = false;
                    _currentProjectId = null;
                    ConnectedUserEmail = null;
                    ClearUpdateState();
                    // Zero when no auth_ok stamp exists. Example: stamped at 10:00:00 and torn
                    // down at 10:02:05 gives 125.
                    var sessionDuration = (int)(DateTime.UtcNow - (_connectedAtUtc ?? DateTime.UtcNow)).TotalSeconds;
                    PluginLogger.LogEvent("disconnect",
                        new[] { ("session_duration_s", sessionDuration.ToString()),
                        ("will_reconnect", _shouldReconnect ? "true" : "false") });
                    _connectedAtUtc = null;
                    _heartbeatTimer?.Dispose();
                    _heartbeatTimer = null;
                    // A null due time cancels any pending renewal for this connection.
                    ArmReauth(null, generation);
                    OnDisconnected?.Invoke("Connection closed");

                    // Attempt reconnect only if still wanted.
                    if (_shouldReconnect)
                        await TryReconnectAsync();
                }
            }
        }

        private async Task<string?> ReceiveStringAsync()
        {
            // Without a transport or token source there is nothing to read, and the caller ends
            // its loop on null.
            if (_transport is null || _cts is null) return null;
            return await _transport.ReceiveAsync(_cts.Token);
        }

        private async Task SendPingAsync()
        {
            try
            {
                // A zero-byte result means the link was down when the timer fired, and the
                // heartbeat counts it as failed.
                var frameBytes = await SendJsonMeasuredAsync(new PingMessage("ping"));
                // Zero bytes means the connection was down when the timer fired.
                if (frameBytes > 0) HeartbeatLog.Sent();
                else HeartbeatLog.Failed();
            }
            catch (Exception ex)
            {
                HeartbeatLog.Failed();
                Trace.TraceWarning($"[WebSocket] Heartbeat ping failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Request the plugin's project list.
        /// Results arrive via <see cref="OnProjectsReceived"/>.
        /// </summary>
        public async Task RequestProjectsAsync()
        {
            await SendJsonAsync(new { type = "get_projects" });
            Trace.TraceInformation("[WebSocket] Requested project list");
        }

        private void HandleProjectsResponse(string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                var projects = new List<ProjectListItem>();

                if (doc.RootElement.TryGetProperty("projects", out var arr))
                {
                    foreach (var p in arr.EnumerateArray())
                    {
                        // A missing id or name property throws and drops the whole response. The
                        // list is built fully before the cache is cleared, so a malformed response
                        // leaves the old cache in place. Entries with an empty id are skipped, and
                        // for duplicate ids the last name wins in the cache while the list keeps
                        // both.
                        var id = p.GetProperty("id").GetString() ?? "";
                        var name = p.GetProperty("name").GetString() ?? "";
                        if (!string.IsNullOrEmpty(id))
                            projects.Add(new ProjectListItem(id, name));
                    }
                }

                lock (_projectsLock)
                {
                    _cachedProjects.Clear();
                    foreach (var p in projects)
                        _cachedProjects[p.Id] = p.Name;
                }

                Trace.TraceInformation($"[WebSocket] Received {projects.Count} projects");
                OnProjectsReceived?.Invoke(projects);
            }
            catch (Exception ex)
            {
                Trace.TraceWarning($"[WebSocket] Failed to parse projects_response: {ex.Message}");
            }
        }

        private void HandleProjectAck(string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                // A missing projectId throws and the ack is dropped by the catch below. A null
                // projectName keeps any cached name.
                var projectId = doc.RootElement.GetProperty("projectId").GetString() ?? "";
                if (doc.RootElement.TryGetProperty("projectName", out var nameProp))
                {
                    var name = nameProp.GetString();
                    if (name is not null)
                    {
                        lock (_projectsLock)
                        {
                            _cachedProjects[projectId] = name;
                        }
                    }
                }
                Trace.TraceInformation($"[WebSocket] Project ack received: {projectId}");
                // If our local _currentProjectId differs from the server's
                // ack, trust the server.
                var expected = _currentProjectId;
                // The server's ack wins over a locally requested id. With no local id, the ack
                // sets it.
                if (expected is not null && expected != projectId)
                {
                    Trace.TraceWarning($"[WebSocket] project_ack mismatch: asked={expected}, acked={projectId}. Trusting server.");
                    _currentProjectId = projectId;
                }
                else if (expected is null)
                {
                    _currentProjectId = projectId;
                }
                OnProjectAck?.Invoke(projectId);
            }
            catch (Exception ex)
            {
                Trace.TraceWarning($"[WebSocket] Failed to parse project_ack: {ex.Message}");
            }
        }

        /// <summary>Clear the plugin's local project context.</summary>
        public void ClearActiveProject()
        {
            _currentProjectId = null;
        }

        private void ClearUpdateState()
        {
            ActiveUpdateSeverity = null;
            MelnetroEnabled = false;
        }

        /// <summary>
        /// Request mock data from the server. The server responds with
        /// "command" messages containing mock tool data, which flow through
        /// OnMessageReceived.
        /// </summary>
        public async Task RequestMockDataAsync()
        {
            await SendJsonAsync(new RequestMockDataMessage("request_mock_data"));
            Trace.TraceInformation("[WebSocket] Requested mock data from server");
        }

        /// <summary>
        /// Report an auto-update event to the server. Fire-and-forget: a send failure
        /// is logged and ignored so it never blocks the update itself. The new version
        /// is named explicitly alongside the plugin's current one.
        /// </summary>
        public async Task SendUpdateEventAsync(string action, string toVersion, string severity)
        {
            try
            {
                await SendJsonAsync(new
                {
                    type = "update_event",
                    action,
                    @from = PluginVersionInfo.Current.Version,
                    to = toVersion,
                    severity,
                });
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("[WebSocket] update_event send failed (ignored): " + ex.Message);
            }
        }

        /// <summary>
        /// Ask the Dralelor server to switch the plugin pairing to <paramref name="projectId"/>.
        /// </summary>
        public async Task SendSetActiveProjectAsync(
            string? projectId, string? documentTitle = null,
            string? documentGuid = null, string? documentKey = null)
        {
            // Set before sending so a later project_ack can be compared against it. It stays set
            // even when the send finds the link down.
            _currentProjectId = projectId;
            await SendJsonAsync(SetActiveProjectMessage(projectId, documentTitle, documentGuid, documentKey));
            Trace.TraceInformation($"[WebSocket] Sent set_active_project: projectId={projectId}, " +
                                   $"documentTitle={documentTitle ?? "(null)"}, documentGuid={documentGuid ?? "(null)"}, " +
                                   $"documentKey={documentKey ?? "(null)"}");
        }

        /// <summary>Wire shape of set_active_project.</summary>
        internal static object SetActiveProjectMessage(
            string? projectId, string? documentTitle, string? documentGuid, string? documentKey) =>
            new
            {
                type = "set_active_project",
                projectId,
                documentTitle,
                documentGuid,
                documentKey,
            };

        /// <summary>Send the document identity signal, then the settings snapshot for that document.</summary>
        internal async Task SendActiveDocumentAndSettingsAsync(
            ActiveDocumentSignal.Identity identity, JsonObject settingsFrame)
        {
            // Identity goes out before the settings, so the settings frame arrives after the
            // document it belongs to.
            await SendActiveDocumentChangedAsync(identity);
            await SendProjectSettingsChangedAsync(settingsFrame);
        }

        internal async Task SendActiveDocumentChangedAsync(ActiveDocumentSignal.Identity identity)
        {
            await SendJsonAsync(ActiveDocumentSignal.Message(identity));
            Trace.TraceInformation($"[WebSocket] Sent active_document_changed: " +
                                   $"documentTitle={identity.DocumentTitle ?? "(null)"}, documentGuid={identity.DocumentGuid ?? "(null)"}, " +
                                   $"documentKey={identity.DocumentKey ?? "(null)"}");
        }

        /// <summary>Send a per-document settings snapshot frame.</summary>
        internal async Task SendProjectSettingsChangedAsync(JsonObject frame)
        {
            await SendJsonAsync(frame);
            var keys = frame["settings"] is JsonObject s
                ? string.Join(",", s.Select(p => p.Key)) : "";
            Trace.TraceInformation($"[WebSocket] Sent project_settings_changed: documentKey={(string?)frame["documentKey"] ?? "(null)"}, " +
                                   $"settings=[{keys}]");
        }

        /// <summary>
        /// Stop auto-reconnect and close. After this call the plugin will NOT try to reconnect on its own — the caller owns the next connection attempt.
        /// </summary>
        public async Task DisconnectAsync()
        {
            // Cleared first so the receive loop's finally, triggered by the close or cancel below,
            // does not start a reconnect.
            _shouldReconnect = false;
            _heartbeatTimer?.Dispose();
            _heartbeatTimer = null;
            _reauthTimer?.Dispose();
            _reauthTimer = null;
            // Close while the transport is still open, before cancelling the token the receive
            // loop and sends are using.
            if (_transport?.IsOpen == true) await _transport.CloseAsync();
            _cts?.Cancel();
            _transport?.Dispose();
            _transport = null;
            _isConnected = false;
            _currentProjectId = null;
            ConnectedUserEmail = null;
            ClearUpdateState();
            OnStatusChanged?.Invoke("Disconnected");
            Trace.TraceInformation("[WebSocket] Disconnected");
        }

        public void Dispose()
        {
            _shouldReconnect = false;
            _heartbeatTimer?.Dispose();
            _reauthTimer?.Dispose();
            _cts?.Cancel();
            _cts?.Dispose();
            _transport?.Dispose();
            _sendLock.Dispose();
        }
    }
}
