using System.Diagnostics;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// Per-connection memory of recent "Autonomous require request" button clicks.
///
/// <para><b>The bug.</b> The picker's button previously flipped session-level regime ON and
/// marked every period/row/selection item autonomous, while ACTUALLY saving an autonomous grant
/// only happened if a non-dry-run autonomy preview had already run this session (tree-scope
/// items). Session-kind items therefore stayed <c>Preview</c>-status under the autonomous banner,
/// so the UI SAID autonomous while NOTHING was eligible.</para>
///
/// <para><b>The remedy: request evidence, not regime truth.</b> The button now ALSO records the
/// connection id of every alive client the inventory box displayed at click time. When that
/// client's very next active-doc preview starts, a model-side pending request for that
/// connection counts like a held grant for auto-save. The pending records are consumed
/// (<see cref="TakePending"/>) so one click yields at most one auto-save per client.</para>
///
/// <para><b>Why per connection, not a global flag.</b> Request evidence is CLIENT-scoped exactly
/// like the grant it produces ("autonomous mode is a per-client status — no cross-agent
/// inheritance"). A global flag would let a request evidenced by one terminal broaden another.</para>
///
/// <para><b>Entries are single-use and expire.</b> Recording an already-pending, unexpired
/// connection is a no-op. Entries expire after <see cref="Ttl"/> (an un-previewed pending must not
/// linger and fire on much later, unrelated traffic); a consume clears every entry, and only those
/// whose connection is still live are returned. A closed connection's entry is dropped by
/// <see cref="OnConnectionClosed"/>.</para>
///
/// <para>LocalPipe host, xUnit-testable; Revit-handler consumers go through
/// <c>SystemWatcher.ConsumeAutonomousRequestCapture</c> (mirrors <c>AutonomyGrants</c>).</para>
/// </summary>
internal static class AutonomousRequests
{
    // The pending set is a small snapshot map under one lock.

    /// <summary>TTL for a recorded request entry — recently clicked requests often get previews, but a
    /// request that never does must not auto-save on much later, unrelated traffic. An agent's typical
    /// click-then-preview gap is seconds, not minutes; a click whose client never previews ages out quietly.</summary>
    internal static readonly TimeSpan Ttl = TimeSpan.FromMinutes(2);

    /// <summary>The Autonomous picker's click-time decision: the request BECOMES pending ONLY
    /// if nothing is already in place — an already-<b>held</b> grant no-ops rather than overwriting a
    /// live/Assisted credential; an alive, not-already-pending client records the request as pending;
    /// a <c>0</c> connection id (no live client to request for) or an already-pending one is a duplicate.
    /// The already-held check stays host-side — it consults <c>AutonomyGrants</c>.</summary>
    internal enum Verdict { Pending, AlreadyHeld, Duplicate }

    /// <summary>The click-time request decision, as a pure LocalPipe-host function (xUnit-drivable,
    /// symmetric with <c>ApprovalPopupModel.RequestVerdict</c>). The caller resolves
    /// <paramref name="holdsGrantAlready"/> (<c>Model.Autonomy.HasHeldGrant</c>). Only
    /// <see cref="Verdict.Pending"/> means "save this connection id"; the other two save nothing.</summary>
    internal static Verdict Record(long connId, bool holdsGrantAlready, DateTime? nowUtc = null)
    {
        // A client that already holds a grant has its regime applied in the registry — re-marking it
        // would overwrite the LIVE (or Assisted) credential.
        if (holdsGrantAlready) return Verdict.AlreadyHeld;
        // Peer-exited race: no live client to request for.
        if (connId == 0) return Verdict.Duplicate;
        // The optional time lets tests pin the clock. Every expiry check in this class uses the
        // same inclusive rule: an entry exactly Ttl old still counts.
        var now = nowUtc ?? DateTime.UtcNow;
        // Double-click (two taps racing before `armedClients` refreshed): an ALREADY-pending, unexpired
        // entry for this connection is a no-op — leave its ORIGINAL TTL, and don't inflate the banner.
        lock (Lock)
        {
            // Only an unexpired entry blocks a new request. An expired one falls through and is
            // overwritten with a fresh timestamp, restarting its two minutes.
            if (PendingByConn.TryGetValue(connId, out var pendingAt) && now - pendingAt <= Ttl)
                return Verdict.Duplicate;
            PendingByConn[connId] = now;
        }

        // The trace is written outside the lock, so logging never holds up other callers.
        Trace.TraceInformation($"[Dralelor.Autonomy] autonomous requested by conn #{connId}");
        return Verdict.Pending;
    }

    /// <summary>Consume pending requests that still match a live connection and haven't expired —
    /// returns the matching connections and clears every entry (single-use). Ordered oldest request
    /// first so the registry's [First]/[Last] selection stays deterministic (mirrors
    /// <see cref="AutonomyGrants.PeekGrants"/>).</summary>
    internal static IReadOnlyList<PipeConnectionInfo> TakePending(
        IReadOnlyList<PipeConnectionInfo> live, DateTime? nowUtc = null)
    {
        var now = nowUtc ?? DateTime.UtcNow;
        // Indexer assignment means a repeated ConnId in live does not throw; the last occurrence
        // wins.
        var liveById = new Dictionary<long, PipeConnectionInfo>();
        foreach (var connection in live) liveById[connection.ConnId] = connection;

        var matched = new List<(DateTime At, PipeConnectionInfo Connection)>();
        lock (Lock)
        {
            // Entries are only read here. Clearing happens after the loop, so the map is never
            // modified while it is being enumerated.
            foreach (var (connId, at) in PendingByConn)
            {
                if (now - at <= Ttl && liveById.TryGetValue(connId, out var connection))
                    matched.Add((at, connection));
            }
            // Expired entries and entries for connections no longer live are discarded too. After
            // one consume the map is always empty, whatever matched.
            PendingByConn.Clear();
        }

        // Oldest request first. A click recorded at 10:00:05 is returned before one at 10:00:40.
        matched.Sort((a, b) => a.At.CompareTo(b.At));
        var result = new List<PipeConnectionInfo>(matched.Count);
        foreach (var (_, connection) in matched) result.Add(connection);
        return result;
    }

    /// <summary>Non-consuming view: the connection ids with a pending, unexpired request that are still
    /// in the live set.</summary>
    internal static HashSet<long> PeekPending(
        IReadOnlyList<PipeConnectionInfo> live, DateTime? nowUtc = null)
    {
        var now = nowUtc ?? DateTime.UtcNow;
        var liveIds = new HashSet<long>();
        foreach (var connection in live) liveIds.Add(connection.ConnId);

        var pending = new HashSet<long>();
        lock (Lock)
        {
            foreach (var (connId, at) in PendingByConn)
            {
                // This uses the same expiry and liveness test as TakePending but leaves the map
                // untouched, so a later consume still sees these entries.
                if (now - at <= Ttl && liveIds.Contains(connId)) pending.Add(connId);
            }
        }
        return pending;
    }

    /// <summary>True when at least one request is pending and unexpired — lets the operator banner
    /// show the requested state even when the grants themselves weren't marked autonomous by active
    /// patterns.</summary>
    internal static bool Any(DateTime? nowUtc = null)
    {
        var now = nowUtc ?? DateTime.UtcNow;
        lock (Lock)
        {
            // Liveness is not checked here. Any unexpired entry counts, even one whose connection
            // is absent from a caller's live list.
            foreach (var at in PendingByConn.Values)
                if (now - at <= Ttl) return true;
            return false;
        }
    }

    /// <summary>Connection-close hook (mirrors <c>AutonomyGrants.OnConnectionClosed</c>): a vanished
    /// client's pending request dies quietly.</summary>
    internal static void OnConnectionClosed(long connId)
    {
        // Removing an id that was never recorded, or was already consumed, is a no-op.
        lock (Lock) PendingByConn.Remove(connId);
    }

    /// <summary>Test-only: clear recorded pendings so xUnit cases sharing the static start isolated.</summary>
    internal static void ResetForTests()
    {
        lock (Lock) PendingByConn.Clear();
    }

    /// <summary>
    /// Dictionary is not thread-safe, so every read and write of PendingByConn goes through this
    /// one lock.
    /// </summary>
    private static readonly object Lock = new();
    private static readonly Dictionary<long, DateTime> PendingByConn = new();
}
