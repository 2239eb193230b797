/*
 * Turns a detections document into Revit elements and reports what happened. `LoadDetections`
 * reads the document, either inline or from a JSON file, and `MelnetroAuthoringPlan.Build`
 * converts it into planned levels, baselines, separators and rooms. `Author` then replays that
 * plan in phases inside one transaction: levels and plan views, baseline detail curves (reusing
 * matches and optionally purging orphans), room separation lines snapped onto wall centerlines,
 * rooms with fallback moves and recreation, tags, room↔baseline links, elevations and readback
 * entries. The phases share state through the claimed-curve set, the run→curve map and the room
 * sets and maps, and regenerations between phases let later phases see what earlier ones drew.
 * After a successful commit it writes readback.json and returns a "done" response; after a
 * rollback it returns a "rolled_back" response and writes nothing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Dralelor.RevitPlugin.Models;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Authors Melnetro detections into Revit plan views. <see cref="MelnetroAuthoringPlan"/> converts
/// detections.json to model coordinates with no I/O and <see cref="Author"/> replays that plan
/// inside one transaction.
/// </summary>
public static class MelnetroAuthoringService
{
    /// <summary>readback.json is derived data, so it lives under the user's application data
    /// folder rather than beside the project file.</summary>
    private const string ReadbackFolderName = "melnetro";

    /// <summary>One millimetre in feet, the matching tolerance for points and lines.</summary>
    private const double OneMmFt = 1.0 / 304.8;

    /// <summary>Roughly the smallest clear width between boundaries that Revit encloses.</summary>
    private const double MinEnclosableGapMm = 276;

    /// <summary>
    /// Used only by WriteReadback: the readback file is indented, and null-valued properties are
    /// left out of it.
    /// </summary>
    private static readonly JsonSerializerOptions FileJsonOptions = new JsonSerializerOptions
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>The whole export in one Revit transaction (baselines, separators, rooms,
    /// semantic writes), so a crash mid-export leaves nothing half-drawn.</summary>
    public static AuthorMelnetroResponse Author(Document doc, AuthorMelnetroCommand cmd)
    {
        // This runs before any transaction exists, so a missing or unparsable detections document
        // throws straight to the caller instead of becoming a failure entry.
        MelnetroDetections detections = LoadDetections(cmd);
        // The plan's own failures and unresolved entries seed the response lists, so planning
        // problems are reported alongside authoring problems.
        MelnetroAuthoringPlan.MelnetroPlan plan = MelnetroAuthoringPlan.Build(detections);
        var failures = new List<MelnetroFailure>(plan.Failures);
        var unresolved = new List<MelnetroUnresolvedEntry>(plan.Unresolved);
        // These lists feed the response; each is sent as null when empty on the success path.
        var authored = new List<MelnetroBaselineInfo>();
        var reused = new List<MelnetroBaselineInfo>();
        var orphaned = new List<MelnetroBaselineInfo>();
        var authoredRooms = new List<MelnetroRoomInfo>();
        var readback = new List<MelnetroReadbackEntry>();

        // separatorCount counts separation lines Revit created; dedupedSeparatorCount counts
        // planned lines that existing lines already fully covered.
        int separatorCount = 0;
        int dedupedSeparatorCount = 0;
        // The response reports this fixed name; the out value from MelnetroLineStyle.Ensure is
        // discarded.
        string lineStyleName = "MFX-BM LINE";
        string viewNames = "";
        // Stays null only if EnsureBindings is never reached; on rollback it is rewritten to
        // sidecar-only before being returned.
        MelnetroAssociationVerdict? associationVerdict = null;

        // With a using declaration, an exception that escapes Author after Start disposes the
        // unfinished transaction, which Revit rolls back.
        using var tx = new Transaction(doc, "Dralelor: Author Melnetro");
        // The collector is consulted after Commit: its captured errors become the rollback reason,
        // and the failures it resolved by default become unresolved entries.
        var collector = new BatchFailureHandler(null, true);
        FailureHandlingOptions options = tx.GetFailureHandlingOptions();
        options.SetFailuresPreprocessor(collector);
        options.SetClearAfterRollback(true);
        tx.SetFailureHandlingOptions(options);
        // Every model change below, including line style and binding setup, happens inside this
        // one transaction.
        tx.Start();

        // The style may be null; it is assigned only to newly drawn baselines, never to reused
        // ones.
        GraphicsStyle? lineStyle = MelnetroLineStyle.Ensure(doc, out _);

        // Detect once, carry the verdict on every readback entry and on the response.
        associationVerdict = MelnetroAssociation.EnsureBindings(doc);

        // One plan view per level, named from the options.
        var viewByLevel = new Dictionary<string, ViewPlan>(StringComparer.OrdinalIgnoreCase);
        // levelByName is filled before the view is resolved, so a level whose plan view fails can
        // still receive rooms, while its baselines, separators and tags are skipped for lack of a
        // view.
        var levelByName = new Dictionary<string, Level>(StringComparer.OrdinalIgnoreCase);
        foreach (MelnetroAuthoringPlan.PlannedLevel lvl in plan.Levels)
        {
            // The try is per level, so one failing level only drops that level's work and records
            // a failure keyed "level:<name>".
            try
            {
                Level level = MelnetroViewResolver.EnsureLevel(doc, lvl.Name, lvl.ElevationMm, out _);
                levelByName[lvl.Name] = level;
                ViewPlan view = MelnetroViewResolver.EnsurePlanView(doc, level, cmd.PlanViewName, out _);
                // The view enters viewByLevel only after this check returns, so any exception it
                // throws keeps the view out of every later phase.
                MelnetroViewResolver.RequireDetailCurveView(view);
                viewByLevel[lvl.Name] = view;
            }
            catch (Exception e)
            {
                failures.Add(new MelnetroFailure($"level:{lvl.Name}", e.Message));
            }
        }
        // Distinct collapses repeated view names into one entry in the comma-separated list
        // reported in both responses.
        viewNames = string.Join(", ", viewByLevel.Values.Select(v => v.Name).Distinct());

        // Existing Melnetro detail curves per resolved view, read once, so a re-run reuses
        // the lines it already drew.
        var curvesByView = new Dictionary<long, List<CurveElement>>();
        foreach (ViewPlan view in viewByLevel.Values)
        {
            // Keyed by the view's id value; the lookup inside the baseline loop relies on every
            // view in viewByLevel having an entry here.
            curvesByView[view.Id.Value] = MelnetroReadbackService.MelnetroCurvesInView(doc, view.Id);
        }

        // Ids of pre-existing curves that a planned run has reused; it stops two runs from
        // matching the same line and later decides which curves are orphans.
        var claimed = new HashSet<long>();
        // RunId to the drawn or reused curve and its view; a run that is absent here was never
        // drawn, so association, elevation and readback skip it.
        var baselineElements = new Dictionary<string, (CurveElement Curve, ViewPlan View)>(StringComparer.Ordinal);

        foreach (MelnetroAuthoringPlan.PlannedBaseline seg in plan.Baselines)
        {
            // A run on a level whose view failed is only recorded as a failure; nothing is drawn
            // for it.
            if (!viewByLevel.TryGetValue(seg.LevelName, out ViewPlan? view))
            {
                failures.Add(new MelnetroFailure(seg.RunId, $"no usable plan view on level '{seg.LevelName}'"));
                continue;
            }
            try
            {
                // Project the model point onto the view's plane.
                XYZ p0 = ToViewPlane(view, MelnetroPlanMath.MmToFt(seg.Segment.StartX), MelnetroPlanMath.MmToFt(seg.Segment.StartY));
                XYZ p1 = ToViewPlane(view, MelnetroPlanMath.MmToFt(seg.Segment.EndX), MelnetroPlanMath.MmToFt(seg.Segment.EndY));

                List<CurveElement> existing = curvesByView[view.Id.Value];
                // Only curves that existed before this run are candidates, so a line drawn earlier
                // in the same run is never reused.
                CurveElement? match = FindMatch(existing, claimed, p0, p1);
                if (match != null)
                {
                    claimed.Add(match.Id.Value);
                    baselineElements[seg.RunId] = (match, view);
                    reused.Add(Describe(doc, match));
                    // A reused line keeps its own length: report where it differs from the request.
                    double reusedMm = LengthMmOf(match);
                    // Example: a reused line of 2999.50 mm against a requested 3000.00 mm differs
                    // by 0.5 mm, which exceeds 0.03125, so the run is reported; the line is still
                    // reused unchanged.
                    if (Math.Abs(reusedMm - seg.Segment.LengthMm) > 0.03125)
                    {
                        unresolved.Add(new MelnetroUnresolvedEntry
                        {
                            Path = $"runs[{seg.RunId}].baseline_mm",
                            Reason = "an existing baseline within 1 mm was reused, so ElementId "
                                     + $"{match.Id.Value} keeps its length of {reusedMm:F2} mm "
                                     + $"rather than taking the requested {seg.Segment.LengthMm:F2} mm. "
                                     + "Delete the line and re-author if the new value is correct.",
                        });
                    }
                    // A reused line is not redrawn and gets no line-style change.
                    continue;
                }

                // A new curve is absent from curvesByView and is never added to claimed, so it can
                // never be counted as an orphan.
                var dc = doc.Create.NewDetailCurve(view, Line.CreateBound(p0, p1));
                dc.LineStyle = lineStyle;
                baselineElements[seg.RunId] = (dc, view);
                authored.Add(Describe(doc, dc));
                System.Diagnostics.Trace.TraceInformation(
                    $"[MelnetroAuthoringService] Drew baseline '{seg.RunId}' as ElementId={dc.Id.Value} in view '{view.Name}'.");
            }
            catch (Exception e)
            {
                failures.Add(new MelnetroFailure(seg.RunId, $"baseline not drawn: {e.Message}"));
            }
        }

        // Everything in a tracked view that no planned run claimed is an orphan.
        foreach ((long viewId, List<CurveElement> curves) in curvesByView)
        {
            foreach (CurveElement curve in curves)
            {
                if (!claimed.Contains(curve.Id.Value)) orphaned.Add(Describe(doc, curve));
            }
        }
        bool purged = false;
        // Without PurgeOrphans, orphans are only reported; when purging, the deletion is part of
        // the same transaction, so a rollback restores them.
        if (cmd.PurgeOrphans && orphaned.Count > 0)
        {
            try
            {
                doc.Delete(orphaned.Select(o => new ElementId(o.ElementId)).ToList());
                // purged becomes true only when Delete does not throw; orphaned still lists the
                // deleted lines so the response shows what was removed.
                purged = true;
                System.Diagnostics.Trace.TraceWarning(
                    $"[MelnetroAuthoringService] Purged {orphaned.Count} orphan MFX-BM LINE line(s) — caller set purgeOrphans.");
            }
            catch (Exception e)
            {
                failures.Add(new MelnetroFailure("purgeOrphans", e.Message));
            }
        }

        // Separation lines: chains of planned segments are snapped onto wall centerlines, and
        // only the part not already covered by an existing separation line is drawn.
        List<CurveElement> separatorScratch = SeparatorsInDocument(doc);
        // Separators are grouped case-insensitively, matching the comparer of the level and view
        // dictionaries they are looked up in.
        foreach (IGrouping<string, MelnetroAuthoringPlan.PlannedSeparator> byLevel
                 in plan.Separators.GroupBy(s => s.LevelName, StringComparer.OrdinalIgnoreCase))
        {
            // A level needs both a Level and a usable plan view: the level gives the height and
            // the view is passed to NewRoomBoundaryLines.
            if (!levelByName.TryGetValue(byLevel.Key, out Level? level)
                || !viewByLevel.TryGetValue(byLevel.Key, out ViewPlan? separatorView))
            {
                foreach (MelnetroAuthoringPlan.PlannedSeparator s in byLevel)
                {
                    failures.Add(new MelnetroFailure(s.Source, $"no usable level/view '{byLevel.Key}' for a separation line"));
                }
                continue;
            }
            // This single height is used to select existing lines, to place the sketch plane and
            // as the Z of every emitted point.
            double z = level.ProjectElevation;

            // All lines for one level are gathered here and created in a single
            // NewRoomBoundaryLines call after the loop.
            var toDraw = new CurveArray();
            int drawn = 0;

            // Every separation line already at this level's height counts as existing geometry.
            var existingEdges = new List<(double X1, double Y1, double X2, double Y2)>();
            // The scratch list covers every separation line in the document, and the 1 mm Z filter
            // keeps those at this level's height. It includes lines created for earlier levels in
            // this run, because they are appended to it after creation.
            foreach (CurveElement ce in separatorScratch)
            {
                Curve? c = ce.GeometryCurve;
                if (c == null) continue;
                XYZ p0 = c.GetEndPoint(0), p1 = c.GetEndPoint(1);
                if (Math.Abs(p0.Z - z) > OneMmFt || Math.Abs(p1.Z - z) > OneMmFt) continue;
                existingEdges.Add((p0.X, p0.Y, p1.X, p1.Y));
            }

            // Straight walls on this level: axis origin, unit direction, length and the reach
            // within which a parallel chain edge snaps onto the centerline.
            var wallZones = new List<(double PX, double PY, double UX, double UY, double Length, double Reach)>();
            // Only walls hosted on this level whose location is a straight line are snap targets;
            // curved walls are ignored.
            foreach (Wall w in new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>())
            {
                if (w.LevelId != level.Id) continue;
                if (w.Location is not LocationCurve lc || lc.Curve is not Line axis) continue;
                XYZ a = axis.GetEndPoint(0), b = axis.GetEndPoint(1);
                double length = MelnetroPlanMath.Distance(a.X, a.Y, b.X, b.Y);
                // Walls shorter than 1 mm are skipped, which also keeps the unit-direction
                // division from dividing by zero.
                if (length < OneMmFt) continue;
                // The reach is half the wall width plus 50 mm. Example: a wall 200 mm thick gets
                // 100 + 50 = 150 mm, in feet, on either side of its axis.
                wallZones.Add((a.X, a.Y, (b.X - a.X) / length, (b.Y - a.Y) / length,
                    length, w.Width / 2 + MelnetroPlanMath.MmToFt(50)));
            }
            double minSegFt = MelnetroPlanMath.MmToFt(1);          // 1 mm floor on drawn lines
            // maxCornerShiftFt limits how far ReintersectChain may use snapped lines when
            // re-intersecting corners; reach is the gap within which a segment continues the
            // current chain.
            double maxCornerShiftFt = MelnetroPlanMath.MmToFt(250);
            double reach = MelnetroPlanMath.MmToFt(25);
            // Counted per level and used only for the trace message below.
            int snappedEdges = 0;

            // Lines from every source on this level are collected first, and only then trimmed
            // against existing geometry.
            var emit = new List<(XYZ A, XYZ B, string Source)>();
            // Each source's segments are chained in plan order; chains never span two sources.
            foreach (IGrouping<string, MelnetroAuthoringPlan.PlannedSeparator> bySource
                     in byLevel.GroupBy(s => s.Source))
            {
                // Polyline vertices in feet for the chain being built; FlushChain empties the list
                // every time it runs.
                var chainVerts = new List<(double X, double Y)>();
                // Gives each chain edge a carrier line, either a wall axis or the edge itself,
                // passes the vertices and lines to ReintersectChain, and emits the resulting
                // consecutive vertex pairs as lines at height z.
                void FlushChain(string source)
                {
                    // A chain of fewer than two vertices has no edge, so it is discarded.
                    if (chainVerts.Count < 2) { chainVerts.Clear(); return; }
                    var snapped = new List<((double X, double Y) Point, (double X, double Y) Direction)>();
                    for (int i = 0; i + 1 < chainVerts.Count; i++)
                    {
                        (double X, double Y) from = chainVerts[i];
                        (double X, double Y) to = chainVerts[i + 1];
                        double elength = MelnetroPlanMath.Distance(from.X, from.Y, to.X, to.Y);
                        double ux = (to.X - from.X) / elength, uy = (to.Y - from.Y) / elength;
                        double mx = (from.X + to.X) / 2, my = (from.Y + to.Y) / 2;
                        // The first parallel wall whose zone covers at least half the edge wins.
                        ((double, double), (double, double))? snappedLine = null;
                        foreach ((double PX, double PY, double UX, double UY, double Length, double ProxReach) in wallZones)
                        {
                            // For unit vectors this cross product is the sine of the angle between
                            // them; above 0.05, which is about 2.9 degrees, the wall is not
                            // parallel enough to snap to.
                            if (Math.Abs(ux * UY - uy * UX) > 0.05) continue;
                            // This is the perpendicular distance from the edge midpoint to the
                            // wall's infinite axis, and it must be within the wall's reach.
                            if (Math.Abs((mx - PX) * UY - (my - PY) * UX) > ProxReach) continue;
                            // fa and fb are the edge endpoints projected along the wall axis, in
                            // feet from the axis start point.
                            double fa = (from.X - PX) * UX + (from.Y - PY) * UY;
                            double fb = (to.X - PX) * UX + (to.Y - PY) * UY;
                            double cutLow = Math.Max(Math.Min(fa, fb), -ProxReach);
                            double cutHigh = Math.Min(Math.Max(fa, fb), Length + ProxReach);
                            // Example: wall length 10 ft, reach 0.5 ft, edge projected from 8 to
                            // 14 ft (elength 6). cutLow is 8 and cutHigh is 10.5, an overlap of
                            // 2.5, which is less than 3, so this wall is rejected.
                            if (cutHigh - cutLow < 0.5 * elength) continue;
                            snappedLine = ((PX, PY), (UX, UY));
                            ++snappedEdges;
                            break;
                        }
                        // An edge with no qualifying wall keeps its own start point and direction
                        // as its line.
                        snapped.Add(snappedLine ?? ((from.X, from.Y), (ux, uy)));
                    }
                    // The original vertices travel with the per-edge lines; the returned vertices
                    // are what gets drawn.
                    List<(double X, double Y)> aligned =
                        MelnetroPlanMath.ReintersectChain(chainVerts, snapped, maxCornerShiftFt);
                    for (int i = 0; i + 1 < aligned.Count; i++)
                    {
                        // Pieces shorter than 1 mm after alignment are dropped rather than drawn.
                        if (MelnetroPlanMath.Distance(aligned[i].X, aligned[i].Y, aligned[i + 1].X, aligned[i + 1].Y) < minSegFt)
                            continue;
                        emit.Add((
                            new XYZ(aligned[i].X, aligned[i].Y, z),
                            new XYZ(aligned[i + 1].X, aligned[i + 1].Y, z),
                            source));
                    }
                    chainVerts.Clear();
                }
                // Segments are taken in the order the plan lists them for this source; that order
                // decides where chains break.
                foreach (MelnetroAuthoringPlan.PlannedSeparator s in bySource)
                {
                    double ax = MelnetroPlanMath.MmToFt(s.Segment.StartX), ay = MelnetroPlanMath.MmToFt(s.Segment.StartY);
                    double bx = MelnetroPlanMath.MmToFt(s.Segment.EndX), by = MelnetroPlanMath.MmToFt(s.Segment.EndY);
                    // Segments shorter than 1 mm are skipped before they can join a chain.
                    if (MelnetroPlanMath.Distance(ax, ay, bx, by) < minSegFt) continue;
                    if (chainVerts.Count > 0)
                    {
                        // A segment that does not start where the chain ends starts a new chain.
                        if (MelnetroPlanMath.Distance(chainVerts[^1].X, chainVerts[^1].Y, ax, ay) > reach)
                            FlushChain(bySource.Key);
                    }
                    // When a segment continues the chain, only its end is appended, so its start
                    // is replaced by the previous end. This closes gaps of up to 25 mm.
                    if (chainVerts.Count == 0) chainVerts.Add((ax, ay));
                    chainVerts.Add((bx, by));
                }
                // The last chain of each source is emitted here, because the loop only flushes
                // when a chain breaks.
                FlushChain(bySource.Key);
            }

            // Draw only the parts of each line that no collinear existing line already covers.
            foreach ((XYZ start, XYZ end, string source) in emit)
            {
                try
                {
                    // emit holds only pieces of at least 1 mm, so length is nonzero and the
                    // direction is a unit vector.
                    double length = MelnetroPlanMath.Distance(start.X, start.Y, end.X, end.Y);
                    double dirX = (end.X - start.X) / length;
                    double dirY = (end.Y - start.Y) / length;
                    var covered = new List<(double, double)>();
                    foreach ((double x1, double y1, double x2, double y2) in existingEdges)
                    {
                        // These are the perpendicular distances of an existing line's endpoints
                        // from this line's infinite extension; both must be within 1 mm for the
                        // existing line to count as collinear.
                        double off1 = Math.Abs((x1 - start.X) * dirY - (y1 - start.Y) * dirX);
                        double off2 = Math.Abs((x2 - start.X) * dirY - (y2 - start.Y) * dirX);
                        if (off1 > OneMmFt || off2 > OneMmFt) continue;
                        // t1 and t2 are positions along this line in feet from start; they can be
                        // negative or beyond length when the existing line overhangs. Example:
                        // start (0,0), direction (1,0), existing (2,0.001)-(6,0): the offsets are
                        // 0.001 ft (under 1 mm), so covered gets (2,6).
                        double t1 = (x1 - start.X) * dirX + (y1 - start.Y) * dirY;
                        double t2 = (x2 - start.X) * dirX + (y2 - start.Y) * dirY;
                        covered.Add((Math.Min(t1, t2), Math.Max(t1, t2)));
                    }
                    // The remaining pieces are (from,to) distances along this line, measured like
                    // t, with 1 mm as the minimum piece length.
                    List<(double, double)> remaining = MelnetroPlanMath.SubtractIntervals(length, covered, minSegFt);
                    // A line that is fully covered adds nothing and is counted as deduplicated.
                    if (remaining.Count == 0)
                    {
                        dedupedSeparatorCount++;
                        continue;
                    }
                    foreach ((double from, double to) cut in remaining)
                    {
                        var p = new XYZ(start.X + dirX * cut.from, start.Y + dirY * cut.from, z);
                        var q = new XYZ(start.X + dirX * cut.to, start.Y + dirY * cut.to, z);
                        toDraw.Append(Line.CreateBound(p, q));
                        drawn++;
                        // Each piece queued for drawing is added to existingEdges, so a later
                        // overlapping emitted line on this level is not drawn twice.
                        existingEdges.Add((p.X, p.Y, q.X, q.Y));
                    }
                }
                catch (Exception e)
                {
                    failures.Add(new MelnetroFailure(source, $"separation line not drawn: {e.Message}"));
                }
            }

            if (snappedEdges > 0)
            {
                System.Diagnostics.Trace.TraceInformation(
                    $"[MelnetroAuthoringService] Snapped {snappedEdges} ring edge(s) onto wall "
                    + $"centerlines on '{byLevel.Key}' — one boundary per wall, corners re-intersected.");
            }

            // A level with nothing left to draw creates no sketch plane.
            if (drawn == 0) continue;
            try
            {
                // A horizontal plane at the level height; the queued lines already sit at that Z.
                var plane = SketchPlane.Create(doc, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, z)));
                ModelCurveArray? created = doc.Create.NewRoomBoundaryLines(plane, toDraw, separatorView);
                // Only lines Revit actually created are counted, so a null result adds zero.
                separatorCount += created?.Size ?? 0;
                if (created != null)
                {
                    // The new lines join the scratch list, so levels processed later in this run
                    // see them as existing.
                    foreach (ModelCurve mc in created) separatorScratch.Add(mc);
                }
            }
            catch (Exception e)
            {
                failures.Add(new MelnetroFailure(
                    $"separators:{byLevel.Key}", $"{drawn} separation line(s) not drawn: {e.Message}"));
            }
        }

        // Every separation line is in the regenerated document before any room is placed.
        using (Regen.Time("MelnetroAuthoringService"))
        {
            doc.Regenerate();
        }

        // roomByKey maps RoomId to the room used for it. Consumed rooms are excluded from reuse
        // and from the stale-duplicate report; created rooms alone are eligible for fallback moves
        // and are traced as "created".
        var roomByKey = new Dictionary<string, Room>(StringComparer.Ordinal);
        var roomsConsumedThisRun = new HashSet<ElementId>();
        var roomsCreatedThisRun = new HashSet<ElementId>();
        foreach (MelnetroAuthoringPlan.PlannedRoom room in plan.Rooms)
        {
            if (room.PointX == null || room.PointY == null) continue;        // unplaceable — recorded
            double pointX = room.PointX.Value, pointY = room.PointY.Value;
            if (!levelByName.TryGetValue(room.LevelName, out Level? roomLevel))
            {
                failures.Add(new MelnetroFailure(room.RoomId, $"no level '{room.LevelName}' for this room"));
                continue;
            }
            try
            {
                // Z is 0 here because NewRoom takes only UV and RoomClaimsPoint replaces Z with
                // the level's elevation.
                var pointFt = new XYZ(MelnetroPlanMath.MmToFt(pointX), MelnetroPlanMath.MmToFt(pointY), 0);
                // Reuse is tried first, so a re-run claims the room already at that point instead
                // of stacking a new one there.
                Room? existing = FindReusableRoom(doc, roomLevel, room.Number, pointFt, roomsConsumedThisRun);
                Room? roomElement = existing ?? doc.Create.NewRoom(roomLevel, new UV(pointFt.X, pointFt.Y));
                // Recording the room as consumed right away stops a later planned room in this
                // loop from reusing the same element.
                if (roomElement != null) roomsConsumedThisRun.Add(roomElement.Id);
                if (roomElement != null && existing == null) roomsCreatedThisRun.Add(roomElement.Id);
                if (roomElement == null)
                {
                    failures.Add(new MelnetroFailure(room.RoomId,
                        $"Revit refused to place a room at ({pointX:F1}, {pointY:F1}) mm on '{roomLevel.Name}'"));
                    continue;
                }

                SetIfWritable(roomElement, BuiltInParameter.ROOM_NAME, room.Name);
                bool numberSet = SetIfWritable(roomElement, BuiltInParameter.ROOM_NUMBER, room.Number);
                // A failed number write is reported only when a number was requested; the room
                // keeps whatever number Revit gave it.
                if (!numberSet && !string.IsNullOrEmpty(room.Number))
                {
                    unresolved.Add(new MelnetroUnresolvedEntry
                    {
                        Path = $"rooms[{room.RoomId}].number",
                        Reason = $"Revit would not accept room number '{room.Number}' "
                                 + $"(most likely already used on '{roomLevel.Name}'); the room kept "
                                 + $"'{RoomNumberOf(roomElement)}'. The room↔baseline natural key uses the "
                                 + "number Revit kept, not the requested one.",
                    });
                }

                // roomByKey is filled only when the room exists and no exception occurred, so
                // later phases see only rooms that were placed.
                roomByKey[room.RoomId] = roomElement;
            }
            catch (Exception e)
            {
                failures.Add(new MelnetroFailure(room.RoomId, $"room not created: {e.Message}"));
            }
        }

        using (Regen.Time("MelnetroAuthoringService"))
        {
            // Regeneration makes Area reflect the separation lines and placements before enclosure
            // is tested.
            doc.Regenerate();
        }

        // A freshly created room that did not enclose is moved through the plan's fallback
        // points until Revit encloses it.
        foreach (MelnetroAuthoringPlan.PlannedRoom room in plan.Rooms)
        {
            if (!roomByKey.TryGetValue(room.RoomId, out Room? roomElement)) continue;
            // Only rooms created this run are moved; a reused room with zero area keeps its
            // position and is reported later as not enclosed.
            if (!roomsCreatedThisRun.Contains(roomElement.Id) || roomElement.Area > 1e-6) continue;
            MelnetroAuthoringPlan.RingBoundsMm? bounds = room.RingBounds;
            // A ring already flagged as below the enclosable minimum is not tried, since no
            // placement could enclose it.
            if (bounds != null && bounds.BelowEnclosableMinimum) continue;
            IReadOnlyList<(double, double)>? fallback = room.FallbackPoints;
            // The loop starts at index 1, so entry 0 is never a move target; with at most one
            // entry there is nothing to try.
            if (fallback == null || fallback.Count <= 1) continue;
            if (roomElement.Location is not LocationPoint location) continue;

            // The loop stops at the first candidate that yields area. Example: four points,
            // enclosing at candidate 2, reports "fallback point 3 of 4".
            for (int candidate = 1; candidate < fallback.Count && roomElement.Area <= 1e-6; candidate++)
            {
                var target = new XYZ(MelnetroPlanMath.MmToFt(fallback[candidate].Item1),
                    MelnetroPlanMath.MmToFt(fallback[candidate].Item2), location.Point.Z);
                try
                {
                    // The move vector is the target minus the room's current location point, with
                    // Z kept at the location's height.
                    ElementTransformUtils.MoveElement(doc, roomElement.Id, target - location.Point);
                    using (Regen.Time("MelnetroAuthoringService"))
                    {
                        doc.Regenerate();
                    }
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.TraceWarning(
                        $"[MelnetroAuthoringService] Could not move room '{room.Name}' "
                        + $"({room.Number}) to candidate {candidate + 1}: {e.Message}");
                    // After a failed move the room stays where it is, and later candidates are not
                    // tried.
                    break;
                }
                if (roomElement.Area > 1e-6)
                {
                    unresolved.Add(new MelnetroUnresolvedEntry
                    {
                        Path = $"rooms[{room.RoomId}]",
                        Reason = $"room '{room.Name}' ({room.Number}) was not enclosed "
                                 + $"at its first placement point and was moved to fallback point {candidate + 1} of {fallback.Count}, where Revit encloses it — check "
                                 + "the room boundaries if its position looks off.",
                    });
                }
            }
        }

        using (Regen.Time("MelnetroAuthoringService"))
        {
            doc.Regenerate();
        }

        // An enclosed room the plan view does not display is deleted and recreated at the
        // same point.
        HashSet<ElementId> roomsVisible = RoomsVisibleInPlans(doc, viewByLevel.Values);
        // Visibility is collected once, before any recreation in this loop.
        foreach (MelnetroAuthoringPlan.PlannedRoom room in plan.Rooms)
        {
            if (!roomByKey.TryGetValue(room.RoomId, out Room? shown)) continue;
            // Only enclosed rooms missing from every resolved plan view are recreated; unenclosed
            // rooms are left for the not-enclosed report.
            if (shown.Area <= 1e-6 || roomsVisible.Contains(shown.Id)) continue;
            if (!levelByName.TryGetValue(room.LevelName, out Level? roomLevel)) continue;
            XYZ? point = (shown.Location as LocationPoint)?.Point;
            if (point == null) continue;

            long oldId = shown.Id.Value;
            try
            {
                // The old room is deleted before the new one is placed; if placement then fails,
                // the key is removed so tagging, linking and reporting skip this room.
                doc.Delete(shown.Id);
                Room? fresh = doc.Create.NewRoom(roomLevel, new UV(point.X, point.Y));
                if (fresh == null)
                {
                    failures.Add(new MelnetroFailure(room.RoomId,
                        $"the plan view refused to display room {oldId}; it was deleted for "
                        + "recreation but Revit declined to place a fresh room at the same point"));
                    roomByKey.Remove(room.RoomId);
                    continue;
                }
                // The fresh room is marked consumed and created, so the stale-duplicate scan
                // ignores it and the trace reports it as created.
                roomsConsumedThisRun.Add(fresh.Id);
                roomsCreatedThisRun.Add(fresh.Id);
                roomByKey[room.RoomId] = fresh;
                SetIfWritable(fresh, BuiltInParameter.ROOM_NAME, room.Name);
                // Unlike first placement, a refused number here is not reported.
                SetIfWritable(fresh, BuiltInParameter.ROOM_NUMBER, room.Number);
                using (Regen.Time("MelnetroAuthoringService"))
                {
                    doc.Regenerate();
                }

                // Visibility is queried again after regeneration, so healed reflects the fresh
                // room's state.
                bool healed = RoomsVisibleInPlans(doc, viewByLevel.Values).Contains(fresh.Id);
                string reason = !healed
                    ? $"room '{room.Name}' ({room.Number}) is enclosed but the "
                      + "plan view refuses to display it, and recreating it fresh (new id "
                      + $"{fresh.Id.Value}, was {oldId}) did not help — the refusal follows the "
                      + "REGION, not the element. Check the view's filters and color scheme, or place a room by hand in that region to compare."
                    : $"room '{room.Name}' ({room.Number}) was enclosed but the "
                      + "plan view refused to display it (a Revit room element can go display-dead after repeated delete/redraw cycles). It was recreated "
                      + $"fresh at the same point (new id {fresh.Id.Value}, was {oldId}) and "
                      + "the view now displays it.";
                // An entry is added whether or not recreation helped; only its wording differs.
                unresolved.Add(new MelnetroUnresolvedEntry
                {
                    Path = $"rooms[{room.RoomId}]",
                    Reason = reason,
                });
                System.Diagnostics.Trace.TraceInformation(
                    $"[MelnetroAuthoringService] Recreated display-refused room "
                    + $"'{room.Name}' ({room.Number}): {oldId} -> {fresh.Id.Value}, "
                    + $"healed={healed}");
            }
            catch (Exception e)
            {
                failures.Add(new MelnetroFailure(room.RoomId, $"display-refused room not recreated: {e.Message}"));
            }
        }

        // Tag every room that has no tag in its level's plan view yet.
        int tagCount = 0;
        // Tags go only into the plan view of the room's own level, and rooms without a resolved
        // view are skipped.
        foreach (MelnetroAuthoringPlan.PlannedRoom room in plan.Rooms)
        {
            if (!roomByKey.TryGetValue(room.RoomId, out Room? taggable)
                || !viewByLevel.TryGetValue(room.LevelName, out ViewPlan? tagView))
            {
                continue;
            }
            try
            {
                XYZ? tagPoint = (taggable.Location as LocationPoint)?.Point;
                if (tagPoint == null) continue;
                // An existing tag for this room in that view stops a re-run from adding a second
                // tag.
                bool alreadyTagged = new FilteredElementCollector(doc, tagView.Id)
                    .OfCategory(BuiltInCategory.OST_RoomTags)
                    .WhereElementIsNotElementType()
                    .OfType<RoomTag>()
                    .Any(t => t.Room?.Id == taggable.Id);
                if (alreadyTagged) continue;

                // The tag is placed at the room's location point in the level's plan view.
                RoomTag? tag = doc.Create.NewRoomTag(new LinkElementId(taggable.Id), new UV(tagPoint.X, tagPoint.Y), tagView.Id);
                if (tag == null)
                {
                    System.Diagnostics.Trace.TraceWarning(
                        $"[MelnetroAuthoringService] Revit DECLINED a tag for room '{room.Name}' "
                        + $"({room.Number}) in view '{tagView.Name}' — NewRoomTag returned null. "
                        + "That usually means the view will not display this room (phase/level/visibility).");
                    continue;
                }
                System.Diagnostics.Trace.TraceInformation(
                    $"[MelnetroAuthoringService] Tagged room '{room.Name}' ({room.Number}) "
                    + $"as RoomTag ElementId={tag.Id.Value} in view '{tagView.Name}'.");
                tagCount++;
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.TraceWarning(
                    $"[MelnetroAuthoringService] Could not tag room '{room.Name}': {e.Message}");
            }
        }

        // Rooms this run did not claim that still carry a planned number are reported as
        // stale duplicates.
        var plannedNumbers = new HashSet<string>(
            plan.Rooms.Where(r => !string.IsNullOrEmpty(r.Number)).Select(r => r.Number),
            StringComparer.Ordinal);
        // Every room in the document is scanned, on any level, and compared by exact number.
        foreach (Room other in new FilteredElementCollector(doc)
                     .OfCategory(BuiltInCategory.OST_Rooms)
                     .WhereElementIsNotElementType()
                     .OfType<Room>())
        {
            try
            {
                // Rooms this run reused, created or recreated are never reported as stale.
                if (roomsConsumedThisRun.Contains(other.Id)) continue;
                string number = RoomNumberOf(other);
                if (string.IsNullOrEmpty(number) || !plannedNumbers.Contains(number)) continue;
                XYZ? at = (other.Location as LocationPoint)?.Point;
                if (at == null) continue;

                unresolved.Add(new MelnetroUnresolvedEntry
                {
                    Path = $"rooms[number {number}]",
                    Reason = $"another Revit room ALSO carries number {number}: "
                             + $"'{other.Name}' (ElementId {other.Id.Value}, at "
                             + $"({MelnetroPlanMath.FtToMm(at.X):F0}, {MelnetroPlanMath.FtToMm(at.Y):F0}) mm) — a stale "
                             + "duplicate left by an earlier export, or a manually placed room. It can squat another room's region as \"Redundant Room\": review it (Manage → Inquiry → Select by ID) and delete it if it is stale.",
                });
                System.Diagnostics.Trace.TraceWarning(
                    $"[MelnetroAuthoringService] Stale duplicate room: '{other.Name}' "
                    + $"({number}) ElementId={other.Id.Value} holds a planned number but was "
                    + "claimed by no planned room this run.");
            }
            catch
            {
                // A room that cannot be read is simply not reported.
            }
        }

        // Room↔baseline links, written onto each room that owns drawn baselines.
        var memoryStampedOnRoom = new Dictionary<string, bool>(StringComparer.Ordinal);
        // Each room collects the planned baselines that name its RoomId and were actually drawn or
        // reused.
        foreach ((string roomId, Room room) in roomByKey)
        {
            List<MelnetroAssociation.BaselineRef> refs = plan.Baselines
                .Where(b => string.Equals(b.RoomId, roomId, StringComparison.Ordinal))
                .Where(b => baselineElements.ContainsKey(b.RunId))
                .Select(b => new MelnetroAssociation.BaselineRef(
                    RoomNumberOf(room),
                    b.FaceIndex,
                    baselineElements[b.RunId].Curve.Id.Value,
                    LengthMmOf(baselineElements[b.RunId].Curve)))
                .ToList();
            // A room with no drawn baselines gets no link and no entry in memoryStampedOnRoom, so
            // its baselines' readback reports sidecar-only.
            if (refs.Count == 0) continue;

            // The result is remembered per room and later decides each baseline's association flag
            // in the readback.
            bool written = MelnetroAssociation.WriteRoomBaselines(room, refs);
            memoryStampedOnRoom[roomId] = written;
            if (!written)
            {
                unresolved.Add(new MelnetroUnresolvedEntry
                {
                    Path = $"rooms[{roomId}].MFX - Baselines",
                    Reason = "the room↔baseline link could not be written to the model (mechanism '"
                             + (associationVerdict?.Mechanism ?? "sidecar-only")
                             + "'); readback.json still carries it, but nothing in the RVT does.",
                });
            }
        }

        // This second visibility pass feeds only the per-room trace below.
        HashSet<ElementId> roomsVisibleAfter = RoomsVisibleInPlans(doc, viewByLevel.Values);
        foreach (MelnetroAuthoringPlan.PlannedRoom room in plan.Rooms)
        {
            if (!roomByKey.TryGetValue(room.RoomId, out Room? roomElement)) continue;

            // Area is in square feet; multiplying by MmPerFoot twice converts it before rounding
            // to one decimal place.
            double sqFt = roomElement.Area;
            authoredRooms.Add(new MelnetroRoomInfo(
                room.RoomId,
                roomElement.Id.Value,
                RoomNumberOf(roomElement),
                roomElement.Name,
                sqFt > 1e-6,
                Math.Round(sqFt * MelnetroPlanMath.MmPerFoot * MelnetroPlanMath.MmPerFoot, 1)));

            XYZ? placed = (roomElement.Location as LocationPoint)?.Point;
            string phase;
            try
            {
                // The phase is looked up only for the trace line; any failure gives "?".
                ElementId? phaseId = roomElement.get_Parameter(BuiltInParameter.ROOM_PHASE)?.AsElementId();
                phase = (phaseId == null ? null : doc.GetElement(phaseId)?.Name) ?? "?";
            }
            catch
            {
                phase = "?";
            }
            System.Diagnostics.Trace.TraceInformation(
                $"[MelnetroAuthoringService] Room '{roomElement.Name}' ({RoomNumberOf(roomElement)}) "
                + $"{(roomsCreatedThisRun.Contains(roomElement.Id) ? "created" : "reused")} as ElementId={roomElement.Id.Value}"
                + (placed != null ? $" at ({MelnetroPlanMath.FtToMm(placed.X):F0}, {MelnetroPlanMath.FtToMm(placed.Y):F0}, "
                                    + $"z {MelnetroPlanMath.FtToMm(placed.Z):F0}) mm" : ", location=NONE")
                + $", level='{roomElement.Level?.Name ?? "?"}' (id {roomElement.LevelId.Value}), phase='{phase}'"
                + $", visibleInPlan={roomsVisibleAfter.Contains(roomElement.Id)}"
                + $", enclosed={sqFt > 1e-6}, area={sqFt * 0.092903:F2} m²");

            // Every room that is still unenclosed produces one unresolved entry, whose reason
            // depends on its traced extents.
            if (sqFt <= 1e-6)
            {
                string reason;
                MelnetroAuthoringPlan.RingBoundsMm? unenclosableElementBounds = room.RingBounds;
                if (unenclosableElementBounds != null && unenclosableElementBounds.BelowEnclosableMinimum)
                {
                    reason = $"room '{room.Name}' ({room.Number}) placed but NOT enclosed — "
                             + $"its traced extents ({unenclosableElementBounds.MaxX - unenclosableElementBounds.MinX:F0} × "
                             + $"{unenclosableElementBounds.MaxY - unenclosableElementBounds.MinY:F0} mm) "
                             + $"are below Revit's minimum enclosable room size (roughly {MinEnclosableGapMm:F0} mm "
                             + "between boundaries), so "
                             + "NO arrangement of separation lines can enclose it. Likely a trace artifact: delete "
                             + "the space, or widen the trace if it is a real room.";
                }
                else
                {
                    // The wall list is empty when there are no bounds, no walls nearby or an
                    // error, and then the wall sentence is left out.
                    string nearby = NearbyWallsDescription(doc, room.RingBounds);
                    reason = $"room '{room.Name}' ({room.Number}) placed but NOT enclosed "
                             + "(area 0) — its boundaries do not close a region Revit can compute. "
                             + (nearby.Length > 0
                                 ? "It sits against " + nearby + "; Revit ignores separation lines that overlap walls, "
                                   + "and a sliver loses its clear width to the wall faces "
                                   + $"(Revit needs roughly {MinEnclosableGapMm:F0} mm "
                                   + "clear). Delete the space or widen the trace if it is a real room. "
                                 : "")
                             + "The room exists and is numbered; its area and any area-based schedule are meaningless until it encloses.";
                }
                unresolved.Add(new MelnetroUnresolvedEntry
                {
                    Path = $"rooms[{room.RoomId}]",
                    Reason = reason,
                });
            }
        }

        // Filled only when CreateElevations is set; readback falls back to (false, "") for runs
        // missing here.
        var elevationByRun = new Dictionary<string, MelnetroElevationViewInfo>(StringComparer.Ordinal);
        if (cmd.CreateElevations)
        {
            ViewSheet? sheet = null;
            // sheet stays null when not requested or when EnsureSheet fails, and elevations are
            // still created without it.
            if (cmd.PlaceElevationsOnSheet)
            {
                try
                {
                    sheet = MelnetroViewResolver.EnsureSheet(doc, "MFX - Elevations");
                }
                catch (Exception e)
                {
                    failures.Add(new MelnetroFailure("elevationSheet", e.Message));
                }
            }
            // Only runs with a drawn or reused baseline get an elevation.
            foreach (MelnetroAuthoringPlan.PlannedBaseline seg in plan.Baselines)
            {
                if (!baselineElements.TryGetValue(seg.RunId, out (CurveElement Curve, ViewPlan View) got))
                {
                    continue;
                }
                string viewName = MelnetroViewResolver.ElevationViewName(seg.RunId);
                try
                {
                    // An elevation found by the run-derived name is reused, and its detail number
                    // is reported as it stands.
                    ViewSection? existing = MelnetroViewResolver.FindElevation(doc, viewName);
                    if (existing != null)
                    {
                        elevationByRun[seg.RunId] = new MelnetroElevationViewInfo(true,
                            existing.get_Parameter(BuiltInParameter.VIEWER_DETAIL_NUMBER)?.AsString() ?? "");
                        continue;
                    }
                    (double SideX, double SideY)? side = seg.RoomSideUnit;
                    // Without a room-side unit vector the viewing side is unknown, so no elevation
                    // is made and the number stays "".
                    if (side == null)
                    {
                        elevationByRun[seg.RunId] = new MelnetroElevationViewInfo(false, "");
                        unresolved.Add(new MelnetroUnresolvedEntry
                        {
                            Path = $"runs[{seg.RunId}].ElevationNumber",
                            Reason = "no elevation created: the run has neither an owning room with "
                                     + "a boundary nor a centerline_mm, so which side the elevation "
                                     + "is viewed FROM cannot be determined. Emitting \"\" per the contract.",
                        });
                        continue;
                    }
                    // The eye sits 500 mm off the run's midpoint, on the room side, at the view's height.
                    double midX = MelnetroPlanMath.MmToFt((seg.Segment.StartX + seg.Segment.EndX) / 2);
                    double midY = MelnetroPlanMath.MmToFt((seg.Segment.StartY + seg.Segment.EndY) / 2);
                    double eyeOffsetFt = MelnetroPlanMath.MmToFt(500);
                    XYZ eyePoint = new XYZ(midX + side.Value.SideX * eyeOffsetFt,
                                           midY + side.Value.SideY * eyeOffsetFt,
                                           got.View.Origin.Z);
                    // The crop is sized from this run's own length.
                    double lineLengthFt = MelnetroPlanMath.MmToFt(MelnetroPlanMath.Distance(
                        seg.Segment.StartX, seg.Segment.StartY,
                        seg.Segment.EndX, seg.Segment.EndY));

                    (ViewSection? elevation, string number, string? diagnostic) = MelnetroViewResolver
                        .CreateElevation(doc, got.View, eyePoint, new XYZ(side.Value.SideX, side.Value.SideY, 0),
                            seg.ElevationOrder.ToString(), viewName, sheet, lineLengthFt);
                    // elevation != null is the created flag; the number can be "" even when the
                    // view exists, and is then reported below.
                    elevationByRun[seg.RunId] = new MelnetroElevationViewInfo(elevation != null, number);
                    if (number.Length == 0)
                    {
                        unresolved.Add(new MelnetroUnresolvedEntry
                        {
                            Path = $"runs[{seg.RunId}].ElevationNumber",
                            Reason = $"Detail Number not set{(diagnostic == null ? "" : ": " + diagnostic)}. "
                                     + "Emitting \"\" per the contract — never \"-\".",
                        });
                    }
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.TraceError(
                        $"[MelnetroAuthoringService] Elevation for '{seg.RunId}' failed: {e}");
                    failures.Add(new MelnetroFailure($"elevation:{seg.RunId}", e.Message));
                    elevationByRun[seg.RunId] = new MelnetroElevationViewInfo(false, "");
                }
            }
        }

        // The readback uses the curve's real geometry, so reused lines report their own endpoints
        // and length, not the requested ones.
        foreach (MelnetroAuthoringPlan.PlannedBaseline seg in plan.Baselines)
        {
            if (!baselineElements.TryGetValue(seg.RunId, out (CurveElement Curve, ViewPlan View) got)) continue;
            Curve? curve = got.Curve.GeometryCurve;
            if (curve == null) continue;

            XYZ a = curve.GetEndPoint(0), b = curve.GetEndPoint(1);
            // A baseline counts as associated only if its room's link write returned true.
            bool roomAssociated = seg.RoomId != null
                && memoryStampedOnRoom.TryGetValue(seg.RoomId, out bool stamped) && stamped;
            // Runs without an association always report sidecar-only; associated runs report the
            // verdict's mechanism.
            string associationMechanism = !roomAssociated ? "sidecar-only" : associationVerdict?.Mechanism ?? "sidecar-only";
            readback.Add(new MelnetroReadbackEntry(
                seg.RunId,
                got.Curve.Id.Value,
                got.View.Name,
                new List<double> { MelnetroPlanMath.FtToMm(a.X), MelnetroPlanMath.FtToMm(a.Y) },
                new List<double> { MelnetroPlanMath.FtToMm(b.X), MelnetroPlanMath.FtToMm(b.Y) },
                MelnetroPlanMath.FtToMm(curve.Length),
                new MelnetroRoomAssociation(associationMechanism, roomAssociated),
                elevationByRun.TryGetValue(seg.RunId, out MelnetroElevationViewInfo? elev)
                    ? elev
                    : new MelnetroElevationViewInfo(false, "")
            ));
        }

        // Commit can still fail on errors raised during it, so the status is checked rather than
        // assumed.
        TransactionStatus status = tx.Commit();
        if (status != TransactionStatus.Committed)
        {
            // Captured errors are preferred; otherwise the reason names the final status.
            string reason = collector.CapturedErrors.Count > 0
                ? string.Join("; ", collector.CapturedErrors)
                : $"transaction ended as {status}";
            System.Diagnostics.Trace.TraceError(
                $"[MelnetroAuthoringService] author_melnetro {cmd.RequestId} ROLLED BACK: {reason}");
            failures.Add(new MelnetroFailure("transaction",
                $"Revit rolled the transaction back — nothing was authored: {reason}"));

            // The record copy keeps the verdict's other fields but forces sidecar-only, because
            // the binding was undone along with everything else.
            MelnetroAssociationVerdict? rolledBackVerdict = associationVerdict == null
                ? null
                : associationVerdict with
                {
                    Mechanism = "sidecar-only",
                    Evidence = $"{associationVerdict.Evidence} [Transaction rolled back — the "
                               + $"'{associationVerdict.Mechanism}' binding was undone with everything else.]",
                };
            // Since nothing persisted, ids, lists and counts go out as null, false or 0; failures
            // always holds at least the transaction entry.
            return new AuthorMelnetroResponse(
                cmd.RequestId,
                "author_melnetro_response",
                "rolled_back",
                lineStyleName,
                viewNames,
                null,
                null,
                null,
                null,
                null,
                false,
                0,
                0,
                0,
                null,
                rolledBackVerdict,
                failures,
                unresolved.Count > 0 ? unresolved : null);
        }

        // Readback is written only after the transaction commits: a rolled-back pass must not
        // publish ElementIds that no longer exist in any model.
        string? readbackPath = null;
        try
        {
            // The path is resolved only now, so a bad path cannot affect the committed model, only
            // the readback.
            readbackPath = ResolveReadbackPath(cmd.ReadbackPath, detections.Project?.Name);
            WriteReadback(readbackPath, readback);
        }
        catch (Exception e)
        {
            // A failed write clears readbackPath so the response never names a file that was not
            // written.
            failures.Add(new MelnetroFailure("readback.json", $"not written: {e.Message}"));
            readbackPath = null;
        }

        // Default resolutions are reported only after a successful commit, because only then did
        // those model changes persist.
        foreach (string defaulted in collector.ResolvedByDefaultResolution)
        {
            unresolved.Add(new MelnetroUnresolvedEntry
            {
                Path = "transaction.failures",
                Reason = "a Revit failure was auto-resolved with its default resolution so the "
                         + $"authoring could proceed: \"{defaulted}\" — review the model change "
                         + "(typically two walls unjoined).",
            });
        }

        System.Diagnostics.Trace.TraceInformation(
            $"[MelnetroAuthoringService] author_melnetro {cmd.RequestId} complete: {authored.Count} baselines created, "
            + $"{reused.Count} reused, {orphaned.Count} orphaned, {separatorCount} separators created, "
            + $"{authoredRooms.Count} rooms, {failures.Count} failures, {collector.ResolvedByDefaultResolution.Count} "
            + $"default-resolved, mechanism={associationVerdict?.Mechanism}");
        // Empty lists become null, matching the response's optional fields.
        return new AuthorMelnetroResponse(
            cmd.RequestId,
            "author_melnetro_response",
            "done",
            lineStyleName,
            viewNames,
            readbackPath,
            readback.Count > 0 ? readback : null,
            authored.Count > 0 ? authored : null,
            reused.Count > 0 ? reused : null,
            orphaned.Count > 0 ? orphaned : null,
            purged,
            separatorCount,
            dedupedSeparatorCount,
            tagCount,
            authoredRooms.Count > 0 ? authoredRooms : null,
            associationVerdict,
            failures.Count > 0 ? failures : null,
            unresolved.Count > 0 ? unresolved : null
        );
    }

    /// <summary>Inline detections win; otherwise detections.json is read from the given path.</summary>
    public static MelnetroDetections LoadDetections(AuthorMelnetroCommand cmd)
    {
        // Inline detections take priority even when a path is also given.
        if (cmd.Detections != null)
        {
            return Normalize(cmd.Detections);
        }
        if (string.IsNullOrWhiteSpace(cmd.DetectionsPath))
        {
            throw new InvalidOperationException(
                "author_melnetro needs either an inline `detections` object or a `detectionsPath`.");
        }
        // The path is made absolute so both the error message and the read use the full location.
        string fullPath = Path.GetFullPath(cmd.DetectionsPath);
        if (!File.Exists(fullPath))
        {
            throw new FileNotFoundException("detections.json not found: " + fullPath, fullPath);
        }
        string json = File.ReadAllText(fullPath);
        // Property names match case-insensitively, so the document's casing need not match the
        // model classes.
        var jsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        MelnetroDetections parsed = JsonSerializer.Deserialize<MelnetroDetections>(json, jsonOptions)
            ?? throw new InvalidOperationException("'" + fullPath + "' did not parse as a detections document.");
        return Normalize(parsed);
    }

    /// <summary>Replaces missing collections with empty ones.</summary>
    public static MelnetroDetections Normalize(MelnetroDetections detections)
    {
        // After this every collection is non-null, though any of them may be empty.
        detections.Levels ??= new List<MelnetroLevelSpec>();
        detections.Rooms ??= new List<MelnetroRoomSpec>();
        detections.Runs ??= new List<MelnetroRunSpec>();
        detections.Unresolved ??= new List<MelnetroUnresolvedEntry>();
        return detections;
    }

    /// <summary>
    /// An explicit path is made absolute; otherwise the file is readback.json under the application
    /// data folder, in a fixed subfolder, then the melnetro folder, then a per-project folder.
    /// </summary>
    public static string ResolveReadbackPath(string? requested, string? projectName)
    {
        if (!string.IsNullOrWhiteSpace(requested))
        {
            return Path.GetFullPath(requested);
        }
        string folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Dralelor", ReadbackFolderName, SanitizeFolderName(projectName));
        return Path.Combine(folder, "readback.json");
    }

    /// <summary>
    /// Example: "  My:Proj. " is trimmed to "My:Proj."; ':' is invalid on Windows, giving
    /// "My_Proj."; trimming '.', ' ' and '_' gives "My_Proj". Blank input, or input reduced to
    /// nothing, becomes "project".
    /// </summary>
    public static string SanitizeFolderName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "project";
        }
        char[] invalid = Path.GetInvalidFileNameChars();
        string cleaned = new string(name.Trim().Select(c => invalid.Contains(c) ? '_' : c).ToArray())
            .Trim('.', ' ', '_');
        return cleaned.Length != 0 ? cleaned : "project";
    }

    /// <summary>
    /// Creates any missing folder and then overwrites the file in one write.
    /// </summary>
    public static void WriteReadback(string path, IReadOnlyList<MelnetroReadbackEntry> entries)
    {
        string? directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
        File.WriteAllText(path, JsonSerializer.Serialize(entries, FileJsonOptions));
        System.Diagnostics.Trace.TraceInformation(
            $"[MelnetroAuthoringService] Wrote {entries.Count} readback entr(ies) to {path}");
    }

    /// <summary>
    /// Projects the point onto the plane through the view origin with the view direction as normal.
    /// For a plan view that direction is vertical, so (x, y) keeps its XY and takes the origin's Z.
    /// </summary>
    private static XYZ ToViewPlane(View view, double xFt, double yFt)
    {
        var point = new XYZ(xFt, yFt, view.Origin.Z);
        XYZ normal = view.ViewDirection;
        double offset = (point - view.Origin).DotProduct(normal);
        return point - offset * normal;
    }

    /// <summary>
    /// Returns the union of room ids each view's collector returns; a view whose enumeration throws
    /// contributes nothing and is traced.
    /// </summary>
    private static HashSet<ElementId> RoomsVisibleInPlans(Document doc, IEnumerable<View> planViews)
    {
        var visible = new HashSet<ElementId>();
        foreach (View view in planViews)
        {
            try
            {
                foreach (ElementId id in new FilteredElementCollector(doc, view.Id)
                             .OfCategory(BuiltInCategory.OST_Rooms)
                             .WhereElementIsNotElementType()
                             .ToElementIds())
                {
                    visible.Add(id);
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.TraceWarning(
                    $"[MelnetroAuthoringService] Could not enumerate rooms visible in "
                    + $"'{view.Name}': {e.Message}");
            }
        }
        return visible;
    }

    /// <summary>Up to six walls whose bounding boxes reach within 500 mm of the traced extents.</summary>
    private static string NearbyWallsDescription(Document doc, MelnetroAuthoringPlan.RingBoundsMm? bounds)
    {
        // Without traced bounds there is nothing to compare walls against.
        if (bounds == null)
        {
            return "";
        }
        try
        {
            // The traced extents are widened by 500 mm on every side before being converted to
            // feet.
            double minX = MelnetroPlanMath.MmToFt(bounds.MinX - 500);
            double minY = MelnetroPlanMath.MmToFt(bounds.MinY - 500);
            double maxX = MelnetroPlanMath.MmToFt(bounds.MaxX + 500);
            double maxY = MelnetroPlanMath.MmToFt(bounds.MaxY + 500);
            // A wall qualifies when its model bounding box overlaps the widened rectangle in plan;
            // at most the first six in collector order are named.
            List<string> walls = new FilteredElementCollector(doc)
                .OfClass(typeof(Wall))
                .Cast<Wall>()
                .Select(w => (Wall: w, Box: w.get_BoundingBox(null)))
                .Where(t => t.Box != null
                            && t.Box.Min.X <= maxX && t.Box.Max.X >= minX
                            && t.Box.Min.Y <= maxY && t.Box.Max.Y >= minY)
                .Take(6)
                .Select(t => $"wall '{t.Wall.Name}' (id {t.Wall.Id.Value})")
                .ToList();
            return walls.Count == 0 ? "" : string.Join(", ", walls);
        }
        catch
        {
            // Any error only drops the wall sentence from the not-enclosed reason.
            return "";
        }
    }

    private static List<CurveElement> SeparatorsInDocument(Document doc)
    {
        // Returns every separation line in the document on all levels; callers filter by height
        // themselves.
        return new FilteredElementCollector(doc)
            .OfCategory(BuiltInCategory.OST_RoomSeparationLines)
            .WhereElementIsNotElementType()
            .OfType<CurveElement>()
            .ToList();
    }

    /// <summary>
    /// Returns the first unclaimed candidate whose segment SegmentsMatch accepts against a–b within
    /// 1 mm; with requiredZ set, both endpoints must also lie within 1 mm of that height.
    /// </summary>
    private static CurveElement? FindMatch(
        IReadOnlyList<CurveElement> candidates, HashSet<long> claimed, XYZ a, XYZ b, double? requiredZ = null)
    {
        foreach (CurveElement candidate in candidates)
        {
            if (claimed.Contains(candidate.Id.Value)) continue;
            Curve? curve = candidate.GeometryCurve;
            // Candidates without geometry cannot be compared and are skipped.
            if (curve == null) continue;
            XYZ p0 = curve.GetEndPoint(0);
            XYZ p1 = curve.GetEndPoint(1);
            if (requiredZ.HasValue)
            {
                double z = requiredZ.Value;
                if (Math.Abs(p0.Z - z) > OneMmFt || Math.Abs(p1.Z - z) > OneMmFt) continue;
            }
            if (MelnetroPlanMath.SegmentsMatch(a.X, a.Y, b.X, b.Y, p0.X, p0.Y, p1.X, p1.Y, OneMmFt))
            {
                return candidate;
            }
        }
        return null;
    }

    private static MelnetroBaselineInfo Describe(Document doc, CurveElement curve)
    {
        // A curve without geometry is described with zero endpoints and zero length rather than
        // failing.
        Curve? geometry = curve.GeometryCurve;
        XYZ a = geometry?.GetEndPoint(0) ?? XYZ.Zero;
        XYZ b = geometry?.GetEndPoint(1) ?? XYZ.Zero;
        double lengthFt = geometry == null ? 0 : geometry.Length;
        // The view name is empty when the curve has no owner view or the owner is not a View.
        string viewName = curve.OwnerViewId != ElementId.InvalidElementId
            ? (doc.GetElement(curve.OwnerViewId) as View)?.Name ?? ""
            : "";
        return new MelnetroBaselineInfo(
            curve.Id.Value,
            new List<double> { MelnetroPlanMath.FtToMm(a.X), MelnetroPlanMath.FtToMm(a.Y) },
            new List<double> { MelnetroPlanMath.FtToMm(b.X), MelnetroPlanMath.FtToMm(b.Y) },
            MelnetroPlanMath.FtToMm(lengthFt),
            MelnetroReadbackService.FormatFractionalInches(MelnetroPlanMath.FtToMm(lengthFt)),
            viewName);
    }

    /// <summary>
    /// A curve without geometry reports 0 mm.
    /// </summary>
    private static double LengthMmOf(CurveElement curve) =>
        MelnetroPlanMath.FtToMm(curve.GeometryCurve?.Length ?? 0);

    /// <summary>
    /// Rooms without a readable number give "", which callers treat as no number.
    /// </summary>
    private static string RoomNumberOf(Element room) =>
        room.get_Parameter(BuiltInParameter.ROOM_NUMBER)?.AsString() ?? "";

    /// <summary>An unclaimed room on the level that contains the point, preferring one that
    /// already carries the requested number.</summary>
    private static Room? FindReusableRoom(
        Document doc, Level level, string number, XYZ pointFt, IReadOnlySet<ElementId> consumed)
    {
        // Only rooms on the level that have a location and are not yet consumed are candidates.
        List<Room> candidates = new FilteredElementCollector(doc)
            .OfCategory(BuiltInCategory.OST_Rooms)
            .WhereElementIsNotElementType()
            .OfType<Room>()
            .Where(r => r.LevelId == level.Id && r.Location != null && !consumed.Contains(r.Id))
            .ToList();
        // The first pass prefers a room already carrying the requested number; the second accepts
        // any room containing the point.
        if (!string.IsNullOrWhiteSpace(number))
        {
            foreach (Room sameNumber in candidates.Where(r => string.Equals(RoomNumberOf(r), number, StringComparison.Ordinal)))
            {
                if (RoomClaimsPoint(sameNumber, pointFt)) return sameNumber;
            }
        }
        foreach (Room candidate in candidates)
        {
            if (RoomClaimsPoint(candidate, pointFt)) return candidate;
        }
        return null;
    }

    private static bool RoomClaimsPoint(Room candidate, XYZ pointFt)
    {
        // IsPointInRoom can throw, for example on a room without valid geometry; the location
        // check below then decides.
        try
        {
            // The point is tested at the candidate level's elevation, since the incoming point has
            // Z 0.
            if (candidate.IsPointInRoom(new XYZ(pointFt.X, pointFt.Y, candidate.Level.ProjectElevation)))
            {
                return true;
            }
        }
        catch
        {
            // Fall back to the room's location point.
        }
        // An unenclosed room can still be reused when its location point lies within 1 mm of the
        // requested point.
        if (candidate.Location is LocationPoint location)
        {
            return MelnetroPlanMath.Distance(location.Point.X, location.Point.Y, pointFt.X, pointFt.Y) <= OneMmFt;
        }
        return false;
    }

    private static bool SetIfWritable(Element element, BuiltInParameter bip, string? value)
    {
        // Empty values are never written, and false is returned without touching the parameter, so
        // callers cannot tell this case from a refused write.
        if (string.IsNullOrEmpty(value))
        {
            return false;
        }
        Parameter? parameter = element.get_Parameter(bip);
        if (parameter == null || parameter.IsReadOnly)
        {
            return false;
        }
        try
        {
            // The result of Parameter.Set is passed through, so a write Revit refuses without
            // throwing also returns false.
            return parameter.Set(value);
        }
        catch (Exception e)
        {
            System.Diagnostics.Trace.TraceWarning(
                $"[MelnetroAuthoringService] Could not set {bip} = '{value}' on "
                + $"ElementId={element.Id.Value}: {e.Message}");
            return false;
        }
    }
}
