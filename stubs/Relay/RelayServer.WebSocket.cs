// Stands in for the relay/app server and the account endpoint so that the add-in can be run and tested without them.
using System.Net.WebSockets;
using System.Text;
using Microsoft.AspNetCore.Http;

namespace Dralelor.Relay;

public sealed partial class RelayServer
{
    /// <summary>
    /// The WebSocket session at any path (the add-in's ServerUrl plus ?aid=&amp;iid=): the auth frame
    /// first, answered with auth_ok or auth_error (4001 close when none comes in time), then frames
    /// both ways until either side closes.
    /// </summary>
    private async Task ServeWebSocketAsync(HttpContext context)
    {
        using var ws = await context.WebSockets.AcceptWebSocketAsync().ConfigureAwait(false);
        using var ended = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, _stopping.Token);
        var session = new WebSocketSession(NextSessionId("ws"), ws);
        try
        {
            string? first;
            using (var authWait = CancellationTokenSource.CreateLinkedTokenSource(ended.Token))
            {
                authWait.CancelAfter(AuthTimeout);
                try
                {
                    first = await ReceiveTextAsync(ws, authWait.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!ended.IsCancellationRequested)
                {
                    await ws.CloseOutputAsync((WebSocketCloseStatus)4001, "relay auth timeout", CancellationToken.None).ConfigureAwait(false);
                    return;
                }
            }

            if (first == null)
            {
                return;
            }

            Record(first);
            var frame = Parse(first);
            if (Str(frame?["type"]) != "auth")
            {
                await ws.CloseOutputAsync((WebSocketCloseStatus)4003, "auth failed", CancellationToken.None).ConfigureAwait(false);
                return;
            }

            var token = Str(frame!["token"]);
            var reply = AuthReply(token);
            RecordAuthentication("ws", token, reply);
            await session.SendAsync(reply.ToJsonString()).ConfigureAwait(false);
            if (Str(reply["type"]) == "auth_error")
            {
                // The add-in closes on a refusal; its close is answered below.
                while (await ReceiveTextAsync(ws, ended.Token).ConfigureAwait(false) != null)
                {
                }

                return;
            }

            session.Token = token;
            Admit(session);
            string? text;
            while ((text = await ReceiveTextAsync(ws, ended.Token).ConfigureAwait(false)) != null)
            {
                await OnPluginFrameAsync(session, text).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
        {
            // The add-in went away, or the relay is stopping.
        }
        finally
        {
            _sessions.TryRemove(session.Id, out _);
            session.Finished.TrySetResult();
        }
    }

    /// <summary>One whole text message; null once the add-in has closed (its close is answered).</summary>
    private static async Task<string?> ReceiveTextAsync(System.Net.WebSockets.WebSocket ws, CancellationToken ct)
    {
        var buffer = new byte[65536];
        using var ms = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                if (ws.State == WebSocketState.CloseReceived)
                {
                    await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).ConfigureAwait(false);
                }

                return null;
            }

            ms.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);

        return Encoding.UTF8.GetString(ms.ToArray());
    }

    private sealed class WebSocketSession : PluginSession
    {
        private readonly System.Net.WebSockets.WebSocket _ws;
        private readonly SemaphoreSlim _sendLock = new(1, 1);

        public WebSocketSession(string id, System.Net.WebSockets.WebSocket ws)
            : base(id, "ws", null)
        {
            _ws = ws;
        }

        public TaskCompletionSource Finished { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public override bool IsOpen => _ws.State == WebSocketState.Open && !Finished.Task.IsCompleted;

        public override async Task SendAsync(string frame)
        {
            await _sendLock.WaitAsync().ConfigureAwait(false);
            try
            {
                await _ws.SendAsync(Encoding.UTF8.GetBytes(frame), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false);
            }
            finally
            {
                _sendLock.Release();
            }
        }

        /// <summary>Sends a normal close and gives the add-in two seconds to answer it.</summary>
        public override async Task EndAsync()
        {
            try
            {
                if (_ws.State == WebSocketState.Open)
                {
                    await _ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "relay stopping", CancellationToken.None).ConfigureAwait(false);
                }
            }
            catch (WebSocketException)
            {
            }

            await Task.WhenAny(Finished.Task, Task.Delay(TimeSpan.FromSeconds(2))).ConfigureAwait(false);
        }
    }
}
