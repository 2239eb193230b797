namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// Static, pure model behind <c>AutonomousPickerWindow</c>'s client table. It
/// aggregates the raw per-approaching-CLI connection view
/// (<see cref="CodexCatalog.ReadLiveConnections"/>) into one row per <b>agent session</b> — so a
/// multi-process CLI that fans out over several named-pipe connection ids (the same logical
/// session, daemon↔remote↔renderer↔reviewer) reads as ONE entry, while genuinely distinct agent
/// sessions stay separate. The table lives in LocalPipe so xUnit can drive it without a WPF/
/// Revit dependency, exactly like <see cref="CallerRouting"/> / <see cref="CodexCatalog"/>.
///
/// <para><b>Why key by agent session, not by raw connection id / pid.</b> No single process
/// identity is reliable: an npm launcher exits immediately (pid recycled), a pooled CLI
/// reports a *different* then-current pid per burst, and one session opens several pipe
/// connections (so a connection-id key splits it). The one signal that holds across all of
/// those is the agent session itself — its transcript (<c>~/.{codex,claude}/sessions/…<i>uuid</i>.jsonl</c>)
/// or its declared <c>x-axoaries-session-id</c> terminal name. So each live connection is
/// resolved (via the injected <c>sessionKeyFor</c>) to a stable per-session key and
/// connections sharing a key collapse into one row, with an <c>xN</c> process-count badge. When a
/// pid has no resolvable session (a surface that never declares one), the key falls back
/// to that pid — so a single interactive client still reads as one row; and a closed connection
/// (no pid) keys on its own connection id.</para>
///
/// <para>Related, not duplicate: this collapses CLIENTS (many connections ⇒ one per session),
/// not CONSTRUCTS. The model-side dedupe for a single CLIENT that opens overlapping
/// construct-opening requests is <c>SystemWatcher.ShouldSuppressOverlappingRequest</c>
/// — different layer of this same agents-as-second-class family.</para>
/// </summary>
internal static class AutonomousPickerModel
{
    /// <summary>One row of the picker's client table.</summary>
    /// <param name="ArmConnId">Arm target for a one-click "arm" toggle: the pipe connection id of the earliest-connected connection in this group (picked deterministically). Picker-internal, never serialized.</param>
    /// <param name="Title">Display label — the representative connection's label; the representative is the first connection in the group that declared a session, otherwise the earliest-connected one.</param>
    /// <param name="ConnectionCount">Number of named-pipe connection ids that collapsed into this row.</param>
    /// <param name="FirstConnectedAtUtc">Connection time of the row's oldest connection; the list is sorted by this date ascending.</param>
    /// <param name="Workspace">Workspace folder of the representative's declared session, if any.</param>
    /// <param name="ProcessCount">Number of distinct client pids behind this row (at least 1) — the "×N" badge.</param>
    /// <param name="DeclaredName">Declared session name (<see cref="LocalPipeClientSummary.Declared"/>.Name), when a cooperating launcher/MCP client declared one. Two rows can BOTH show the same <see cref="Title"/> here (a cross-surface name collision) — this is the distinguisher the picker surfaces alongside it.</param>
    internal sealed record ClientRow(
        long ArmConnId,
        string Title,
        int ConnectionCount,
        DateTime FirstConnectedAtUtc,
        string? Workspace = null,
        int ProcessCount = 1,
        string? DeclaredName = null,
        IReadOnlyList<uint>? Pids = null);   // the distinct OS pids behind this agent session — dev/diagnostics-ONLY, never a row's identity

    /// <summary>
    /// Fold <paramref name="live"/> into one <see cref="ClientRow"/> per agent session, oldest
    /// first. Connections sharing a <paramref name="sessionKeyFor"/> key collapse into a single
    /// row carrying an xN <see cref="ClientRow.ProcessCount"/>; a pid with no recoverable session
    /// keeps its own row (keyed on the pid); and a closed connection (no pid) is keyed on its own
    /// connection id. The row's <see cref="ClientRow.Title"/> prefers a representative that
    /// declared a session. Picker-internal; the <paramref name="sessionKeyFor"/> seam lets xUnit
    /// drive deterministic keying without real agent-session files.
    /// </summary>
    /// <param name="sessionKeyFor">Pid → stable per-agent-session key (or null/empty for "no recoverable session"). Defaults to the real <see cref="AgentSession"/> resolver; injected in tests.</param>
    internal static IReadOnlyList<ClientRow> Aggregate(
        IReadOnlyList<PipeConnectionInfo> live,
        Func<uint, string?>? sessionKeyFor = null)
    {
        // With no resolver supplied, each pid is resolved through its agent-session chain. The
        // lambda is static, so it captures nothing and one instance can be reused.
        sessionKeyFor ??= static pid => AgentSession.KeyFor(pid, AgentSession.Chain(pid));

        // Group bucket per distinct agent SESSION, in first-seen order. The key is the resolved
        // session rather than the pid: multiple connections fanning out for ONE logical surface,
        // and one session reconnecting under a fresh pid per burst, both resolve to the SAME key
        // and so collapse into one row. Null/empty (no session) falls back to the pid, so
        // distinct pipe connections under one pid never split. A CLOSED connection (pid 0 — its
        // peer already exited) offers no pid to key on, so we group those by their own connection id.
        var order = new List<string>();
        // Session keys are compared ordinally. The "pid:" and "conn:" prefixes keep a pid and a
        // connection id with the same number apart: pid 42 becomes "pid:42", and closed connection
        // 42 becomes "conn:42".
        var byKey = new Dictionary<string, List<PipeConnectionInfo>>(StringComparer.Ordinal);
        foreach (var connection in live)
        {
            string key;
            // A closed connection reports pid 0, which says nothing about who it belonged to.
            // Keying on its own id means two closed connections never merge into one row.
            if (connection.ClientPid == 0) key = "conn:" + connection.ConnId;
            else { var session = sessionKeyFor(connection.ClientPid); key = string.IsNullOrEmpty(session) ? "pid:" + connection.ClientPid : session!; }
            // Dictionary enumeration order is not guaranteed, so first-seen order is kept
            // separately in order.
            if (!byKey.TryGetValue(key, out var bucket))
            {
                bucket = new();
                byKey[key] = bucket;
                order.Add(key);
            }
            bucket.Add(connection);
        }

        // Every bucket holds at least one connection, because a bucket is created only just before
        // its first add. That makes bucket[0] below always valid.
        var rows = new List<ClientRow>(byKey.Count);
        foreach (var key in order)
        {
            var bucket = byKey[key];

            // The earliest-connected connection is the arm target (deterministic); also the row's
            // oldest connection for the timestamp column.
            var earliest = bucket[0];
            foreach (var connection in bucket)
            {
                // The strict less-than keeps the first-seen connection when timestamps tie, so the
                // arm target is stable for a given input order.
                if (connection.ConnectedAtUtc < earliest.ConnectedAtUtc) earliest = connection;
            }

            // Title/workspace/declaredName come from the first connection that declared a session,
            // otherwise from the oldest connection.
            var representative = earliest;
            // The representative is the first declaring connection in input order, not the
            // earliest-connected one. The title can therefore come from a different connection
            // than ArmConnId.
            foreach (var connection in bucket)
            {
                if (connection.Declared != null) { representative = connection; break; }
            }

            // "5×claude" must mean five DISTINCT CLIENTS — never one client reconnecting.
            // Count DISTINCT live pids behind this session; closed connections (pid 0) don't count.
            var distinctPids = new HashSet<uint>();
            // Repeated pids are counted once. For pids {7, 7, 9, 0} the count is 2.
            foreach (var connection in bucket) { if (connection.ClientPid != 0) distinctPids.Add(connection.ClientPid); }
            // A bucket made only of closed connections has no pids, but the row still shows a
            // count of 1.
            int processCount = Math.Max(1, distinctPids.Count);

            // Pids is sorted ascending, and is empty rather than null when every connection in the
            // bucket is closed.
            rows.Add(new ClientRow(
                ArmConnId: earliest.ConnId,
                Title: representative.Label,
                ConnectionCount: bucket.Count,
                FirstConnectedAtUtc: earliest.ConnectedAtUtc,
                Workspace: representative.Declared?.Workspace,
                ProcessCount: processCount,
                DeclaredName: representative.Declared?.Label,
                Pids: distinctPids.Count == 0 ? Array.Empty<uint>() : distinctPids.OrderBy(p => p).ToArray()));
        }

        // List.Sort is not stable, so rows with identical first-connection times have no
        // guaranteed relative order.
        rows.Sort((a, b) => a.FirstConnectedAtUtc.CompareTo(b.FirstConnectedAtUtc));
        return rows;
    }
}
