using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;

namespace Dralelor.RevitPlugin.Net;

/// <summary>
/// Shared HTTP handler whose connections are opened with Happy Eyeballs. Every client
/// created here shares its connection pool.
/// </summary>
internal static class PluginHttp
{
    /// <summary>
    /// One handler per process, so every client from CreateClient shares its connection pool.
    /// </summary>
    private static readonly SocketsHttpHandler SharedHandler = CreateHandler();

    /// <summary>
    /// Each call builds a separate handler with its own pool. Only SharedHandler is shared.
    /// </summary>
    internal static SocketsHttpHandler CreateHandler()
    {
        var handler = new SocketsHttpHandler
        {
            ConnectCallback = static async (context, ct) =>
            {
                var socket = await HappyEyeballs.ConnectAsync(
                    context.DnsEndPoint.Host,
                    context.DnsEndPoint.Port,
                    ct).ConfigureAwait(false);
                // ownsSocket: true ties the socket's lifetime to the stream that the handler
                // disposes.
                return new NetworkStream(socket, ownsSocket: true);
            },
        };
        try
        {
            handler.Proxy = HttpClient.DefaultProxy;
            handler.UseProxy = true;
        }
        catch
        {
            // If the default proxy cannot be read, the handler keeps its own default.
        }

        return handler;
    }

    /// <summary>
    /// Creates a client over the shared handler. Disposing the client leaves the handler
    /// open; an optional timeout overrides the client's default.
    /// </summary>
    internal static HttpClient CreateClient(TimeSpan? timeout = null)
    {
        var http = new HttpClient(SharedHandler, disposeHandler: false);
        // A null timeout keeps HttpClient's own default.
        if (timeout is { } value) http.Timeout = value;
        return http;
    }
}
