namespace Dralelor.RevitPlugin.LocalPipe
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Architecture;
    using Dralelor.RevitPlugin.Revit;
    using Dralelor.RevitPlugin.Support;
    using static CreateGroupPlan;
    using static CreateWallReport;
    using static FlipWallPlan;
    using Trace = System.Diagnostics.Trace;

    /// <summary>
    /// Model-geometry writes: the execution step behind the geometry tools' confirm
    /// step. Each apply runs inside the caller's open transaction and reads back what
    /// Revit stored after regenerating. Detail lines and filled regions are
    /// view-specific annotation; the rest are model-element writes.
    /// </summary>
    internal static class GeometryWriteService
    {
        /// <summary>
        /// One foot is exactly 304.8 mm. Revit stores lengths in feet, so every mm value in a reply
        /// passes through this factor.
        /// </summary>
        private const double MmPerFoot = 304.8;

        // 1 m² = (304.8 mm / ft)² = 0.3048² m²/ft² — the fixed unit factor. Hosts
        // report Area in ft², so ×this is the exact m² twin.
        private const double SqMetrePerSqFoot = 0.09290304;
        /// <summary>
        /// A 1 mm tolerance in feet, about 0.00328 ft. It is used for the wall endpoint match, the
        /// floor offset match and the shaft level comparisons.
        /// </summary>
        private static readonly double LocationTolFt = 1.0 / MmPerFoot;

        /// <summary>
        /// The full changed-host count is still reported. Only the listed rows stop at this cap.
        /// </summary>
        private const int ChangedHostCap = 50;      // changed shaft hosts reported

        // A point in feet read back as model mm (rounded to 0.001 mm).
        private static double[] Mm(XYZ? p) => p == null
            ? null
            : new[] { Math.Round(p.X * MmPerFoot, 3), Math.Round(p.Y * MmPerFoot, 3), Math.Round(p.Z * MmPerFoot, 3) };

        // --- create_detail_lines --------------------------------------------

        // Detail lines are drafted in a VIEW'S drafting plane. The plan's polyline
        // points are in that plane's own coordinates (for a plan view, model XY at
        // the view's level), so they're mapped to world through the view's origin
        // and basis — never stamped at raw Z=0, which would land them off-view for a
        // section/elevation/detail view (whose plane is vertical, not horizontal).
        private static readonly HashSet<ViewType> DetailCurveViewTypes = new HashSet<ViewType>
        {
            ViewType.FloorPlan, ViewType.CeilingPlan, ViewType.EngineeringPlan,
            ViewType.AreaPlan, ViewType.Section, ViewType.Elevation, ViewType.Detail,
            ViewType.DraftingView,
        };

        public static void RequireDetailCurveView(View view)
        {
            // The template check comes first, so a template gets the template message even when
            // its type is allowed.
            if (view.IsTemplate)
                throw new InvalidOperationException(
                    $"View '{view.Name}' is a view template — create_detail_lines needs a real view.");
            if (!DetailCurveViewTypes.Contains(view.ViewType))
                throw new InvalidOperationException(
                    $"View '{view.Name}' is a {view.ViewType} view — create_detail_lines needs a view that " +
                    "hosts detail curves (plan, section, elevation, detail, or drafting). 3D views, " +
                    "schedules and sheets are excluded.");
        }

        /// <summary>
        /// Each segment becomes its own detail curve. For example, polylines of 3 and 4 points give
        /// 2 + 3 = 5 curves. segmentCount only sizes the list and is echoed back, while changed is
        /// the real count.
        /// </summary>
        public static Dictionary<string, object?> ApplyCreateDetailLines(
            Document doc, View view, IReadOnlyList<GeometryWritePlan.ParsedPolyline> polylines, int segmentCount)
        {
            // The view basis is read once and shared by every point. For a plan view, up is +Y and
            // the origin's Z sets the drawing elevation.
            var origin = view.Origin;
            var right = view.RightDirection;
            var up = view.UpDirection;

            var created = new List<long>(segmentCount);
            foreach (var polyline in polylines)
            {
                // The loop starts at 1 so each segment pairs a point with the one before it. A
                // polyline with fewer than two points adds nothing.
                for (var i = 1; i < polyline.Points.Count; i++)
                {
                    var a = ToWorld(polyline.Points[i - 1], origin, right, up);
                    var b = ToWorld(polyline.Points[i], origin, right, up);
                    var dc = doc.Create.NewDetailCurve(view, Line.CreateBound(a, b));
                    created.Add(dc.Id.Value);
                }
            }

            // curveIds is capped at 100 with a truncation flag, while changedIds always carries
            // every id.
            return new Dictionary<string, object?>
            {
                ["changed"] = created.Count,
                ["viewId"] = view.Id.Value,
                ["viewName"] = view.Name,
                ["segmentCount"] = segmentCount,
                ["curveIds"] = created.Take(100).ToList(),
                ["curveIdsTruncated"] = created.Count > 100,
                ["changedIds"] = created,
                ["note"] = "Detail lines are VIEW-SPECIFIC annotation drawn in the view's plane — they appear " +
                           "only in this view, never in the model or another view. Points are view-plane " +
                           "coordinates (for a plan view, model XY at the view's level)."
            };
        }

        // --- create_filled_region ------------------------------------------
        // View-specific annotation: a filled REGION drawn IN a view's own drafting
        // plane. Its boundary loops are the same closed loops as a floor/ceiling
        // profile, but built in the VIEW's plane (origin + right·x + up·y) rather
        // than mapped from model XY at a level — a FilledRegion lives in its host
        // VIEW, only. ToWorld is the same view-plane → world mapping create_detail_lines uses.

        // Filled-region views stay gated to plan-like views here. Section/elevation
        // support requires view-plane bounds and host-target proof.
        private static readonly HashSet<ViewType> FilledRegionPlanViewTypes = new HashSet<ViewType>
        {
            ViewType.FloorPlan, ViewType.CeilingPlan, ViewType.EngineeringPlan, ViewType.AreaPlan,
        };

        public static void RequireFilledRegionView(View view)
        {
            if (view.IsTemplate)
                throw new InvalidOperationException(
                    $"View '{view.Name}' is a view template — create_filled_region needs a real view.");
            // Only the four plan-like types pass. Section, elevation, detail and drafting views
            // are refused here even though detail lines accept them.
            if (!FilledRegionPlanViewTypes.Contains(view.ViewType))
                throw new InvalidOperationException(
                    $"View '{view.Name}' is a {view.ViewType} view — create_filled_region uses model-space mm in a " +
                    "PLAN view (floor/ceiling/area/structural plan) in this slice. Section/drafting views are deferred.");
        }

        /// <summary>
        /// Resolve the FilledRegionType: explicit type (id first, then exact name),
        /// else the document's default filled-region type — the FIRST one
        /// alphabetically. A one-type model makes that deterministic; on a many-type
        /// model the caller should pass `type` explicitly. Whenever the caller omits a
        /// type, `defaulted` is set so the write reports that the alphabetical default
        /// was applied.
        /// </summary>
        public static FilledRegionType ResolveFilledRegionType(Document doc, string typeRef, out bool defaulted)
        {
            // An out parameter must be assigned on every path, so it starts false and only the
            // blank-ref branch sets it.
            defaulted = false;
            var all = new FilteredElementCollector(doc)
                .OfClass(typeof(FilledRegionType))
                .Cast<FilledRegionType>();

            // A null, empty or whitespace ref means "use the default". OrderBy on names uses the
            // current culture's string order, so on a many-type model the chosen default can
            // depend on culture.
            if (string.IsNullOrWhiteSpace(typeRef))
            {
                defaulted = true;
                return all.OrderBy(t => t.Name).FirstOrDefault()
                    ?? throw new InvalidOperationException(
                        "This document has no filled-region types — create one in Revit first.");
            }

            var key = typeRef.Trim();
            // A numeric ref is tried as an id first. If the id is not a FilledRegionType, the same
            // text falls through to name matching, so an all-digit type name still matches.
            if (long.TryParse(key, out var id)
                && doc.GetElement(new ElementId(id)) is FilledRegionType byId) return byId;

            var matches = all.Where(t => string.Equals(t.Name, key, StringComparison.OrdinalIgnoreCase)).ToList();
            if (matches.Count == 0)
                throw new InvalidOperationException(
                    $"No filled-region type matches '{typeRef}' (id or exact name). Omit 'type' to use the model's default filled-region type.");
            // Two types whose names differ only by case both match, which makes the ref ambiguous.
            if (matches.Count > 1)
                throw new InvalidOperationException(
                    $"'{typeRef}' matches {matches.Count} filled-region types — pass the type id to disambiguate.");
            return matches[0];
        }

        /// <summary>
        /// Create the filled region (profile built on the VIEW's plane) and regenerate.
        /// Read-back: the number of boundary loops Revit stored (FilledRegion
        /// .GetBoundaries().Count); expectedLoopCount = 1 (outer) + the accepted holes.
        /// </summary>
        public static Dictionary<string, object?> ApplyCreateFilledRegion(
            Document doc, View view, FilledRegionType frType, GeometryWritePlan.ParsedProfile profile,
            bool typeDefaulted, string? origin)
        {
            var viewLoops = BuildViewLoops(profile, view);

            var fr = FilledRegion.Create(doc, frType.Id, view.Id, viewLoops)
                ?? throw new InvalidOperationException(
                "FilledRegion.Create returned null — the boundary may be invalid or fall outside the view.");
            AgentArtifact.Stamp(fr, "filled_region", origin);
            // Regenerate runs before GetBoundaries so the loop count reflects what Revit stored.
            using (Regen.Time("GeometryWriteService"))
                doc.Regenerate();

            // A null boundary list reads as 0 loops, which cannot equal expectedLoopCount.
            var loopCount = fr.GetBoundaries()?.Count ?? 0;

            // Example: a 100 ft² net profile × 0.09290304 = 9.290304, reported as 9.2903 m².
            return new Dictionary<string, object?>
            {
                ["changed"] = 1,
                ["elementId"] = fr.Id.Value,
                ["view"] = view.Name,
                ["viewId"] = view.Id.Value,
                ["filledRegionType"] = frType.Name,
                // True when `type` was omitted — the model's FIRST filled-region type
                // alphabetically was used as the default. False when `type` was passed.
                ["typeDefaulted"] = typeDefaulted,
                ["holes"] = profile.Holes.Count,
                ["requestedAreaM2"] = Math.Round(profile.NetAreaFt2 * SqMetrePerSqFoot, 4),
                ["boundaryLoopCount"] = loopCount,
                ["expectedLoopCount"] = 1 + profile.Holes.Count,
                ["agentArtifact"] = true,
                ["changedIds"] = new List<long> { fr.Id.Value },
                ["note"] = "Filled region drawn as VIEW-SPECIFIC annotation (model XY at the view's level) — it " +
                           "appears only in this plan view. ⟨CAI⟩-stamped, so cleanup_agent_artifacts removes " +
                           "it. boundaryLoopCount is the read-back loop count; it should equal expectedLoopCount " +
                           "(outer + holes)."
            };
        }

        /// <summary>
        /// Build the loops IN THE VIEW'S PLANE: each point is view-plane coordinates
        /// (for a plan view, model XY at the view's level) mapped to world through
        /// the view's origin/right/up — the same mapping detail lines use.
        /// </summary>
        private static IList<CurveLoop> BuildViewLoops(GeometryWritePlan.ParsedProfile profile, View view)
        {
            var origin = view.Origin;
            var right = view.RightDirection;
            var up = view.UpDirection;

            var loops = new List<CurveLoop>(1 + profile.Holes.Count) { BuildViewLoop(profile.Outer, origin, right, up) };
            foreach (var hole in profile.Holes)
                loops.Add(BuildViewLoop(hole, origin, right, up));
            return loops;
        }

        private static CurveLoop BuildViewLoop(
            IReadOnlyList<GeometryWritePlan.Pt> pts, XYZ origin, XYZ right, XYZ up)
        {
            var loop = new CurveLoop();
            // The modulo joins the last point back to the first, so n points give n lines. For
            // example, four points give 0→1, 1→2, 2→3 and 3→0. A first point repeated at the end
            // would add a zero-length line.
            for (var i = 0; i < pts.Count; i++)
            {
                var a = ToWorld(pts[i], origin, right, up);
                // This wrap-around closes each loop, which the filled-region boundary requires.
                var b = ToWorld(pts[(i + 1) % pts.Count], origin, right, up);
                loop.Append(Line.CreateBound(a, b));
            }
            return loop;
        }

        /// <summary>
        /// Plan point → world in the view's own drafting plane: origin + right·x + up·y.
        /// For a section/elevation/detail view those points live in the view's
        /// vertical plane, not at the model origin, so they go through the view basis.
        /// </summary>
        private static XYZ ToWorld(
            GeometryWritePlan.Pt p, XYZ origin, XYZ right, XYZ up)
            => origin + (p.X * right) + (p.Y * up);

        // --- create_wall ----------------------------------------------------

        /// <summary>
        /// Resolve the WallType: type id first, then exact (case-insensitive) name.
        /// No match or several matches refuse with a FamilyDeclinedException.
        /// </summary>
        public static WallType ResolveWallType(
            Document doc, string typeRef, string kind = "wall")
        {
            var key = typeRef.Trim();
            if (long.TryParse(key, out var id)
                && doc.GetElement(new ElementId(id)) is WallType byId) return byId;

            var matches = new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>()
                .Where(w => string.Equals(w.Name, key, StringComparison.OrdinalIgnoreCase)).ToList();
            if (matches.Count == 0)
                throw new FamilyDeclinedException(typeRef, kind,
                    "no wall type in this document matches it (id or exact name). list_type_options / " +
                    "query(resource=\"types\", category=\"walls\") list the model's wall types.", null);
            if (matches.Count > 1)
                throw new FamilyDeclinedException(typeRef, kind,
                    $"it matches {matches.Count} wall types — pass the type id to disambiguate.", null);
            return matches[0];
        }

        /// <summary>
        /// Resolve the CurtainSystemType: type id first, then exact (case-insensitive) name.
        /// </summary>
        public static CurtainSystemType ResolveCurtainSystemType(Document doc, string typeRef)
        {
            var key = typeRef.Trim();
            if (long.TryParse(key, out var id)
                && doc.GetElement(new ElementId(id)) is CurtainSystemType byId) return byId;

            var matches = new FilteredElementCollector(doc).OfClass(typeof(CurtainSystemType)).Cast<CurtainSystemType>()
                .Where(t => string.Equals(t.Name, key, StringComparison.OrdinalIgnoreCase)).ToList();
            if (matches.Count == 0)
                throw new FamilyDeclinedException(typeRef, "curtain_system",
                    "no curtain system type in this document matches it (id or exact name). list_type_options " +
                    "lists the model's types.", null);
            if (matches.Count > 1)
                throw new FamilyDeclinedException(typeRef, "curtain_system",
                    $"it matches {matches.Count} curtain system types — pass the type id to disambiguate.", null);
            return matches[0];
        }

        public static Dictionary<string, object?> ApplyCreateWall(
            Document doc, WallType wallType, Level level,
            GeometryWritePlan.Pt start, GeometryWritePlan.Pt end, double lengthFt, double heightFt,
            bool structural)
        {
            // Level-relative elevation: ProjectElevation → Wall.Create's elevation
            // parameter is the wall's base offset from the LEVEL (0 here), so the
            // wall sits on the level in project (absolute) terms.
            var z = level.ProjectElevation;
            var startXyz = new XYZ(start.X, start.Y, z);
            var endXyz = new XYZ(end.X, end.Y, z);
            var line = Line.CreateBound(startXyz, endXyz);

            // The arguments are the height in feet, a base offset of 0, no flip, and the
            // structural flag.
            var wall = Wall.Create(doc, line, wallType.Id, level.Id, heightFt, 0, false, structural);

            // The location is read back only after Regenerate.
            Curve? locationCurve;
            // Regenerate runs before the location is read, or the curve may not reflect what Revit
            // stored.
            using (Regen.Time("GeometryWriteService"))
                doc.Regenerate();
            locationCurve = (wall.Location as LocationCurve)?.Curve;
            var actualStart = locationCurve?.GetEndPoint(0);
            var actualEnd = locationCurve?.GetEndPoint(1);
            // Both ends must match within 1 mm. A reversed, trimmed or snapped wall reads false,
            // and a missing location curve also reads false.
            var locationMatches = actualStart != null && actualEnd != null
                && actualStart.IsAlmostEqualTo(startXyz, LocationTolFt)
                && actualEnd.IsAlmostEqualTo(endXyz, LocationTolFt);

            // WALL_KEY_REF_PARAM is read both for the reply and for the trace. An absent parameter
            // logs "unreadable".
            var locationParam = wall.get_Parameter(BuiltInParameter.WALL_KEY_REF_PARAM);
            var locationLine = CreateWallReport.LocationLine(locationParam?.AsInteger(), locationParam?.AsValueString());
            Trace.TraceInformation($"[GeometryWrite] create_wall {wall.Id.Value}: Location Line = "
                + (locationParam == null
                    ? "unreadable"
                    : $"{locationParam.AsInteger()} ({locationParam.AsValueString()})"));

            // lengthMm and heightMm echo the request. actualLengthMm is the read-back length,
            // rounded to 0.001 mm.
            return new Dictionary<string, object?>
            {
                ["changed"] = 1,
                ["elementId"] = wall.Id.Value,
                ["wallType"] = wallType.Name,
                ["level"] = level.Name,
                ["lengthMm"] = Math.Round(lengthFt * MmPerFoot, 1),
                ["heightMm"] = Math.Round(heightFt * MmPerFoot, 1),
                ["structural"] = structural,
                ["actualStart"] = Mm(actualStart),
                ["actualEnd"] = Mm(actualEnd),
                ["actualLengthMm"] = locationCurve == null ? null : Math.Round(locationCurve.Length * MmPerFoot, 3),
                ["locationMatchesRequest"] = locationMatches,
                ["locationLine"] = locationLine,
                ["changedIds"] = new List<long> { wall.Id.Value },
                ["note"] = CreateWallReport.Note(locationMatches)
            };
        }

        // --- create_level --------------------------------------------------

        /// <summary>Level names are unique in a Revit document (case-insensitive);
        /// refuse with a clear error rather than letting Revit's generic "duplicate
        /// name" bubble up from the rename.</summary>
        public static void RequireNoLevelNamed(Document doc, string name)
        {
            var clash = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .Any(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));
            if (clash)
                throw new InvalidOperationException(
                    $"A level named '{name}' already exists (level names are unique, case-insensitive). " +
                    "Pick another name — editing an existing level's elevation is a datum edit and confirms.");
        }

        /// <summary>
        /// Create the level at its exact project elevation (feet), then name it.
        /// The created level is the read-back (elevation + name reported, id for
        /// the follow-up).
        /// </summary>
        public static Dictionary<string, object?> ApplyCreateLevel(Document doc, double elevationFt, string name)
        {
            // Level.Create gives the level a name of Revit's choosing, and the rename follows. For
            // example, 10 ft is reported as 3048.0 mm.
            var level = Level.Create(doc, elevationFt);
            level.Name = name;
            return new Dictionary<string, object?>
            {
                ["changed"] = 1,
                ["elementId"] = level.Id.Value,
                ["name"] = name,
                ["elevationMm"] = Math.Round(elevationFt * MmPerFoot, 1),
                ["changedIds"] = new List<long> { level.Id.Value }
            };
        }

        // --- create_grid ----------------------------------------------------

        /// <summary>Duplicate grid names are refused because grid datum identity
        /// must stay unambiguous for later propose/confirm write requests.</summary>
        public static void RequireNoGridNamed(Document doc, string name)
        {
            var clash = new FilteredElementCollector(doc).OfClass(typeof(Grid)).Cast<Grid>()
                .Any(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase));
            if (clash)
                throw new InvalidOperationException(
                    $"A grid named '{name}' already exists (grid names are unique, case-insensitive). Pick another.");
        }

        /// <summary>
        /// Create a single straight grid at the requested PLAN location. A grid's
        /// vertical extents are level-dependent and Revit computes them at creation;
        /// `note` documents that so the engine can verify visibility in a plan view
        /// rather than trusting the request.
        /// </summary>
        public static Dictionary<string, object?> ApplyCreateGrid(
            Document doc, GeometryWritePlan.Pt start, GeometryWritePlan.Pt end, string name, double lengthFt)
        {
            // Grid datum lines are created at Z=0; Revit sets the vertical extents.
            var line = Line.CreateBound(new XYZ(start.X, start.Y, 0), new XYZ(end.X, end.Y, 0));
            // The name is set after creation. The duplicate check above runs first so that a name
            // clash refuses with a clear message.
            var grid = Grid.Create(doc, line);
            grid.Name = name;

            return new Dictionary<string, object?>
            {
                ["changed"] = 1,
                ["elementId"] = grid.Id.Value,
                ["name"] = name,
                ["lengthMm"] = Math.Round(lengthFt * MmPerFoot, 1),
                ["changedIds"] = new List<long> { grid.Id.Value },
                ["note"] = "The grid datum line is created at Z=0; its plan position comes from start/end " +
                           "X,Y. A grid's VERTICAL extents are level-dependent and set by Revit, not this " +
                           "call — verify visibility in your plan views; live-test pending for models with " +
                           "levels far from Z=0."
            };
        }

        // --- rotate_element -------------------------------------------------

        /// <summary>Keep the requested ids that resolve to live elements, plus a
        /// deterministic summary for the proposal.</summary>
        public static (List<ElementId> Resolved, string Summary) PreviewRotate(
            Document doc,
            IReadOnlyList<long> requestedIds,
            double angleDeg,
            GeometryWritePlan.Pt center)
        {
            // Ids that resolve to nothing are dropped silently, and repeated ids are kept. The
            // summary reports how many ids resolved.
            var resolved = new List<ElementId>();
            foreach (var raw in requestedIds)
            {
                if (doc.GetElement(new ElementId(raw)) != null)
                    resolved.Add(new ElementId(raw));
            }

            // The pivot is shown in whole mm. For example, (10, 5) ft gives (3048, 1524) mm.
            var summary = $"Rotate {resolved.Count} element(s) by {angleDeg:0.###}° about " +
                          $"({Math.Round(center.X * MmPerFoot)}, {Math.Round(center.Y * MmPerFoot)}) mm.";
            return (resolved, summary);
        }

        public static Dictionary<string, object?> ApplyRotate(
            Document doc, IReadOnlyList<ElementId> ids, GeometryWritePlan.Pt center, double angleDeg)
        {
            // Rotate about the vertical line through the pivot — a plan rotation. One
            // call moves the whole set as a rigid group.
            var axis = Line.CreateUnbound(new XYZ(center.X, center.Y, 0), XYZ.BasisZ);
            // Degrees are converted to radians: 90° → π/2 ≈ 1.5708. A positive angle turns
            // counterclockwise seen from above, about +Z.
            ElementTransformUtils.RotateElements(
                doc,
                ids.ToList(),
                axis,
                angleDeg * Math.PI / 180.0);

            // changed counts the ids passed in. Nothing is read back to confirm the rotation.
            var changed = ids.Select(i => i.Value).ToList();
            return new Dictionary<string, object?>
            {
                ["changed"] = changed.Count,
                ["rotatedCount"] = changed.Count,
                ["angleDeg"] = angleDeg,
                ["changedIds"] = changed
            };
        }

        // --- flip_wall ------------------------------------------------------

        /// <summary>
        /// Partition the flip selection: live, non-stacked walls are flippable;
        /// missing ids, non-walls and stacked-wall members refuse together with
        /// FlipWallPlan.NotFlippable's text.
        /// </summary>
        public static List<Wall> PreviewFlip(Document doc, IReadOnlyList<long> requestedIds)
        {
            var walls = new List<Wall>();
            var missing = new List<long>();
            var notWalls = new List<(long, string)>();
            var stacked = new List<(long, long)>();

            // Distinct drops repeated ids. A wall listed twice would otherwise be flipped twice,
            // ending in its original state while still being reported as flipped.
            foreach (var raw in requestedIds.Distinct())
            {
                var element = doc.GetElement(new ElementId(raw));
                if (element is Wall wall)
                {
                    // Stacked-wall members are refused with their owner's id and are never flipped
                    // on their own.
                    if (wall.IsStackedWallMember)
                        stacked.Add((raw, wall.StackedWallOwnerId.Value));
                    else
                        walls.Add(wall);
                }
                else if (element == null)
                {
                    missing.Add(raw);
                }
                else
                {
                    notWalls.Add((raw, element.Category?.Name ?? element.GetType().Name));
                }
            }

            // One refusal of any kind refuses the whole selection, and every refused id is listed
            // together.
            if (missing.Count > 0 || notWalls.Count > 0 || stacked.Count > 0)
                throw new InvalidOperationException(FlipWallPlan.NotFlippable(missing, notWalls, stacked));
            return walls;
        }

        /// <summary>Flip each wall, reporting its flipped state, orientation and
        /// location segment before and after.</summary>
        public static Dictionary<string, object?> ApplyFlip(IReadOnlyList<Wall> walls)
        {
            var rows = new List<Dictionary<string, object?>>(walls.Count);
            foreach (var wall in walls)
            {
                // The before-values are captured before Flip so that the row can show both states.
                var flippedBefore = wall.Flipped;
                var orientationBefore = wall.Orientation;
                var segmentBefore = LocationSegment(wall);
                wall.Flip();
                var orientationAfter = wall.Orientation;
                var segmentAfter = LocationSegment(wall);
                rows.Add(FlipWallPlan.Row(
                    wall.Id.Value, flippedBefore, wall.Flipped,
                    (orientationBefore.X, orientationBefore.Y, orientationBefore.Z),
                    (orientationAfter.X, orientationAfter.Y, orientationAfter.Z),
                    segmentBefore, segmentAfter));
            }
            return FlipWallPlan.Result(rows);
        }

        private static FlipWallPlan.Segment? LocationSegment(Wall wall)
        {
            // A wall without a bound location curve reports a null segment rather than failing the
            // flip.
            if (wall.Location is not LocationCurve lc || lc.Curve is not { IsBound: true } curve)
                return null;
            var a = curve.GetEndPoint(0);
            var b = curve.GetEndPoint(1);
            return new FlipWallPlan.Segment((a.X, a.Y, a.Z), (b.X, b.Y, b.Z));
        }

        // --- grouping -------------------------------------------------------
        // Groups the selection into exactly one new group (single Ctrl+Z); elements
        // that already belong to a group are refused.

        /// <summary>
        /// Partition the create_group selection into the three refusal sets
        /// (missing ids, element types, already-grouped elements). Only a fully
        /// groupable selection yields resolved ids; any refusal throws with
        /// NotGroupable's text, and a taken group name throws with NameTaken's.
        /// </summary>
        public static List<ElementId> PreviewGroup(
            Document doc,
            IReadOnlyList<long> requestedIds,
            string? name)
        {
            var resolved = new List<ElementId>();
            var missing = new List<long>();
            var modelTypes = new List<(long, string)>();
            var grouped = new List<(long, long)>();

            // Distinct keeps a repeated id from reaching NewGroup twice. The branch order sets
            // which refusal an element lands in: missing first, then element types, then elements
            // already in a group.
            foreach (var raw in requestedIds.Distinct())
            {
                var element = doc.GetElement(new ElementId(raw));
                if (element == null)
                {
                    missing.Add(raw);
                }
                else if (element is ElementType type)
                {
                    modelTypes.Add((raw, type.Name));
                }
                else if (element.GroupId != ElementId.InvalidElementId)
                {
                    grouped.Add((raw, element.GroupId.Value));
                }
                else
                {
                    resolved.Add(new ElementId(raw));
                }
            }

            // Any single refusal refuses the whole selection, and every refused id is listed
            // together so one retry can clear all of them.
            if (missing.Count > 0 || modelTypes.Count > 0 || grouped.Count > 0)
                throw new InvalidOperationException(CreateGroupPlan.NotGroupable(missing, modelTypes, grouped));

            // The group-name check runs only after the selection is fully groupable. It is
            // case-insensitive against every GroupType name, and a null name skips it entirely.
            if (name != null
                && new FilteredElementCollector(doc).OfClass(typeof(GroupType)).Cast<GroupType>()
                    .Any(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException(CreateGroupPlan.NameTaken(name));

            return resolved;
        }

        public static Dictionary<string, object?> ApplyGroup(Document doc, IReadOnlyList<ElementId> ids, string? name)
        {
            var group = doc.Create.NewGroup(ids.ToList());
            // NewGroup creates the group with a type name of Revit's choosing. The rename happens
            // afterwards, so a null name keeps that automatic name.
            if (name != null)
                group.GroupType.Name = name;

            // Both the requested ids and the ids Revit actually made members are passed on, so the
            // result can show any difference between them.
            return CreateGroupPlan.Result(
                group.Id.Value,
                group.GroupType.Id.Value,
                group.GroupType.Name,
                ids.Select(i => i.Value).ToList(),
                group.GetMemberIds().Select(i => i.Value).ToList());
        }

        // --- duplicate_type ------------------------------------------------

        /// <summary>
        /// Resolve the base type: explicit type id (ElementType) wins, else the
        /// "Family : Type" / exact-type-name ref matched over every ElementType.
        /// Non-match / ambiguous both refuse, the latter listing the matching rows.
        /// </summary>
        public static ElementType ResolveType(Document doc, long? typeId, string? typeRef)
        {
            // A typeId wins whenever it is given, even if a type ref is also given. An id that
            // resolves to a non-type element, or to nothing, refuses.
            if (typeId is long id)
            {
                return doc.GetElement(new ElementId(id)) as ElementType
                    ?? throw new InvalidOperationException(
                        $"Element {id} is not an element type. list_type_options / " +
                        "query(resource=\"types\") list type ids.");
            }

            if (string.IsNullOrWhiteSpace(typeRef))
                throw new InvalidOperationException(
                    "duplicate_type requires 'typeId' or 'type' (\"Family : Type\" or an exact type name).");

            var key = typeRef.Trim();
            string? family = null;
            var typeName = key;
            // The separator is " : " with its spaces, so "A:B" is treated as one plain type name.
            // The split happens at the first occurrence. For example, "Basic Wall : Generic"
            // becomes family "Basic Wall" and type "Generic".
            var sep = key.IndexOf(" : ", StringComparison.Ordinal);
            if (sep > 0)
            {
                family = key[..sep].Trim();
                typeName = key[(sep + " : ".Length)..].Trim();
            }

            var matches = new List<ElementType>();
            foreach (var candidate in new FilteredElementCollector(doc).OfClass(typeof(ElementType)).ToElements())
            {
                if (candidate is not ElementType type)
                    continue;
                if (!string.Equals(type.Name, typeName, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (family != null && !string.Equals(type.FamilyName, family, StringComparison.OrdinalIgnoreCase))
                    continue;
                matches.Add(type);
            }

            if (matches.Count == 0)
                throw new InvalidOperationException(
                    $"No element type matches '{typeRef}'. Use \"Family : Type\" or an exact type name " +
                    "(list_type_options / query(resource=\"types\") list what exists).");

            if (matches.Count > 1)
            {
                // At most eight of the ambiguous matches are listed, each with its family, name
                // and id, so the caller can pick one by typeId.
                throw new InvalidOperationException(
                    $"'{typeRef}' matches {matches.Count} types — disambiguate with \"Family : Type\" or a typeId: " +
                    string.Join("; ", matches.Take(8).Select(t => $"{t.FamilyName} : {t.Name} (id {t.Id.Value})")));
            }

            return matches[0];
        }

        // Symbols can only share a name when they differ by family, so for a
        // FamilySymbol the guard is scoped to the base type's family; for other
        // types the collector is scoped to the base type's class.
        public static void RequireNoSiblingTypeNamed(Document doc, ElementType baseType, string newName)
        {
            // Same requires both the family name and the new name to match, case-insensitively.
            bool Same(ElementType? s) => s != null
                && string.Equals(s.FamilyName, baseType.FamilyName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(s.Name, newName, StringComparison.OrdinalIgnoreCase);
            // For a FamilySymbol, every symbol in the document is scanned and filtered to the base
            // family. For any other type, the collector is narrowed to the base type's runtime
            // class and only the name is compared, whatever the FamilyName.
            var clash = baseType is FamilySymbol fs
                ? new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().Any(Same)
                : new FilteredElementCollector(doc).OfClass(baseType.GetType()).Cast<ElementType>()
                    .Any(t => string.Equals(t.Name, newName, StringComparison.OrdinalIgnoreCase));
            if (clash)
                throw new InvalidOperationException(
                    $"A type named '{newName}' already exists in " +
                    $"'{baseType.FamilyName}'. Pick another name.");
        }

        /// <summary>
        /// Duplicate the base type (ElementType.Duplicate), then apply each requested
        /// parameter set to the new type in request order inside the open transaction.
        /// Each set's outcome is reported in paramResults; a successful duplicate
        /// reports changed 1 with the new type's name/id.
        /// </summary>
        public static Dictionary<string, object?> ApplyDuplicateType(
            Document doc, ElementType baseType, string newName,
            IReadOnlyList<(string Param, string Raw)> sets)
        {
            var baseDesc = $"{baseType.FamilyName} : {baseType.Name}";

            ElementType duplicate;
            try
            {
                // Duplicate can throw, for example on a name Revit refuses. The catch turns every
                // such exception into a changed-0 reply instead of failing the call.
                duplicate = baseType.Duplicate(newName);
            }
            catch (Exception ex)
            {
                // Duplicate refused: nothing was created, so report changed 0
                // instead of throwing.
                return new Dictionary<string, object?>
                {
                    ["changed"] = 0,
                    ["created"] = false,
                    ["reason"] = $"Could not duplicate '{baseDesc}' as '{newName}': {ex.Message}"
                };
            }

            // paramResults stays null when no sets were requested, so the key is left out of the
            // reply instead of sent as an empty list.
            List<Dictionary<string, object?>>? paramResults = null;
            if (sets.Count > 0)
            {
                paramResults = new List<Dictionary<string, object?>>(sets.Count);
                foreach (var (param, raw) in sets)
                {
                    // Unit-aware parse + read-back: the set_parameter apply, which
                    // converts the value into internal storage and reads back the
                    // stored value.
                    var result = BenchWriteService.ApplySetParameter(
                        doc, new List<ElementId> { duplicate.Id }, param, raw);
                    // A missing or non-int count reads as 0. With one target id, ok is true only
                    // when exactly one of changed or unchanged is 1.
                    var changedCount = result["changed"] is int c ? c : 0;
                    var unchanged = result["unchanged"] is int u ? u : 0;
                    var applied = changedCount + unchanged == 1;
                    var entry = new Dictionary<string, object?>
                    {
                        ["param"] = param,
                        ["ok"] = applied,
                        ["error"] = applied ? null : "parameter not found on this type, read-only, or the value was not accepted"
                    };
                    if (unchanged == 1)
                        entry["unchanged"] = true;
                    // The display, internal and unit read-back values are copied only when
                    // set_parameter returned them.
                    if (result.TryGetValue("valueDisplay", out var d)) entry["valueDisplay"] = d;
                    if (result.TryGetValue("valueInternal", out var iv)) entry["valueInternal"] = iv;
                    if (result.TryGetValue("valueUnit", out var un)) entry["valueUnit"] = un;
                    paramResults.Add(entry);
                }
            }

            // newName is read back from the duplicate rather than echoed from the request.
            var result_ = new Dictionary<string, object?>
            {
                ["changed"] = 1,
                ["created"] = true,
                ["newTypeId"] = duplicate.Id.Value,
                ["newName"] = duplicate.Name,
                ["baseType"] = baseDesc,
                ["changedIds"] = new List<long> { duplicate.Id.Value }
            };
            if (paramResults != null)
                result_["paramResults"] = paramResults;
            return result_;
        }

        // --- create_floor / create_ceiling ---------------------------------
        // A Floor/Ceiling whose boundary is a closed polygon (outer loop + optional
        // holes), built as horizontal Lines at the level elevation; regenerate, then
        // read back the host's OWN computed area (HOST_AREA_COMPUTED) so the engine
        // diffs requested-vs-resolved.

        // Floor/ceiling boundary loops: outer followed by holes, each a closed
        // loop at elevation z. Floor.Create requires the outer loop first.
        private static IList<CurveLoop> BuildLoops(GeometryWritePlan.ParsedProfile profile, double z)
        {
            var loops = new List<CurveLoop>(1 + profile.Holes.Count) { BuildLoop(profile.Outer, z) };
            foreach (var hole in profile.Holes)
                loops.Add(BuildLoop(hole, z));
            return loops;
        }

        private static CurveLoop BuildLoop(IReadOnlyList<GeometryWritePlan.Pt> pts, double z)
        {
            var loop = new CurveLoop();
            for (var i = 0; i < pts.Count; i++)
            {
                // The same closing wrap as the view loops, but with model XY placed directly at Z.
                var a = new XYZ(pts[i].X, pts[i].Y, z);
                var b = pts[(i + 1) % pts.Count];
                loop.Append(Line.CreateBound(a, new XYZ(b.X, b.Y, z)));
            }
            return loop;
        }

        // A builtin parameter readable as a double — null when the element does not
        // host it or it holds no double value.
        private static double? ReadDoubleParam(Element e, BuiltInParameter bip)
        {
            var p = e.get_Parameter(bip);
            // A missing parameter, an unset one, or one not stored as a double gives null, so
            // callers can tell "absent" from 0.
            if (p == null || !p.HasValue || p.StorageType != StorageType.Double) return null;
            return p.AsDouble();
        }

        // Area-diff predicate: true when Revit's resolved area is within
        // 0.01 m² + 1% of the requested area — loose enough to absorb Revit's
        // computed area vs the hole-subtracted profile area, strict enough that a
        // wrong unit (an order of magnitude off) is caught.
        private static bool AreaMatches(double actualM2, double requestedM2)
            => Math.Abs(actualM2 - requestedM2) <= 0.01 + (0.01 * requestedM2);

        /// <summary>Resolve the FloorType: type id first, then exact
        /// (case-insensitive) name.</summary>
        public static FloorType ResolveFloorType(
            Document doc, string typeRef, string kind = "floor")
        {
            var key = typeRef.Trim();
            if (long.TryParse(key, out var id)
                && doc.GetElement(new ElementId(id)) is FloorType byId) return byId;

            var matches = new FilteredElementCollector(doc).OfClass(typeof(FloorType)).Cast<FloorType>()
                .Where(t => string.Equals(t.Name, key, StringComparison.OrdinalIgnoreCase)).ToList();
            if (matches.Count == 0)
                throw new FamilyDeclinedException(typeRef, kind,
                    "no floor type in this document matches it (id or exact name). list_type_options / " +
                    "query(resource=\"types\", category=\"floors\") list the model's floor types.", null);
            if (matches.Count > 1)
                throw new FamilyDeclinedException(typeRef, kind,
                    $"it matches {matches.Count} floor types — pass the type id to disambiguate.", null);
            return matches[0];
        }

        public static Dictionary<string, object?> ApplyCreateFloor(
            Document doc, FloorType floorType, Level level, GeometryWritePlan.ParsedProfile profile,
            double offsetFt, bool structural)
        {
            // The loops sit at the level elevation, outer loop first. The offset is applied
            // afterwards as a parameter rather than by moving the loops.
            var floor = Floor.Create(
                doc, BuildLoops(profile, level.ProjectElevation), floorType.Id, level.Id)
                ?? throw new InvalidOperationException(
                    $"Floor.Create returned null for type '{floorType.Name}' on level '{level.Name}' — the " +
                    "boundary is likely invalid (e.g. a hole outside the outer loop, or loops that overlap).");

            // Offset lives on the ELEMENT (BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM,
            // feet and per-instance) — only set when non-zero so a plain floor doesn't
            // emit a redundant parameter write.
            if (offsetFt != 0.0)
            {
                var p = floor.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM);
                // An absent or read-only offset is skipped silently. The read-back below shows
                // whatever value took effect.
                if (p != null && !p.IsReadOnly) p.Set(offsetFt);
            }

            // Structural is only set when requested; some floor types force it. The
            // read-back below reports whether the parameter exists on this floor and
            // what it ended up as (null = the parameter isn't present at all).
            if (structural)
            {
                var p = floor.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL);
                // The structural flag is an integer yes/no, so 1 means structural. A false request
                // never writes it, and a type that forces structural shows as a mismatch.
                if (p != null && !p.IsReadOnly) p.Set(1);
            }

            Parameter? structuralParam;
            // Regenerate runs before the area and parameters are read, so both are Revit's
            // resolved values.
            using (Regen.Time("GeometryWriteService"))
                doc.Regenerate();
            structuralParam = floor.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL);

            double? actualAreaFt2 = ReadDoubleParam(floor, BuiltInParameter.HOST_AREA_COMPUTED);
            double? actualAreaM2 = actualAreaFt2.HasValue ? Math.Round(actualAreaFt2.Value * SqMetrePerSqFoot, 4) : null;
            var requestedAreaM2 = Math.Round(profile.NetAreaFt2 * SqMetrePerSqFoot, 4);
            // An unreadable area leaves the match null rather than false.
            bool? areaMatches = actualAreaM2.HasValue ? AreaMatches(actualAreaM2.Value, requestedAreaM2) : null;

            double? actualOffsetFt = ReadDoubleParam(floor, BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM);
            double? actualOffsetMm = actualOffsetFt.HasValue ? Math.Round(actualOffsetFt.Value * MmPerFoot, 1) : null;

            bool? readStructural = structuralParam == null || !structuralParam.HasValue
                ? null
                : structuralParam.AsInteger() == 1;

            // The result is null unless both the offset and the structural flag could be read. The
            // offset must match within 1 mm.
            bool? paramsMatchRequest = actualOffsetFt.HasValue && readStructural.HasValue
                ? Math.Abs(actualOffsetFt.Value - offsetFt) <= LocationTolFt && readStructural.Value == structural
                : (bool?)null;

            var bbox = floor.get_BoundingBox(null);
            // Example: a level at 3000 mm with a 150 mm offset gives an expectedBaseZmm of 3150.0.
            var expectedBaseZ = Math.Round((level.ProjectElevation + offsetFt) * MmPerFoot, 1);

            var note = areaMatches == true
                ? "areaM2 is Revit's computed HOST_AREA_COMPUTED and matches the requested net boundary " +
                  "area. The bounding box spans the slab THICKNESS; expectedBaseZmm = level + offset — " +
                  "which face (top/base) sits at the level is type-dependent, so verify the slab position " +
                  "with get_element_geometry before building on it."
                : areaMatches == false
                    ? "AREA DIFFERS from the requested boundary — Revit adjusted the sketch (an auto-joined " +
                      "neighbour, or an invalid hole). Verify with get_element_geometry before building on it."
                    : "Area read-back unavailable (HOST_AREA_COMPUTED absent) — verify with get_element_geometry.";

            // The mismatch text is put in front of the area note, so both messages reach the
            // caller.
            if (paramsMatchRequest == false)
            {
                note = "PARAMETER MISMATCH: offsetInEffectMm/structuralInEffect (read back) differ from the " +
                       "requested offsetMm/structural — the floor TYPE fixed one (e.g. a foundation-slab " +
                       "type forces Structural) or the parameter was read-only. Trust the *InEffect values. " + note;
            }

            return new Dictionary<string, object?>
            {
                ["changed"] = 1,
                ["elementId"] = floor.Id.Value,
                ["floorType"] = floorType.Name,
                ["level"] = level.Name,
                ["holes"] = profile.Holes.Count,
                ["structural"] = structural,
                ["structuralInEffect"] = readStructural,
                ["offsetMm"] = Math.Round(offsetFt * MmPerFoot, 1),
                ["offsetInEffectMm"] = actualOffsetMm,
                ["paramsMatchRequest"] = paramsMatchRequest,
                ["requestedAreaM2"] = requestedAreaM2,
                ["areaM2"] = actualAreaM2,
                ["areaMatchesRequest"] = areaMatches,
                ["bboxMinZmm"] = bbox == null ? null : Math.Round(bbox.Min.Z * MmPerFoot, 1),
                ["bboxMaxZmm"] = bbox == null ? null : Math.Round(bbox.Max.Z * MmPerFoot, 1),
                ["expectedBaseZmm"] = expectedBaseZ,
                ["changedIds"] = new List<long> { floor.Id.Value },
                ["note"] = note
            };
        }

        // --- create_ceiling ------------------------------------------------

        /// <summary>Resolve the CeilingType: type id first, then exact
        /// (case-insensitive) name.</summary>
        public static CeilingType ResolveCeilingType(
            Document doc, string typeRef, string kind = "ceiling")
        {
            var key = typeRef.Trim();
            if (long.TryParse(key, out var id)
                && doc.GetElement(new ElementId(id)) is CeilingType byId) return byId;

            var matches = new FilteredElementCollector(doc).OfClass(typeof(CeilingType)).Cast<CeilingType>()
                .Where(t => string.Equals(t.Name, key, StringComparison.OrdinalIgnoreCase)).ToList();
            if (matches.Count == 0)
                throw new FamilyDeclinedException(typeRef, kind,
                    "no ceiling type in this document matches it (id or exact name). list_type_options / " +
                    "query(resource=\"types\", category=\"ceilings\") list the model's ceiling types.", null);
            if (matches.Count > 1)
                throw new FamilyDeclinedException(typeRef, kind,
                    $"it matches {matches.Count} ceiling types — pass the type id to disambiguate.", null);
            return matches[0];
        }

        /// <summary>Default height-above-level offset (mm) used when create_ceiling
        /// omits offsetMm: a typical finished-ceiling height, so the ceiling sits
        /// above the floor slab instead of coincident with it at the level plane. An
        /// EXPLICIT offsetMm in the request always wins, including 0 and negatives.
        /// </summary>
        public const double DefaultCeilingOffsetMm = 2600.0;

        public static Dictionary<string, object?> ApplyCreateCeiling(
            Document doc, CeilingType ceilingType, Level level, GeometryWritePlan.ParsedProfile profile,
            double offsetFt, bool offsetDefaulted)
        {
            // The boundary is a horizontal loop at the LEVEL's own elevation; the
            // height-above-level offset is set through its BuiltInParameter and read
            // back afterwards.
            var ceiling = Ceiling.Create(
                doc, BuildLoops(profile, level.ProjectElevation), ceilingType.Id, level.Id)
                ?? throw new InvalidOperationException(
                    $"Ceiling.Create returned null for type '{ceilingType.Name}' on level '{level.Name}' — the " +
                    "boundary is likely invalid (e.g. a hole outside the outer loop, or loops that overlap).");

            // Unlike the floor offset, this is always written, including 0. The default of 2600 mm
            // reaches this point already in feet.
            var p = ceiling.get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM);
            if (p != null && !p.IsReadOnly) p.Set(offsetFt);

            using (Regen.Time("GeometryWriteService"))
                doc.Regenerate();

            double? actualOffsetFt = ReadDoubleParam(ceiling, BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM);
            double? actualAreaFt2 = ReadDoubleParam(ceiling, BuiltInParameter.HOST_AREA_COMPUTED);
            var requestedAreaM2 = Math.Round(profile.NetAreaFt2 * SqMetrePerSqFoot, 4);
            double? actualAreaM2 = actualAreaFt2.HasValue ? Math.Round(actualAreaFt2.Value * SqMetrePerSqFoot, 4) : null;
            bool? areaMatches = actualAreaM2.HasValue ? AreaMatches(actualAreaM2.Value, requestedAreaM2) : null;

            var bbox = ceiling.get_BoundingBox(null);

            double? offsetInEffectMm = actualOffsetFt.HasValue ? Math.Round(actualOffsetFt.Value * MmPerFoot, 1) : null;
            // An absolute value under 1 mm counts as zero, whether positive or negative.
            var baringOffset = offsetInEffectMm.HasValue && Math.Abs(offsetInEffectMm.Value) < 1.0;   // < 1 mm ≈ 0
            string note;
            // The near-zero warning takes priority over the defaulted-offset note.
            if (baringOffset)
            {
                note = "WARNING: offsetInEffectMm is ~0 — the ceiling sits AT the level, coincident with the " +
                       "floor slab and BELOW a reflected-ceiling-plan cut plane, so it will not show in the RCP. " +
                       "Pass a non-zero offset (e.g. 2600 mm) to lift it to the finished-ceiling height. areaM2 is HOST_AREA_COMPUTED.";
            }
            else if (offsetDefaulted)
            {
                // The offset was chosen for the caller rather than passed explicitly;
                // it was applied here as an explicit CEILING_HEIGHTABOVELEVEL_PARAM write.
                note = $"No offset was requested, so it defaulted to {Math.Round(DefaultCeilingOffsetMm)} mm above " +
                       "the level (a standard finished-ceiling height). Revit has NO ceiling-type default offset — " +
                       "the value is applied explicitly here; offsetInEffectMm is the read-back. Pass offset to " +
                       "override. areaM2 is HOST_AREA_COMPUTED.";
            }
            else
            {
                note = "offsetInEffectMm is the height-above-level offset read back after setting the requested " +
                       "value. areaM2 is HOST_AREA_COMPUTED; the bounding box spans the ceiling geometry — " +
                       "verify with get_element_geometry.";
            }

            return new Dictionary<string, object?>
            {
                ["changed"] = 1,
                ["elementId"] = ceiling.Id.Value,
                ["ceilingType"] = ceilingType.Name,
                ["level"] = level.Name,
                ["holes"] = profile.Holes.Count,
                ["offsetRequested"] = !offsetDefaulted,
                ["offsetDefaulted"] = offsetDefaulted,
                ["offsetInEffectMm"] = offsetInEffectMm,
                ["requestedAreaM2"] = requestedAreaM2,
                ["areaM2"] = actualAreaM2,
                ["areaMatchesRequest"] = areaMatches,
                ["bboxMinZmm"] = bbox == null ? null : Math.Round(bbox.Min.Z * MmPerFoot, 1),
                ["bboxMaxZmm"] = bbox == null ? null : Math.Round(bbox.Max.Z * MmPerFoot, 1),
                ["changedIds"] = new List<long> { ceiling.Id.Value },
                ["note"] = note
            };
        }

        // --- create_room ---------------------------------------------------
        // PLACE a room, regenerate, then read the computed Area back + whether the
        // point sits inside an enclosed region: an unenclosed placement reads
        // Area == 0.

        /// <summary>
        /// Place a room at a world point on a level.
        /// Revit auto-assigns "Room" / a number when none is supplied.
        /// </summary>
        public static Dictionary<string, object?> ApplyCreateRoom(
            Document doc, Level level, GeometryWritePlan.Pt at, string? name, string? number)
        {
            // NewRoom returning null is treated as a hard failure.
            var room = doc.Create.NewRoom(level, new UV(at.X, at.Y))
                ?? throw new InvalidOperationException(
                    $"NewRoom returned null on level '{level.Name}' — the point may be outside the " +
                    "model's bounds or on a level with no plan region.");

            // Honor a caller-supplied name / number when present. A null/blank field
            // simply leaves Revit's auto-assigned value in place. The read-back below
            // reports the value Revit actually holds afterwards.
            if (!string.IsNullOrWhiteSpace(name))
            {
                // Blank values are skipped. A read-only or absent parameter is also skipped, and
                // the read-back shows what Revit holds.
                var nameParam = room.get_Parameter(BuiltInParameter.ROOM_NAME);
                if (nameParam != null && !nameParam.IsReadOnly) nameParam.Set(name);
            }
            if (!string.IsNullOrWhiteSpace(number))
            {
                var numberParam = room.get_Parameter(BuiltInParameter.ROOM_NUMBER);
                if (numberParam != null && !numberParam.IsReadOnly) numberParam.Set(number);
            }

            Parameter? nameReadBack;
            Parameter? numberReadBack;
            // Regenerate runs before the reads, because Area and any auto-assigned number are only
            // resolved after it.
            using (Regen.Time("GeometryWriteService"))
                doc.Regenerate();
            nameReadBack = room.get_Parameter(BuiltInParameter.ROOM_NAME);
            numberReadBack = room.get_Parameter(BuiltInParameter.ROOM_NUMBER);

            double area = room.Area;
            // Area is in ft², and any value above 1e-6 counts as enclosed. An unenclosed placement
            // reads 0.
            var enclosed = area > 1e-6;
            var resultName = nameReadBack?.AsString();
            var resultNumber = numberReadBack?.AsString();

            // The phase the new room was placed in, read back by name.
            var phaseParam = room.get_Parameter(BuiltInParameter.ROOM_PHASE_ID);
            var phaseId = phaseParam?.AsElementId();
            // An unset phase reads as InvalidElementId. A null phase name makes phaseNote empty.
            var resultPhase = phaseId != null && phaseId != ElementId.InvalidElementId
                ? doc.GetElement(phaseId)?.Name
                : null;

            // When NOT enclosed, surface any pre-existing room the point already sits
            // in — the remediation the caller needs (delete one, not add separators).
            Room? pointInRoom = null;
            if (!enclosed)
            {
                // The probe is lifted one foot (304.8 mm) above the level so it falls inside a
                // room's vertical extent rather than on its base plane.
                var probe = new XYZ(at.X, at.Y, level.ProjectElevation + 1.0);
                // The new room and any other zero-area room are excluded. Only the first enclosing
                // room found is reported.
                pointInRoom = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Rooms)
                    .WhereElementIsNotElementType()
                    .Cast<Room>()
                    .FirstOrDefault(r => r.Id != room.Id && r.Area > 1e-6 && r.IsPointInRoom(probe));
            }

            var phaseNote = resultPhase == null ? "" :
                $" Created in phase \"{resultPhase}\" (Revit places a new room in the project's LAST " +
                "phase); if it does not appear in your view, the view's phase may differ.";
            string note;
            if (enclosed)
            {
                note = "Room is ENCLOSED — areaM2 is Revit's computed area. Revit auto-assigns 'number' when " +
                    "none is given; the read-back value above is authoritative." + phaseNote;
            }
            else if (pointInRoom != null)
            {
                note =
                    "REDUNDANT room (Area = 0): the point is already inside room " +
                    $"\"{pointInRoom.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString()}\" (number " +
                    $"{pointInRoom.get_Parameter(BuiltInParameter.ROOM_NUMBER)?.AsString()}, " +
                    $"id {pointInRoom.Id.Value}), so this region is ALREADY bounded. Do NOT add separators — " +
                    "delete this redundant room (or the other) instead." + phaseNote;
            }
            else
            {
                note = "Room placed but NOT ENCLOSED (Area = 0): no closed boundary of walls or room " +
                    "separators surrounds the point, so it has no computed area. Add bounding walls or " +
                    "create_room_separators, then the area resolves." + phaseNote;
            }

            return new Dictionary<string, object?>
            {
                ["changed"] = 1,
                ["elementId"] = room.Id.Value,
                ["level"] = level.Name,
                ["name"] = resultName,
                ["number"] = resultNumber,
                ["phase"] = resultPhase,
                ["enclosed"] = enclosed,
                ["redundant"] = !enclosed && pointInRoom != null,
                ["areaM2"] = enclosed ? Math.Round(area * SqMetrePerSqFoot, 4) : 0.0,
                ["placedAtMm"] = new[] { Math.Round(at.X * MmPerFoot, 1), Math.Round(at.Y * MmPerFoot, 1) },
                ["changedIds"] = new List<long> { room.Id.Value },
                ["note"] = note
            };
        }

        // --- create_room_separators ----------------------------------------
        // NewRoomBoundaryLines needs a PLAN view on the separators' level.

        private const int RoomSnapshotCap = 2000;   // O(rooms) snapshot guard
        private const int ChangedRoomCap = 50;      // named rows reported

        /// <summary>
        /// Resolve the plan view a separators call draws on: an explicit plan view is
        /// validated (a template, a non-plan view, or a plan on the wrong level is
        /// refused); null falls back to the first non-template plan view on the level.
        /// </summary>
        public static ViewPlan ResolveRoomSeparatorView(Document doc, View? provided, Level level)
        {
            if (provided != null)
            {
                if (provided.IsTemplate)
                    throw new InvalidOperationException(
                        $"View '{provided.Name}' is a view TEMPLATE, not a live view — room separators need a " +
                        "real plan view. Omit the view to auto-pick one on the level.");
                if (provided is not ViewPlan plan)
                    throw new InvalidOperationException(
                        $"View '{provided.Name}' is a {provided.ViewType} view — room separators need a PLAN " +
                        "view (floor/ceiling/area/structural plan). Omit the view to auto-pick one on the level.");
                // A plan with no generating level is refused here in the same way as a plan on
                // another level.
                if (plan.GenLevel == null || plan.GenLevel.Id != level.Id)
                    throw new InvalidOperationException(
                        $"View '{plan.Name}' is a plan view on level '{plan.GenLevel?.Name ?? "(none)"}', but the " +
                        $"separators are drawn on level '{level.Name}'. Pass a plan view on '{level.Name}', or " +
                        "omit the view to auto-pick one.");
                return plan;
            }

            // With no explicit view, the first non-template plan on the level in collector order
            // is used, not one chosen by name. A plan whose GenLevel is null is never picked.
            var auto = new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                .FirstOrDefault(v => !v.IsTemplate && v.GenLevel != null && v.GenLevel.Id == level.Id);
            if (auto == null)
                throw new InvalidOperationException(
                    $"No plan view found on level '{level.Name}' to host the room separators. Create one, " +
                    "or pass a plan view with viewId/viewName.");
            return auto;
        }

        /// <summary>
        /// Create the separator chains (one per polyline) via ONE
        /// NewRoomBoundaryLines call on one SketchPlane at the level elevation, then
        /// regenerate and read back (a) the created ModelCurve count and (b) which
        /// pre-existing rooms' computed area changed (the before/after snapshot);
        /// changedRooms may legitimately be empty.
        /// </summary>
        public static Dictionary<string, object?> ApplyCreateRoomSeparators(
            Document doc, ViewPlan view, Level level,
            IReadOnlyList<GeometryWritePlan.ParsedPolyline> polylines, int segmentCount)
        {
            // Snapshot pre-existing room areas BEFORE creating the separators.
            // Guarded: an over-cap model skips the snapshot and reports it as skipped.
            var preRooms = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Rooms)
                .WhereElementIsNotElementType().Cast<Room>().Where(r => r.Location != null).ToList();
            // A model with more than 2000 placed rooms skips the snapshot. Exactly 2000 is still
            // snapshotted. Unplaced rooms, those with no Location, are never counted.
            var snapshotSkipped = preRooms.Count > RoomSnapshotCap;
            var before = snapshotSkipped
                ? new Dictionary<long, double>()
                : preRooms.ToDictionary(r => r.Id.Value, r => r.Area);

            var elevation = level.ProjectElevation;
            // A single horizontal sketch plane at the level's elevation hosts every separator. The
            // curves below are built at the same Z so that they lie on it.
            var plane = SketchPlane.Create(doc, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, elevation)));
            var curveArray = new CurveArray();
            // Polylines are open: n points give n−1 segments, and the last point is never joined
            // back to the first.
            foreach (var polyline in polylines)
                for (var i = 1; i < polyline.Points.Count; i++)
                    curveArray.Append(Line.CreateBound(
                        new XYZ(polyline.Points[i - 1].X, polyline.Points[i - 1].Y, elevation),
                        new XYZ(polyline.Points[i].X, polyline.Points[i].Y, elevation)));

            // All chains go through one NewRoomBoundaryLines call. A null result counts as zero
            // created curves and an empty id list.
            var created = doc.Create.NewRoomBoundaryLines(plane, curveArray, view);
            var createdCount = created?.Size ?? 0;
            using (Regen.Time("GeometryWriteService"))
                doc.Regenerate();

            // Diff the SAME snapshotted rooms by Id (room ids are stable across
            // regeneration).
            var changedRooms = new List<Dictionary<string, object?>>();
            var changedCount = 0;
            if (!snapshotSkipped)
            {
                foreach (var room in preRooms)
                {
                    // before was built from this same preRooms list, so the lookup only skips an
                    // id when the two were not filled together.
                    if (!before.TryGetValue(room.Id.Value, out var beforeArea))
                        continue;
                    var afterArea = room.Area;
                    // Area changes under 1e-6 ft² are treated as unchanged.
                    if (Math.Abs(afterArea - beforeArea) < 1e-6)
                        continue;
                    changedCount++;
                    // Counting goes on past the cap. For example, 75 changed rooms give 50 rows,
                    // changedRoomCount 75, and truncated true.
                    if (changedRooms.Count < ChangedRoomCap)
                    {
                        changedRooms.Add(new Dictionary<string, object?>
                        {
                            ["id"] = room.Id.Value,
                            ["name"] = room.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString(),
                            ["number"] = room.get_Parameter(BuiltInParameter.ROOM_NUMBER)?.AsString(),
                            ["beforeM2"] = Math.Round(beforeArea * SqMetrePerSqFoot, 4),
                            ["afterM2"] = Math.Round(afterArea * SqMetrePerSqFoot, 4)
                        });
                    }
                }
            }

            var rowsTruncated = changedCount > ChangedRoomCap;
            var createdIds = created == null
                ? new List<long>()
                : created.Cast<ModelCurve>().Select(c => c.Id.Value).ToList();

            return new Dictionary<string, object?>
            {
                ["changed"] = createdCount,
                ["createdCount"] = createdCount,
                ["segmentCount"] = segmentCount,
                ["level"] = level.Name,
                ["viewName"] = view.Name,
                ["changedRooms"] = changedRooms,
                ["changedRoomCount"] = changedCount,
                ["changedRoomsTruncated"] = rowsTruncated,
                ["changedIds"] = createdIds,
                ["note"] = snapshotSkipped
                    ? $"Room separators created. The before/after room-area read-back was SKIPPED — the model " +
                        $"has over {RoomSnapshotCap} rooms; verify affected areas with a room schedule."
                    : changedCount > 0
                        ? "Room separators created; changedRooms lists the placed rooms whose computed area " +
                          "changed as a result (before→after m²)." +
                          (rowsTruncated
                              ? $" changedRoomCount is the full total ({changedCount}); only the first " +
                                $"{changedRooms.Count} rows are listed."
                              : "")
                        : "Room separators created. No existing room's area changed — separators take effect " +
                          "when a room is placed inside the loop they close (create_room after this)."
            };
        }

        // --- create_wall_opening -------------------------------------------

        // Resolve the host wall by id; a non-wall or a wall that is not a basic wall
        // is refused outside the transaction.
        public static Wall ResolveWall(Document doc, long wallId)
        {
            if (doc.GetElement(new ElementId(wallId)) is not Wall wall)
                throw new InvalidOperationException(
                    $"Element {wallId} is not a wall (create_opening_wall's host must be a Wall). " +
                    "query(resource=\"elements\", category=\"walls\") lists the model's walls.");
            // The wall is checked before any transaction work, using this tool's name in the
            // refusal text.
            PlacementService.RequireBasicWall(wall, "create_opening_wall", "wall openings");
            return wall;
        }

        /// <summary>
        /// Resolve a floor/ceiling/roof host by id: a Floor, Ceiling or RoofBase is
        /// accepted. A wall host (point to create_opening_wall) and any other category
        /// refuse OUTSIDE the transaction with an actionable message.
        /// </summary>
        public static Element ResolveOpeningHost(Document doc, long hostId)
        {
            var element = doc.GetElement(new ElementId(hostId))
                ?? throw new InvalidOperationException($"No element {hostId} in this document.");
            // The Wall arm is kept separate so that a wall host is sent to create_opening_wall
            // instead of getting the generic refusal.
            return element switch
            {
                Floor _ or Ceiling _ or RoofBase _ => element,
                Wall _ => throw new InvalidOperationException(
                    $"Element {hostId} is a wall — use create_opening_wall (two diagonal corners) for a wall " +
                    "opening. create_opening_host cuts floors, ceilings and roofs (a closed profile)."),
                _ => throw new InvalidOperationException(
                    $"Element {hostId} is a {element.Category?.Name ?? element.GetType().Name} — create_opening_host cuts " +
                    "floors, ceilings and roofs only."),
            };
        }

        /// <summary>
        /// Check the two corners (feet) against the host wall before NewOpening:
        /// each corner, projected at the wall's base height, must lie within the
        /// wall's projection budget of its location line, and the two must be at
        /// least 10 mm apart ALONG the wall. Returns the along-wall width and
        /// whether the wall is curved. Refusals are actionable.
        /// </summary>
        public static (double WidthFt, bool WallIsCurved) RequireCornersOnWall(Wall wall, XYZ c1, XYZ c2)
        {
            const string tool = "create_opening_wall";

            if (wall.Location is not LocationCurve lc || lc.Curve == null)
                throw new InvalidOperationException(
                    $"Wall {wall.Id.Value} has no location line — create_opening_wall needs a wall with a " +
                    "straight/curved location line.");
            var curve = lc.Curve;
            // The wall's base Z comes from the location curve's start point. Each corner is
            // flattened onto that Z before projecting, so the distance test measures plan offset
            // from the line only. A corner high up the wall would otherwise read as far off the
            // line.
            var wallLevelZ = curve.GetEndPoint(0).Z;

            var halfWidthBudgetFt = GeometryWritePlan.HostProjectionBudgetFt(wall.Width);
            var projections = new XYZ[2];
            var parameters = new double[2];
            var corners = new[] { (Pt: c1, Name: "corner1"), (Pt: c2, Name: "corner2") };
            for (var k = 0; k < corners.Length; k++)
            {
                var (pt, name) = corners[k];
                var onFace = new XYZ(pt.X, pt.Y, wallLevelZ);
                var ir = curve.Project(onFace);
                // A null projection and a projection beyond the half-width budget are refused with
                // the same message, which reports the distance when one exists.
                if (ir == null || ir.Distance > halfWidthBudgetFt)
                    throw new InvalidOperationException(
                        $"{tool}: {name} is " +
                        (ir == null
                            ? "off"
                            : $"{Math.Round(ir.Distance * MmPerFoot)} mm from") +
                        $" wall {wall.Id.Value}'s line — the corners must lie on this wall's face " +
                        $"(within {Math.Round(halfWidthBudgetFt * MmPerFoot)} mm). Pass two diagonal corners on the wall.");
                // This is reached only after the check above, so ir is non-null here.
                projections[k] = ir.XYZPoint;
                parameters[k] = ir.Parameter;
            }

            // Only an Arc counts as curved. Its radius feeds the along-arc width, and any other
            // curve uses the straight chord.
            var wallIsCurved = curve is Arc;
            var chord = projections[0].DistanceTo(projections[1]);
            var arcRadius = curve is Arc arc ? arc.Radius : 0;
            var along = GeometryWritePlan.AlongWallWidthFt(
                wallIsCurved, arcRadius, parameters[0], parameters[1], chord);
            // The opening must be at least 10 mm wide along the wall, which is 10 / 304.8 ≈ 0.0328
            // ft. A cross-wall offset between the corners adds no width.
            if (along < 10.0 / MmPerFoot)
                throw new InvalidOperationException(
                    $"{tool}: corner1 and corner2 project to the SAME station along wall {wall.Id.Value} " +
                    $"({Math.Round(along * MmPerFoot)} mm apart along the wall) — the " +
                    "opening would have no width. Pass two corners separated ALONG the wall (a cross-wall offset " +
                    $"between them is not width). Each side must be at least {Math.Round(10.0)} mm.");
            return (along, wallIsCurved);
        }

        /// <summary>
        /// Cut the opening via doc.Create.NewOpening(Wall, XYZ, XYZ), regenerate and
        /// read back the stored boundary. A null return throws an actionable error;
        /// Revit's own refusals propagate to the caller.
        /// </summary>
        public static Dictionary<string, object?> ApplyCreateWallOpening(
            Document doc, Wall wall, XYZ c1, XYZ c2,
            double widthFt, double heightFt, bool wallIsCurved)
        {
            var opening = doc.Create.NewOpening(wall, c1, c2)
                ?? throw new InvalidOperationException(
                    $"NewOpening returned null for wall {wall.Id.Value} — the corners may not define a valid " +
                    "rectangle on the wall face.");
            using (Regen.Time("GeometryWriteService"))
                doc.Regenerate();
            // IsRectBoundary is read after Regenerate. When it is false, BoundaryRect is not read
            // and the read-back widths stay null.
            var isRect = opening.IsRectBoundary;

            double? readBackWidthMm = null;
            double? readBackHeightMm = null;
            if (isRect)
            {
                var r = opening.BoundaryRect;
                if (r != null && r.Count >= 2)
                {
                    // Width is the plan distance between BoundaryRect's first two corners, and
                    // height is their Z difference. For example, corners (0,0,0) and (3,4,7) ft
                    // give 1524.0 mm wide and 2133.6 mm high. On a curved wall this is the chord,
                    // while widthMm is along the arc.
                    var dx = r[1].X - r[0].X;
                    var dy = r[1].Y - r[0].Y;
                    readBackWidthMm = Math.Round(Math.Sqrt((dx * dx) + (dy * dy)) * MmPerFoot, 1);
                    readBackHeightMm = Math.Round(Math.Abs(r[1].Z - r[0].Z) * MmPerFoot, 1);
                }
            }

            var boundaryCurveCount = opening.BoundaryCurves?.Size ?? 0;

            return new Dictionary<string, object?>
            {
                ["changed"] = 1,
                ["elementId"] = opening.Id.Value,
                ["hostId"] = wall.Id.Value,
                ["hostCategory"] = "Walls",
                ["widthMm"] = Math.Round(widthFt * MmPerFoot, 1),
                ["heightMm"] = Math.Round(heightFt * MmPerFoot, 1),
                ["isRectBoundary"] = isRect,
                ["readBackWidthMm"] = readBackWidthMm,
                ["readBackHeightMm"] = readBackHeightMm,
                ["boundaryCurveCount"] = boundaryCurveCount,
                ["changedIds"] = new List<long> { opening.Id.Value, wall.Id.Value },
                ["note"] = (isRect
                    ? "Rectangular opening cut in the wall — it moves and copies WITH the host wall. " +
                      "isRectBoundary is true, so Revit stores the boundary in BoundaryRect (BoundaryCurves " +
                      "is null for a rectangular wall opening, hence boundaryCurveCount 0): readBackWidthMm/" +
                      "readBackHeightMm are the corner-to-corner extents read back from it. "
                    : "Opening cut in the wall (isRectBoundary false) — boundaryCurveCount is the read-back " +
                      "edge count. It moves and copies WITH the host wall. ") +
                    (wallIsCurved ? "widthMm is the along-ARC width (this is a curved wall), not the plan chord. " : "") +
                    "The corners' VERTICAL fit against the wall's top/base was not hard-checked; verify the " +
                    "opening's extents with get_element_geometry."
            };
        }

        // --- create_host_opening -------------------------------------------

        /// <summary>
        /// Cut a closed-profile opening in a floor/ceiling/roof via
        /// doc.Create.NewOpening(Element host, CurveArray, Boolean), then diff the
        /// host's HOST_AREA_COMPUTED before and after as the read-back.
        /// </summary>
        public static Dictionary<string, object?> ApplyCreateHostOpening(
            Document doc, Element host, GeometryWritePlan.ParsedProfile profile, bool perpendicular)
        {
            // The profile is drawn at the host's bounding-box top; a host without a
            // bounding box falls back to z = 0.
            var bbox = host.get_BoundingBox(null);
            // The profile is drawn at the host's bounding-box top. A host without a bounding box
            // falls back to Z 0.
            var z = bbox?.Max.Z ?? 0;

            // Only the outer loop is passed to NewOpening, while requestedOpeningAreaM2 below
            // reports the profile's net area.
            var curveArray = BuildCurveArray(profile.Outer, z);

            // The before-area must be read before NewOpening, or the snapshot would already
            // include the cut.
            var areaBefore = ReadDoubleParam(host, BuiltInParameter.HOST_AREA_COMPUTED);
            var opening = doc.Create.NewOpening(host, curveArray, perpendicular)
                ?? throw new InvalidOperationException(
                    $"NewOpening returned null for host {host.Id.Value} — the profile may be invalid or fall " +
                    "outside the host's extent.");
            using (Regen.Time("GeometryWriteService"))
                doc.Regenerate();
            var areaAfter = ReadDoubleParam(host, BuiltInParameter.HOST_AREA_COMPUTED);
            var boundaryCurveCount = opening.BoundaryCurves?.Size ?? 0;

            double? beforeM2 = areaBefore.HasValue ? Math.Round(areaBefore.Value * SqMetrePerSqFoot, 4) : null;
            double? afterM2 = areaAfter.HasValue ? Math.Round(areaAfter.Value * SqMetrePerSqFoot, 4) : null;
            // before − after is positive when the cut took. For example, 50.0 → 48.5 m² gives 1.5.
            // A missing reading on either side leaves it null.
            double? deltaM2 = beforeM2.HasValue && afterM2.HasValue
                ? Math.Round(beforeM2.Value - afterM2.Value, 4)
                : null;

            return new Dictionary<string, object?>
            {
                ["changed"] = 1,
                ["elementId"] = opening.Id.Value,
                ["hostId"] = host.Id.Value,
                ["hostCategory"] = host.Category?.Name,
                ["perpendicular"] = perpendicular,
                ["requestedOpeningAreaM2"] = Math.Round(profile.NetAreaFt2 * SqMetrePerSqFoot, 4),
                ["hostAreaBeforeM2"] = beforeM2,
                ["hostAreaAfterM2"] = afterM2,
                ["hostAreaDeltaM2"] = deltaM2,
                ["boundaryCurveCount"] = boundaryCurveCount,
                ["changedIds"] = new List<long> { opening.Id.Value, host.Id.Value },
                ["note"] = deltaM2 is > 0.0001
                    ? $"Opening cut in the host — its computed area dropped by {deltaM2} m² (hostAreaDeltaM2), the " +
                      "honest signal the cut took. It moves/copies with the host."
                    : "Opening created. The host's HOST_AREA_COMPUTED did not drop measurably — either the host " +
                      "does not net openings out of that parameter, or the profile fell off the host; verify with " +
                      "get_element_geometry."
            };
        }

        // --- create_shaft ---------------------------------------------------
        // A shaft Opening (profile + bottom + top level) cutting the
        // floors/ceilings/roofs in the level span along its profile.

        /// <summary>
        /// After commit, re-read the snapshotted hosts' HOST_AREA_COMPUTED and patch
        /// the shaft reply when it still needs it; a failed re-read leaves the reply
        /// unchanged.
        /// </summary>
        public static string AmendShaftReply(
            Document doc, string replyJson, IReadOnlyDictionary<long, double> beforeAreas)
        {
            // ShaftPostCommit.NeedsReread decides from the reply text alone. When it declines, the
            // reply is returned as-is and no element is read.
            if (!ShaftPostCommit.NeedsReread(replyJson))
                return replyJson;

            try
            {
                var hosts = new List<ShaftPostCommit.Host>();
                var changedCount = 0;
                foreach (var kv in beforeAreas)
                {
                    var host = doc.GetElement(new ElementId(kv.Key));
                    if (host == null)
                        continue;
                    var after = ReadDoubleParam(host, BuiltInParameter.HOST_AREA_COMPUTED) ?? 0.0;
                    Trace.TraceInformation(
                        $"[GeometryWriteService] evt=shaft_host_postcommit id={kv.Key} beforeFt2={kv.Value} afterFt2={after}");
                    // A host that has no area parameter was snapshotted as 0.0 and reads 0.0 again
                    // here, so it never counts as changed.
                    if (Math.Abs(after - kv.Value) < 1e-6)
                        continue;
                    changedCount++;
                    // Hosts past the cap of 50 are still counted in changedCount but are not
                    // listed.
                    if (hosts.Count < ChangedHostCap)
                        hosts.Add(new ShaftPostCommit.Host(
                            kv.Key, host.Category?.Name,
                            Math.Round(kv.Value * SqMetrePerSqFoot, 4),
                            Math.Round(after * SqMetrePerSqFoot, 4)));
                }
                return ShaftPostCommit.Patch(replyJson, hosts, changedCount);
            }
            catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException
                || ex is InvalidOperationException
                || ex is System.Text.Json.JsonException)
            {
                Trace.TraceWarning("[GeometryWriteService] evt=shaft_postcommit_failed reason=" + ex.Message);
                return replyJson;
            }
        }

        /// <summary>Every floor, ceiling and roof instance — the hosts a shaft may
        /// cut, collected per category.</summary>
        private static IEnumerable<Element> CollectHorizontalHosts(Document doc)
        {
            // Hosts are yielded lazily from three collectors: floors, then ceilings, then roofs.
            foreach (var e in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Floors)
                .WhereElementIsNotElementType().ToElements())
                yield return e;
            foreach (var e in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Ceilings)
                .WhereElementIsNotElementType().ToElements())
                yield return e;
            foreach (var e in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Roofs)
                .WhereElementIsNotElementType().ToElements())
                yield return e;
        }

        // XY-footprint bounds over the shaft profile's outer loop (feet), checked
        // against a host's bounding box below. Holes are subtractions, so the outer
        // loop's box is the conservative footprint.
        private static (double MinX, double MinY, double MaxX, double MaxY) FootprintBounds(
            IReadOnlyList<GeometryWritePlan.Pt> pts)
        {
            // Double.MinValue is the most negative double, not the smallest positive one, so the
            // max seeds start below any real coordinate. An empty point list returns an inverted
            // box (min above max), which the overlap test below never matches.
            double minX = Double.MaxValue, minY = Double.MaxValue, maxX = Double.MinValue, maxY = Double.MinValue;
            foreach (var p in pts)
            {
                if (p.X < minX) minX = p.X;
                if (p.Y < minY) minY = p.Y;
                if (p.X > maxX) maxX = p.X;
                if (p.Y > maxY) maxY = p.Y;
            }
            return (minX, minY, maxX, maxY);
        }

        /// <summary>
        /// Pre-commit blast radius: the levels strictly between the two that the
        /// shaft crosses, and every floor/ceiling/roof whose bounding box overlaps
        /// both the level span and the profile footprint — with a snapshot of its
        /// HOST_AREA_COMPUTED to diff post-commit. Touching boxes count as
        /// overlapping. Reads only.
        /// </summary>
        public static (List<string> CrossedNames, Dictionary<long, double> BeforeAreas,
            int HostsCut, double BottomElev, double TopElev, string Summary) PreviewShaft(
            Document doc, GeometryWritePlan.ParsedProfile profile, Level bottomLevel, Level topLevel)
        {
            var botElev = bottomLevel.ProjectElevation;
            var topElev = topLevel.ProjectElevation;
            // The top must be more than 1 mm above the bottom. Equal levels and inverted levels
            // are refused with both elevations reported.
            if (topElev <= botElev + LocationTolFt)
                throw PredicateRefusal.ShaftLevelsInverted(
                    (bottomLevel.Id.Value, bottomLevel.Name, botElev), (topLevel.Id.Value, topLevel.Name, topElev),
                    $"create_shaft: top level '{topLevel.Name}' ({Math.Round(topElev * MmPerFoot)} mm) is not " +
                    $"above bottom level '{bottomLevel.Name}' ({Math.Round(botElev * MmPerFoot)} mm) — a shaft " +
                    "spans upward from bottom to top.");

            // Crossed levels lie strictly inside the span. Levels within 1 mm of either end are
            // excluded, and the names are ordered by elevation.
            var crossed = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .Where(l => l.ProjectElevation > botElev + LocationTolFt
                    && l.ProjectElevation < topElev - LocationTolFt)
                .OrderBy(l => l.ProjectElevation).Select(l => l.Name).ToList();

            // Horizontal overlap in plan feet: the host's bounding box vs the profile
            // footprint box — a host box that touches the footprint at all overlaps.
            var fp = FootprintBounds(profile.Outer);
            var fpMinX = fp.MinX;
            var fpMinY = fp.MinY;
            var fpMaxX = fp.MaxX;
            var fpMaxY = fp.MaxY;

            var before = new Dictionary<long, double>();
            foreach (var host in CollectHorizontalHosts(doc))
            {
                var bb = host.get_BoundingBox(null);
                // The vertical band is widened by the 1 mm tolerance on each side. A slab whose
                // top sits exactly at the bottom level is therefore included. A host with no
                // bounding box is never snapshotted.
                if (bb == null || bb.Max.Z < botElev - LocationTolFt || bb.Min.Z > topElev + LocationTolFt)
                    continue;
                // The overlap test uses strict comparisons, so a host box that only touches the
                // footprint edge still counts. A host entirely to one side on X or Y is skipped.
                if (bb.Max.X < fpMinX || bb.Min.X > fpMaxX || bb.Max.Y < fpMinY || bb.Min.Y > fpMaxY)
                    continue;
                // A host without a readable area is snapshotted as 0.0 so that it can still be
                // diffed after the cut.
                before[host.Id.Value] = ReadDoubleParam(host, BuiltInParameter.HOST_AREA_COMPUTED) ?? 0.0;
                TraceShaftHost("before", host);
            }

            // The summary rounds the area to 0.01 m², while the replies use 0.0001 m².
            var requestedAreaM2 = Math.Round(profile.NetAreaFt2 * SqMetrePerSqFoot, 2);
            var summary = GeometryWritePlan.ShaftBlastRadius(
                bottomLevel.Name, topLevel.Name, before.Count, requestedAreaM2, crossed);
            return (crossed, before, before.Count, Math.Round(botElev * MmPerFoot, 1), Math.Round(topElev * MmPerFoot, 1), summary);
        }

        /// <summary>
        /// Cut the shaft opening via doc.Create.NewOpening(Level, Level, CurveArray).
        /// Regenerates, then diffs the SNAPSHOTTED hosts' HOST_AREA_COMPUTED (never
        /// re-gathered — ids are stable): a host whose area changed was cut; an
        /// unchanged one sat in the band but off-footprint.
        /// </summary>
        public static Dictionary<string, object?> ApplyCreateShaft(
            Document doc, Level bottomLevel, Level topLevel,
            GeometryWritePlan.ParsedProfile profile, IReadOnlyDictionary<long, double> beforeAreas,
            IReadOnlyList<string> crossedNames)
        {
            // The shaft profile is placed at the bottom level's elevation, and only the outer loop
            // is passed.
            var curveArray = BuildCurveArray(profile.Outer, bottomLevel.ProjectElevation);
            var opening = doc.Create.NewOpening(bottomLevel, topLevel, curveArray)
                ?? throw new InvalidOperationException(
                    "NewOpening returned null for the shaft — the profile may be invalid or the level span empty.");
            using (Regen.Time("GeometryWriteService"))
                doc.Regenerate();
            Trace.TraceInformation($"[GeometryWriteService] evt=shaft_readback_start openingId={opening.Id.Value} snapshotted={beforeAreas.Count}");

            var changedHosts = new List<Dictionary<string, object?>>();
            var changedCount = 0;
            // The snapshotted hosts are iterated rather than re-collected, so ids taken before the
            // cut are diffed after it. A host whose area did not change sat in the band but off
            // the footprint.
            foreach (var kv in beforeAreas)
            {
                if (doc.GetElement(new ElementId(kv.Key)) is not Element host)
                    continue;   // a snapshotted host deleted by an external mutation
                var after = ReadDoubleParam(host, BuiltInParameter.HOST_AREA_COMPUTED) ?? 0.0;
                TraceShaftHost("after", host, beforeFt2: kv.Value);
                if (Math.Abs(after - kv.Value) < 1e-6)
                    continue;
                changedCount++;
                if (changedHosts.Count < ChangedHostCap)
                    changedHosts.Add(new Dictionary<string, object?>
                    {
                        ["id"] = kv.Key,
                        ["category"] = host.Category?.Name,
                        ["beforeM2"] = Math.Round(kv.Value * SqMetrePerSqFoot, 4),
                        ["afterM2"] = Math.Round(after * SqMetrePerSqFoot, 4)
                    });
            }

            // `changed` counts the changed hosts plus the one opening. For example, three hosts
            // with a lower area give changed 4. crossedLevelNames is capped at 20 names while
            // levelsCrossed keeps the full count.
            return new Dictionary<string, object?>
            {
                ["changed"] = changedCount + 1,
                ["elementsCreated"] = 1,
                ["elementId"] = opening.Id.Value,
                ["bottomLevel"] = bottomLevel.Name,
                ["topLevel"] = topLevel.Name,
                ["levelsCrossed"] = crossedNames.Count,
                ["crossedLevelNames"] = crossedNames.Take(20).ToList(),
                ["estimatedCutCount"] = beforeAreas.Count,
                ["hostsAreaChanged"] = changedCount,
                ["changedHosts"] = changedHosts,
                ["changedHostsTruncated"] = changedCount > changedHosts.Count,
                ["boundaryCurveCount"] = opening.BoundaryCurves?.Size ?? 0,
                ["changedIds"] = new List<long> { opening.Id.Value },
                ["note"] = "Shaft cut: ONE opening element spanning the level range, but the blast radius is " +
                           "every floor/ceiling/roof it crosses. " +
                           (changedCount > 0
                               ? $"changedHosts lists the {changedCount} host(s) whose computed area dropped as a " +
                                 "result (before→after m²) — the honest cut set; `changed` counts them plus the opening."
                               : "But NO snapshotted host's area changed — the footprint may not actually overlap " +
                                 "any floor/ceiling/roof in the span, or those hosts do not net openings out of " +
                                 "HOST_AREA_COMPUTED. Verify with get_element_geometry / a section.")
            };
        }

        // Trace the raw HOST_AREA_COMPUTED state of a shaft host before/after the cut;
        // "null" marks a missing or non-double value.
        private static void TraceShaftHost(string phase, Element host, double? beforeFt2 = null)
        {
            var areaParam = host.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED);
            // "R" with the invariant culture writes a round-trippable value whatever the machine
            // locale, so the logged areas compare exactly with each other.
            var rawFt2 = areaParam != null && areaParam.HasValue && areaParam.StorageType == StorageType.Double
                ? areaParam.AsDouble().ToString("R", System.Globalization.CultureInfo.InvariantCulture)
                : "null";
            Trace.TraceInformation($"[GeometryWriteService] evt=shaft_host_{phase} id={host.Id.Value} category={host.Category?.Name} "
                + $"paramPresent={areaParam != null} hasValue={areaParam?.HasValue} storageType={areaParam?.StorageType} rawFt2={rawFt2} "
                + $"beforeFt2={beforeFt2?.ToString("R", System.Globalization.CultureInfo.InvariantCulture) ?? "n/a"} "
                + "fromCollectHorizontalHosts=true");
        }

        // A closed profile as a CurveArray of horizontal lines at elevation z.
        private static CurveArray BuildCurveArray(IReadOnlyList<GeometryWritePlan.Pt> pts, double z)
        {
            // The closing line from the last point back to the first comes from the modulo. n
            // points give n lines at elevation z.
            var curves = new CurveArray();
            for (var i = 0; i < pts.Count; i++)
            {
                var a = new XYZ(pts[i].X, pts[i].Y, z);
                var b = pts[(i + 1) % pts.Count];
                curves.Append(Line.CreateBound(a, new XYZ(b.X, b.Y, z)));
            }
            return curves;
        }
    }
}
