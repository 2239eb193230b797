/*
 * Decides, one write at a time, whether an automatic write may apply without review. It checks the
 * write against the effective limits and against usage counters kept in this process. TryAutoApply
 * reads AutonomousBudgets.Current unless a resolved set is passed in. It checks the per-write and
 * delete ceilings, then the rate window, then the two session budgets, and records the write only
 * when all of them pass. Reset clears the counters, and Snapshot reports limits and usage under
 * the same lock, so the numbers it returns were read together.
 */
using System;
using System.Collections.Generic;

namespace Dralelor.RevitPlugin.LocalPipe
{
    /// <summary>
    /// A refusal always names the refusing limit in Limit; approvals leave Limit null.
    /// </summary>
    public readonly record struct EnvelopeDecision(bool AutoApply, string Reason, string? Limit = null);
    /// <summary>
    /// Automatic-write limits: a per-write ceiling, a delete-specific ceiling,
    /// a session
    /// element/write budget, and a rate window (temporary but enough
    /// to not have permanent issues; then the operator can re-assess or
    /// increase). State is in-process and resets when yields are rearmed or the server restarts.
    /// </summary>
    /// <remarks>
    /// The ceilings, windows, and the session budgets are now the
    /// effective <see cref="AutonomousBudgets"/> for this session, each missing
    /// value keeping its default. Read the limits from <see cref="AutonomousBudgets.Current"/>
    /// (already in <see cref="TryAutoApply"/> / <see cref="Snapshot"/>). The
    /// working state below — the elements, writes and recent queue — is
    /// per-plugin-process.
    /// </remarks>
    internal static class AutonomousEnvelope
    {
        /// <summary>
        /// TryAutoApply and Snapshot enforce and report the numbers carried by
        /// AutonomousBudgets.Effective, not these constants.
        /// </summary>
        internal const int PerWriteCeiling = 500;
        internal const int DeletePerWriteCeiling = 25;   // delete-specific operational ceiling
        internal const int SessionElementBudget = 20000; // ~ real BIM model
        internal const int SessionWriteBudget = 2000;
        internal static readonly TimeSpan RateWindow = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Derived from RateWindow: 60 seconds gives 60000.
        /// </summary>
        internal static readonly long RateWindowMs = (long)RateWindow.TotalMilliseconds;
        internal const int RateMaxWrites = 180;   // ~20% higher than the tested 150-write canary;
        // leaves headroom over the tested flow while catching proven bad pacing

        private static readonly object Lock = new();
        /// <summary>
        /// Running totals since the last Reset, only read or written while holding Lock.
        /// </summary>
        private static long _elementsUsed;
        private static long _writesUsed;
        /// <summary>
        /// Timestamps of approved writes, oldest first, taken from nowTicks. TryAutoApply trims
        /// those that fall before the window.
        /// </summary>
        private static readonly Queue<long> _recent = new();

        /// <summary>
        /// Appended to every refusal reason, so each one also says how to lift it.
        /// </summary>
        internal const string RaiseOrSwitchOff =
            "raise it in Budget settings or switch off Autonomous";

        internal static void Reset()
        {
            // All three are cleared under one lock, so a concurrent decision sees either the old
            // session or a fresh one, never a mix.
            lock (Lock)
            {
                _elementsUsed = 0;
                _writesUsed = 0;
                _recent.Clear();
            }
        }

        /// <summary>
        /// Decide whether this validated write may apply automatically, against
        /// explicit goal limits:
        /// a per-write ceiling + session element/write budgets, and a rate window.
        /// A Destructive write is held to the delete ceiling; Mutating uses the
        /// per-write ceiling. Within-limit manual rearrangement (many elements,
        /// low count per step) is not a problem. The decision is never cached.
        /// </summary>
        internal static EnvelopeDecision TryAutoApply(
            WriteKind kind, int affectedCount, long nowTicks, int deleteCount = 0, bool engineApply = false)
            => TryAutoApply(kind, affectedCount, nowTicks, AutonomousBudgets.Current, deleteCount, engineApply);

        /// <summary>A refusal the operator can act on, naming where it comes from and what lifts it.</summary>
        private static EnvelopeDecision Refuse(string limit, string what) => new(
            false,
            $"limit reached: {what}; {RaiseOrSwitchOff}",
            limit);

        /// <summary>
        /// budgets is passed explicitly so a caller can decide against a specific resolution, yet
        /// the counters updated are still this process's shared ones.
        /// </summary>
        internal static EnvelopeDecision TryAutoApply(
            WriteKind kind, int affectedCount, long nowTicks,
            AutonomousBudgets.Effective budgets, int deleteCount = 0, bool engineApply = false)
        {
            // An engine apply is the confirmed, engine-computed result of its own
            // prior preview. Its affected count reflects the engine's real work, so
            // the limits (sized for a single agent write set) must not cap it —
            // doing so would refuse legitimately large toolbox operations that the
            // operator already previewed and confirmed. It is neither checked nor
            // counted against the session.
            if (engineApply)
                return new EnvelopeDecision(true, "engine apply (never limited)");

            // Only Destructive selects the delete ceiling; every other kind is checked against the
            // per-write ceiling.
            bool destructive = kind is WriteKind.Destructive;
            // per is the limit's catalogue name. It is used both to ask whether the limit is
            // switched on and to name it in a refusal.
            string per = destructive ? "deletePerWriteCeiling" : "perWriteCeiling";
            int ceiling = destructive ? budgets.Delete : budgets.PerWrite;
            int n = affectedCount;

            lock (Lock)
            {
                // Example: a Destructive write of 30 elements against a delete ceiling of 25 is
                // refused here. A write of 25 passes, because only strictly larger counts fail.
                if (budgets.On(per) && affectedCount > ceiling)
                    return Refuse(per, $"{affectedCount} elements > {ceiling} ({(destructive ? "delete" : "per-write")} limit)");
                // This check applies to every kind. A Mutating write that replaces 30 elements is
                // refused against a delete ceiling of 25 even when its affected count fits the
                // per-write ceiling.
                if (budgets.On("deletePerWriteCeiling") && deleteCount > budgets.Delete)
                    return Refuse("deletePerWriteCeiling", $"{deleteCount} replaced elements > {budgets.Delete} (delete limit)");

                // Entries older than windowStart are dropped before counting, even while the rate
                // limit is off. With a window of 60000 and nowTicks 100000, anything below 40000
                // leaves, and an entry at exactly 40000 stays.
                long windowStart = nowTicks - budgets.RateWindowMs;
                while (_recent.Count > 0 && _recent.Peek() < windowStart) _recent.Dequeue();
                // With RateMax 180, the 181st write inside the window is refused because 180 are
                // already queued; refused writes never enter the queue.
                if (budgets.On("rateMaxWrites") && _recent.Count >= budgets.RateMax)
                    return Refuse("rateMaxWrites", $"{budgets.RateMax} writes within {budgets.RateWindowSec}s (speed limit)");

                // The +1 counts the write being decided, so a SessionWrites of 2000 allows exactly
                // 2000 approvals.
                if (budgets.On("sessionWriteBudget") && _writesUsed + 1 > budgets.SessionWrites)
                    return Refuse("sessionWriteBudget",
                        $"{budgets.SessionWrites} writes this session (session write limit; arming Autonomous again starts a new session)");
                // Example: 19990 used plus a write of 20 gives 20010, which is over a budget of
                // 20000, so the whole write is refused rather than partly counted.
                if (budgets.On("sessionElementBudget") && _elementsUsed + n > budgets.SessionElements)
                    return Refuse("sessionElementBudget",
                        $"{budgets.SessionElements} elements this session (session element limit; arming Autonomous again starts a new session)");

                // Counters change only after every check has passed, so a refusal leaves the
                // session untouched. They also grow while their limit is switched off, so
                // switching it on later measures against real usage.
                _elementsUsed += n;
                _writesUsed++;
                _recent.Enqueue(nowTicks);
                return new EnvelopeDecision(true, "within envelope");
            }
        }

        /// <summary>
        /// The number a limit is enforced at right now, but only while it is switched
        /// on, and nothing while it is off: "Disabled must mean absent, not
        /// default-but-inert", and a number still being displayed is what makes an
        /// operator believe it is still being obeyed.
        /// </summary>
        private static object? OnOrNull(AutonomousBudgets.Effective budgets, string name, object? value) =>
            budgets.On(name) ? value : null;

        /// <summary>The effective limits and current usage, for the brokered `write.budgets` op (keeps pipe verbs in pipe files).</summary>
        internal static Dictionary<string, object?> Snapshot() => Snapshot(AutonomousBudgets.Current);

        /// <summary>
        /// The limits a *given session* resolved, as this process enforces them right
        /// now, and its usage so far. A switch the operator has turned off stands at
        /// null rather than at the number it would switch back on to: a limit that is
        /// not being applied is not one, and a client that renders "maximum write
        /// volume" from a null is rendering the truth.
        /// </summary>
        internal static Dictionary<string, object?> Snapshot(AutonomousBudgets.Effective budgets)
        {
            // Limits and usage are read under the same lock that TryAutoApply holds, so the used
            // and remaining figures match each other.
            lock (Lock)
            {
                // rateWindowSeconds is reported even while the rate limit is off. Remaining counts
                // are floored at zero, so usage above a budget that was lowered mid-session shows
                // 0 rather than a negative number.
                return new Dictionary<string, object?>
                {
                    ["perWriteCeiling"] = OnOrNull(budgets, "perWriteCeiling", budgets.PerWrite),
                    ["deletePerWriteCeiling"] = OnOrNull(budgets, "deletePerWriteCeiling", budgets.Delete),
                    ["sessionElementBudget"] = OnOrNull(budgets, "sessionElementBudget", budgets.SessionElements),
                    ["sessionWriteBudget"] = OnOrNull(budgets, "sessionWriteBudget", budgets.SessionWrites),
                    ["rateWindowSeconds"] = budgets.RateWindowSec,
                    ["rateMaxWrites"] = OnOrNull(budgets, "rateMaxWrites", budgets.RateMax),
                    ["elementsUsed"] = _elementsUsed,
                    ["writesUsed"] = _writesUsed,
                    ["elementsRemaining"] = OnOrNull(budgets, "sessionElementBudget",
                        Math.Max(0L, budgets.SessionElements - _elementsUsed)),
                    ["writesRemaining"] = OnOrNull(budgets, "sessionWriteBudget",
                        Math.Max(0L, budgets.SessionWrites - _writesUsed)),
                };
            }
        }
    }
}
