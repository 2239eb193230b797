using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// A Revit-dependent request should not wait forever behind a busy or opening Revit session.
/// When the deadline fires and the request is still queued, it is <i>refused</i> and its body
/// never runs. A request that has already started is waited on uncut, because aborting a started
/// transaction mid-mutation would be worse than the delay.
/// </summary>
internal static class NotReadyDeadline {
    private const int Queued = 0, Started = 1, Refused = 2;

    /// <summary>Seconds a Revit request may wait for a busy Revit to become idle before it is cut.</summary>
    internal static readonly TimeSpan DefaultDeadline = TimeSpan.FromSeconds(25);

    /// <param name="enqueue">
    /// Enqueues the body along with a start check. The body calls the check before it runs. A true
    /// result marks the request Started, and the body runs. A false result means the request was
    /// already refused, and the body must not run.
    /// </param>
    /// <param name="deadline">Null = wait for the task without a deadline.</param>
    /// <param name="refusal">Builds the caller's typed refusal from the milliseconds waited.</param>
    /// <param name="delay">Test seam for the timer; defaults to <see cref="Task.Delay(TimeSpan)"/>.</param>
    internal static async Task<T> RunAsync<T>(
        Func<Func<bool>, Task<T>> enqueue, TimeSpan? deadline, Func<long, T> refusal, Func<TimeSpan, Task>? delay = null) {

        int state = Queued;
        // The body may start at once, before any timer exists.
        Task<T> task = enqueue(ShouldCut);

        if (deadline == null)
            return await task.ConfigureAwait(false);

        var waited = Stopwatch.StartNew();
        delay ??= Task.Delay;
        // WhenAny does not throw for a faulted task. The fault surfaces when task is awaited
        // below.
        Task first = await Task.WhenAny(task, delay(deadline.Value)).ConfigureAwait(false);
        if (first == task)
            return await task.ConfigureAwait(false);   // finished before the deadline

        // A refused task's fault is still observed, so no exception goes unobserved.
        void Cut() => task.ContinueWith(
            t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);

        // Only the first call can move Queued to Started and return true. Any later call, or one
        // after a refusal, returns false.
        bool ShouldCut() => Interlocked.CompareExchange(ref state, Started, Queued) == Queued;

        // Races ShouldCut on the same field, so exactly one of refusal and start wins.
        if (Interlocked.CompareExchange(ref state, Refused, Queued) == Queued) {
            Cut();
            // Waited time starts after enqueue, so a 25 s deadline reports about 25000 ms.
            return refusal(waited.ElapsedMilliseconds);
        }
        return await task.ConfigureAwait(false);       // the body won the atomic: deadline lost
    }

    /// <summary>The operator-facing message — one template, so a test pins the meaning and not the words.</summary>
    internal static string Message(long waitedMs) =>
        $"Revit is not ready: the request waited {waitedMs} ms and never started (Revit is busy or still " +
        "opening). Nothing was run; retry when Revit is idle.";
}
