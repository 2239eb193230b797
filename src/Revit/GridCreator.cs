using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using Dralelor.RevitPlugin.Models;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Creates grid lines on the active view, reusing grids that already exist.
/// </summary>
/// <remarks>
/// Before creating, this lists the document's existing grids. A requested label that
/// already names a grid whose line passes within <see cref="DistanceToleranceFt"/> of both
/// requested endpoints is returned as <em>existing</em> — no duplicate is created. The same
/// name on a line that diverges is a <em>conflict</em>: the existing grid is left untouched
/// and the item is reported, unless the request asks for it to be overwritten.
/// </remarks>
public static class GridCreator
{
    // About 1 mm, in feet.
    public const double DistanceToleranceFt = 0.0032808398950131233;

    /// <summary>One existing grid, reduced to a form the classifier can test as a pure function.</summary>
    /// <remarks>
    /// The origin plus a unit direction in plan: the overlap test compares the requested
    /// endpoints against this infinite line. Kept free of Revit types so the decision needs
    /// no document.
    /// </remarks>
    public readonly record struct ExistingGridLine(
        double OriginX, double OriginY, double DirX, double DirY);

    /// <summary>
    /// What to do with one requested grid.
    /// </summary>
    public enum GridDecision
    {
        /// <summary>
        /// No grid carries the name, so a new one is made.
        /// </summary>
        Create,
        /// <summary>
        /// A grid with the name already lies on the requested line. It is reused and nothing is
        /// written.
        /// </summary>
        Existing,
        /// <summary>
        /// The name is taken by a different or unreadable line. It is reported, or replaced only
        /// when Overwrite is set.
        /// </summary>
        Conflict,
    }

    /// <summary>
    /// Classify one requested grid against the existing grids, looked up by name.
    /// </summary>
    /// <remarks>
    /// No entry under the name means <c>Create</c>. An entry with no line (a curved grid,
    /// or one whose curve could not be read) is a <c>Conflict</c>. Otherwise the grid is
    /// <c>Existing</c> when both endpoints lie within the tolerance of its line, and a
    /// <c>Conflict</c> when they do not.
    /// </remarks>
    public static (GridDecision Decision, string Reason) Classify(
        string requestedLabel,
        double p1X, double p1Y, double p2X, double p2Y,
        IReadOnlyDictionary<string, ExistingGridLine?> existingByName)
    {
        // The lookup uses the caller's dictionary comparer. From Create this is case-insensitive,
        // so "a" finds grid "A".
        if (!existingByName.TryGetValue(requestedLabel, out ExistingGridLine? match))
        {
            return (GridDecision.Create, "");
        }
        else if (match == null)
        {
            // A name with no straight line recorded can never be matched, so it is a Conflict,
            // never a silent reuse.
            return (GridDecision.Conflict, "existing grid is curved");
        }

        ExistingGridLine e = match.Value;
        // Distances run to the infinite line, so a request collinear with an existing grid but
        // past its ends still counts as the same grid.
        double toP1 = DistanceToInfiniteLine(p1X, p1Y, e);
        double toP2 = DistanceToInfiniteLine(p2X, p2Y, e);
        double worst = Math.Max(toP1, toP2);

        // Example: existing origin (0,0), Dir (1,0). Endpoints (5,0.002) and (20,-0.001) give
        // worst 0.002, within 0.00328, so Existing. Endpoints (0,0) and (10,0.01) give worst 0.01,
        // reported as "diverges by 0.010 ft".
        if (worst <= DistanceToleranceFt)
        {
            return (GridDecision.Existing, "");
        }

        return (GridDecision.Conflict, $"diverges by {worst:F3} ft");
    }

    /// <summary>
    /// Perpendicular distance from a point to the <b>infinite line</b> of an existing grid,
    /// not to a segment.
    /// </summary>
    private static double DistanceToInfiniteLine(double px, double py, ExistingGridLine line)
    {
        double dx = px - line.OriginX;
        double dy = py - line.OriginY;
        // This is the 2D cross product of the offset with the direction. It equals the
        // perpendicular distance only because Dir is unit length. Example: origin (0,0), Dir
        // (0,1), point (3,7) gives 0*7 - 1*3 = -3, a distance of 3 ft.
        return Math.Abs(line.DirX * dy - line.DirY * dx);
    }

    /// <summary>
    /// Creates the requested grids in one transaction and reports which were created,
    /// already present, in conflict, failed or overwritten.
    /// </summary>
    public static CreateGridsResponse Create(Document doc, string requestId, IReadOnlyList<GridSpec> grids)
    {
        var created = new List<GridInfo>();
        var existing = new List<GridInfo>();
        var conflicts = new List<GridConflict>();
        var failed = new List<GridFailure>();
        // Grids replaced on overwrite.
        var updated = new List<GridInfo>();

        // Index the existing grids by name, with their ids and lines, before the
        // transaction starts.
        var existingByName = new Dictionary<string, (long Id, ExistingGridLine? Line)>(System.StringComparer.OrdinalIgnoreCase);
        // The index is built once, before the transaction. Later entries are kept up to date by
        // hand as grids are created or replaced.
        var axes = new FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Grid));
        foreach (Autodesk.Revit.DB.Grid grid in axes.Cast<Autodesk.Revit.DB.Grid>())
        {
            ExistingGridLine? record;
            // An unreadable curve is recorded as null rather than skipping the grid, so its name
            // still blocks a new grid and classifies as a Conflict.
            try { record = ToLineRecord(grid.Curve); }
            catch { record = null; }

            // On a repeated name the first grid stands as representative of the name.
            existingByName.TryAdd(grid.Name, (grid.Id.Value, record));
        }

        // Classify sees only the lines through this view, yet every later write to existingByName
        // shows through it, since the view wraps the same dictionary.
        var view = new LineDictionaryView(existingByName);

        var tx = new Transaction(doc, "Dralelor: Create Grids");
        try
        {
            var __rejectLog = new BatchFailureHandler(null, false);
            var fail = tx.GetFailureHandlingOptions();
            // Failures raised during commit go to __rejectLog, whose captured errors become the
            // rollback reason below.
            fail.SetFailuresPreprocessor(__rejectLog);
            fail.SetClearAfterRollback(true);
            tx.SetFailureHandlingOptions(fail);
            tx.Start();

            foreach (var grid in grids)
            {
                string requestedLabel = grid.Label ?? "";
                // Each item has its own try, so an invalid or failing request is recorded in
                // failed and the batch continues. Items already written stay in the transaction.
                try
                {
                    if (string.IsNullOrWhiteSpace(requestedLabel))
                    {
                        throw new InvalidOperationException("Grid label is empty");
                    }

                    if (grid.P1 == null || grid.P2 == null)
                    {
                        throw new InvalidOperationException("Grid endpoints are missing");
                    }

                    (GridDecision decision, string conflictReason) = Classify(
                        requestedLabel, grid.P1.X, grid.P1.Y, grid.P2.X, grid.P2.Y, view);

                    switch (decision)
                    {
                        case GridDecision.Existing:
                            // Classify returns Existing only after finding the name, so this
                            // indexer cannot miss.
                            long found = existingByName[requestedLabel].Id;
                            existing.Add(new GridInfo(found, requestedLabel));
                            break;

                        case GridDecision.Conflict:
                            if (grid.Overwrite)
                            {
                                long oldId = existingByName[requestedLabel].Id;

                                // Grids are placed at z = 0. Only X and Y of the request are used.
                                XYZ p1 = new XYZ(grid.P1.X, grid.P1.Y, 0);
                                XYZ p2 = new XYZ(grid.P2.X, grid.P2.Y, 0);
                                Line line = Line.CreateBound(p1, p2);

                                // Unpin the old grid before deleting it.
                                ElementId oldIdValue = new ElementId(oldId);
                                // Unpin, delete and replace as one unit: an exception before Commit
                                // disposes the sub-transaction, which rolls it back and keeps the old grid.
                                using SubTransaction swap = new SubTransaction(doc);
                                swap.Start();
                                Element? oldElement = doc.GetElement(oldIdValue);
                                if (oldElement is Autodesk.Revit.DB.Grid oldGrid && oldElement.Pinned)
                                {
                                    oldGrid.Pinned = false;
                                }
                                doc.Delete(oldIdValue);
                                Autodesk.Revit.DB.Grid replacement = Autodesk.Revit.DB.Grid.Create(doc, line);
                                try
                                {
                                    replacement.Name = requestedLabel;
                                }
                                catch
                                {
                                    doc.Delete(replacement.Id);
                                    throw;
                                }
                                swap.Commit();

                                double overwriteDx = grid.P2.X - grid.P1.X;
                                double overwriteDy = grid.P2.Y - grid.P1.Y;
                                double overwriteLength = Math.Sqrt(overwriteDx * overwriteDx + overwriteDy * overwriteDy);
                                // Re-index the name to the replacement so later requests in the
                                // batch classify against the new line, not the deleted one.
                                existingByName[requestedLabel] = (replacement.Id.Value, new ExistingGridLine(
                                    grid.P1.X, grid.P1.Y,
                                    overwriteDx / overwriteLength, overwriteDy / overwriteLength));

                                updated.Add(new GridInfo(replacement.Id.Value, requestedLabel));

                                Trace.TraceWarning(
                                    $"[GridCreator] OVERWROTE grid '{requestedLabel}' (user-confirmed): deleted " +
                                    $"ElementId={oldId} ({conflictReason}), created ElementId={replacement.Id.Value}");
                            }
                            else
                            {
                                // The name is taken by a grid on a different line; leave it alone.
                                conflicts.Add(new GridConflict(requestedLabel, conflictReason));
                                Trace.TraceWarning($"[GridCreator] Conflict for grid '{requestedLabel}': {conflictReason} — " +
                                    $"never moving an existing datum.");
                            }
                            break;

                        case GridDecision.Create:
                        default:
                        {
                            XYZ p1 = new XYZ(grid.P1.X, grid.P1.Y, 0);
                            XYZ p2 = new XYZ(grid.P2.X, grid.P2.Y, 0);
                            Line line = Line.CreateBound(p1, p2);

                            // Grid.Create assigns its own label, so the requested name is set
                            // afterwards; if that fails, the new grid is removed again.
                            Autodesk.Revit.DB.Grid newGrid = Autodesk.Revit.DB.Grid.Create(doc, line);
                            try
                            {
                                newGrid.Name = requestedLabel;
                            }
                            catch
                            {
                                // Remove the unnamed grid so a naming failure leaves no grid with
                                // an automatic label behind. The rethrow records the item as
                                // failed.
                                doc.Delete(newGrid.Id);
                                throw;
                            }

                            // Record the new line so two requests in one batch naming the
                            // same label and the same curve reuse what was just written
                            // rather than colliding with it.
                            double rdx = grid.P2.X - grid.P1.X;
                            double rdy = grid.P2.Y - grid.P1.Y;
                            double rlen = Math.Sqrt(rdx * rdx + rdy * rdy);
                            existingByName[requestedLabel] = (newGrid.Id.Value, new ExistingGridLine(
                                grid.P1.X, grid.P1.Y,
                                rdx / rlen, rdy / rlen));

                            created.Add(new GridInfo(newGrid.Id.Value, requestedLabel));
                            Trace.TraceInformation($"[GridCreator] Created grid: ElementId={newGrid.Id.Value}, label='{requestedLabel}', " +
                                $"p1=({grid.P1.X:F4},{grid.P1.Y:F4})ft, p2=({grid.P2.X:F4},{grid.P2.Y:F4})ft");
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace.TraceError("[GridCreator] Failed to create grid '" + requestedLabel + "': " + ex.Message);
                    failed.Add(new GridFailure(requestedLabel, ex.Message));
                }
            }

            // If the transaction did not commit, nothing was created and nothing overwritten:
            // report those items as failed rather than posting a false "created".
            TransactionStatus __status = tx.Commit();
            // Only created and overwritten items depended on the commit. Existing and conflict
            // items are reported unchanged.
            if (__status != TransactionStatus.Committed)
            {
                string __reason = __rejectLog.CapturedErrors.Count > 0
                    ? string.Join("; ", __rejectLog.CapturedErrors)
                    : "transaction ended as " + __status;
                Trace.TraceError($"[GridCreator] create_grids {requestId} ROLLED BACK — {created.Count} created + {updated.Count} overwritten undone: " + __reason);
                foreach (var c in created)
                {
                    failed.Add(new GridFailure(c.Label, "Revit rolled the transaction back: " + __reason));
                }
                foreach (var u in updated)
                {
                    failed.Add(new GridFailure(u.Label, "Revit rolled the transaction back (existing grid NOT deleted): " + __reason));
                }
                // Cleared so the response never lists grids that the rollback undid.
                created.Clear();
                updated.Clear();
            }

            Trace.TraceInformation($"[GridCreator] create_grids {requestId} complete: {created.Count} created, {existing.Count} existing, {conflicts.Count} conflicts, {failed.Count} failed, {updated.Count} overwritten");

            return new CreateGridsResponse(
                requestId,
                "create_grids_response",
                created.Count > 0 ? created : null,
                existing.Count > 0 ? existing : null,
                conflicts.Count > 0 ? conflicts : null,
                failed.Count > 0 ? failed : null,
                updated.Count > 0 ? updated : null);
        }
        finally
        {
            tx.Dispose();
        }
    }

    /// <summary>
    /// Record one existing grid as its start point and unit plan direction.
    /// </summary>
    /// <returns>
    /// A line record for a straight curve; <c>null</c> for a curved grid or a line with
    /// no extent in plan.
    /// </returns>
    private static ExistingGridLine? ToLineRecord(Curve curve)
    {
        if (curve is not Line line)
        {
            return null;
        }

        XYZ p0 = line.GetEndPoint(0);
        XYZ d = line.Direction;
        double mag = Math.Sqrt(d.X * d.X + d.Y * d.Y);

        // The direction is projected onto plan and renormalised. A line with almost no plan
        // extent, such as a vertical one, has no usable direction and yields null, which Classify
        // treats as a Conflict.
        return mag < 1e-9 ? null : new ExistingGridLine(p0.X, p0.Y, d.X / mag, d.Y / mag);
    }

    /// <summary>
    /// Read-only view of the name index that exposes only each grid's line.
    /// </summary>
    private sealed class LineDictionaryView : IReadOnlyDictionary<string, ExistingGridLine?>
    {
        private readonly Dictionary<string, (long Id, ExistingGridLine? Line)> _inner;

        public LineDictionaryView(Dictionary<string, (long Id, ExistingGridLine? Line)> inner) => _inner = inner;

        public bool TryGetValue(string key, out ExistingGridLine? value)
        {
            if (_inner.TryGetValue(key, out (long Id, ExistingGridLine? Line) tuple))
            {
                value = tuple.Line;
                return true;
            }
            value = default;
            return false;
        }

        public bool ContainsKey(string key) => _inner.ContainsKey(key);

        public ExistingGridLine? this[string key] => _inner[key].Line;

        public IEnumerable<string> Keys => _inner.Keys;

        public IEnumerable<ExistingGridLine?> Values => _inner.Values.Select(v => v.Line);

        public int Count => _inner.Count;

        public IEnumerator<KeyValuePair<string, ExistingGridLine?>> GetEnumerator() =>
            _inner.Select(kv => new KeyValuePair<string, ExistingGridLine?>(kv.Key, kv.Value.Line)).GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
