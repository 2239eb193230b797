/*
 * Runs wall-layer division rows as a batch so that several divisions share regenerations instead
 * of each row paying its own. PreDivide drops rows whose owner is in the leave-alone set, then
 * Qualify parses and checks the rest, tallying every refusal by reason. When at least two rows
 * qualify, they are grouped per wall or as one batch. RunGroup hands each group to TryGroup, which
 * does all the work inside one transaction and may retry once without the rows that failed. Rows
 * missing from the returned dictionary are left to their own path. The static _step field,
 * MarkStep and EndSteps name the current phase for failure traces.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Dralelor.RevitPlugin.Models;
using Dralelor.RevitPlugin.Support;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Dralelor.RevitPlugin.Revit;

internal static partial class DivideWallLayerService
{
    // The rows this verb applies itself in a batch, keyed to their outcome. Two or more
    // qualifying rows are divided together and share one regeneration per group; any
    // failure rolls the group's transaction back and every row takes its own path.
    // qualified=0 or 1 means no transaction.
    internal static Dictionary<int, Applied> PreDivide(
        Document doc, IReadOnlyList<(int Index, ElementCommand Cmd)> rows,
        IReadOnlySet<string> leaveAlone)
    {
        var prePlan = new Dictionary<int, Applied>();
        using var batchSpan = Profile.Span("divide.batch");

        long spanMark = Profile.Mark();
        // Ordinal sorting keeps the order of reasons the same in both the profile counters and the
        // fallback=[...] trace text.
        var fallback = new SortedDictionary<string, int>(StringComparer.Ordinal);
        // A row with no OwnerRef is never treated as left alone, so it stays in the batch.
        var material = rows.Where(r => r.Cmd.OwnerRef == null || !leaveAlone.Contains(r.Cmd.OwnerRef)).ToList();
        if (rows.Count > material.Count)
            fallback[FallbackLeaveAlone] = rows.Count - material.Count;
        var qualified = Qualify(doc, material, fallback);
        Profile.Since("divide.batch.qualify", spanMark);
        // A single qualifying row gains nothing from batching, so it is counted as a fallback and,
        // like zero rows, takes its own path.
        if (qualified.Count == 1) fallback[FallbackAlone] = 1; // batch accounting
        foreach (var (reason, n) in fallback)
            Profile.Count("divide.batch.fallback." + reason, n);
        var why = string.Join(",", fallback.Select(kv => $"{kv.Key}:{kv.Value}"));
        // Returning the empty prePlan means the caller handles every offered row itself.
        if (qualified.Count < 2)
        {
            Trace.TraceInformation(
                $"[DivideWallLayer] evt=divide_batch offered={rows.Count} qualified={qualified.Count} applied=0 fallback=[{why}]");
            return prePlan;
        }

        // Grouped either per wall or as one batch; each group is one transaction.
        bool byWall = SpeedSwitches.DivideBatchByWall;
        // For example, rows on walls 10, 10 and 20 form the groups [10,10] and [20] when grouping
        // by wall, and one group of three otherwise.
        var groups = byWall
            ? qualified.GroupBy(q => q.Wall.Id.Value).Select(g => g.ToList()).ToList()
            : [qualified];
        // Row indexes are unique across groups, so one group's results never overwrite another's.
        foreach (var g in groups)
            foreach (var (index, applied) in RunGroup(doc, g))
                prePlan[index] = applied;
        Profile.Count("divide.batch.qualified", qualified.Count);
        Profile.Count("divide.batch.applied", prePlan.Count);
        // tried counts rows that qualified but were not applied, whether a group failed or a row
        // was dropped on retry.
        var tried = qualified.Count - prePlan.Count;
        if (tried > 0) Profile.Count("divide.batch.fallback.tried", tried);
        Trace.TraceInformation(
            $"[DivideWallLayer] evt=divide_batch grouping={(byWall ? "wall" : "batch")} offered={rows.Count} qualified={qualified.Count} " +
            $"groups={groups.Count} applied={prePlan.Count} fallback=[{why}] tried={tried}");
        return prePlan;
    }

    // The leaf verdict for one layer: makers already present, no leaf, or more than one
    // leaf each refuse the batch; exactly one leaf and no makers qualifies.
    internal static string? LeafReason(int makers, int leaves) => makers > 0
        ? FallbackMakers
        : leaves == 0 ? FallbackNoLeaf : leaves > 1 ? FallbackMultiLeaf : null;

    // Whether `rows` can divide together at all. `fallback` counts every refusal by reason.
    private static List<Qualified> Qualify(
        Document doc, IReadOnlyList<(int Index, ElementCommand Cmd)> rows,
        IDictionary<string, int> fallback)
    {
        var pass = new List<Qualified>();
        var rowsPerLayer = new Dictionary<string, int>();
        foreach (var (index, cmd) in rows)
        {
            string? reason = null;
            try
            {
                var row = DivideWallLayerRow.Parse(cmd);
                var wall = ResolveHost(doc, row.OwnerRef);
                // The key joins the wall id and the layer index, for example "42:3" for layer 3 of
                // wall 42.
                var layerKey = $"{wall.Id.Value}:{row.LayerIndex}";
                // The count is taken before the layer is checked or classified, so a row that is
                // refused later still keeps a sibling on the same layer out of the batch.
                rowsPerLayer[layerKey] = rowsPerLayer.GetValueOrDefault(layerKey) + 1;
                var actual = ReadLayer(doc, wall, row.LayerIndex);
                CheckLayer(row, actual);
                if (row.Joints.Count == 0) reason = FallbackNoJoints;
                else if (!PartUtils.HasAssociatedParts(doc, wall.Id)) reason = FallbackNoParts;
                else
                {
                    // Read classifies the layer's existing parts into makers and leaves; only
                    // exactly one leaf and no makers lets the row pass.
                    var found = Read(doc, row, wall, actual);
                    reason = LeafReason(found.Makers.Count, found.Leaves.Count);
                    if (reason == null) pass.Add(new Qualified(index, cmd, row, wall, actual));
                }
            }
            catch (Exception ex) when (ex is BatchElementException or ArgumentException
                or InvalidOperationException or Autodesk.Revit.Exceptions.ApplicationException)
            {
                // Only the filtered exception types become a refusal; any other exception escapes
                // and stops the whole PreDivide.
                reason = FallbackRefused;
            }
            // Each refused row adds exactly one to its reason's count, and the first occurrence
            // starts that count at 1.
            if (reason != null)
                fallback[reason] = fallback.TryGetValue(reason, out var n) ? n + 1 : 1;
        }
        // Two rows for the same layer in one pass would both observe the same pre-divide
        // identity, so neither joins the batch.
        var qualified = pass
            .Where(q => rowsPerLayer[$"{q.Wall.Id.Value}:{q.Row.LayerIndex}"] == 1)
            .ToList();
        // Only rows that passed every other check are counted as shared-layer refusals.
        if (pass.Count > qualified.Count)
            fallback[FallbackSharedLayer] = pass.Count - qualified.Count;
        return qualified;
    }

    // Tries the group as one transaction; a failed attempt is retried without the rows
    // that failed, and those rows take their own path.
    private static Dictionary<int, Applied> RunGroup(
        Document doc, List<Qualified> group)
    {
        var runnable = group;
        // At most two attempts are made: first with the whole group, then without the rows the
        // first attempt blamed.
        for (var pass = 1; pass <= 2 && runnable.Count > 0; pass++)
        {
            var (grouped, failed) = TryGroup(doc, runnable);
            if (grouped != null) return grouped;
            // A failure that blames no row, such as a failed binding or a commit that did not
            // commit, cannot be narrowed down, so retrying stops.
            if (failed.Count == 0) break;
            Trace.TraceWarning(
                $"[DivideWallLayer] evt=divide_batch_retry pass={pass} without=[{string.Join(",", failed)}]: those rows take their own path");
            runnable = runnable.Where(q => !failed.Contains(q.Index)).ToList();
        }
        // An empty result sends every row of the group down its own path.
        return [];
    }

    private static (Dictionary<int, Applied>? Grouped, HashSet<int> Failed) TryGroup(
        Document doc, List<Qualified> group)
    {
        using var span = Profile.Span("divide.batch.try");
        var failedRows = new HashSet<int>();
        var runs = group.Select(q => new Run(q)).ToList();
        // Walls are deduplicated by id so that several runs on one wall share one before-snapshot
        // and one attribution pass.
        var walls = group.Select(q => q.Wall).GroupBy(w => w.Id.Value).Select(g => g.First()).ToList();
        long before = Profile.Mark();
        // These snapshots are taken outside the transaction; AttributeMade later compares them
        // with the current parts and makers to find what the batch made.
        var partsBefore = walls.ToDictionary(w => w.Id.Value, w =>
            PartUtils.GetAssociatedParts(doc, w.Id, false, true).Select(id => id.Value).ToList());
        var makersBefore = walls.ToDictionary(w => w.Id.Value, w => DivisionMakerIds(doc, w));
        Profile.Since("divide.batch.before_sets", before);
        using var tx = new Transaction(doc, "Dralelor: Divide Wall Layers");
        var options = tx.GetFailureHandlingOptions();
        // The failure preprocessor handles warnings raised during the transaction, and clearing
        // after rollback leaves no pending failures once the group is abandoned.
        options.SetFailuresPreprocessor(new BatchFailureHandler(null, false));
        options.SetClearAfterRollback(true);
        tx.SetFailureHandlingOptions(options);
        tx.Start();
        // current names the run being processed so the catch block can blame that row; it is reset
        // to null between loops so that a shared step failing blames no row.
        Run? current = null;
        try
        {
            MarkStep();
            _step = "batch:ensure-binding";
            // A missing binding throws while current is null, so no row is blamed and RunGroup
            // does not retry.
            var (missing, _) = SharedParameterHelper.EnsureCategoryBinding(
                doc, PartStampParams, BuiltInCategory.OST_Parts);
            if (missing.Count > 0)
                throw new InvalidOperationException(
                    "divide_wall_layer: could not bind to Parts: " +
                    $"{string.Join(", ", missing)}.");

            MarkStep();
            _step = "batch:read-before-divide";
            before = Profile.Mark();
            var sources = new Dictionary<int, Part>();
            foreach (var run in runs)
            {
                current = run;
                // Read classifies this wall's layer before any division, so a row whose
                // layer already has makers or not exactly one leaf fails only that row.
                var found = Read(doc, run.Q.Row, run.Q.Wall, run.Q.Actual);
                // The same check as in Qualify is repeated inside the transaction, and a row that
                // fails here fails alone without raising an exception.
                if (found.Makers.Count != 0 || found.Leaves.Count != 1)
                { failedRows.Add(run.Q.Index); continue; }
                run.Before = found.Leaves.Select(p => p.Id.Value).ToHashSet();
                sources[run.Q.Index] = found.Leaves[0];
            }
            current = null;
            Profile.Since("divide.batch.read_before", before);
            // Rolling back here and returning the failed rows lets RunGroup retry the group
            // without them.
            if (failedRows.Count > 0) { tx.RollBack(); return (null, failedRows); }

            MarkStep();
            _step = "batch:divide";
            before = Profile.Mark();
            foreach (var run in runs)
            {
                current = run;
                // Every row's division is started before one shared regeneration, which is what
                // makes batching cheaper than dividing row by row.
                run.Pending = DivideStart(
                    doc, run.Q.Row, sources[run.Q.Index], run.Q.Wall,
                    run.Q.Row.Joints);
            }
            current = null;
            Profile.Since("divide.batch.divide_start", before);

            MarkStep();
            _step = "batch:regenerate";
            using (Regen.Time("DivideWallLayerService.batch_divide")) doc.Regenerate();

            before = Profile.Mark();
            foreach (var run in runs)
            {
                current = run;
                // DivideFinish must follow the regeneration because the pending divisions only
                // take effect once the document regenerates.
                DivideFinish(doc, run.Pending!, false);
            }
            current = null;
            Profile.Since("divide.batch.finish", before);

            MarkStep();
            _step = "batch:read-after";
            // A second regeneration comes before the after-read so that the finished divisions are
            // visible to Read.
            using (Regen.Time("DivideWallLayerService.batch_read_after")) doc.Regenerate();
            before = Profile.Mark();
            var anyDrift = false;
            foreach (var run in runs)
            {
                current = run;
                run.After = Read(doc, run.Q.Row, run.Q.Wall, run.Q.Actual);
                foreach (var m in run.After.Makers)
                {
                    var gap = PartUtils.GetPartMakerMethodToDivideVolumeFW(m);
                    // Gaps are compared with a 1e-9 ft tolerance; any maker that differs is set to
                    // the row's gap, and one further regeneration and re-read then covers all
                    // runs.
                    if (Math.Abs(gap.DivisionGap - run.Q.Row.GapFt) > 1e-9)
                    { gap.DivisionGap = run.Q.Row.GapFt; anyDrift = true; }
                }
            }
            current = null;
            if (anyDrift)
            {
                using (Regen.Time("DivideWallLayerService.batch_gap")) doc.Regenerate();
                foreach (var run in runs)
                {
                    current = run;
                    run.After = Read(doc, run.Q.Row, run.Q.Wall, run.Q.Actual);
                }
                current = null;
            }
            Profile.Since("divide.batch.read_after", before);

            before = Profile.Mark();
            var applied = new Dictionary<int, Applied>();
            foreach (var run in runs)
            {
                current = run;
                var counts = DivideWallLayerPlan.CountsFor(
                    null, run.Q.Row.Joints, 0, 0,
                    run.Q.Row.ReplaceForeign, false, run.Q.Row.Pieces.Count);
                // Conclude builds each row's outcome from the leaf ids held before division and
                // the classification read after it.
                applied[run.Q.Index] = Conclude(doc, run.Q.Cmd, run.Q.Row, run.Q.Wall,
                    run.After!, run.Before!, counts, 0, false);
            }
            current = null;
            Profile.Since("divide.batch.conclude", before);

            MarkStep();
            _step = "batch:attribute";
            before = Profile.Mark();
            // changed is the total number of new parts and makers across the group's walls,
            // reported with the commit metrics.
            var changed = AttributeMade(doc, runs, walls, partsBefore, makersBefore, applied);
            Profile.Since("divide.batch.attribute", before);
            EndSteps();
            // The preprocess ticks are sampled before Commit so that the commit measurement can
            // separate failure handling from the commit itself.
            long commitFailures = Profile.TicksOf("failures.preprocess");
            long commitStart = Profile.Mark();
            // A commit that does not succeed returns failedRows, which is empty at this point, so
            // RunGroup gives up and every row falls back.
            if (tx.Commit() != TransactionStatus.Committed)
            {
                Trace.TraceWarning(
                    $"[DivideWallLayer] evt=divide_batch rolled_back rows={runs.Count}: every row takes its own path");
                return (null, failedRows);
            }
            PostCommit.Measure($"divide_batch", () =>
            {
                // The commit timing is recorded only when a non-zero start mark was taken.
                if (commitStart != 0) Profile.Commit($"divide_batch",
                    commitStart, BatchTiming.Now(), commitFailures);
                Profile.Count("divide_batch.commit_rows", runs.Count);
                Profile.Count("divide_batch.commit_elements", changed);
            });
            return (applied, failedRows);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Only the run in progress at the time of the exception is blamed;
            // OperationCanceledException is not caught and propagates to the caller.
            if (current != null) failedRows.Add(current.Q.Index);
            Trace.TraceWarning(
                $"[DivideWallLayer] evt=divide_batch_failed rows={runs.Count} step='{_step}' row={current?.Q.Index.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "-"}: {ex.GetType().Name}: {ex.Message}");
            // The transaction is rolled back only if it is still started, since a failure may have
            // ended it already.
            if (tx.GetStatus() == TransactionStatus.Started) tx.RollBack();
            return (null, failedRows);
        }
        finally { EndSteps(); _step = null; }
    }

    // Each wall's newly made parts and makers are split among the runs on that wall
    // (DivideBatchPlan.Split) and recorded on each run's outcome.
    private static int AttributeMade(
        Document doc, List<Run> runs, List<Wall> walls,
        Dictionary<long, List<long>> partsBefore,
        Dictionary<long, HashSet<long>> makersBefore,
        Dictionary<int, Applied> applied)
    {
        int added = 0;
        foreach (var wall in walls)
        {
            // Only runs whose wall matches take part in splitting that wall's new ids.
            var ourRuns = runs.Where(r => r.Q.Wall.Id.Value == wall.Id.Value).ToList();
            // NewIds yields the ids present now but absent from the before-snapshot, which are the
            // parts and makers this transaction created on the wall.
            var madeParts = Dralelor.RevitPlugin.LocalPipe.AgentStampPlan.NewIds(
                partsBefore[wall.Id.Value],
                PartUtils.GetAssociatedParts(doc, wall.Id, false, true).Select(id => id.Value));
            var madeMakers = Dralelor.RevitPlugin.LocalPipe.AgentStampPlan.NewIds(
                makersBefore[wall.Id.Value], DivisionMakerIds(doc, wall));
            added += madeParts.Count + madeMakers.Count;
            // Each new id goes to the run whose after-read leaves (or, in the next call, makers)
            // contain it.
            var byRow = SplitByRow(wall, "parts", madeParts, ourRuns,
                r => r.After!.Leaves.Select(p => p.Id.Value));
            var makersByRow = SplitByRow(wall, FallbackMakers, madeMakers, ourRuns,
                r => r.After!.Makers.Select(m => m.Id.Value));
            // The records are replaced through a with-expression, so each Applied from Conclude
            // keeps its other fields and gains only the made ids.
            foreach (var run in ourRuns)
                applied[run.Q.Index] = applied[run.Q.Index] with
                {
                    MadeIds = byRow[run.Q.Index],
                    MadeMakerIds = makersByRow[run.Q.Index],
                };
        }
        return added;
    }

    private static Dictionary<int, IReadOnlyList<long>> SplitByRow(
        Wall wall, string what, IReadOnlyList<long> ids, List<Run> onWall,
        Func<Run, IEnumerable<long>> held)
    {
        // DivideBatchPlan.Split returns the ids claimed by each row plus any ids that no row
        // claims.
        var (split, unheld) = DivideBatchPlan.Split(ids,
            [.. onWall.Select(r => (r.Q.Index, held(r)))]);
        // Unclaimed ids are only traced here, and the trace says they are given to the first run
        // on the wall, so a row can list ids it did not itself produce.
        if (unheld.Count > 0)
            Trace.TraceWarning(
                $"[DivideWallLayer] evt=divide_batch_unheld wall={wall.Id.Value} {what}=[{string.Join(",", unheld)}]: given to row {onWall[0].Q.Index}");
        return split;
    }
}
