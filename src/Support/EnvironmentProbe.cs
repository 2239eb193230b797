using System.Net.Http;
using System.Net.Sockets;

namespace Dralelor.RevitPlugin.Support
{
    // Classified connect failure and workshare facts.
    public enum ConnectFailureClass
    {
        /// <summary>
        /// Ok is the first member, so default(ConnectFailureClass) reads as success, not Unknown.
        /// </summary>
        Ok,
        DnsFailure,
        NetworkUnreachable,
        WebSocketBlocked,
        ProxyBlocking,
        TlsInterception,
        ServerRejected,
        Unknown,
    }

    public enum WorkshareKind { None, Central, LocalCopy }
}
