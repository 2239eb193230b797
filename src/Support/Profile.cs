using System.Globalization;

namespace Dralelor.RevitPlugin.Support;

/// <summary>
/// Opt-in per-request profile: phase spans, tick sums and counters for the flow it is bound to,
/// written as one <c>batch_profile</c> or <c>write_profile</c> line. Off unless
/// <see cref="EnableEnvVar"/> is set; with no profile bound every static call records nothing,
/// <see cref="Mark"/> is 0 and <see cref="Span"/> is the empty scope.
/// </summary>
/// <remarks>
/// Ticks are <see cref="BatchTiming.Now"/> stopwatch ticks. Bound to the executing thread, like
/// <c>BatchTx</c>: a profile is started on the request's side and bound on the API thread.
/// </remarks>
internal sealed class Profile
{
    /// <summary><c>1</c>, <c>on</c> or <c>true</c> starts a profile per request; anything else, or unset, none.</summary>
    public const string EnableEnvVar = "DRALELOR_PROFILE";

    /// <summary>Read once per process, parsed as <see cref="DebugProbes.IsEnabled"/> does.</summary>
    private static readonly Lazy<bool> EnabledOnce = new(() =>
        DebugProbes.IsEnabled(Environment.GetEnvironmentVariable(EnableEnvVar)));

    private const string FailuresKey = "failures.preprocess";
    private const string HandlerPrefix = "handler.";

    [ThreadStatic] private static Profile? _current;

    private readonly object _gate = new();
    private readonly long _startTimestamp = BatchTiming.Now();
    /// <summary>Keys keep the position where they were first added, as in BatchTiming.</summary>
    private readonly List<string> _tickKeys = new();
    private readonly Dictionary<string, (long Ticks, long Calls)> _ticks = new(StringComparer.Ordinal);
    private readonly List<string> _countKeys = new();
    private readonly Dictionary<string, long> _counts = new(StringComparer.Ordinal);
    private readonly List<double> _memberMs = new();
    private (int Index, string Action, double Ms)? _slowest;

    /// <summary>The profile bound to this thread, or null.</summary>
    internal static Profile? Current => _current;

    /// <summary>A new, unbound profile when profiling is switched on; null otherwise.</summary>
    internal static Profile? StartIfEnabled() => EnabledOnce.Value ? new Profile() : null;

    /// <summary>Binds <paramref name="profile"/> (null included) to this thread until disposed, then restores the previous one.</summary>
    internal static IDisposable Bind(Profile? profile)
    {
        var binding = new Binding(_current);
        _current = profile;
        return binding;
    }

    /// <summary>A timestamp to pass to <see cref="Since"/>; 0 when no profile is running.</summary>
    internal static long Mark() => _current is null ? 0 : BatchTiming.Now();

    /// <summary>Adds the time since <paramref name="mark"/> under <paramref name="key"/>; a zero mark records nothing.</summary>
    internal static void Since(string key, long mark)
    {
        if (mark != 0) _current?.AddTicks(key, BatchTiming.Now() - mark);
    }

    /// <summary>Adds <paramref name="n"/> to the counter <paramref name="key"/>.</summary>
    internal static void Count(string key, long n = 1) => _current?.AddCount(key, n);

    /// <summary>Times the scope under <paramref name="phase"/>; the empty scope when no profile is running.</summary>
    internal static SpanScope Span(string phase) =>
        _current is { } profile ? new SpanScope(profile, phase, BatchTiming.Now()) : default;

    /// <summary>The ticks summed under <paramref name="key"/> so far; 0 when no profile is running.</summary>
    internal static long TicksOf(string key) => _current?.Ticks(key) ?? 0;

    /// <summary>
    /// One commit at <paramref name="site"/>: its time, and the share of it that failure
    /// preprocessing took (growth of <c>failures.preprocess</c> since
    /// <paramref name="failuresTicksBefore"/>, capped at the commit) apart from the regeneration.
    /// </summary>
    internal static void Commit(string site, long start, long end, long failuresTicksBefore)
    {
        if (_current is not { } profile) return;
        long commit = Math.Max(0, end - start);
        long failures = Math.Clamp(profile.Ticks(FailuresKey) - failuresTicksBefore, 0, commit);
        profile.AddTicks(site + ".commit", commit);
        profile.AddTicks(site + ".commit_failures", failures);
        profile.AddTicks(site + ".commit_regen", commit - failures);
    }

    /// <summary>
    /// The share of one commit at <paramref name="site"/> that document event handlers took
    /// (growth of <see cref="CommitHandlerTicks"/> since <paramref name="handlerTicks"/>), and
    /// what remains once failures and handlers are taken out.
    /// </summary>
    internal static void CommitHandlers(string site, long start, long end, long failuresTicks, long handlerTicks)
    {
        if (_current is not { } profile) return;
        long commit = Math.Max(0, end - start);
        long handlers = Math.Clamp(profile.HandlerTicks() - handlerTicks, 0, commit);
        long failures = Math.Clamp(profile.Ticks(FailuresKey) - failuresTicks, 0, commit - handlers);
        profile.AddTicks(site + ".commit_handlers", handlers);
        profile.AddTicks(site + ".commit_other", commit - handlers - failures);
    }

    /// <summary>Ticks summed under every <c>handler.*</c> phase so far; 0 when no profile is running.</summary>
    internal static long CommitHandlerTicks() => _current?.HandlerTicks() ?? 0;

    /// <summary>Framing joins are read for the profile only while one is running.</summary>
    internal static bool ShouldSampleJoins() => _current is not null;

    /// <summary>Adds measured ticks under <paramref name="key"/>; repeated keys sum.</summary>
    internal void AddTicks(string key, long ticks)
    {
        lock (_gate)
        {
            if (!_ticks.TryGetValue(key, out var sum)) _tickKeys.Add(key);
            _ticks[key] = (sum.Ticks + ticks, sum.Calls + 1);
        }
    }

    /// <summary>One batch row's time; <paramref name="index"/> is its row in the whole batch.</summary>
    internal void Member(int index, string action, long from, long to)
    {
        double ms = BatchTiming.MsBetween(from, to);
        lock (_gate)
        {
            _memberMs.Add(ms);
            if (_slowest is not { } slowest || ms > slowest.Ms) _slowest = (index, action, ms);
        }
    }

    /// <summary>The <c>batch_profile</c> fields of one create_batch frame.</summary>
    internal IEnumerable<(string Key, string Value)> Fields(
        string requestId, string? applyId, int? chunkFrom, int? chunkTo, int batchTotal, int count)
    {
        var fields = new List<(string Key, string Value)>
        {
            ("request_id", requestId),
            ("apply_id", applyId ?? "-"),
            ("chunk_from", chunkFrom is { } from ? Int(from) : "-"),
            ("chunk_to", chunkTo is { } to ? Int(to) : "-"),
            ("batch_total", Int(batchTotal)),
            ("elements", Int(count)),
        };
        lock (_gate)
        {
            var member = MemberStats.Of(_memberMs);
            fields.Add(("member_count", Int(member.Count)));
            fields.Add(("member_p50_ms", Ms(member.P50)));
            fields.Add(("member_p95_ms", Ms(member.P95)));
            fields.Add(("member_max_ms", Ms(member.Max)));
            fields.Add(("member_sum_ms", Ms(member.Sum)));
            if (_slowest is { } slowest)
            {
                fields.Add(("slowest_row", Int(slowest.Index)));
                fields.Add(("slowest_action", slowest.Action));
            }
        }
        AddRecorded(fields);
        return fields;
    }

    /// <summary>The <c>write_profile</c> fields of one gated write.</summary>
    internal IEnumerable<(string Key, string Value)> WriteFields(
        string requestId, string? action, string outcome, bool autoApplied)
    {
        var fields = new List<(string Key, string Value)>
        {
            ("request_id", requestId),
            ("action", action ?? "-"),
            ("outcome", outcome),
            ("auto_applied", autoApplied ? "true" : "false"),
        };
        AddRecorded(fields);
        return fields;
    }

    /// <summary>Total time since the profile started, each phase as <c>{key}_ms</c> and <c>{key}_n</c>, then the counters.</summary>
    private void AddRecorded(List<(string Key, string Value)> fields)
    {
        lock (_gate)
        {
            fields.Add(("profile_ms", Ms(BatchTiming.MsBetween(_startTimestamp, BatchTiming.Now()))));
            foreach (var key in _tickKeys)
            {
                var (ticks, calls) = _ticks[key];
                fields.Add((key + "_ms", Ms(BatchTiming.MsBetween(0, ticks))));
                fields.Add((key + "_n", Int(calls)));
            }
            foreach (var key in _countKeys)
                fields.Add((key, Int(_counts[key])));
        }
    }

    private void AddCount(string key, long n)
    {
        lock (_gate)
        {
            if (!_counts.TryGetValue(key, out var sum)) _countKeys.Add(key);
            _counts[key] = sum + n;
        }
    }

    private long Ticks(string key)
    {
        lock (_gate) return _ticks.TryGetValue(key, out var sum) ? sum.Ticks : 0;
    }

    private long HandlerTicks()
    {
        lock (_gate)
        {
            long sum = 0;
            foreach (var (key, value) in _ticks)
                if (key.StartsWith(HandlerPrefix, StringComparison.Ordinal)) sum += value.Ticks;
            return sum;
        }
    }

    private static string Int(long value) => value.ToString(CultureInfo.InvariantCulture);

    private static string Ms(double value) => value.ToString("0.0", CultureInfo.InvariantCulture);

    /// <summary>A timed phase; <c>default</c> is the empty scope and records nothing.</summary>
    internal readonly struct SpanScope : IDisposable
    {
        private readonly Profile? _profile;
        private readonly string _phase;
        private readonly long _start;

        internal SpanScope(Profile profile, string phase, long start)
        {
            _profile = profile;
            _phase = phase;
            _start = start;
        }

        public void Dispose() => _profile?.AddTicks(_phase, BatchTiming.Now() - _start);
    }

    /// <summary>Restores the profile that was bound before <see cref="Bind"/>.</summary>
    private sealed class Binding : IDisposable
    {
        private readonly Profile? _previous;
        private bool _disposed;

        internal Binding(Profile? previous) => _previous = previous;

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _current = _previous;
        }
    }
}
