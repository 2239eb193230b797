using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Dralelor.RevitPlugin.LocalPipe;

namespace Dralelor.RevitPlugin.Revit;

internal static class DivideRowClass
{
    /// <summary>
    /// These codes are the "why" values written to audit rows. AuditRows and AnyUnreadable match on
    /// them, so changing a value changes which rows those select.
    /// </summary>
    internal const string WhyNotDivide = "verb";
    internal const string WhyFirstDivision = "first_division";
    internal const string WhyRedivide = "redivide";
    internal const string WhyDuplicateLayer = "duplicate_layer_in_batch";
    internal const string WhyUnreadable = "state_unreadable";
    internal const string WhyDeclined = "declined_pre_modal";

    internal readonly record struct DivisionState(
        bool Readable,
        string? LayerKey,
        int MakerCount,
        int PieceCount)
    {
        /// <summary>
        /// Used when a row carries no state, so a missing state grades exactly like an unreadable
        /// one.
        /// </summary>
        internal static readonly DivisionState Unreadable = new(false, null, 0, 0);
    }

    /// One input row from the RPC as TS serializes it: camelCase keys, wallId as a decimal string.
    internal readonly record struct Row(
        string Action,
        DivisionState? State,
        int PlannedPieces,
        bool Skipped = false);

    /// One classified row, in the order the rows arrived.
    internal sealed record RowClass(int Index, string Action, WriteKind Kind, int? DeleteCount, string Why);

    /// Classifies the whole batch up front so the grader can run BEFORE the Revit transaction,
    /// with table-shaped calling so fixtures need no live Revit document to exercise.
    internal static IReadOnlyList<RowClass> Classify(IReadOnlyList<Row> rows)
    {
        var classified = new List<RowClass>(rows.Count);
        // The effective pre-count a LATER row honours, keyed by layer key. A key absent from
        // the dictionary means this row is the first snapshot of its layer this batch, so its
        // own readback pre-count is the truthful number.
        var prior = new Dictionary<string, int>(System.StringComparer.Ordinal);

        // Rows are processed in arrival order, because the first readable divide row for a layer
        // sets the count that later rows use.
        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            // A null action is recorded as an empty string so the comparison and the stored row
            // never hold null.
            var action = row.Action ?? "";

            // A declined row is recorded as benign with zero deletes, whatever it would have done,
            // and it stays in the audit rows.
            if (row.Skipped)
            {
                classified.Add(new(i, action, WriteKind.Benign, 0, WhyDeclined));
                continue;
            }

            // The match ignores case. Every other action is graded by its element kind with zero
            // deletes and is left out of the audit rows.
            if (!string.Equals(action, "divide_wall_layer", System.StringComparison.OrdinalIgnoreCase))
            {
                classified.Add(new(i, action, BatchWriteClass.Element(row.Action), 0, WhyNotDivide));
                continue;
            }

            // A missing state is treated the same as an unreadable one, so both land in the branch
            // below.
            var state = row.State ?? DivisionState.Unreadable;
            if (!state.Readable || state.LayerKey is not { } key)
            {
                // An unreadable row still makes the batch destructive, but its null count adds
                // nothing to BatchDeleteCount, and its audit row has no deleteCount.
                classified.Add(new(i, action, WriteKind.Destructive, null, WhyUnreadable));
                continue;
            }

            // A later row for a layer already recorded is graded destructive, even when the
            // earlier row was a first division. It takes the larger of its own readback pieces and
            // the earlier row's planned pieces, and counts at least one maker. For example, makers
            // 0, pieces 0 and earlier planned 4 give 1 + 4 = 5; makers 2, pieces 6 and planned 4
            // give 2 + 6 = 8.
            if (prior.TryGetValue(key, out var priorPieces))
            {
                // A LATER row for a layer an EARLIER row already snapshot runs on that earlier
                // row's OUTCOME, not this row's stale readback. It deletes what THIS divide
                // creates: one plank per lane, or a single cut, in place of the parent band.
                // Counting the readback's 0-plank parent here under-stated the grader's watermark
                // for every duplicate (the live preview's chain-of-two floor); the earlier
                // row's planned count is its FLOOR, but where a readback is visibly larger (a
                // prior truncation) the larger observed count keeps the grader at least as
                // strict as the apply gate.
                var duplicatePre = System.Math.Max(1, state.MakerCount)
                                   + System.Math.Max(state.PieceCount, priorPieces);
                // Every later duplicate is compared against the first row's planned count, because
                // prior is written only once per key.
                classified.Add(new(i, action, WriteKind.Destructive, duplicatePre, WhyDuplicateLayer));
                continue;
            }

            // First snapshot represented in the batch for this layer, so its readback pre-count is
            // truthful; later rows see the effective, batch-forecast count, before any row applies.
            prior[key] = row.PlannedPieces;

            // No makers -> this is the layer's FIRST division and deletes nothing; otherwise the
            // pre-count is a RE-DIVISION of its own outputs and the pre-execution aggregate confirm
            // runs BEFORE the transaction.
            classified.Add(state.MakerCount == 0
                ? new(i, action, WriteKind.Benign, 0, WhyFirstDivision)
                : new(i, action, WriteKind.Destructive, state.MakerCount + state.PieceCount, WhyRedivide));
        }

        return classified;
    }

    /// The re-divide launch-time pre-count: the pieces this division will DELETE (its
    /// makers, their leaf pieces, and any pieces it only co-owns through shared CutElement
    /// members) or the band's cascade size, whichever is larger. Counting only makers under-
    /// counted co-owned pieces, which undersized the watermark. The apply-time
    /// devisiona_band_cut_cascade_exceeds_pre_count gate still agrees on the actual cascade.
    /// Pure arithmetic for fixtures.
    internal static int RedividePreCount(int makerCount, int leafCount, int ownedByMakers, int cascadeSize) =>
        System.Math.Max(makerCount + System.Math.Max(leafCount, ownedByMakers), cascadeSize);

    /// The size of the locked cascade selection: the deduplicated union of the division's
    /// makers and the elements OUTSIDE it that depend on them.
    /// This is the real total at stake and the
    /// datum the cascade-exceeds-count watermark finding compares against: a
    /// confirmed count below it means the Revit deletion confirm shows a larger number.
    internal static int CascadeSize(
        IEnumerable<long> makerIds, IEnumerable<long> dependentIds) =>
        makerIds.Concat(dependentIds).Distinct().Count();

    /// Pure cut/measured comparison for the in-transaction recreate cut:
    /// a measured count MORE than the pre-count exceeds it; equal or
    /// fewer does not.
    internal static bool ExceedsPreCount(int preCount, int measured) => measured > preCount;

    /// The structured evt for a verified shrinking half-outcome.
    /// Appended once for the layer, on
    /// its first written piece, so the subprocess can rewrite actualPieces on that row.
    internal static string RecreateDeletesLine(long wallId, int layerIndex, int preCount, int measured) =>
        $"evt=divide_recreate_deletes wall={wallId} layer={layerIndex} preCount={preCount} measured={measured}";

    /// The batch's OWN classification for the device grant proof:
    /// destructive iff any row GRADED destructive, benign otherwise. Never Modeless "by
    /// default", so a destructive batch can never mint a kind=modeless receipt scoped to a
    /// regeneration-manifest command.
    internal static WriteKind BatchKind(IReadOnlyList<RowClass> rows) =>
        rows.Select(r => r.Kind).DefaultIfEmpty(WriteKind.Benign).Max();

    /// The whole batch's pre-execution forecast: the sum of each row's grader-derived
    /// delete count, the number the aggregate confirm shows.
    internal static int BatchDeleteCount(IReadOnlyList<RowClass> rows) =>
        rows.Sum(r => r.DeleteCount ?? 0);

    /// Whether any classified row could not be READ while its action is divide_wall_layer:
    /// its equal-check is not a verifiable no-op and
    /// stages nothing. The banner wording for a regeneration with unreadable rows appends
    /// the replacing-the-produced-banners clause exactly then.
    internal static bool AnyUnreadable(IReadOnlyList<RowClass> rows) =>
        rows != null && rows.Any(r => r.Why == WhyUnreadable);

    /// The genuine divide rows only — the audit keeps still/solid wall_verb rows out.
    internal static List<Dictionary<string, object?>> AuditRows(IReadOnlyList<RowClass> rows) =>
        rows.Where(r => r.Why != WhyNotDivide)
            .Select(r =>
            {
                var row = new Dictionary<string, object?>
                {
                    ["index"] = r.Index,
                    ["action"] = r.Action,
                    ["class"] = r.Kind.ToString(),
                };
                // deleteCount is left out rather than written as null when the count is unknown.
                if (r.DeleteCount is { } d) row["deleteCount"] = d;
                row["why"] = r.Why;
                return row;
            })
            .ToList();
}
