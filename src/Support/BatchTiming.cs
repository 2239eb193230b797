namespace Dralelor.RevitPlugin.Support;

/// <summary>
/// Server-side phase split of one <c>apply_operations</c>, logged as one line per request.
/// </summary>
/// <remarks>
/// Phases are added by key and summed when repeated; per-operation times are kept as their
/// own nearest-rank distribution.
/// </remarks>
internal sealed class BatchTiming
{
    public const string EventName = "batch_timing";

    private readonly DateTime _recvUtc;
    private readonly long _recvTimestamp;
    private readonly int _inboundBytes;
    private readonly long _messageGateWaitMs;
    private readonly List<(string Key, long Ms)> _phases = new();
    private readonly List<double> _memberMs = new();

    public BatchTiming(DateTime recvUtc, long recvTimestamp, int inboundBytes, long messageGateWaitMs)
    {
        _recvUtc = recvUtc;
        _recvTimestamp = recvTimestamp;
        _inboundBytes = inboundBytes;
        _messageGateWaitMs = messageGateWaitMs;
    }

    public long RecvTimestamp => _recvTimestamp;

    public static long Now() => System.Diagnostics.Stopwatch.GetTimestamp();

    /// <summary>The frame's size in UTF-8 bytes.</summary>
    public static int FrameBytes(string json) => System.Text.Encoding.UTF8.GetByteCount(json);

    /// <summary>
    /// Stopwatch ticks, not DateTime ticks. For example, a difference of 5,000 ticks at a Frequency
    /// of 10,000,000 is 0.5 ms. The result is negative when toTimestamp is earlier than
    /// fromTimestamp.
    /// </summary>
    public static double MsBetween(long fromTimestamp, long toTimestamp) =>
        (toTimestamp - fromTimestamp) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;

    /// <summary>Adds a measured phase; repeated keys sum.</summary>
    public void Phase(string key, long fromTimestamp, long toTimestamp) =>
        PhaseMs(key, (long)Math.Round(MsBetween(fromTimestamp, toTimestamp)));

    /// <summary>
    /// Keys are compared by ordinal equality, and each key keeps the position where it was first
    /// added. Phase a=5, b=3, a=2 gives a=7 then b=3.
    /// </summary>
    public void PhaseMs(string key, long ms)
    {
        var index = _phases.FindIndex(p => p.Key == key);
        if (index < 0) _phases.Add((key, ms));
        else _phases[index] = (key, _phases[index].Ms + ms);
    }

    /// <summary>One operation's measured time.</summary>
    public void Member(long fromTimestamp, long toTimestamp) =>
        _memberMs.Add(MsBetween(fromTimestamp, toTimestamp));

    /// <summary>
    /// The structured-log fields, in wire order: <c>request_id</c> and <c>elements</c> first,
    /// the sizes and timestamps, the phase milliseconds, then the per-member distribution as
    /// count/min/p50/p95/max/sum plus the p50 of the first and last tenth of the members,
    /// followed by the family-load, resolve-memo, commit, reply and ping figures.
    /// </summary>
    public IReadOnlyList<(string Key, string Value)> Fields(
        string requestId,
        int elementCount,
        FamilyLoadClock.Reading families,
        (long Resolved, long DocumentCollected) resolveMemo,
        CommitClock.Reading commits,
        int replyBytes,
        DateTime replySentUtc,
        long replySentTimestamp,
        IReadOnlyList<long> pingOffsetsMs,
        int pingFailures)
    {
        // total_ms comes from Stopwatch timestamps rather than the two UTC times, so a change to
        // the wall clock does not affect it.
        var fields = new List<(string, string)>
        {
            ("request_id", requestId),
            ("elements", Int(elementCount)),
            ("inbound_bytes", Int(_inboundBytes)),
            ("recv_ms_utc", Int(UnixMs(_recvUtc))),
            ("reply_sent_ms_utc", Int(UnixMs(replySentUtc))),
            ("total_ms", Int((long)Math.Round(MsBetween(_recvTimestamp, replySentTimestamp)))),
            // The message gate wait, measured apart from the other phases.
            ("message_gate_ms", Int(_messageGateWaitMs)),
        };

        // Phases follow message_gate_ms in the order their keys were first added.
        foreach (var (key, ms) in _phases)
        {
            fields.Add((key, Int(ms)));
        }

        // With no members every figure is zero, printed as 0 and 0.0.
        var member = MemberStats.Of(_memberMs);
        fields.Add(("member_count", Int(member.Count)));
        fields.Add(("member_min_ms", Ms(member.Min)));
        fields.Add(("member_p50_ms", Ms(member.P50)));
        fields.Add(("member_p95_ms", Ms(member.P95)));
        fields.Add(("member_max_ms", Ms(member.Max)));
        fields.Add(("member_sum_ms", Ms(member.Sum)));
        fields.Add(("member_p50_first10_ms", Ms(member.P50First10)));
        fields.Add(("member_p50_last10_ms", Ms(member.P50Last10)));

        // Family autoload: calls and loads counted separately, plus elapsed milliseconds.
        fields.Add(("family_calls", Int(families.Calls)));
        fields.Add(("family_loads", Int(families.Loads)));
        fields.Add(("family_ms", Int(families.Ms)));

        fields.Add(("resolve_memo_hits", Int(resolveMemo.Resolved)));
        fields.Add(("resolve_memo_misses", Int(resolveMemo.DocumentCollected)));

        // Transaction commits: calls, rolled-back count and elapsed milliseconds.
        fields.Add(("commit_calls", Int(commits.Calls)));
        fields.Add(("commit_rolled_back", Int(commits.RolledBack)));
        fields.Add(("commit_ms", Int(commits.Ms)));

        fields.Add(("reply_bytes", Int(replyBytes)));
        // Ping offsets joined with ';', or "-" when there are none.
        fields.Add(("ping_offsets_ms", pingOffsetsMs.Count == 0
            ? "-"
            : string.Join(";", pingOffsetsMs.Select(Int))));
        fields.Add(("ping_failures", Int(pingFailures)));
        return fields;
    }

    /// <summary>
    /// The offset is fixed at zero, so the DateTimeOffset constructor throws for a DateTime whose
    /// Kind is Local unless the local offset is zero. Pass UTC or Unspecified values.
    /// </summary>
    private static long UnixMs(DateTime utc) =>
        new DateTimeOffset(utc, TimeSpan.Zero).ToUnixTimeMilliseconds();

    /// <summary>
    /// Invariant culture keeps the output the same whatever the machine's locale is.
    /// </summary>
    private static string Int(long value) =>
        value.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// One decimal place, with '.' as the separator whatever the locale; 12.34 becomes "12.3".
    /// </summary>
    private static string Ms(double value) =>
        value.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>
/// Nearest-rank distribution of per-operation times.
/// </summary>
internal readonly record struct MemberStats(
    int Count,
    double Min,
    double P50,
    double P95,
    double Max,
    double Sum,
    double P50First10,
    double P50Last10)
{
    public static MemberStats Of(IReadOnlyList<double> memberMs)
    {
        // Returning early keeps sorted[0] and sorted[^1] from indexing an empty list.
        if (memberMs.Count == 0) return default;

        // This is a sorted copy, and memberMs keeps batch order for the first and last tenth. With
        // 25 members the tenth is 3; below 10 members it is 1, so those two figures are just the
        // first and last member.
        var sorted = memberMs.OrderBy(v => v).ToList();
        // The first and last tenth of the members in batch order, at least one member each.
        var decile = Math.Max(1, (int)Math.Ceiling(memberMs.Count / 10.0));
        return new MemberStats(
            memberMs.Count,
            sorted[0],
            NearestRank(sorted, 50),
            NearestRank(sorted, 95),
            sorted[^1],
            memberMs.Sum(),
            NearestRank(memberMs.Take(decile).OrderBy(v => v).ToList(), 50),
            NearestRank(memberMs.Skip(memberMs.Count - decile).OrderBy(v => v).ToList(), 50));
    }

    internal static double NearestRank(IReadOnlyList<double> sorted, int percent)
    {
        // With 5 values, p50 is rank ceil(2.5)=3, which is sorted[2]; with 4 values it is rank 2,
        // which is sorted[1]. The clamp turns rank 0 (percent 0) into the first value.
        var rank = (int)Math.Ceiling(percent / 100.0 * sorted.Count);
        return sorted[Math.Clamp(rank, 1, sorted.Count) - 1];
    }
}

/// <summary>
/// Process-cumulative family autoload metrics: calls, loads and elapsed milliseconds.
/// A batch's own share is the difference between two readings.
/// </summary>
internal static class FamilyLoadClock
{
    private static long _calls;
    private static long _loads;
    /// <summary>
    /// Elapsed time is kept in Stopwatch ticks and only converted to milliseconds in Read.
    /// </summary>
    private static long _ticks;

    public static void Record(long fromTimestamp, long toTimestamp, bool loaded)
    {
        Interlocked.Increment(ref _calls);
        if (loaded) Interlocked.Increment(ref _loads);
        // Interlocked keeps the totals whole when Record runs on several threads at once.
        Interlocked.Add(ref _ticks, toTimestamp - fromTimestamp);
    }

    public static Reading Read() => new(
        Interlocked.Read(ref _calls),
        Interlocked.Read(ref _loads),
        (long)Math.Round(Interlocked.Read(ref _ticks) * 1000.0 / System.Diagnostics.Stopwatch.Frequency));

    /// <summary>
    /// Ms is rounded in each reading, so a Since difference can be off by up to 1 ms from the ticks
    /// it covers.
    /// </summary>
    public readonly record struct Reading(long Calls, long Loads, long Ms)
    {
        /// <summary>This cumulative reading minus an earlier one — the batch's own autoload work.</summary>
        public Reading Since(Reading before) => new(
            Calls - before.Calls,
            Loads - before.Loads,
            Ms - before.Ms);
    }
}

/// <summary>
/// Process-cumulative transaction-commit metrics: calls, rolled-back commits and elapsed
/// milliseconds, in the same cumulative shape as <see cref="FamilyLoadClock"/>.
/// </summary>
internal static class CommitClock
{
    private static long _calls;
    private static long _rolledBack;
    private static long _ticks;

    public static void Record(long fromTimestamp, long toTimestamp, bool committed)
    {
        // Calls counts every commit, whether it went through or not.
        Interlocked.Increment(ref _calls);
        // A commit that did not go through is counted as rolled back.
        if (!committed) Interlocked.Increment(ref _rolledBack);
        Interlocked.Add(ref _ticks, toTimestamp - fromTimestamp);
    }

    public static Reading Read() => new(
        Interlocked.Read(ref _calls),
        Interlocked.Read(ref _rolledBack),
        (long)Math.Round(Interlocked.Read(ref _ticks) * 1000.0 / System.Diagnostics.Stopwatch.Frequency));

    public readonly record struct Reading(long Calls, long RolledBack, long Ms)
    {
        public Reading Since(Reading before) => new(
            Calls - before.Calls,
            RolledBack - before.RolledBack,
            Ms - before.Ms);
    }
}
