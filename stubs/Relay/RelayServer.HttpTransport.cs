// Stands in for the relay/app server and the account endpoint so that the add-in can be run and tested without them.
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;

namespace Dralelor.Relay;

public sealed partial class RelayServer
{
    /// <summary>The longest hold a poll is given.</summary>
    private const int MaxHoldMs = 25000;

    /// <summary>POST /api/plugin-transport/session: the bearer is the auth; 200 auth_ok plus connectionId and maxHoldMs, else 401 JSON.</summary>
    private async Task OpenHttpSessionAsync(HttpContext context)
    {
        var token = Bearer(context);
        var reply = AuthReply(token);
        RecordAuthentication("http", token, reply);
        if (Str(reply["type"]) == "auth_error")
        {
            await WriteJsonAsync(context, 401, new JsonObject { ["error"] = reply["error"]!.DeepClone() }).ConfigureAwait(false);
            return;
        }

        var session = new HttpSession(NextSessionId("c"), token);
        Admit(session);
        reply["connectionId"] = session.Id;
        reply["maxHoldMs"] = MaxHoldMs;
        await WriteJsonAsync(context, 200, reply).ConfigureAwait(false);
    }

    /// <summary>POST /api/plugin-transport/send: {connectionId, messages[], ack}; 410 once the session is gone.</summary>
    private async Task HttpSendAsync(HttpContext context)
    {
        var body = Parse(await ReadBodyAsync(context).ConfigureAwait(false));
        if (!await CheckBearerAsync(context).ConfigureAwait(false))
        {
            return;
        }

        if (FindHttpSession(Str(body?["connectionId"])) is not { } session)
        {
            await WriteJsonAsync(context, 410, new JsonObject { ["error"] = "session_gone" }).ConfigureAwait(false);
            return;
        }

        session.Ack(body!["ack"] is JsonValue ack && ack.TryGetValue<long>(out var seq) ? seq : 0);
        if (body["messages"] is JsonArray messages)
        {
            foreach (var message in messages)
            {
                if (Str(message) is { } text)
                {
                    await OnPluginFrameAsync(session, text).ConfigureAwait(false);
                }
            }
        }

        await WriteJsonAsync(context, 200, new JsonObject()).ConfigureAwait(false);
    }

    /// <summary>GET /api/plugin-transport/poll?connectionId&amp;ack&amp;hold: the frames after ack, waiting up to hold ms for one; 410 once the session is gone.</summary>
    private async Task HttpPollAsync(HttpContext context)
    {
        if (!await CheckBearerAsync(context).ConfigureAwait(false))
        {
            return;
        }

        var query = context.Request.Query;
        if (FindHttpSession(query["connectionId"]) is not { } session)
        {
            await WriteJsonAsync(context, 410, new JsonObject { ["error"] = "session_gone" }).ConfigureAwait(false);
            return;
        }

        var ack = long.TryParse(query["ack"], out var a) ? a : 0;
        var hold = int.TryParse(query["hold"], out var h) ? Math.Clamp(h, 0, MaxHoldMs) : 0;
        List<(long Seq, string Payload)>? frames;
        try
        {
            frames = await session.TakeAsync(ack, hold, context.RequestAborted).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        if (frames == null)
        {
            await WriteJsonAsync(context, 410, new JsonObject { ["error"] = "session_gone" }).ConfigureAwait(false);
            return;
        }

        var array = new JsonArray();
        foreach (var (seq, payload) in frames)
        {
            array.Add(new JsonObject { ["seq"] = seq, ["payload"] = payload });
        }

        await WriteJsonAsync(context, 200, new JsonObject { ["frames"] = array }).ConfigureAwait(false);
    }

    /// <summary>POST /api/plugin-transport/close: {connectionId}; the session ends.</summary>
    private async Task HttpCloseAsync(HttpContext context)
    {
        var body = Parse(await ReadBodyAsync(context).ConfigureAwait(false));
        if (FindHttpSession(Str(body?["connectionId"])) is { } session)
        {
            await session.EndAsync().ConfigureAwait(false);
            _sessions.TryRemove(session.Id, out _);
        }

        await WriteJsonAsync(context, 200, new JsonObject()).ConfigureAwait(false);
    }

    private HttpSession? FindHttpSession(string? connectionId) =>
        connectionId != null && _sessions.TryGetValue(connectionId, out var s) && s is HttpSession { IsOpen: true } http ? http : null;

    /// <summary>Answers 401 JSON (token_expired or invalid_token) and returns false unless the bearer is live.</summary>
    private async Task<bool> CheckBearerAsync(HttpContext context)
    {
        var check = CheckAccessToken(Bearer(context));
        if (check == TokenCheck.Ok)
        {
            return true;
        }

        await WriteJsonAsync(context, 401, new JsonObject { ["error"] = check == TokenCheck.Expired ? "token_expired" : "invalid_token" }).ConfigureAwait(false);
        return false;
    }

    private static async Task<string> ReadBodyAsync(HttpContext context)
    {
        using var reader = new StreamReader(context.Request.Body);
        return await reader.ReadToEndAsync().ConfigureAwait(false);
    }

    /// <summary>A long-poll session: frames for the add-in are numbered and kept until it acks them.</summary>
    private sealed class HttpSession : PluginSession
    {
        private readonly object _lock = new();
        private readonly List<(long Seq, string Payload)> _outbox = new();
        private TaskCompletionSource _arrived = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private long _seq;
        private bool _open = true;

        public HttpSession(string id, string? token)
            : base(id, "http", token)
        {
        }

        public override bool IsOpen
        {
            get { lock (_lock) return _open; }
        }

        public override Task SendAsync(string frame)
        {
            lock (_lock)
            {
                _outbox.Add((++_seq, frame));
                Wake();
            }

            return Task.CompletedTask;
        }

        public override Task EndAsync()
        {
            lock (_lock)
            {
                _open = false;
                Wake();
            }

            return Task.CompletedTask;
        }

        public void Ack(long ack)
        {
            lock (_lock)
            {
                _outbox.RemoveAll(f => f.Seq <= ack);
            }
        }

        /// <summary>The frames after <paramref name="ack"/>, waiting up to <paramref name="holdMs"/> for one; null once the session has ended.</summary>
        public async Task<List<(long Seq, string Payload)>?> TakeAsync(long ack, int holdMs, CancellationToken ct)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(holdMs);
            while (true)
            {
                Task arrived;
                lock (_lock)
                {
                    if (!_open)
                    {
                        return null;
                    }

                    _outbox.RemoveAll(f => f.Seq <= ack);
                    var left = deadline - DateTime.UtcNow;
                    if (_outbox.Count > 0 || left <= TimeSpan.Zero)
                    {
                        return _outbox.ToList();
                    }

                    arrived = _arrived.Task;
                }

                await Task.WhenAny(arrived, Task.Delay(deadline - DateTime.UtcNow < TimeSpan.Zero ? TimeSpan.Zero : deadline - DateTime.UtcNow, ct)).ConfigureAwait(false);
                ct.ThrowIfCancellationRequested();
            }
        }

        private void Wake()
        {
            var arrived = _arrived;
            _arrived = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            arrived.TrySetResult();
        }
    }
}
