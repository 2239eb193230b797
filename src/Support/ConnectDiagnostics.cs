using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using Dralelor.RevitPlugin.Logging;
using Dralelor.RevitPlugin.Net;

namespace Dralelor.RevitPlugin.Support;

/// Diagnosis of a failed live connection: runs a layered probe and classifies its result into a
/// stable coarse failure class.
public static class ConnectDiagnostics
{
    /// Message shown once a transient network fault has exhausted its retries.
    internal const string GaveUpMessage =
        "Couldn't connect after several tries. Your sign-in is kept. Click Connect to try again.";
    /// <summary>
    /// The leading space lets this be appended directly after a cause sentence. Both give-up
    /// strings contain "Your sign-in is kept", which is the marker GaveUpStatus checks for.
    /// </summary>
    internal const string GaveUpSuffix = " Your sign-in is kept. Click Connect to try again.";

    public static ConnectFailureClass Classify(ConnectProbeResult p)
    {
        // A working WebSocket wins even if an earlier leg failed or timed out. It is the only
        // thing a live connection needs.
        if (p.WsOk) return ConnectFailureClass.Ok;
        if (!p.DnsOk) return ConnectFailureClass.DnsFailure;
        // TLS is checked before TCP/HTTPS, because a TLS failure also makes HTTPS fail and would
        // otherwise be classed as unreachable.
        if (p.TlsError) return ConnectFailureClass.TlsInterception;
        if (!p.TcpOk || !p.HttpsOk) return ConnectFailureClass.NetworkUnreachable;
        // A null status fails this pattern. A rejection counts as the server's only when every
        // transport leg succeeded.
        if (p.WsStatus is >= 400) return ConnectFailureClass.ServerRejected;
        return p.ProxyDetected
            ? ConnectFailureClass.ProxyBlocking
            : ConnectFailureClass.WebSocketBlocked;
    }

    /// Classify from an authentication exception (richer than the coarse probe).
    public static ConnectFailureClass ClassifyFromException(Exception ex)
    {
        // Only TLS failures are recognised. Every other exception is Unknown.
        if (TransportErrorDetail.IsTlsFailure(ex)) return ConnectFailureClass.TlsInterception;
        return ConnectFailureClass.Unknown;
    }

    /// Stable snake_case slug (for UI + telemetry).
    public static string Slug(ConnectFailureClass c) => c switch
    {
        ConnectFailureClass.Ok => "ok",
        ConnectFailureClass.DnsFailure => "dns_failure",
        ConnectFailureClass.NetworkUnreachable => "network_unreachable",
        ConnectFailureClass.WebSocketBlocked => "websocket_blocked",
        ConnectFailureClass.ProxyBlocking => "proxy_blocking",
        ConnectFailureClass.TlsInterception => "tls_interception",
        ConnectFailureClass.ServerRejected => "server_rejected",
        _ => "unknown",
    };

    /// Map a slug (or auth-failure kind) to UI copy. Not a secret — just copy.
    public static string UiMessageForSlug(string slug) => slug switch
    {
        "ok" => "Connection test passed — Contoso Cloud is reachable.",
        "dns_failure" => "Can't resolve Contoso Cloud — check your DNS or network.",
        "network_unreachable" => "Can't reach Contoso Cloud — check your internet connection.",
        "websocket_blocked" =>
            "Connected to Contoso Cloud over HTTPS, but the live connection was blocked — likely a firewall or proxy. Try a different network, e.g. a phone hotspot.",
        "proxy_blocking" =>
            "A network proxy is blocking the live connection to Contoso Cloud. Try a different network, e.g. a phone hotspot.",
        "server_rejected" =>
            "Contoso Cloud refused the connection. This is not a problem with your network or your " +
            "computer — please send diagnostics so we can fix it on our side.",
        "tls_interception" => "A security appliance is interfering with the secure connection to Contoso Cloud.",
        "network_error" => "Network connection lost. Retrying…",
        "server_error" =>
            "Contoso Cloud had a problem on its side finishing your sign-in. Your sign-in is kept. " +
            "Try again in a moment.",
        _ => "Could not connect to Contoso Cloud. See the plugin log for details.",
    };

    /// Turn the shield's sticky string into the give-up state. Pure so it is testable without WPF:
    /// a trailing " Retrying…" is dropped and the "Your sign-in is kept" suffix appended; a string
    /// that already carries it is returned unchanged, and an empty one becomes the give-up message.
    internal static string GaveUpStatus(string shownError)
    {
        // Whitespace-only input is treated as empty.
        if (string.IsNullOrWhiteSpace(shownError)) return GaveUpMessage;
        // This check makes the function idempotent. Feeding back its own output, or GaveUpMessage
        // itself, returns the same string.
        if (shownError.Contains("Your sign-in is kept", StringComparison.Ordinal))
            return shownError; // already the give-up string — idempotent
        // "Network connection lost. Retrying…" becomes "Network connection lost. Your sign-in is
        // kept. Click Connect to try again." The match is on the single ellipsis character, so
        // three dots would not be stripped.
        var cause = shownError.EndsWith(" Retrying…", StringComparison.Ordinal)
            ? shownError[..^" Retrying…".Length]
            : shownError;
        return cause + GaveUpSuffix;
    }

    /// Run the layered preflight probe (dns → tcp → https → ws). Never throws; all failure modes are
    /// folded into the result. The WebSocket leg is short and fully disposed.
    public static async Task<ConnectProbeResult> ProbeAsync(string wssUrl, CancellationToken ct = default)
    {
        Uri wsUri;
        // A malformed URL returns an empty result without touching the network.
        try { wsUri = new Uri(wssUrl); }
        catch { return new ConnectProbeResult(); }
        var host = wsUri.Host;
        // A negative port, meaning the scheme has no known default, falls back to 443.
        var port = wsUri.Port > 0 ? wsUri.Port : 443;
        // Port 443 is left out so the base reads as a plain https host.
        var httpsBase = new Uri($"https://{host}" + (port == 443 ? "" : $":{port}"));

        // Every leg runs even after an earlier one fails, so the log records each layer. Run in
        // sequence, the timeouts add up to 3+3+4+5 = 15 seconds at worst.
        var dnsOk = await ProbeDnsAsync(host, ct).ConfigureAwait(false);
        var tcpOk = await ProbeTcpAsync(host, port, ct).ConfigureAwait(false);
        var (httpsOk, httpsStatus, httpsTls) =
            await ProbeHttpsAsync(httpsBase, ct).ConfigureAwait(false);
        var (wsOk, wsErr, wsTls, wsStatus) =
            await ProbeWebSocketAsync(wsUri, ct).ConfigureAwait(false);
        var proxy = ProbeProxy(httpsBase);

        return new ConnectProbeResult
        {
            DnsOk = dnsOk,
            TcpOk = tcpOk,
            HttpsOk = httpsOk,
            HttpsStatus = httpsStatus,
            WsOk = wsOk,
            WsErrorType = wsErr,
            WsStatus = wsStatus,
            TlsError = httpsTls || wsTls,
            ProxyDetected = proxy,
        };
    }

    /// Run the probe and emit one structured WARN event. Returns the same result so the caller can
    /// fold its classification into the user-facing error.
    public static async Task<(ConnectFailureClass Class, ConnectProbeResult Probe)> RunClassifiedProbeAsync(
        string wssUrl, CancellationToken ct = default)
    {
        var probe = await ProbeAsync(wssUrl, ct).ConfigureAwait(false);
        var cls = Classify(probe);
        // Absent values are logged as "-", so every field is present in each event.
        PluginLogger.LogEvent("ws_preflight",
            new[] { ("classification", Slug(cls)),
            ("dns", B(probe.DnsOk)),
            ("tcp", B(probe.TcpOk)),
            ("https", B(probe.HttpsOk)),
            ("https_status", probe.HttpsStatus?.ToString() ?? "-"),
            ("ws", B(probe.WsOk)),
            ("ws_err", probe.WsErrorType ?? "-"),
            ("ws_status", probe.WsStatus?.ToString() ?? "-"),
            ("tls_error", B(probe.TlsError)),
            ("proxy_detected", B(probe.ProxyDetected)) });
        return (cls, probe);
    }

    private static string B(bool v) => v ? "true" : "false";

    private static readonly TimeSpan DnsTimeout = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan TcpTimeout = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan HttpsTimeout = TimeSpan.FromSeconds(4);
    private static readonly TimeSpan WsTimeout = TimeSpan.FromSeconds(5);

    private static async Task<bool> ProbeDnsAsync(string host, CancellationToken ct)
    {
        // An empty address list counts as failure. Timeouts and caller cancellation are swallowed
        // to keep the probe non-throwing.
        try { using var cts = Linked(ct, DnsTimeout); return (await Dns.GetHostAddressesAsync(host, cts.Token).ConfigureAwait(false)).Length > 0; }
        catch { return false; }
    }

    private static async Task<bool> ProbeTcpAsync(string host, int port, CancellationToken ct)
    {
        try
        {
            using var cts = Linked(ct, TcpTimeout);
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(host, port, cts.Token).ConfigureAwait(false);
            return tcp.Connected;
        }
        catch { return false; }
    }

    private static async Task<(bool Ok, int? Status, bool Tls)> ProbeHttpsAsync(Uri httpsBase, CancellationToken ct)
    {
        try
        {
            using var cts = Linked(ct, HttpsTimeout);
            using var http = PluginHttp.CreateClient(HttpsTimeout);
            // Any HTTP status, including 5xx, sets Ok. It means the server answered, and the
            // status is reported separately.
            var resp = await http.GetAsync(new Uri(httpsBase, "/api/health"), cts.Token).ConfigureAwait(false);
            return (true, (int)resp.StatusCode, false);
        }
        catch (Exception ex) { return (false, null, TransportErrorDetail.IsTlsFailure(ex)); }
    }

    /// Probes the WebSocket leg and captures the HTTP status when the handshake is *rejected*
    /// (some gateways return 400/"didn't switch protocols"). The status is the actionable part — it
    /// tells an "endpoint not found" from a genuine block and is what we surface + log.
    private static async Task<(bool Ok, string? ErrType, bool Tls, int? Status)> ProbeWebSocketAsync(
        Uri wsUri, CancellationToken ct)
    {
        // Declared outside the try so the catch can still read the handshake status.
        ClientWebSocket? ws = null;
        try
        {
            using var cts = Linked(ct, WsTimeout);
            ws = new ClientWebSocket();
            // Without this, HttpStatusCode is not populated when the handshake is rejected.
            ws.Options.CollectHttpResponseDetails = true;
            // Uses the same system proxy as the HTTPS leg. If reading it throws, the socket keeps
            // its own default.
            try { ws.Options.Proxy = System.Net.Http.HttpClient.DefaultProxy; } catch { /* keep default */ }
            await ws.ConnectAsync(wsUri, cts.Token).ConfigureAwait(false);
            // CancellationToken.None keeps the expiring timeout from aborting the close. Close
            // failures are ignored because the connect already succeeded.
            try { await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "probe", CancellationToken.None).ConfigureAwait(false); } catch { }
            return (true, null, false, null);
        }
        catch (Exception ex)
        {
            // A zero status means no response was captured, so it is reported as null.
            var status = ws?.HttpStatusCode is { } code && code != default ? (int)code : (int?)null;
            return (false, ex.GetType().Name, TransportErrorDetail.IsTlsFailure(ex), status);
        }
        finally { ws?.Dispose(); }
    }

    private static bool ProbeProxy(Uri httpsBase)
    {
        try { return EnvironmentSnapshot.IsProxiedFor(System.Net.Http.HttpClient.DefaultProxy, httpsBase); }
        catch { return false; }
    }

    private static CancellationTokenSource Linked(CancellationToken ct, TimeSpan timeout)
    {
        var link = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Each leg gets its own time budget, and the caller's token can still end it early.
        link.CancelAfter(timeout);
        return link;
    }
}
