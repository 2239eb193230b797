using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Authentication;

namespace Dralelor.RevitPlugin.Support
{
    // TLS/connect diagnosability for ws-auth-failed. The ONLY inner properties
    // that are safe to read are the typed socket/WebSocket codes (small enums);
    // never exception Messages (may embed URL/path/host detail) and never the
    // X509 certificate chain, certificate Subject names, or TLS SNI host.
    internal static class TransportErrorDetail
    {
        // Allowlisted structured detail for failure.class=transport.
        public static List<(string key, string value)> Describe(Exception ex)
        {
            // ex must be non-null. Only the type name is recorded, never the message.
            var list = new List<(string, string)> { ("exception_type", ex.GetType().Name) };
            // FindInner checks ex itself first and returns the outermost match.
            var webSocket = FindInner<WebSocketException>(ex);
            if (webSocket != null)
                list.Add(("ws_error", webSocket.WebSocketErrorCode.ToString()));
            var socket = FindInner<SocketException>(ex);
            if (socket != null)
                list.Add(("socket_error", socket.SocketErrorCode.ToString()));
            // Presence only; the exception's message and any certificate detail are never read.
            if (FindInner<AuthenticationException>(ex) != null)
                list.Add(("tls_error", "true"));
            // The chain starts below ex, whose type is already recorded. Depth 2 gives, for
            // example, "HttpRequestException>SocketException". With no inner exception the string
            // is empty and the key is omitted.
            var chain = InnerTypeChain(ex, maxDepth: 2);
            if (chain.Length > 0)
                list.Add(("inner", chain));
            return list;
        }

        // TLS/cert failures legitimately go unanswered by the server, so the
        // caller must not convert them into a telemetry wait.
        public static bool IsTlsFailure(Exception ex) =>
            FindInner<AuthenticationException>(ex) != null;

        internal static T FindInner<T>(Exception ex) where T : Exception
        {
            // This follows InnerException only, so an AggregateException contributes just its
            // first inner exception.
            for (Exception e = ex; e != null; e = e.InnerException)
                if (e is T typed) return typed;
            return null;
        }

        internal static string InnerTypeChain(Exception ex, int maxDepth)
        {
            var names = new List<string>();
            var inner = ex.InnerException;
            while (inner != null && names.Count < maxDepth)
            {
                names.Add(inner.GetType().Name);
                inner = inner.InnerException;
            }
            return string.Join(">", names);
        }
    }
}
