using System.Diagnostics;
using Dralelor.RevitPlugin.Logging;

namespace Dralelor.RevitPlugin.WebSocket;

/// <summary>
/// Runs a disconnect to completion — or bounds the wait and detaches — at a
/// synchronization point, with the outcome logged.
///
/// The host's shutdown path must return synchronously, while the disconnect is
/// async. Running it on a pool thread and waiting with a bound keeps a network
/// stall from hanging host shutdown.
/// </summary>
internal static class ShutdownDisconnect
{
    /// <summary>Upper bound on the wait for the disconnect during host
    /// shutdown.</summary>
    internal static readonly TimeSpan Bound = TimeSpan.FromSeconds(2);

    internal enum Outcome { Closed, TimedOut, Faulted }

    internal static Outcome Run(Func<Task> disconnect, TimeSpan bound)
    {
        // Started before Task.Run, so elapsedMs also counts the time spent getting onto a pool
        // thread.
        Stopwatch timer = Stopwatch.StartNew();

        // Detach the async disconnect rather than pumping it on the calling
        // thread.
        Task task = Task.Run(disconnect);
        Outcome outcome;
        // Stays null unless the disconnect faulted.
        string? detail = null;

        try
        {
            // Task.Run unwraps the async delegate, so this waits for the whole disconnect, not
            // just its first await. A fault within the bound surfaces here as AggregateException;
            // a timeout leaves the task running.
            outcome = task.Wait(bound) ? Outcome.Closed : Outcome.TimedOut;
        }
        catch (AggregateException ex)
        {
            outcome = Outcome.Faulted;
            detail = ex.GetBaseException().Message;
        }

        if (outcome == Outcome.TimedOut)
        {
            // Still running: observe it, or its eventual exception would be
            // unobserved.
            task.ContinueWith(
                static t => t.Exception,
                TaskContinuationOptions.OnlyOnFaulted);
        }

        Trace.TraceInformation(StructuredLogLine.Build("shutdown_disconnect", new[]
        {
            ("outcome", outcome switch
            {
                Outcome.Closed => "closed",
                Outcome.TimedOut => "timed_out",
                _ => "faulted",
            }),
            ("elapsedMs", timer.ElapsedMilliseconds.ToString()),
            ("boundMs", ((long)bound.TotalMilliseconds).ToString()),
        }, detail));

        return outcome;
    }
}
