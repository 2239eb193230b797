// Stands in for the relay/app server and the account endpoint so that the add-in can be run and tested without them.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Dralelor.Relay;

/// <summary>
/// The relay on 127.0.0.1 at a port chosen at start: the WebSocket session and the HTTP long-poll
/// quartet, /api/health, /relay/artifacts and /v1/me
/// (shared/hosts.md). Frames given to <see cref="SendToPluginAsync(string)"/> go to the connected
/// add-in; every frame the add-in sends is kept (<see cref="WaitForFrameAsync"/> finds it).
/// </summary>
public sealed partial class RelayServer : IAsyncDisposable
{
    /// <summary>How long <see cref="WaitForFrameAsync"/> and <see cref="RequestAsync"/> wait by default.</summary>
    public static readonly TimeSpan DefaultWait = TimeSpan.FromSeconds(30);

    /// <summary>How long the relay waits for the auth frame before closing with 4001.</summary>
    private static readonly TimeSpan AuthTimeout = TimeSpan.FromSeconds(25);

    private readonly int _port;
    private readonly object _lock = new();
    private readonly List<string> _received = new();
    private readonly List<Authentication> _authentications = new();
    private readonly List<(Func<JsonObject, bool> Match, TaskCompletionSource<JsonObject> Done)> _waiters = new();
    private readonly ConcurrentDictionary<string, PluginSession> _sessions = new();
    private readonly CancellationTokenSource _stopping = new();
    private WebApplication? _app;
    private volatile PluginSession? _session;
    private int _sessionCount;

    /// <summary>A relay on 127.0.0.1 at <paramref name="port"/>; 0 lets the system choose.</summary>
    public RelayServer(int port = 0)
    {
        _port = port;
    }

    /// <summary>One auth the add-in made: the transport ("ws" or "http"), the token it presented and the relay's answer.</summary>
    public sealed record Authentication(string Transport, string? Token, string Reply);

    /// <summary>http://127.0.0.1:&lt;port&gt;, set by <see cref="StartAsync"/>.</summary>
    public string BaseUrl { get; private set; } = "";

    /// <summary>The add-in's ServerUrl setting for this relay: ws://127.0.0.1:&lt;port&gt;/ws/revit.</summary>
    public string ServerUrl => "ws" + BaseUrl.Substring("http".Length) + "/ws/revit";

    /// <summary>The user id that auth_ok carries and that issued tokens name.</summary>
    public string UserId { get; set; } = "u1";

    public string OrganizationId { get; set; } = "o1";

    public string Email { get; set; } = "person@example.com";

    /// <summary>More auth_ok fields (latestVersion, updateUrl, updateSeverity, melnetroEnabled, …), added to every auth_ok.</summary>
    public JsonObject AuthOkFields { get; } = new();

    /// <summary>Project names by id, for project_ack and projects_response.</summary>
    public ConcurrentDictionary<string, string> Projects { get; } = new();

    /// <summary>Raised with each frame the add-in sends, auth included.</summary>
    public event Action<string>? FrameReceived;

    /// <summary>Every auth the add-in made, accepted or refused.</summary>
    public IReadOnlyList<Authentication> Authentications
    {
        get { lock (_lock) return _authentications.ToList(); }
    }

    /// <summary>The transport of the authenticated add-in ("ws" or "http"); null when none is connected.</summary>
    public string? ConnectedTransport => _session is { IsOpen: true } s ? s.Transport : null;

    /// <summary>Starts listening and returns the base URL (http://127.0.0.1:&lt;port&gt;).</summary>
    public async Task<string> StartAsync()
    {
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = Array.Empty<string>() });
        builder.Logging.ClearProviders();
        // The host neither takes Ctrl+C nor waits long for held polls at stop.
        builder.Services.AddSingleton<IHostLifetime, NoHostLifetime>();
        builder.Services.Configure<HostOptions>(o => o.ShutdownTimeout = TimeSpan.FromSeconds(5));
        builder.WebHost.ConfigureKestrel(o => o.Listen(IPAddress.Loopback, _port));
        _app = builder.Build();
        _app.UseWebSockets();
        _app.Run(HandleAsync);
        await _app.StartAsync().ConfigureAwait(false);

        var address = _app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        BaseUrl = "http://127.0.0.1:" + new Uri(address).Port;
        Trace.TraceInformation($"[Relay] Listening on {BaseUrl}");
        return BaseUrl;
    }

    /// <summary>Sends one frame to the connected add-in.</summary>
    public Task SendToPluginAsync(string frame)
    {
        var session = _session;
        if (session is not { IsOpen: true })
        {
            throw new InvalidOperationException("No add-in is connected to the relay.");
        }

        return session.SendAsync(frame);
    }

    /// <summary>Sends one frame to the connected add-in.</summary>
    public Task SendToPluginAsync(JsonObject frame) => SendToPluginAsync(frame.ToJsonString());

    /// <summary>
    /// Sends a command carrying a requestId and returns the add-in's reply with that requestId
    /// (progress frames are passed over).
    /// </summary>
    public async Task<JsonObject> RequestAsync(JsonObject command, TimeSpan? timeout = null)
    {
        var requestId = Str(command["requestId"]) ?? throw new ArgumentException("The command carries no requestId.", nameof(command));
        await SendToPluginAsync(command).ConfigureAwait(false);
        return await WaitForFrameAsync(f => Str(f["requestId"]) == requestId && Str(f["type"]) != "progress", timeout).ConfigureAwait(false);
    }

    /// <summary>
    /// The first frame from the add-in, already received or still to come, that <paramref name="match"/>
    /// accepts; throws <see cref="TimeoutException"/> when none comes in time.
    /// </summary>
    public async Task<JsonObject> WaitForFrameAsync(Func<JsonObject, bool> match, TimeSpan? timeout = null)
    {
        var done = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_lock)
        {
            foreach (var text in _received)
            {
                if (Parse(text) is { } frame && match(frame))
                {
                    return frame;
                }
            }

            _waiters.Add((match, done));
        }

        var wait = timeout ?? DefaultWait;
        if (await Task.WhenAny(done.Task, Task.Delay(wait)).ConfigureAwait(false) != done.Task)
        {
            lock (_lock)
            {
                _waiters.RemoveAll(w => w.Done == done);
            }

            throw new TimeoutException($"No frame from the add-in matched within {wait.TotalSeconds} s.");
        }

        return await done.Task.ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        if (_app == null)
        {
            return;
        }

        // Sessions end first, so that held polls and open sockets do not hold up the stop.
        foreach (var session in _sessions.Values)
        {
            await session.EndAsync().ConfigureAwait(false);
        }

        _stopping.Cancel();
        await _app.StopAsync().ConfigureAwait(false);
        await _app.DisposeAsync().ConfigureAwait(false);
        _app = null;
        _stopping.Dispose();
    }

    private async Task HandleAsync(HttpContext context)
    {
        if (context.WebSockets.IsWebSocketRequest)
        {
            await ServeWebSocketAsync(context).ConfigureAwait(false);
            return;
        }

        switch (context.Request.Method, context.Request.Path.Value)
        {
            case ("GET", "/api/health"):
                await WriteJsonAsync(context, 200, new JsonObject { ["status"] = "ok" }).ConfigureAwait(false);
                return;
            case ("POST", "/api/plugin-transport/session"):
                await OpenHttpSessionAsync(context).ConfigureAwait(false);
                return;
            case ("POST", "/api/plugin-transport/send"):
                await HttpSendAsync(context).ConfigureAwait(false);
                return;
            case ("GET", "/api/plugin-transport/poll"):
                await HttpPollAsync(context).ConfigureAwait(false);
                return;
            case ("POST", "/api/plugin-transport/close"):
                await HttpCloseAsync(context).ConfigureAwait(false);
                return;
            case ("POST", "/relay/artifacts"):
                await UploadArtifactAsync(context).ConfigureAwait(false);
                return;
            case ("GET", "/v1/me"):
                await MeAsync(context).ConfigureAwait(false);
                return;
            default:
                await WriteJsonAsync(context, 404, new JsonObject { ["error"] = "not_found" }).ConfigureAwait(false);
                return;
        }
    }

    /// <summary>auth_ok for a token the relay issued and that is still live, else auth_error.</summary>
    private JsonObject AuthReply(string? token)
    {
        var check = CheckAccessToken(token);
        if (check != TokenCheck.Ok)
        {
            var code = check == TokenCheck.Expired ? "token_expired" : "invalid_token";
            return new JsonObject
            {
                ["type"] = "auth_error",
                ["error"] = code,
                ["message"] = check == TokenCheck.Expired ? "Token expired" : "Invalid token",
            };
        }

        var reply = new JsonObject
        {
            ["type"] = "auth_ok",
            ["userId"] = UserId,
            ["organizationId"] = OrganizationId,
            ["email"] = Email,
        };
        lock (_lock)
        {
            foreach (var (key, value) in AuthOkFields)
            {
                reply[key] = value?.DeepClone();
            }
        }

        return reply;
    }

    private void RecordAuthentication(string transport, string? token, JsonObject reply)
    {
        lock (_lock)
        {
            _authentications.Add(new Authentication(transport, token, reply.ToJsonString()));
        }

        Trace.TraceInformation($"[Relay] {transport} auth: {Str(reply["type"])}");
    }

    /// <summary>Answers the control frames the relay itself answers; keeps every frame.</summary>
    private async Task OnPluginFrameAsync(PluginSession session, string text)
    {
        Record(text);
        var frame = Parse(text);
        switch (Str(frame?["type"]))
        {
            case "ping":
                await session.SendAsync("{\"type\":\"pong\"}").ConfigureAwait(false);
                break;
            case "reauth":
                var token = Str(frame!["token"]);
                if (CheckAccessToken(token) == TokenCheck.Ok)
                {
                    session.Token = token;
                }
                else
                {
                    await session.SendAsync(AuthReply(token).ToJsonString()).ConfigureAwait(false);
                }

                break;
            case "set_active_project":
                var projectId = Str(frame!["projectId"]);
                var ack = new JsonObject { ["type"] = "project_ack", ["projectId"] = projectId };
                if (projectId != null && Projects.TryGetValue(projectId, out var name))
                {
                    ack["projectName"] = name;
                }

                await session.SendAsync(ack.ToJsonString()).ConfigureAwait(false);
                break;
            case "get_projects":
                var projects = new JsonArray();
                foreach (var (id, projectName) in Projects)
                {
                    projects.Add(new JsonObject { ["id"] = id, ["name"] = projectName });
                }

                await session.SendAsync(new JsonObject { ["type"] = "projects_response", ["projects"] = projects }.ToJsonString()).ConfigureAwait(false);
                break;
        }
    }

    private void Record(string text)
    {
        var done = new List<TaskCompletionSource<JsonObject>>();
        lock (_lock)
        {
            _received.Add(text);
            if (Parse(text) is { } frame)
            {
                for (var i = _waiters.Count - 1; i >= 0; i--)
                {
                    if (_waiters[i].Match(frame))
                    {
                        done.Add(_waiters[i].Done);
                        _waiters.RemoveAt(i);
                    }
                }
            }
        }

        foreach (var waiter in done)
        {
            waiter.TrySetResult(Parse(text)!);
        }

        FrameReceived?.Invoke(text);
    }

    /// <summary>Makes <paramref name="session"/> the one frames go to.</summary>
    private void Admit(PluginSession session)
    {
        _sessions[session.Id] = session;
        _session = session;
    }

    private string NextSessionId(string prefix) => prefix + "-" + Interlocked.Increment(ref _sessionCount);

    internal static JsonObject? Parse(string text)
    {
        try
        {
            return JsonNode.Parse(text) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    internal static string? Str(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    private static async Task WriteJsonAsync(HttpContext context, int status, JsonNode body)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        await context.Response.WriteAsync(body.ToJsonString()).ConfigureAwait(false);
    }

    /// <summary>The bearer of the request's Authorization header, or null.</summary>
    private static string? Bearer(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) ? header.Substring("Bearer ".Length) : null;
    }

    /// <summary>One connected add-in, over either transport.</summary>
    private abstract class PluginSession
    {
        protected PluginSession(string id, string transport, string? token)
        {
            Id = id;
            Transport = transport;
            Token = token;
        }

        public string Id { get; }

        public string Transport { get; }

        public string? Token { get; set; }

        public abstract bool IsOpen { get; }

        public abstract Task SendAsync(string frame);

        /// <summary>Ends the session from the relay's side.</summary>
        public abstract Task EndAsync();
    }

    /// <summary>A host lifetime that leaves the process's signals alone.</summary>
    private sealed class NoHostLifetime : IHostLifetime
    {
        public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
