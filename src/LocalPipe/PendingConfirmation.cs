using System.Globalization;
using Dralelor.RevitPlugin.Models;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// Whether a write's confirm modal is showing in Revit right now, and which request it belongs to.
/// Opened and closed around the modal (<see cref="WriteGate"/>); read from the pipe threads by the
/// busy guard and the mode report.
/// </summary>
internal static class PendingConfirmation
{
    /// <summary>The confirmation that is open: the write's request id, its verb, when it opened and when it times out.</summary>
    internal sealed record Snapshot(string RequestId, string Verb, DateTimeOffset Since, DateTimeOffset TimeoutAt)
    {
        /// <summary>The wire form, with ISO-8601 UTC times.</summary>
        internal PendingConfirmationWire ToWire() => new(
            RequestId,
            Verb,
            Since.UtcDateTime.ToString("o", CultureInfo.InvariantCulture),
            TimeoutAt.UtcDateTime.ToString("o", CultureInfo.InvariantCulture));
    }

    private static volatile Snapshot? _current;

    /// <summary>The dispatched action bound on this API thread for one marshalled call.</summary>
    [ThreadStatic]
    private static string? _actionOnApiThread;

    /// <summary>The open confirmation, or null.</summary>
    internal static Snapshot? Current => _current;

    /// <summary>The action of the dispatch running on this API thread, or null.</summary>
    internal static string? ActionOnApiThread => _actionOnApiThread;

    /// <summary>Binds the dispatched action on this API thread; null unbinds.</summary>
    internal static void BindOnApiThread(string? action) => _actionOnApiThread = action;

    /// <summary>Opens the pending state as the modal is shown; the verb is the action bound on this thread.</summary>
    internal static void Begin(string? requestId, DateTimeOffset since, TimeSpan timeout)
        => _current = new Snapshot(requestId ?? "", _actionOnApiThread ?? "", since, since + timeout);

    /// <summary>Closes the pending state once the modal is gone.</summary>
    internal static void End() => _current = null;

    /// <summary>
    /// While a confirmation is open, an action that would need a modal of its own (every write, and
    /// <c>confirm</c>) is refused; reads pass.
    /// </summary>
    internal static bool Refuses(Snapshot? pending, string action) =>
        pending is not null
        && (PipeActionCatalogue.MutatingActions.Contains(action) || action == "confirm");

    /// <summary>The refusal's text.</summary>
    internal static string Message(Snapshot open) =>
        $"A write confirmation is already waiting in Revit ({(open.Verb.Length > 0 ? open.Verb : "write")}, " +
        $"request '{open.RequestId}', until {open.TimeoutAt.UtcDateTime:HH:mm:ss} UTC). Nothing was read or changed; " +
        "retry once the user has answered it.";
}
