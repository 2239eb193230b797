using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Dralelor.RevitPlugin.Support;

/// <summary>
/// Structured connection-failure forensics.
///
/// <para>When an edge answers with a redirect/IdP page instead of a 101, everything the
/// client sees is a bare exception. This module reconstructs that <i>refusal anatomy</i>
/// two ways:</para>
/// <list type="number">
///   <item>Passively, off the SAME handshake when it gets far enough to return a
///         verdict: the negotiated peer certificate (captured via the server
///         certificate validation callback) and — in the rare case .NET
///         populates it — <see cref="ClientWebSocket.HttpResponseHeaders"/>.</item>
///   <item>Actively: a second, far shorter probe (TLS + a raw HTTP/1.1 Upgrade request)
///         whose ONLY purpose is to read whatever the far side says before hanging up —
///         status line, the headers that identify who refused (<c>server</c>,
///         <c>cf-ray</c>, <c>location</c>, <c>www-authenticate</c>,
///         <c>x-amz-cf-id</c>, …), a redacted body prefix, and the certificate.</item>
/// </list>
/// <para>An identified refusing component — an HTTP status line + headers — is the right
/// artifact for route-attribution triage.</para>
/// <para>Privacy: only handshake-level diagnostics are captured (status line, headers,
/// cert fingerprints); cookie/authorization headers are dropped and e-mail addresses,
/// DOMAIN\user names and IPv4 addresses are redacted; probes never send document content.</para>
/// </summary>
public static class ConnectForensics
{
    /// <summary>
    /// One budget for the whole active probe: TCP connect, TLS handshake, request write and reply
    /// read all share the same linked token.
    /// </summary>
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(8);

    /// <summary>
    /// Append the attempt and install correlation ids to the server URL's query.
    /// Returns the URL unchanged when it cannot be rebuilt.
    /// </summary>
    public static string BuildUpgradeUrl(string serverUrl, string installId, string attemptId)
    {
        try
        {
            var builder = new UriBuilder(serverUrl);
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(builder.Query) && builder.Query.Length > 1)
                parts.Add(builder.Query.TrimStart('?'));
            if (!string.IsNullOrWhiteSpace(attemptId))
                parts.Add("aid=" + Uri.EscapeDataString(attemptId));
            // An install id of "unknown" is treated as absent and is not sent.
            if (!string.IsNullOrWhiteSpace(installId) && installId != "unknown")
                parts.Add("iid=" + Uri.EscapeDataString(installId));
            builder.Query = string.Join("&", parts);
            return builder.Uri.ToString();
        }
        catch
        {
            // Any input UriBuilder rejects comes back exactly as given, so the caller can still
            // attempt the connect.
            return serverUrl;
        }
    }

    // -------------------------------------------------------------------
    // Passive: TLS peer fingerprint captured during the real handshake.
    // -------------------------------------------------------------------

    /// <summary>
    /// Compact identity of the certificate the peer presented (no chain walking
    /// or OCSP — those add latency and failure modes).
    /// </summary>
    public sealed class TlsFingerprint
    {
        public string? Issuer { get; init; }
        public string? Subject { get; init; }
        public string? Thumbprint { get; init; }
        public string? NotAfter { get; init; }
        public string? Protocol { get; init; }   // e.g. "Tls13"
        public string? Alpn { get; init; }       // negotiated protocol, else "(none)"
        public string? PolicyErrors { get; init; }

        /// <summary>
        /// Empty fields are omitted rather than emitted blank. The prefix keeps separate captures
        /// apart, e.g. "probe_tls_issuer".
        /// </summary>
        public IEnumerable<(string Key, string Value)> ToProps(string prefix)
        {
            if (!string.IsNullOrEmpty(Issuer)) yield return (prefix + "_issuer", Truncate(Issuer!, 200));
            if (!string.IsNullOrEmpty(Subject)) yield return (prefix + "_subject", Truncate(Subject!, 200));
            if (!string.IsNullOrEmpty(Thumbprint)) yield return (prefix + "_thumbprint", Thumbprint!);
            if (!string.IsNullOrEmpty(NotAfter)) yield return (prefix + "_not_after", NotAfter!);
            if (!string.IsNullOrEmpty(Protocol)) yield return (prefix + "_protocol", Protocol!);
            if (!string.IsNullOrEmpty(Alpn)) yield return (prefix + "_alpn", Alpn!);
            if (!string.IsNullOrEmpty(PolicyErrors)) yield return (prefix + "_policy_errors", PolicyErrors!);
        }
    }

    /// <summary>Holds the fingerprint captured from the certificate callback.</summary>
    public sealed class TlsCapture
    {
        public TlsFingerprint? Fingerprint { get; private set; }

        /// <summary>
        /// Each callback overwrites the previous capture, so the last certificate seen wins.
        /// Protocol and Alpn stay null here; only Enrich fills them.
        /// </summary>
        internal void Record(X509Certificate? cert, SslPolicyErrors errors)
        {
            try
            {
                if (cert is null) return;
                // The copy is disposed at scope end. Only strings and a formatted date survive it,
                // so nothing keeps the certificate alive.
                using var c2 = new X509Certificate2(cert);
                Fingerprint = new TlsFingerprint
                {
                    Issuer = c2.Issuer,
                    Subject = c2.Subject,
                    Thumbprint = c2.Thumbprint,
                    NotAfter = c2.NotAfter.ToUniversalTime().ToString("yyyy-MM-dd"),
                    PolicyErrors = errors == SslPolicyErrors.None ? "none" : errors.ToString()
                };
            }
            catch { /* cert unavailable / proxy-stripped — fingerprint just stays null */ }
        }
    }

    /// <summary>
    /// Attach a callback with the same strictness as .NET's default
    /// (<c>SslPolicyErrors != None</c> still fails the connect) while recording the
    /// certificate for the failure record.
    /// </summary>
    public static TlsCapture AttachCertificateCapture(ClientWebSocketOptions options)
    {
        var capture = new TlsCapture();
        try
        {
            // Returns true only with no policy errors, so recording never loosens validation.
            options.RemoteCertificateValidationCallback = (_, cert, _, errors) =>
            {
                capture.Record(cert, errors);
                return errors == SslPolicyErrors.None;
            };
        }
        catch { /* options immutable on this runtime — fingerprint stays null */ }
        return capture;
    }

    /// <summary>HttpClient handlers get the parallel seam (server-URL fetch path).</summary>
    public static TlsCapture AttachCertificateCapture(SocketsHttpHandler handler)
    {
        var capture = new TlsCapture();
        try
        {
            handler.SslOptions.RemoteCertificateValidationCallback =
                (_, cert, _, errors) =>
                {
                    capture.Record(cert, errors);
                    return errors == SslPolicyErrors.None;
                };
        }
        catch { }
        return capture;
    }

    /// <summary>
    /// HTTP status and response headers exposed on the socket after a refused Upgrade
    /// — populated only when .NET surfaces them. Returns (name, value) pairs for the
    /// record, with denied headers dropped and lengths capped.
    /// </summary>
    public static IEnumerable<(string Key, string Value)> DescribeHandshakeResponse(ClientWebSocket ws)
    {
        var output = new List<(string Key, string Value)>();
        if (ws is null)
            return output;

        try
        {
            // Zero means no status was surfaced. It is skipped so the record never reports "0".
            var status = ws.HttpStatusCode;
            if (status != 0)
                output.Add(("http_status", ((int)status).ToString()));

            var headers = ws.HttpResponseHeaders;
            if (headers is { Count: > 0 })
            {
                // Multi-valued headers are joined with commas first, so each name counts once
                // toward MaxHeaders.
                var rendered = FlattenHeaders(headers.Select(kv => (kv.Key, string.Join(",", kv.Value))));
                if (rendered.Count > 0)
                    output.Add(("upgrade_resp_headers", Truncate(string.Join(" | ", rendered), 1500)));
            }
        }
        catch
        {
            // The captured status line is a nice-to-have, not worth tearing down the
            // failure path for.
        }
        return output;
    }

    // -------------------------------------------------------------------
    // Active: the refusal-anatomy probe.
    // -------------------------------------------------------------------

    /// <summary>
    /// The identified far side of a failed/refused Upgrade. Always has whatever
    /// the probe managed to observe; <see cref="Headers"/> never holds cookies/auth.
    /// </summary>
    public sealed class UpgradeRefusal
    {
        public int? Status { get; init; }
        public string? Reason { get; init; }
        public string? HttpVersion { get; init; }
        public IReadOnlyList<string> Headers { get; init; } = Array.Empty<string>();
        /// <summary>Redacted, tag-stripped first bytes of the body — usually the proof string.</summary>
        public string? BodyPrefix { get; init; }
        public TlsFingerprint? Tls { get; init; }
        public string? ProbeError { get; init; }   // set when the probe itself failed (timeout/reset)

        public IEnumerable<(string Key, string Value)> ToProps()
        {
            if (Status is { } s) yield return ("refusal_status", s.ToString());
            if (!string.IsNullOrEmpty(Reason)) yield return ("refusal_reason", Truncate(Reason!, 120)!);
            if (!string.IsNullOrEmpty(HttpVersion)) yield return ("refusal_http_version", HttpVersion!);
            if (Headers.Count > 0) yield return ("refusal_headers", Truncate(string.Join(" | ", Headers), 1500)!);
            if (!string.IsNullOrEmpty(BodyPrefix)) yield return ("refusal_body", BodyPrefix!);
            // Exception messages can carry addresses or user names, so they are redacted before
            // the 160-character cap.
            if (!string.IsNullOrEmpty(ProbeError)) yield return ("refusal_probe_error", Truncate(Redact(ProbeError!), 160)!);
            foreach (var p in Tls?.ToProps("probe_tls") ?? Enumerable.Empty<(string, string)>())
                yield return p;
        }
    }

    /// <summary>
    /// Raw-socket TLS + HTTP/1.1 Upgrade to the same URL, reading only a bounded prefix
    /// of the reply (a few reads, stopping once the header block has arrived) under a
    /// timeout.
    ///
    /// Sends a fresh random <c>Sec-WebSocket-Key</c>: this probe must not look like a
    /// reconnect of the failed session to server idempotency logic, and its ONLY output
    /// is an observation. It uses the attempt's host and the http/1.1 ALPN, so the
    /// recorded status/headers describe what an actual Upgrade attempt to that host returns.
    /// </summary>
    public static async Task<UpgradeRefusal?> ProbeRefusalAsync(string wssUrl, CancellationToken ct = default)
    {
        // A non-absolute URL yields null, meaning no probe ran. This is distinct from a record
        // whose ProbeError says the probe failed.
        if (!Uri.TryCreate(wssUrl, UriKind.Absolute, out var uri))
            return null;

        var host = uri.Host;
        // Uri reports -1 for schemes without a known default port; 443 is assumed then.
        var port = uri.Port > 0 ? uri.Port : 443;
        // PathAndQuery includes the query string, so the probe requests the same resource with any
        // ids the URL already carries.
        var path = string.IsNullOrEmpty(uri.PathAndQuery) ? "/" : uri.PathAndQuery;

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Caller cancellation or the 8 s timeout, whichever comes first. Either surfaces as an
        // exception that the catch below turns into ProbeError.
        cts.CancelAfter(ProbeTimeout);

        // Created outside the try so the catch can still report a certificate recorded before a
        // later failure.
        var tls = new TlsCapture();
        try
        {
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(host, port, cts.Token);

            using var ssl = new SslStream(tcp.GetStream(), leaveInnerStreamOpen: false,
                userCertificateValidationCallback: (_, cert, _, errors) =>
                {
                    tls.Record(cert, errors);
                    // A policy error makes AuthenticateAsClientAsync throw. The catch then returns
                    // the recorded fingerprint, including its PolicyErrors.
                    return errors == SslPolicyErrors.None;
                });

            // Only http/1.1 is offered because this raw Upgrade request is HTTP/1.1 text and would
            // not be understood over h2.
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = host,
                ApplicationProtocols = new List<SslApplicationProtocol> { SslApplicationProtocol.Http11 },
            }, cts.Token);

            // Protocol and ALPN exist only after the handshake completes, so enrichment happens
            // here and not in the callback.
            var fingerprint = Enrich(tls.Fingerprint, ssl);

            // Only the fields an Upgrade needs are sent: no cookies, tokens or document content.
            var request =
                $"GET {path} HTTP/1.1\r\n" +
                $"Host: {host}\r\n" +
                "Connection: Upgrade\r\n" +
                "Upgrade: websocket\r\n" +
                "Sec-WebSocket-Version: 13\r\n" +
                $"Sec-WebSocket-Key: {NewWebSocketKey()}\r\n" +
                "\r\n";

            var requestBytes = System.Text.Encoding.ASCII.GetBytes(request);
            await ssl.WriteAsync(requestBytes.AsMemory(0, requestBytes.Length), cts.Token);
            await ssl.FlushAsync(cts.Token);

            var raw = await ReadSomeAsync(ssl, cts.Token);
            return ParseRefusal(raw, fingerprint);
        }
        catch (Exception ex)
        {
            // Every failure, timeout included, becomes a record instead of an exception, keeping
            // the failure path intact.
            return new UpgradeRefusal { Tls = tls.Fingerprint, ProbeError = ex.GetType().Name + ": " + ex.Message };
        }
    }

    private static TlsFingerprint? Enrich(TlsFingerprint? f, SslStream ssl)
    {
        // No certificate was recorded, so nothing is invented from the stream alone.
        if (f is null)
            return null;
        try
        {
            // An empty ALPN is recorded as "(none)" so "nothing negotiated" is explicit rather
            // than missing.
            var alpn = ssl.NegotiatedApplicationProtocol;
            return new TlsFingerprint
            {
                Issuer = f.Issuer,
                Subject = f.Subject,
                Thumbprint = f.Thumbprint,
                NotAfter = f.NotAfter,
                Protocol = ssl.SslProtocol.ToString(),
                Alpn = string.IsNullOrEmpty(alpn.ToString()) ? "(none)" : alpn.ToString(),
                PolicyErrors = f.PolicyErrors
            };
        }
        catch
        {
            return f;
        }
    }

    private static string NewWebSocketKey()
    {
        // 16 random bytes encode to the 24-character base64 key the handshake expects. It is fresh
        // on every call.
        var bytes = new byte[16];
        RandomNumberGenerator.Fill(bytes);
        return Convert.ToBase64String(bytes);
    }

    /// <summary>Bounded read: at most three reads, stopping early at end-of-headers or once 8 KB have arrived.</summary>
    private static async Task<string> ReadSomeAsync(SslStream ssl, CancellationToken ct)
    {
        var buffer = new byte[4096];
        var sb = new StringBuilder();
        try
        {
            // The pass limit caps the read at 12288 bytes, and the length check stops earlier.
            // Example: after two full 4096-byte reads the length is 8192, so no third read
            // happens.
            for (var pass = 0; pass < 3 && sb.Length < 8192; pass++)
            {
                var n = await ssl.ReadAsync(buffer.AsMemory(0, buffer.Length), ct);
                if (n <= 0)
                    break;
                // ASCII decoding yields one char per byte, so sb.Length equals bytes read.
                sb.Append(System.Text.Encoding.ASCII.GetString(buffer, 0, n));
                // Stop only once the header terminator is present and the last read was short; a
                // full buffer suggests more of the body is waiting.
                if (sb.ToString().Contains("\r\n\r\n", StringComparison.Ordinal) && n < buffer.Length)
                    break;
            }
        }
        catch { /* partial read is still useful */ }
        return sb.ToString();
    }

    private static readonly HashSet<string> DeniedHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "set-cookie", "authorization", "proxy-authorization", "cookie"
    };

    internal static UpgradeRefusal ParseRefusal(string raw, TlsFingerprint? tls)
    {
        // The far side closed without a byte, which is itself the observation.
        if (string.IsNullOrEmpty(raw))
            return new UpgradeRefusal { Tls = tls, ProbeError = "empty_response" };

        // Without a terminator, e.g. a reply cut off by the read cap, everything is treated as
        // head and the body is empty.
        var headerEnd = raw.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        var head = headerEnd >= 0 ? raw[..headerEnd] : raw;
        var bodyRem = headerEnd >= 0 ? raw[(headerEnd + 4)..] : string.Empty;

        var lines = head.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        var status = lines.Length > 0 ? lines[0] : string.Empty;

        int? parsedStatus = null;
        string? reason = null;
        string? httpVersion = null;

        // "HTTP/1.1 302 Found" gives version "HTTP/1.1", status 302, reason "Found". A
        // non-matching first line leaves all three null, but the remaining lines are still parsed
        // as headers.
        var m = Regex.Match(status, @"^(HTTP/[\d.]+)\s+(\d{3})\s*(.*)$");
        if (m.Success)
        {
            httpVersion = m.Groups[1].Value;
            parsedStatus = int.Parse(m.Groups[2].Value);
            reason = m.Groups[3].Value.Trim();
        }

        var pairs = lines.Skip(1).Select(l =>
        {
            var idx = l.IndexOf(':');
            // A line with no colon, or one starting with a colon, becomes a name with an empty
            // value.
            return idx <= 0 ? (l.Trim(), string.Empty) : (l[..idx].Trim(), l[(idx + 1)..].Trim());
        });

        var allow = FlattenHeaders(pairs);

        return new UpgradeRefusal
        {
            Status = parsedStatus,
            Reason = string.IsNullOrEmpty(reason) ? null : reason,
            HttpVersion = httpVersion,
            Headers = allow,
            BodyPrefix = SanitizeBody(bodyRem),
            Tls = tls
        };
    }

    private static List<string> FlattenHeaders(IEnumerable<(string Name, string Value)> pairs)
    {
        var output = new List<string>();
        foreach (var (name, value) in pairs)
        {
            // The cap counts kept headers only. Denied and nameless headers are dropped without
            // using a slot.
            if (output.Count >= MaxHeaders)
                break;
            if (string.IsNullOrWhiteSpace(name) || DeniedHeaders.Contains(name))
                continue;
            // Each value is cut to 180 characters first, then redacted.
            output.Add(name + ": " + Redact(Truncate(value, MaxHeaderChars)!));
        }
        return output;
    }

    internal static string? SanitizeBody(string? body)
    {
        if (string.IsNullOrWhiteSpace(body))
            return null;

        // Tags up to 200 characters become spaces, whitespace collapses, redaction runs, and only
        // then is the text cut to 512 characters.
        var stripped = Regex.Replace(body!, @"<[^>]{0,200}>", " ");
        stripped = Regex.Replace(stripped, @"\s+", " ").Trim();
        stripped = Redact(stripped);
        return stripped.Length == 0 ? null : Truncate(stripped, BodyPrefixMax);
    }

    internal static string Redact(string s)
    {
        if (string.IsNullOrEmpty(s))
            return s;
        s = Regex.Replace(s, @"[\w.+-]+@[\w-]+\.[\w.-]+", "[email]");
        s = Regex.Replace(s, @"\b[A-Za-z0-9_-]{1,32}\\[A-Za-z0-9._-]{1,32}\b", "[user]");
        s = Regex.Replace(s, @"\b\d{1,3}(\.\d{1,3}){3}\b", "[ip]");
        return s;
    }

    private const int BodyPrefixMax = 512;
    private const int MaxHeaders = 24;
    private const int MaxHeaderChars = 180;

    /// <summary>
    /// The result can be one character over max, e.g. a 600-character body becomes 512 characters
    /// plus "…".
    /// </summary>
    private static string Truncate(string s, int max)
        => s.Length <= max ? s : s[..max] + "…";

    /// <summary>
    /// Resolve the host to its address set (at most six addresses, comma-separated).
    /// Best-effort — returns null on any resolution failure or timeout, never throws.
    /// </summary>
    public static async Task<string?> ResolveAddressesAsync(string host, CancellationToken ct = default)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Resolution has its own 4 s limit, independent of the probe timeout.
            cts.CancelAfter(TimeSpan.FromSeconds(4));
            var addresses = await Dns.GetHostAddressesAsync(host, cts.Token);
            return addresses.Length == 0
                ? null
                : string.Join(",", addresses.Take(6).Select(a => a.ToString()));
        }
        catch
        {
            return null;
        }
    }
}
