using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;

namespace Dralelor.RevitPlugin.Support;

/// <summary>
/// Progressive failure diagnostics: a PASS/FAIL map of the connect stack, one layer at a
/// time, so the structured record (and a bug report) says WHICH layer failed and how —
/// not just that it failed.
/// </summary>
public sealed record ConnectProbeResult
{
    /// <summary>Hostname resolved.</summary>
    public bool DnsOk { get; init; }

    /// <summary>TCP connect to the host:port succeeded.</summary>
    public bool TcpOk { get; init; }

    /// <summary>
    /// Plain HTTPS GET of the server root (no WebSocket negotiation) returned a usable
    /// HTTP response. Distinguishes "this machine can't reach the server at all" from
    /// "the server is reachable but the WebSocket door is shut/redirected".
    /// </summary>
    public bool HttpsOk { get; init; }

    /// <summary>HTTPS status code, when an HTTP response arrived.</summary>
    public int? HttpsStatus { get; init; }

    /// <summary>Full WebSocket (wss://) handshake to the pipe endpoint succeeded.</summary>
    public bool WsOk { get; init; }

    /// <summary>
    /// The SPECIFIC .NET WebSocket failure shape when <see cref="WsOk"/> is false
    /// (<c>NonSuccessResponse</c> = got a response but not an upgrade; <c>SecureChannelError</c>
    /// = TLS; <c>Connection</c> = couldn't reach). Null when WebSocket did not expose one
    /// or HTTPS/TLS failed before WebSocket could classify it.
    /// </summary>
    public string? WsErrorType { get; init; }

    /// <summary>
    /// HTTP status the server answered the failed WebSocket upgrade with, when .NET surfaced one.
    /// </summary>
    public int? WsStatus { get; init; }

    /// <summary>The peer's TLS certificate could not be trusted (policy errors / chain).</summary>
    public bool TlsError { get; init; }

    /// <summary>A system HTTP proxy/PAC is configured.</summary>
    public bool ProxyDetected { get; init; }
}
