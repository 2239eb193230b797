using System.Diagnostics;

namespace Dralelor.RevitPlugin.WebSocket;

/// <summary>
/// The subscriptions that connect the client's events to the background
/// <see cref="MessageHandler"/>, lifted out so they can be exercised without an Engine or a socket.
/// </summary>
internal static class ClientWiring
{
    private static readonly object Lock = new();

    private static MessageHandler? _handler;
    private static bool _wired;

    /// <summary>
    /// Has <see cref="EnsureWired"/> wired the client? True after the first successful wire.
    /// </summary>
    internal static bool IsWired
    {
        get
        {
            lock (Lock)
            {
                return _wired;
            }
        }
    }

    /// <summary>
    /// Wire the client events to the background <see cref="MessageHandler"/>.
    /// Guarded by a lock, so a second call is a no-op: a duplicate subscription of
    /// <c>OnMessageReceived</c> would handle every frame twice.
    /// </summary>
    internal static void EnsureWired(PluginWebSocketClient client)
    {
        lock (Lock)
        {
            // The flag is read under the same lock that sets it, so two concurrent first calls
            // cannot both subscribe.
            if (_wired)
                return;

            // Every subscription below closes over this one instance, so messages, progress and
            // session end all reach the same handler.
            var handler = new MessageHandler();
            _handler = handler;

            // Wire the client's events to the background handler.
            client.OnMessageReceived += json => handler.HandleMessage(json).ContinueWith(
                t => Trace.TraceError($"[ClientWiring] HandleMessage faulted: {t.Exception?.GetBaseException().Message}"),
                TaskContinuationOptions.OnlyOnFaulted);

            // Redirect batch progress to the WebSocket client.
            handler.OnProgress += client.ReportBatchProgress;

            // Wire the client's lifecycle events to logging.
            client.OnConnected += () => Trace.TraceInformation("[ClientWiring] Connected to copilot-agent");
            // Runs after the logging subscriber above, so the log line precedes the refresh.
            client.OnConnected += () => Dralelor.RevitPlugin.LocalPipe.AutonomyEntitlement.RefreshAfterAuthOk(DateTime.UtcNow);
            // The reason is logged before the session is ended, so it is recorded even if
            // OnSessionEnded throws.
            client.OnDisconnected += reason =>
            {
                Trace.TraceInformation($"[ClientWiring] Disconnected: {reason}");

                // A session is bound to the connection that opened it; end it here.
                handler.OnSessionEnded();
            };
            client.OnError += err => Trace.TraceError($"[ClientWiring] Error: {err}");
            client.OnBatchProgress += (completed, total, action) =>
                Trace.TraceInformation($"[ClientWiring] Batch progress: {completed}/{total} - {action}");

            // This is set only after every subscription is added, so IsWired never reports true
            // for a partial wiring.
            _wired = true;
        }
    }

    /// <summary>Test-only: forget the MessageHandler so a process can exercise the one-time wiring
    /// path more than once. Production never unwires.</summary>
    internal static void ResetForTests()
    {
        lock (Lock)
        {
            // Only the flag and handler are cleared. Subscriptions already on a client stay, so
            // wiring the same client again adds a second set.
            _handler = null;
            _wired = false;
        }
    }
}
