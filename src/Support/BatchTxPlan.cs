using System.Globalization;
using Dralelor.RevitPlugin.Models;

namespace Dralelor.RevitPlugin.Support;

/// <summary>
/// The decisions behind batch_tx, kept apart from the document so they can be checked on their own.
/// Math.Clamp pins the chunk size at 1, so chunk size 1 commits one row at a time.
/// </summary>
internal static class BatchTxPlan {
    /// <summary>Environment override for the commit cadence when a call doesn't name it.</summary>
    public const string ChunkSizeEnvVar = "DRALELOR_BATCH_TX_N";

    public const int DefaultChunkSize = 40;

    public static int ChunkSize => ChunkSizeOnce.Value;

    /// <summary>
    /// Read once per process, so a later change to the variable has no effect. For example, "0"
    /// gives 1, "500" gives 250, and "abc" or an unset variable gives 40.
    /// </summary>
    private static readonly Lazy<int> ChunkSizeOnce = new(() => ParseChunkSize(Environment.GetEnvironmentVariable(ChunkSizeEnvVar)));

    /// <summary>The largest number of rows folded into one transaction.</summary>
    public const int MaxChunkSize = 250;

    /// <summary>The first warning on a row whose member did not survive its chunk's commit.</summary>
    public const string RolledBackLine = "commit status RolledBack";

    /// <summary>
    /// Clamps to 1..MaxChunkSize; a missing or unparsable value gives DefaultChunkSize. Surrounding
    /// whitespace and a leading sign are accepted.
    /// </summary>
    internal static int ParseChunkSize(string? value) => int.TryParse(value?.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var parsed) ? Math.Clamp(parsed, 1, MaxChunkSize) : DefaultChunkSize;

    /// <summary>
    /// Whether a transaction closes after folding row `row` (0-based): the chunk is full, the plan
    /// ends, or the next row cannot join it.
    /// </summary>
    internal static bool CloseAfter(int row, int rowsInChunk, int chunkSize, int rowCount, bool nextJoins) => rowsInChunk >= chunkSize || row + 1 >= rowCount || !nextJoins;

    /// <summary>
    /// One committed row: where it sits in the wire list, the instance it created, the type it named,
    /// and the type it created, if any.
    /// </summary>
    internal sealed record Member(int Row, long InstanceId, long TypeId, long? CreatedTypeId);

    /// <summary>
    /// The ids a chunk's members own: every created instance, and every created type that no other
    /// row names as its type.
    /// </summary>
    internal static HashSet<long> Sacrificial(IReadOnlyList<Member> members) {
        var ids = new HashSet<long>();
        foreach (var member in members) {
            if (member.InstanceId > 0) ids.Add(member.InstanceId);
            // A created type that another row of the same list names as its type stays out of the
            // set.
            if (member.CreatedTypeId is { } created && created > 0 && !members.Any(other => other.Row != member.Row && other.TypeId == created)) ids.Add(created);
        }

        return ids;
    }

    /// <summary>
    /// Which members ended the commit gone from the document, each with a note naming the deletion
    /// kinds that touched its instance or created type.
    /// </summary>
    internal static Dictionary<int, string> Gone(IReadOnlyList<Member> members, Func<long, bool> exists, IReadOnlyList<(string Kind, IReadOnlyList<long> Deleted)> deletions, int firstRow, int lastRow) {
        var notes = new Dictionary<int, string>();
        foreach (var member in members) {
            // A row counts as gone only when its instance is missing; a missing created type alone
            // is not enough.
            if (exists(member.InstanceId)) continue;
            var own = new HashSet<long> { member.InstanceId };
            if (member.CreatedTypeId is { } created) own.Add(created);
            // Each kind is listed once, in the order it first appears in deletions.
            var kinds = deletions.Where(d => d.Deleted.Any(own.Contains)).Select(d => d.Kind).Distinct().ToList();
            notes[member.Row] = Dralelor.RevitPlugin.Revit.FailureHandling.WithErrors($"batch_tx: Revit left this member out when its chunk (rows {firstRow}..{lastRow}) committed; the rest of the chunk was kept.", kinds);
        }

        return notes;
    }

    /// <summary>
    /// Marks the entries from `from` on whose rows are gone as rolled back. Returns how many it wrote.
    /// </summary>
    internal static int Reconcile(List<CreatedElement> created, int from, IReadOnlyDictionary<int, string> gone) {
        var written = 0;
        for (var i = from; i < created.Count; i++) {
            var entry = created[i];
            // Entries already rolled back are skipped, so the count covers only new rewrites.
            // RolledBackLine and the cause replace the row's earlier warnings.
            if (!gone.TryGetValue(entry.Index, out var cause) || entry.Outcome == "rolled_back") continue;
            created[i] = new(entry.Index, 0, entry.Action, [RolledBackLine, cause], null, null, null, null, null, "rolled_back", null);
            written++;
        }

        return written;
    }

    /// <summary>
    /// What the deferred checks said: the rows whose check threw, the warnings for the rows that
    /// passed, and how many regenerations were made.
    /// </summary>
    internal sealed record CheckResults(IReadOnlyDictionary<int, Exception> Failed, IReadOnlyDictionary<int, IReadOnlyList<(int At, string Line)>> Warned, int Regenerations) {
        public static readonly CheckResults None = new(new Dictionary<int, Exception>(), new Dictionary<int, IReadOnlyList<(int At, string Line)>>(), 0);
    }

    /// <summary>A check queued for a row, run after the chunk's regeneration.</summary>
    internal sealed record PendingCheck(int Row, long InstanceId, int WarningsAt, Func<CheckOutcome> Run);

    internal static CheckResults RunChecks(IReadOnlyList<PendingCheck> checks, Action regenerate) {
        // With no checks, regenerate is never called and the count stays 0.
        if (checks.Count == 0) return CheckResults.None;
        var failed = new Dictionary<int, Exception>();
        var warned = new Dictionary<int, List<(int, string)>>();
        var again = new List<(PendingCheck, Func<CheckOutcome>)>();
        regenerate();
        var generations = 1;
        // OrderBy is stable, so checks for one row keep their queued order, and the second pass
        // inherits this row order.
        foreach (var check in checks.OrderBy(c => c.Row))
            Record(check, check.Run, last: false);
        if (again.Count > 0) {
            regenerate();
            generations++;
            foreach (var (check, run) in again)
                Record(check, run, last: true);
        }

        // A row that warned on the first pass and failed on the second keeps only its failure.
        return new(failed, warned.Where(kv => !failed.ContainsKey(kv.Key)).ToDictionary(kv => kv.Key, kv => (IReadOnlyList<(int, string)>)kv.Value), generations);

        void Record(PendingCheck check, Func<CheckOutcome> step, bool last) {
            // A row can hold several checks. Once one has failed, the rest of that row's checks
            // are skipped, including their second-pass steps.
            if (failed.ContainsKey(check.Row)) return;
            CheckOutcome outcome;
            try {
                outcome = step();
            } catch (Exception ex) when (ex is not OperationCanceledException) {
                failed[check.Row] = ex;
                return;
            }

            foreach (var warning in outcome.Warnings ?? Array.Empty<string>()) {
                if (!warned.TryGetValue(check.Row, out var lines)) warned[check.Row] = lines = new List<(int, string)>();
                lines.Add((check.WarningsAt, warning));
            }

            var next = outcome.Again;
            if (next == null) return;
            if (last) {
                // At most two regenerations happen. A step that asks for a third fails its row
                // instead of running.
                failed[check.Row] = new InvalidOperationException("batch_tx: a deferred check asked for a third regeneration; the inline path never makes one.");
                return;
            }

            again.Add((check, next));
        }
    }

    /// <summary>
    /// The ids to delete for the failed rows: their instances, and each created type that no
    /// surviving row names as its type.
    /// </summary>
    internal static List<long> Doomed(IReadOnlyList<Member> members, IReadOnlySet<int> failedRows) {
        var doomed = new List<long>();
        foreach (var member in members.Where(m => failedRows.Contains(m.Row))) {
            if (member.InstanceId > 0) doomed.Add(member.InstanceId);
            // Only surviving rows protect a created type. A failed row naming it does not, so the
            // type goes with the failed rows.
            if (member.CreatedTypeId is { } created && created > 0 && !members.Any(other => !failedRows.Contains(other.Row) && other.TypeId == created)) doomed.Add(created);
        }

        return doomed;
    }

    /// <summary>
    /// Doomed for the failed checks that hold no member: the distinct instance ids they were asked about.
    /// </summary>
    internal static List<long> DoomedWithoutMember(IReadOnlyList<PendingCheck> checks, IReadOnlyList<Member> members, IReadOnlySet<int> failedRows) {
        var memberRows = members.Select(m => m.Row).ToHashSet();
        // A check whose instance id is 0 or below adds nothing, and an id asked about by several
        // checks appears once.
        return checks.Where(c => failedRows.Contains(c.Row) && !memberRows.Contains(c.Row) && c.InstanceId > 0).Select(c => c.InstanceId).Distinct().ToList();
    }

    /// <summary>
    /// Moves targets of the given kind off leaving rows onto the lowest kept row that names the same
    /// type. Targets with no such row stay where they are. Returns how many moved.
    /// </summary>
    internal static int Rehome(List<(int Row, long Inst, string Outcome)> targets, int from, string kind, IReadOnlySet<int> leaving, IReadOnlyList<Member> kept) {
        var moved = 0;
        for (var i = from; i < targets.Count; i++) {
            var target = targets[i];
            if (target.Outcome != kind || !leaving.Contains(target.Row)) continue;
            // Min over int? gives null when no kept row names the type, which leaves the target
            // where it is.
            var next = kept.Where(m => m.TypeId == target.Inst && !leaving.Contains(m.Row)).Min(m => (int?)m.Row);
            if (next is not { } row) continue;
            targets[i] = (row, target.Inst, target.Outcome);
            moved++;
        }

        return moved;
    }

    /// <summary>
    /// Puts the checks' warnings onto their rows and removes the rows that failed, both in place, then
    /// writes each failure into the failure list in row order.
    /// </summary>
    internal static int ApplyChecks<TFailure>(List<CreatedElement> created, int createdFrom, List<TFailure> failures, int failuresFrom, Func<TFailure, int> failureIndex, IReadOnlyDictionary<int, TFailure> failed, IReadOnlyDictionary<int, IReadOnlyList<(int At, string Line)>> warned) {
        var rewritten = 0;
        // Walks backwards so RemoveAt never shifts an entry still to be visited.
        for (var i = created.Count - 1; i >= createdFrom; i--) {
            var member = created[i];
            if (failed.ContainsKey(member.Index)) {
                created.RemoveAt(i);
                rewritten++;
                continue;
            }

            if (!warned.TryGetValue(member.Index, out var lines)) continue;
            var warnings = member.Warnings == null ? new List<string>() : new List<string>(member.Warnings);
            var shift = 0;
            // Each inserted line pushes the rest one place along, so shift keeps lines that share
            // a position in their given order. For example, X then Y, both at 1, on [a, b] gives
            // [a, X, Y, b]. The clamp appends any position past the end.
            foreach (var (at, line) in lines) warnings.Insert(Math.Clamp(at + shift++, 0, warnings.Count), line);
            created[i] = member with { Warnings = warnings };
            rewritten++;
        }

        foreach (var (index, failure) in failed.OrderBy(kv => kv.Key)) {
            // Drops any failure already listed for this row from failuresFrom on, so each failed
            // row appears once.
            for (var i = failures.Count - 1; i >= failuresFrom; i--) {
                if (failureIndex(failures[i]) == index) failures.RemoveAt(i);
            }

            var spot = failures.Count;
            // Inserts before the first entry for a later row, else at the end. Because failed is
            // walked in ascending order, a tail that was sorted by row stays sorted.
            for (var i = failuresFrom; i < failures.Count; i++) {
                if (failureIndex(failures[i]) > index) {
                    spot = i;
                    break;
                }
            }

            failures.Insert(spot, failure);
        }

        return rewritten;
    }

    /// <summary>
    /// What one check's call did beyond pass or fail: warnings for its row, and optionally a step to
    /// run again after one more regeneration.
    /// </summary>
    internal readonly record struct CheckOutcome(IReadOnlyList<string>? Warnings, Func<CheckOutcome>? Again) {
        public static CheckOutcome Done(string? warning) => new(warning == null ? null : [warning], null);
        /// <summary>
        /// An empty list is stored as null, the same as passing no warning.
        /// </summary>
        public static CheckOutcome Done(IReadOnlyList<string> warnings) => new(warnings != null && warnings.Count > 0 ? warnings : null, null);
        public static CheckOutcome After(Func<CheckOutcome> again) => new(null, again);
    }
}
