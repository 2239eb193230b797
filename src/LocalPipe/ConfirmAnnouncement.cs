using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Dralelor.RevitPlugin.Logging;
using Dralelor.RevitPlugin.Models;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// Where the announcement is written: the request it belongs to and the
/// correlated send for that request.
/// </summary>
internal sealed record ConfirmAnnouncementSink(
    string RequestId,
    Func<object, Task> Send);

/// <summary>
/// Puts an <c>awaiting_confirmation</c> progress frame on the channel for a
/// command whose outcome waits on a human, before the modal dialog takes the
/// API thread. The write is bounded; whether it was sent, late or failed is
/// logged, and the dialog is shown regardless.
/// </summary>
internal static class ConfirmAnnouncement
{
    /// <summary>
    /// How long the announcement's write may take before the modal is shown
    /// anyway.
    /// </summary>
    internal static readonly TimeSpan SendBound = TimeSpan.FromMilliseconds(1500);

    /// <summary>An ambient sink slot flowing with the execution context.</summary>
    internal static readonly AsyncLocal<ConfirmAnnouncementSink?> Current = new();

    /// <summary>The sink bound on the API thread for the current dispatch.</summary>
    [ThreadStatic]
    private static ConfirmAnnouncementSink? _onApiThread;

    /// <summary>The request id of the sink bound on the calling thread, if any.</summary>
    internal static string? BoundRequestId => _onApiThread?.RequestId;

    /// <summary>Binds the sink on the calling thread without a scope.</summary>
    internal static void BindOnApiThread(ConfirmAnnouncementSink? sink) => _onApiThread = sink;

    /// <summary>
    /// Binds the sink on the calling thread for one dispatch; disposing the
    /// result clears the binding.
    /// </summary>
    internal static IDisposable Bind(ConfirmAnnouncementSink? sink)
    {
        // Thread-static, so only this thread sees the sink; disposing clears the slot rather than
        // restoring an earlier sink.
        _onApiThread = sink;
        return new Unbind();
    }

    /// <summary>
    /// Announces the pending confirmation with the caller's timeout, within
    /// <see cref="SendBound"/>. Never throws; the dialog shows whatever the outcome.
    /// </summary>
    internal static void BeforeModal(TimeSpan confirmTimeout)
    {
        var sink = _onApiThread;
        Announce(sink, confirmTimeout, SendBound);
        if (sink is not null)
            PluginLogger.LogEvent("confirm_modal_shown", new[] { ("requestId", sink.RequestId) });
    }

    internal static Outcome Announce(ConfirmAnnouncementSink? sink, TimeSpan confirmTimeout, TimeSpan bound)
    {
        // With no sink bound nothing is sent or logged, and the dialog still follows.
        if (sink is null) return Outcome.NotRelayed;
        var frame = new AwaitingConfirmationProgress(sink.RequestId, "progress", "awaiting_confirmation",
            (int)confirmTimeout.TotalSeconds);
        var clock = Stopwatch.StartNew();
        // Run on the pool so a Send that blocks before returning its task is still cut off by the
        // bound instead of holding the API thread.
        var send = Task.Run(() => sink.Send(frame));
        Outcome outcome;
        try
        {
            // Wait returns false when the bound passes first; a send that faults within the bound
            // surfaces as an AggregateException.
            outcome = send.Wait(bound) ? Outcome.Sent : Outcome.Late;
        }
        catch (AggregateException ex)
        {
            // The relay failed. The announcement is not the human's
            // confirmation, so the modal is still shown; the failure is
            // traced so a later timeout is not mistaken for a decline.
            Trace.TraceWarning(
                $"[ConfirmAnnouncement] awaiting_confirmation for {sink.RequestId} was not sent: {ex.GetBaseException().Message}. The modal is shown regardless.");
            outcome = Outcome.Failed;
        }
        // completed is true only for Sent; a late send may still finish, which the continuation
        // below records.
        PluginLogger.LogEvent("relay_progress", new[] {
            ("state", "awaiting_confirmation"),
            ("requestId", sink.RequestId),
            ("completed", outcome == Outcome.Sent ? "true" : "false"),
            ("outcome", outcome.ToString().ToLowerInvariant()),
            ("send_ms", clock.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture)) });
        if (outcome == Outcome.Late)
        {
            // The send keeps running after a Late outcome; this logs how it ends, on the default
            // scheduler so it does not inherit the caller's scheduler.
            send.ContinueWith(t => PluginLogger.LogEvent("relay_progress_late", new[] {
                    ("requestId", sink.RequestId),
                    ("outcome", t.IsFaulted ? "failed" : "sent"),
                    ("send_ms", clock.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture)) }),
                TaskScheduler.Default);
        }
        return outcome;
    }

    internal enum Outcome
    {
        NotRelayed,
        Sent,
        Late,
        Failed,
    }

    private sealed class Unbind : IDisposable
    {
        public void Dispose() => _onApiThread = null;
    }
}
