namespace Dralelor.RevitPlugin.Transport;

/// <summary>The reply a cancel request earns; <see cref="CancelRegistry.Wire"/> gives its wire form.</summary>
public enum CancelOutcome
{
    /// <summary>The request was still queued, so it will not run.</summary>
    Cancelled,

    /// <summary>The request had started, so it may finish; it has been asked to stop.</summary>
    AlreadyCommitted,

    /// <summary>No request under this id is known.</summary>
    UnknownRequest,
}

/// <summary>
/// Cooperative cancellation for long-running requests, keyed by request id.
///
/// <para>Per-request state: queued, started, stop requested, cancelled, bounded at
/// <see cref="Capacity"/> the way <see cref="CommandDeduplicator"/> bounds its window. One registry is
/// shared across threads; every access takes its lock.</para>
/// </summary>
public sealed class CancelRegistry
{
    /// <summary>The request's <c>action</c> field.</summary>
    public const string Action = "agent_cancel";

    /// <summary>The reply type of a cancel request.</summary>
    public const string ReplyType = "cancel_result";

    /// <summary>Requests the registry remembers; older ids age out.</summary>
    public const int Capacity = 512;

    /// <summary>The outcome's wire string.</summary>
    public static string Wire(CancelOutcome outcome) => outcome switch
    {
        CancelOutcome.Cancelled => "cancelled",
        CancelOutcome.AlreadyCommitted => "already_committed",
        _ => "unknown_request",
    };

    private readonly object _lock = new();
    private readonly Dictionary<string, State> _states = new(StringComparer.Ordinal);
    /// <summary>
    /// Arrival order, used for eviction. Received enqueues only unknown ids, so this queue and the
    /// state map always hold the same ids.
    /// </summary>
    private readonly Queue<string> _order = new();

    /// <summary>
    /// Records an arriving request as queued. A request already known keeps its state.
    /// </summary>
    public void Received(string requestId)
    {
        if (string.IsNullOrEmpty(requestId))
            return;
        lock (_lock)
        {
            if (_states.ContainsKey(requestId))
                return;      // a re-delivered request keeps the state it already earned
            _states[requestId] = State.Queued;
            _order.Enqueue(requestId);
            // Eviction goes by arrival, not by state. When a 513th distinct id arrives, the first
            // is forgotten even if it is still running. It then reads as unknown: TryStart
            // proceeds, Cancel answers UnknownRequest, and StopRequested is false.
            while (_order.Count > Capacity)
                _states.Remove(_order.Dequeue());
        }
    }

    /// <summary>
    /// The job calls this before it starts.
    /// <para>True: go ahead. False: the request was cancelled while queued. A request the registry does not
    /// know always proceeds.</para>
    /// </summary>
    public bool TryStart(string requestId)
    {
        // Untracked and unknown requests never block. Only an explicit cancel of a queued request
        // stops one.
        if (string.IsNullOrEmpty(requestId))
            return true;
        lock (_lock)
        {
            if (!_states.TryGetValue(requestId, out var state))
                return true;
            if (state == State.Cancelled)
                return false;
            // Only Queued moves to Started. A request already started or asked to stop is told to
            // go ahead without its state changing.
            if (state == State.Queued)
                _states[requestId] = State.Started;
            return true;
        }
    }

    /// <summary>
    /// Handles a cancel request. A queued request is cancelled; a started one is asked to stop and reported
    /// as already committed. A trace is written the first time a started request is asked to stop.
    /// </summary>
    public CancelOutcome Cancel(string requestId)
    {
        if (string.IsNullOrEmpty(requestId))
            return CancelOutcome.UnknownRequest;
        // The flag is set under the lock and the trace is written after it is released, so tracing
        // never holds the lock.
        var outcome = Mark(requestId, out var newlyRequested);
        if (newlyRequested)
            TraceStopRequested(requestId);
        return outcome;
    }

    private CancelOutcome Mark(string requestId, out bool stopNewlyRequested)
    {
        stopNewlyRequested = false;
        lock (_lock)
        {
            if (!_states.TryGetValue(requestId, out var state))
                return CancelOutcome.UnknownRequest;
            switch (state)
            {
                case State.Queued:
                    _states[requestId] = State.Cancelled;
                    return CancelOutcome.Cancelled;
                case State.Cancelled:
                    return CancelOutcome.Cancelled;      // the same cancel sent again
                // Covers Started and StopRequested. Only the first move out of Started sets the
                // flag, so repeating a cancel traces once and keeps answering AlreadyCommitted.
                default:
                    stopNewlyRequested = state == State.Started;
                    _states[requestId] = State.StopRequested;
                    return CancelOutcome.AlreadyCommitted;
            }
        }
    }

    /// <summary>Whether <paramref name="requestId"/> has been asked to stop.</summary>
    public bool StopRequested(string requestId)
    {
        if (string.IsNullOrEmpty(requestId))
            return false;
        lock (_lock)
            return _states.TryGetValue(requestId, out var state) && state == State.StopRequested;
    }

    public void Reset()
    {
        lock (_lock)
        {
            _states.Clear();
            _order.Clear();
        }
    }

    public int Count
    {
        get { lock (_lock) return _states.Count; }
    }

    /// <summary>Names only: the request id and the event.</summary>
    private static void TraceStopRequested(string requestId)
        => System.Diagnostics.Trace.TraceInformation($"[CancelRegistry] request {requestId}: evt=stop_requested");

    /// <summary>
    /// Queued moves to Started or Cancelled, and Started moves to StopRequested. Cancelled and
    /// StopRequested never change except by eviction or Reset.
    /// </summary>
    private enum State
    {
        Queued,
        Started,
        StopRequested,
        Cancelled,
    }
}
