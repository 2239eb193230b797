/*
 * Records recent heartbeat outcomes with Stopwatch timestamps in a lock-guarded queue capped at 64
 * entries, then reports, for a timestamp window, each sent heartbeat's rounded millisecond offset
 * from the window start and the number of failures.
 */
namespace Dralelor.RevitPlugin.Support;

internal static class HeartbeatLog
{
    internal const int Capacity = 64;

    private static readonly object Gate = new();
    private static readonly Queue<(long Timestamp, bool Sent)> Ring = [];

    public static void Sent() => Add(System.Diagnostics.Stopwatch.GetTimestamp(), true);

    public static void Failed() => Add(System.Diagnostics.Stopwatch.GetTimestamp(), false);

    internal static void Add(long timestamp, bool sent)
    {
        lock (Gate)
        {
            Ring.Enqueue((timestamp, sent));
            // Drops entries oldest first, so adding a 65th entry discards the earliest one.
            while (Ring.Count > Capacity)
                Ring.Dequeue();
        }
    }

    public static (IReadOnlyList<long> SentOffsetsMs, int Missed) Window(long fromTimestamp, long toTimestamp)
    {
        lock (Gate)
        {
            // Both window ends are inclusive.
            var inWindow = Ring.Where(e => e.Timestamp >= fromTimestamp && e.Timestamp <= toTimestamp).ToList();
            return (inWindow.Where(e => e.Sent)
                .Select(e => (long)Math.Round(BatchTiming.MsBetween(fromTimestamp, e.Timestamp)))
                .ToList(), inWindow.Count(e => !e.Sent));
        }
    }

    internal static void ResetForTests()
    {
        // The queue is static, so entries outlive a single test until this clears them.
        lock (Gate)
            Ring.Clear();
    }
}
