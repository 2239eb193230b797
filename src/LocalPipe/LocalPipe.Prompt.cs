using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// Pure geometry-write plan — the deterministic input parsing and guards behind the geometry-write verbs: detail-line
/// polylines, floor/ceiling sketch profiles, level/grid datum segments, rotate/mirror/transform element-id lists and
/// shaft openings in walls. Pure input → decision logic with no Revit dependency — simple to reason about and trivially
/// unit-testable against hand-written JSON.
///
/// All x/y input is in MILLIMETRES by default (other units via <c>units</c>) and is converted to Revit foot units; x maps
/// straight across and y stays north. Points are project-relative. Every failure is an <see cref="System.ArgumentException"/>
/// whose message names the offending field.
/// </summary>
internal static class GeometryWritePlan {
    /// <summary>At most this many polylines per call.</summary>
    public const int MaxPolylines = 50;

    /// <summary>At most this many segments (model curves) across all polylines of one call — the total Revit work per call.</summary>
    public const int MaxTotalSegments = 500;

    /// <summary>Minimum segment length in foot units (~1 mm) — a sub-millimetre segment is design noise at plan scale,
    /// and a zero-length one cannot become a curve.</summary>
    public const double MinSegmentFt = 1.0 / 304.8;

    /// <summary>How many of the changed element ids the create spec quotes, at most — enough to chain one edit off, small enough to read.</summary>
    public const int CurveIdCap = 100;

    /// <summary>How many new-element ids the spec quotes, at most.</summary>
    public const int NewElementIdCap = 100;

    // --- floor / ceiling profile authoring -----------------------------------------------------------------------------

    /// <summary>At most this many points in one closed profile loop (the outer boundary or a single hole) — a bounded input
    /// keeps one call's work bounded.</summary>
    public const int MaxProfilePoints = 200;

    /// <summary>At most this many holes per profile.</summary>
    public const int MaxProfileHoles = 20;

    /// <summary>At most this many TOTAL polyline vertices across all of one profile's boundary loops (outer + holes).</summary>
    public const int MaxProfileTotalPoints = 1000;

    /// <summary>Minimum area (0.01 ft², ~0.0009 m²) for a closed profile loop to be a real floor/ceiling sketch — below this
    /// the vertices are almost certainly collinear or a typo'd outline.</summary>
    public const double MinLoopAreaFt2 = 0.01;

    /// <summary>Square feet → square metres (0.09290304), for formatting a profile's area in the error messages.</summary>
    public const double SqMetrePerSqFoot = 0.09290304;

    // --- level/grid/rotate/mirror/furniture + shaft plan management -----------------------------------------------------

    /// <summary>At most this many ids per <c>rotate_element</c> call.</summary>
    public const int MaxRotateElements = 500;

    /// <summary>At most this many ids per <c>mirror_element</c> or <c>transform_furniture</c> call.</summary>
    public const int MaxTransformElements = 500;

    /// <summary>Minimum datum (level/grid) span in foot units (~10 mm) — below this the datum is degenerate.</summary>
    public const double MinDatumLineFt = 10d / 304.8;

    /// <summary>Minimum mirror-axis span in foot units (~10 mm) — a shorter axis is degenerate.</summary>
    public const double MinMirrorAxisFt = 10d / 304.8;

    /// <summary>Rectangle-corner dim (~10 mm) — both the plan width and the height of a <c>create_opening_wall</c> rectangle
    /// must reach this, so a degenerate shaft rectangle is refused before touching a wall.</summary>
    public const double MinOpeningDimFt = 10d / 304.8;

    // --- host-projection guard ------------------------------------------------------------------------------------------

    /// <summary>Max lateral shift (~150 mm) a shaft host may keep past its own half-width.</summary>
    public const double MaxHostProjectionFt = 150d / 304.8;

    /// <summary>"Predominantly vertical" threshold angle in degrees.</summary>
    public const double NearVerticalDeg = 85d;

    /// <summary>The lateral budget for a shaft host: half the wall's width plus <see cref="MaxHostProjectionFt"/>.</summary>
    public static double HostProjectionBudgetFt(double wallWidthFt) => wallWidthFt / 2d + MaxHostProjectionFt;

    // --- parse (pure) ---------------------------------------------------------------------------------------------------

    /// <summary>The unit name (default "mm", lower-cased) and its factor to feet; an unknown unit name is rejected.</summary>
    public static (string Unit, double Factor) ParseUnits(JsonNode node) {
        // A missing or JSON-null units field falls back to "mm". A numeric value arrives as text
        // and is rejected as an unknown unit.
        string unit = (Str(node?["units"]) ?? "mm").ToLowerInvariant();
        double? f = FamilyEditPlan.UnitFactor(unit);
        if (f is null) throw new System.ArgumentException($"Unknown units '{unit}'. Valid: mm, cm, m, in, ft, internal.");
        double factor = f.Value;
        return (unit, factor);
    }

    /// <summary>
    /// Parse a <c>create_detail_lines</c> request body — <c>units</c> (default <c>mm</c>) and <c>polylines</c> =
    /// [[{x, y}, …], …]: 1..<see cref="MaxPolylines"/> polylines, each with ≥2 vertices, at most <see cref="MaxTotalSegments"/>
    /// segments in total, every segment ≥ <see cref="MinSegmentFt"/>. Returns the polylines as foot-unit vertices plus the
    /// total segment count and the unit name. Throws <see cref="System.ArgumentException"/>.
    /// </summary>
    public static (List<ParsedPolyline> Polylines, int SegmentCount, string Unit) ParsePolylines(JsonNode node, string verb = "create_detail_lines") {
        var (unit, factor) = ParseUnits(node);
        // A missing field, a non-array value and an empty array all get this same message.
        if (node?["polylines"] is not JsonArray polys || polys.Count == 0)
            throw new System.ArgumentException($"{verb} requires a non-empty 'polylines' array: [[{{\"x\": 0, \"y\": 0}}, {{\"x\": 1000, \"y\": 0}}], …].");
        if (polys.Count > MaxPolylines)
            throw new System.ArgumentException($"{verb} accepts at most {MaxPolylines} polylines per call (got {polys.Count}).");

        var parsed = new List<ParsedPolyline>(polys.Count);
        int segCount = 0;
        for (int i = 0; i < polys.Count; i++) {
            if (polys[i] is not JsonArray pts) throw new System.ArgumentException($"polylines[{i}] must be an array of {{x, y}} points.");
            if (pts.Count < 2) throw new System.ArgumentException($"polylines[{i}] needs at least 2 points (got {pts.Count}).");
            var verts = new List<Pt>(pts.Count);
            for (int j = 0; j < pts.Count; j++) {
                // The count grows only from each polyline's second point on, so n points add n - 1
                // segments, and the cap is checked before the next point is parsed. For example,
                // two polylines of 251 points make 250 + 250 = 500 and pass, but one more point
                // anywhere fails.
                if (j >= 1 && ++segCount > MaxTotalSegments)
                    throw new System.ArgumentException(
                        $"{verb} accepts at most {MaxTotalSegments} total segments per call — " +
                        $"each becomes one model curve on the Revit API thread. Split into several calls.");
                verts.Add(ParsePoint(pts[j], $"polylines[{i}][{j}]", factor));
            }
            // Lengths are checked only after every point has parsed, so a malformed point is
            // reported before a short segment.
            for (int j = 1; j < verts.Count; j++) {
                if (Dist(verts[j - 1], verts[j]) < MinSegmentFt)
                    throw new System.ArgumentException($"polylines[{i}] segment {j - 1}->{j} is shorter than 1 mm — degenerate.");
            }
            parsed.Add(new ParsedPolyline(verts));
        }
        // segCount equals the sum over all polylines of (points - 1).
        return (parsed, segCount, unit);
    }

    /// <summary>
    /// Parse a <c>start</c>/<c>end</c> segment (x/y, project-relative) — at least <paramref name="minLenFt"/> apart (below →
    /// degenerate). Returns the two points in foot units and the length (<paramref name="verb"/> is the error prefix).
    /// </summary>
    public static (Pt Start, Pt End, double LengthFt) ParseSegment(JsonNode node, double factor, double minLenFt, string verb) {
        var a = ParsePoint(node?["start"], "start", factor);
        var b = ParsePoint(node?["end"], "end", factor);
        double len = Dist(a, b);
        if (len < minLenFt)
            throw new System.ArgumentException(
                $"{verb}: 'start' and 'end' are {System.Math.Round(len * 304.8, 3)} mm apart — " +
                $"the minimum length is {System.Math.Round(minLenFt * 304.8)} mm.");
        return (a, b, len);
    }

    /// <summary>
    /// Parse a floor/ceiling sketched-boundary body — <c>units</c> (default <c>mm</c>), the <c>boundary</c> outer loop
    /// (≥3 points, area ≥ <see cref="MinLoopAreaFt2"/>) and an optional <c>holes</c> array of interior loops. Validates the
    /// topology: every hole inside the boundary and not crossing it, holes not crossing each other, and a non-degenerate
    /// net area. Returns the loops (foot units, outer loop normalised CCW / holes CW) plus the outer loop's unsigned area
    /// and the outer-minus-holes net area, both in square feet. Throws <see cref="System.ArgumentException"/>.
    /// </summary>
    public static (ParsedProfile Profile, string Unit) ParseProfile(JsonNode node, string verb) {
        var (unit, factor) = ParseUnits(node);
        if (node?["boundary"] is not JsonArray outerArr)
            throw new System.ArgumentException($"{verb} requires a 'boundary' array of {{x, y}} points (the outer closed loop).");
        // The outer loop is parsed before the holes, so a bad boundary is reported before any
        // hole.
        var (outer, outerAreaFt2) = ParseLoop(outerArr, "boundary", factor, isOuter: true, verb);
        int total = outer.Count;
        var holes = new List<IReadOnlyList<Pt>>();
        double holeAreaSum = 0.0;
        if (node?["holes"] is JsonArray holesArr) {
            // The hole count is capped before any hole is parsed. The total-point cap below binds
            // first, because 200 points × 21 loops would be far over 1000.
            if (holesArr.Count > MaxProfileHoles)
                throw new System.ArgumentException($"{verb} accepts at most {MaxProfileHoles} holes per profile (got {holesArr.Count}).");
            for (int i = 0; i < holesArr.Count; i++) {
                if (holesArr[i] is not JsonArray hArr)
                    throw new System.ArgumentException($"{verb}: holes[{i}] must be an array of {{x, y}} points.");
                var (hole, holeAreaFt2) = ParseLoop(hArr, $"holes[{i}]", factor, isOuter: false, verb);
                total += hole.Count;
                // The total includes the outer loop and counts points after any closing duplicate
                // is dropped. For example, 200 outer points plus four 200-point holes is exactly
                // 1000 and passes.
                if (total > MaxProfileTotalPoints)
                    throw new System.ArgumentException($"{verb} accepts at most {MaxProfileTotalPoints} total profile points per call.");
                holes.Add(hole);
                holeAreaSum += holeAreaFt2;
            }
        }
        // Hole areas are unsigned, so they subtract whatever their input winding. For example, a
        // 10 × 10 ft outer loop (100 ft²) with two 3 × 3 ft holes gives 100 - 18 = 82 ft² net.
        double netAreaFt2 = outerAreaFt2 - holeAreaSum;
        // Topology runs only after every loop has parsed and its winding is normalised, so
        // per-loop errors surface first.
        ValidateProfileTopology(outer, holes, netAreaFt2, verb);
        return (new ParsedProfile(outer, holes, outerAreaFt2, netAreaFt2), unit);
    }

    private static void ValidateProfileTopology(IReadOnlyList<Pt> outer, IReadOnlyList<IReadOnlyList<Pt>> holes, double netAreaFt2, string verb) {
        for (int i = 0; i < holes.Count; i++) {
            // Testing one vertex is enough only together with the crossing check below. If the
            // first vertex is inside and no edges cross, the whole hole lies inside the outer
            // loop.
            if (!PointInPolygon(holes[i][0], outer))
                throw new System.ArgumentException($"{verb}: holes[{i}] lies outside the boundary — every hole must be inside the outer loop.");
            if (LoopsProperlyCross(outer, holes[i]))
                throw new System.ArgumentException(
                    $"{verb}: holes[{i}] crosses the boundary — a hole must lie fully inside the outer loop, not intersect it.");
            for (int j = i + 1; j < holes.Count; j++) {
                if (LoopsProperlyCross(holes[i], holes[j]))
                    throw new System.ArgumentException($"{verb}: holes[{i}] and holes[{j}] overlap — holes must be disjoint.");
            }
        }
        if (netAreaFt2 < MinLoopAreaFt2)
            throw new System.ArgumentException(
                $"{verb}: the holes leave no positive floor area (net {System.Math.Round(netAreaFt2 * SqMetrePerSqFoot, 5)} m²) — " +
                $"a hole is as large as or larger than the boundary, or the holes cover it entirely.");
    }

    /// <summary>Ray-cast point-in-polygon test (the ray runs in +x) — used for a hole's first vertex against the outer loop.</summary>
    internal static bool PointInPolygon(Pt p, IReadOnlyList<Pt> poly) {
        bool inside = false;
        int n = poly.Count;
        // j trails i by one, and starts at n - 1, so the closing edge from the last vertex to the
        // first is tested too.
        for (int i = 0, j = n - 1; i < n; j = i++) {
            Pt a = poly[i], b = poly[j];
            // The half-open test skips horizontal edges, so b.Y - a.Y is never zero in the
            // division. A vertex lying exactly at p.Y is counted for only one of its two edges.
            if ((a.Y > p.Y) != (b.Y > p.Y)
                && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X)
                inside = !inside;
        }
        return inside;
    }

    /// <summary>True if any edge of the closed loop <paramref name="a"/> properly crosses an edge of the closed loop
    /// <paramref name="b"/> — an intersection interior to both segments, never just touching at an endpoint.</summary>
    private static bool LoopsProperlyCross(IReadOnlyList<Pt> a, IReadOnlyList<Pt> b) {
        int na = a.Count, nb = b.Count;
        for (int i = 0; i < na; i++) {
            Pt a1 = a[i], a2 = a[(i + 1) % na];
            for (int j = 0; j < nb; j++) {
                // Both loops wrap with modulo, so every closing edge is paired too.
                if (SegmentsProperlyIntersect(a1, a2, b[j], b[(j + 1) % nb])) return true;
            }
        }
        return false;
    }

    /// <summary>Parse one closed-loop point array, dropping a redundant closing endpoint that duplicates the first, then
    /// validate non-degenerate (≥3 distinct vertices, every segment ≥ <see cref="MinSegmentFt"/>, area ≥
    /// <see cref="MinLoopAreaFt2"/>) and simple (no self-intersection). Normalises the winding — outer loop plan-CCW
    /// (positive signed area), holes plan-CW (negative) — and returns the unsigned area.</summary>
    private static (List<Pt> Loop, double AreaFt2) ParseLoop(JsonArray arr, string label, double factor, bool isOuter, string verb) {
        if (arr.Count > MaxProfilePoints)
            throw new System.ArgumentException($"{verb}: {label} has {arr.Count} points — at most {MaxProfilePoints} per loop.");
        var verts = new List<Pt>(arr.Count);
        for (int i = 0; i < arr.Count; i++) verts.Add(ParsePoint(arr[i], $"{label}[{i}]", factor));
        // Only one repeated closing point is dropped, so [A, B, C, A] becomes [A, B, C]. Without
        // this the closing edge would have zero length and fail the check below. The cap above
        // counts the raw array, including that repeated point.
        if (verts.Count >= 2 && Dist(verts[0], verts[^1]) < MinSegmentFt) verts.RemoveAt(verts.Count - 1);
        // The count is taken after the closing duplicate is dropped, so [A, B, A] is left with two
        // points and fails.
        if (verts.Count < 3) throw new System.ArgumentException($"{verb}: {label} needs at least 3 distinct points to enclose an area (got {verts.Count}).");
        for (int i = 0; i < verts.Count; i++) {
            // The modulo wraps the last vertex to the first, so the closing edge must also reach
            // the minimum length.
            int j = (i + 1) % verts.Count;
            if (Dist(verts[i], verts[j]) < MinSegmentFt)
                throw new System.ArgumentException($"{verb}: {label} segment {i}->{j} is shorter than 1 mm — degenerate.");
        }
        // Self-intersection is checked before area, because the shoelace sum of a crossing loop
        // such as a bow-tie is not its enclosed area. Such a loop gets the crossing message, not
        // the area message.
        if (SelfIntersects(verts))
            throw new System.ArgumentException(
                $"{verb}: {label} is self-intersecting (two edges cross) — a floor/ceiling sketch loop must be a simple polygon.");
        double signedAreaFt2 = SignedAreaFt2(verts);
        if (System.Math.Abs(signedAreaFt2) < MinLoopAreaFt2)
            throw new System.ArgumentException(
                $"{verb}: {label} encloses no area ({System.Math.Round(System.Math.Abs(signedAreaFt2) * SqMetrePerSqFoot, 5)} m²) — " +
                $"the points are collinear or nearly so.");
        // Normalise winding: outer loop positive (plan-CCW) signed area, holes negative (plan-CW). Reversing the vertex
        // order does not change the shape, only its drawn direction.
        if ((signedAreaFt2 > 0) != isOuter) verts.Reverse();
        // The sign now lives in the vertex order, so the area is returned unsigned.
        return (verts, System.Math.Abs(signedAreaFt2));
    }

    /// <summary>Shoelace signed area of a closed plan loop, in foot units² — positive when the loop is plan-CCW.</summary>
    private static double SignedAreaFt2(IReadOnlyList<Pt> pts) {
        double sum = 0.0;
        for (int i = 0; i < pts.Count; i++) {
            Pt a = pts[i], b = pts[(i + 1) % pts.Count];
            // For the unit square (0,0), (1,0), (1,1), (0,1) the terms are 0 + 1 + 1 + 0 = 2,
            // which halves to +1, positive for plan-CCW order.
            sum += (a.X * b.Y) - (b.X * a.Y);
        }
        return sum / 2.0;
    }

    /// <summary>True if any two non-adjacent edges of the closed loop properly intersect (adjacent edges share an endpoint by
    /// construction and are excluded — only a genuine X/interior crossing counts as self-intersection).</summary>
    private static bool SelfIntersects(IReadOnlyList<Pt> pts) {
        int n = pts.Count;
        for (int i = 0; i < n; i++) {
            Pt a1 = pts[i], a2 = pts[(i + 1) % n];
            // j starts at i + 2 to skip the edge right after i. For a triangle the only pair left
            // is (0, 2), which is adjacent and skipped, so a triangle never self-intersects.
            for (int j = i + 2; j < n; j++) {
                if (i == 0 && j == n - 1) continue; // adjacent (closing edge wraps onto the first edge)
                Pt b1 = pts[j], b2 = pts[(j + 1) % n];
                if (SegmentsProperlyIntersect(a1, a2, b1, b2)) return true;
            }
        }
        return false;
    }

    /// <summary>True if segment <c>a1-a2</c> and segment <c>b1-b2</c> cross at a point strictly interior to both (a proper
    /// crossing — never just sharing an endpoint, which is how adjacent edges always meet).</summary>
    private static bool SegmentsProperlyIntersect(Pt a1, Pt a2, Pt b1, Pt b2) {
        double d1 = Orient(b1, b2, a1), d2 = Orient(b1, b2, a2), d3 = Orient(a1, a2, b1), d4 = Orient(a1, a2, b2);
        // All four comparisons are strict, so a zero orientation never counts. Shared endpoints, a
        // vertex touching an edge, and collinear overlaps are not reported as crossings.
        return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
    }

    /// <summary>Cross product of (<paramref name="b"/>-<paramref name="a"/>) × (<paramref name="p"/>-<paramref name="a"/>) —
    /// the sign is which side of the line <c>a-b</c> the point <paramref name="p"/> falls on (positive = left/CCW, negative =
    /// right/CW, zero = collinear). Used by <see cref="SegmentsProperlyIntersect"/>.</summary>
    private static double Orient(Pt a, Pt b, Pt p) => (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);

    /// <summary>Signed rotation angle in degrees (±) for <c>rotate_element</c> — required, non-zero (zero is a no-op and
    /// almost certainly a typo), within ±360° (a sanity cap against an obviously garbage input).</summary>
    public static double ParseAngleDeg(JsonNode node) {
        if (!Num(node?["angleDeg"], out double a)) throw new System.ArgumentException("rotate_element requires a numeric 'angleDeg'.");
        // Negative zero also compares equal to 0 and is rejected.
        if (a == 0) throw new System.ArgumentException("rotate_element: 'angleDeg' must be non-zero (a no-op rotation).");
        // The bounds are inclusive, so exactly ±360 is accepted.
        if (a < -360.0 || a > 360.0) throw new System.ArgumentException($"rotate_element: 'angleDeg' must be within -360..360 (got {a}).");
        return a;
    }

    /// <summary>
    /// Parse a max-capped array of element ids from <paramref name="field"/> — shared by <c>rotate_element</c> /
    /// <c>mirror_element</c> (both <c>elementIds</c>, ≤<see cref="MaxRotateElements"/>/<see cref="MaxTransformElements"/>
    /// resp.) and <c>transform_furniture</c> (<c>furnitureIds</c>, ≤<see cref="MaxTransformElements"/>). Throws on
    /// empty/missing/over-cap/non-integer (a fractional id is almost certainly a typo'd id, not something to silently round).
    /// </summary>
    public static List<long> ParseElementIds(JsonNode node, string field, int cap, string verb) {
        if (node?[field] is not JsonArray arr || arr.Count == 0)
            throw new System.ArgumentException($"{verb} requires a non-empty '{field}' array of element ids.");
        // The cap is checked before any id is read, so an oversized array fails on its count
        // alone.
        if (arr.Count > cap)
            throw new System.ArgumentException($"{verb} accepts at most {cap} element ids per call (got {arr.Count}).");
        var ids = new List<long>(arr.Count);
        for (int i = 0; i < arr.Count; i++) {
            if (!AsLong(arr[i], out long id)) throw new System.ArgumentException($"{field}[{i}] is not an integer element id.");
            ids.Add(id);
        }
        return ids;
    }

    /// <summary>
    /// Parse a 2D plan point (x/y only, project-relative) from <paramref name="field"/> of <paramref name="node"/> —
    /// a missing or malformed value is a hard rejection mentioning the field by name.
    /// </summary>
    public static Pt ParseXY(JsonNode node, string field, double factor) => ParsePoint(node?[field], field, factor);

    /// <summary>
    /// Parse a required 3D point (x/y/z — project-relative, z included) from <paramref name="field"/> of <paramref name="node"/> —
    /// e.g. the <c>create_opening_wall</c> rectangle's <c>corner1</c>/<c>corner2</c>. Missing/malformed → rejected
    /// mentioning the field, not silently zeroed.
    /// </summary>
    public static Vec3 ParseXYZ(JsonNode node, string field, double factor) {
        if (node?[field] is not JsonObject obj) throw new System.ArgumentException($"{field} must be an object {{x, y, z}}.");
        if (!Num(obj["x"], out double x) || !Num(obj["y"], out double y) || !Num(obj["z"], out double z))
            throw new System.ArgumentException($"{field} needs numeric 'x', 'y' and 'z'.");
        // The unit factor applies to z as well, so height ends up in feet like x and y.
        return new Vec3(x * factor, y * factor, z * factor);
    }

    /// <summary>
    /// Parse + shape-check a <c>create_opening_wall</c> rectangle given by two diagonal corners — returns the corners, the
    /// plan width (corner distance in x/y) and the height (z difference). Throws <see cref="System.ArgumentException"/>.
    /// </summary>
    public static (Vec3 C1, Vec3 C2, double WidthFt, double HeightFt) ParseWallOpeningCorners(JsonNode node, double factor) {
        var c1 = ParseXYZ(node, "corner1", factor);
        var c2 = ParseXYZ(node, "corner2", factor);
        // Width uses only x/y, so corners that differ only in z give width 0 and are rejected. For
        // example, (0,0,0) and (1000,0,2100) mm make a 1000 mm wide × 2100 mm tall rectangle.
        double dx = c1.X - c2.X, dy = c1.Y - c2.Y;
        double width = System.Math.Sqrt(dx * dx + dy * dy);
        double height = System.Math.Abs(c1.Z - c2.Z);
        if (width < MinOpeningDimFt || height < MinOpeningDimFt)
            throw new System.ArgumentException(
                $"create_opening_wall: 'corner1'/'corner2' make a degenerate rectangle ({System.Math.Round(width * 304.8)} mm wide × " +
                $"{System.Math.Round(height * 304.8)} mm tall) — each side must be at least 10 mm. Pass two DIAGONAL corners (opposite in both plan and height).");
        return (c1, c2, width, height);
    }

    /// <summary>
    /// The shaft hole's extent along its host wall's OWN axis, given the wall's geometric parameter range — for a straight
    /// wall, the given chord; for a curved wall, the arc length <c>radius * |paramEnd - paramStart|</c> (a chord between two
    /// corners on an arc is shorter than the arced wall between the same two parameters).
    /// </summary>
    public static double AlongWallWidthFt(bool isArc, double radiusFt, double param0, double param1, double chordFt) {
        if (!isArc) return chordFt;
        // Arc length is radius × the parameter span. For example, radius 10 ft over a span of 0.5
        // gives 5 ft.
        return radiusFt * System.Math.Abs(param1 - param0);
    }

    /// <summary>
    /// The <c>shaftBlastRadius</c> contract string naming, in one clause, the vertical extent and crossed storey set a
    /// <c>create_opening_wall</c> shaft produces — the bottom and top level, the estimated number of cut floor/ceiling/roof
    /// elements, the footprint, and up to six crossed intervening levels.
    /// </summary>
    public static string ShaftBlastRadius(string bottomName, string topName, int estimatedCutCount, double footprintM2, IReadOnlyList<string> crossedNames) {
        string crossed = crossedNames.Count == 0
            ? "no intervening levels."
            : $"{crossedNames.Count} intervening level(s) ({string.Join(", ", crossedNames.Take(6))}" + (crossedNames.Count > 6 ? ", …" : "") + ").";
        return $"SHAFT carve-out — cuts vertically from “{bottomName}” up to “{topName}” through " +
               $"~{estimatedCutCount} floor/ceiling/roof element(s) (estimated). Footprint {footprintM2} m². " +
               $"Crosses {crossed}";
    }

    /// <summary>Angle (degrees) of segment <paramref name="start"/>→<paramref name="end"/>, measured from the horizontal plane — 0° is horizontal, 90° is vertical.</summary>
    public static double SegmentInclinationDeg(Vec3 start, Vec3 end) {
        double dx = end.X - start.X, dy = end.Y - start.Y, dz = end.Z - start.Z;
        double len = System.Math.Sqrt(dx * dx + dy * dy + dz * dz);
        // Near-zero segments report 0 (horizontal) rather than dividing by a tiny length.
        if (len < MinSegmentFt) return 0.0;
        double sinT = System.Math.Abs(dz) / len;
        // Min(1.0) keeps rounding from pushing the ratio just above 1, where Asin returns NaN.
        // Taking Abs(dz) keeps the result in 0..90 whichever way the segment points.
        return System.Math.Asin(System.Math.Min(1.0, sinT)) * 180.0 / System.Math.PI;
    }

    /// <summary>
    /// Which field carries the <c>create_opening_wall</c> base level: the canonical <c>baseLevel</c> whenever it is set (or
    /// when neither is), the deprecated <c>bottomLevel</c> alias only when it alone is set.
    /// </summary>
    public static string ShaftBaseLevelField(JsonNode node) {
        bool hasNew = !string.IsNullOrWhiteSpace(Str(node?["baseLevel"]));
        bool hasOld = !string.IsNullOrWhiteSpace(Str(node?["bottomLevel"]));
        // If both fields are set, baseLevel wins. If neither is set, baseLevel is still named.
        // bottomLevel is chosen only when it alone is non-blank.
        return hasNew || !hasOld ? "baseLevel" : "bottomLevel";
    }

    /// <summary>Non-blank string field, trimmed — <paramref name="field"/> is the JSON field name quoted in the error.</summary>
    public static string RequireName(JsonNode node, string field, string verb) {
        string? s = Str(node?[field]);
        if (string.IsNullOrWhiteSpace(s)) throw new System.ArgumentException(verb + " requires a non-empty '" + field + "'.");
        // s is non-blank at this point, so trimming leaves at least one character.
        return s.Trim();
    }

    /// <summary>Required numeric field, returned as given — <paramref name="field"/> is the JSON field name quoted in the error.</summary>
    public static double RequireNumber(JsonNode node, string field, string verb) {
        if (!Num(node?[field], out double v)) throw new System.ArgumentException(verb + " requires a numeric '" + field + "'.");
        return v;
    }

    private static Pt ParsePoint(JsonNode? pointNode, string label, double factor) {
        if (pointNode is not JsonObject obj) throw new System.ArgumentException($"{label} must be an object {{x, y}}.");
        if (!Num(obj["x"], out double x) || !Num(obj["y"], out double y))
            throw new System.ArgumentException($"{label} needs numeric 'x' and 'y'.");
        // Any z or other extra field on a plan point is ignored.
        return new Pt(x * factor, y * factor);
    }

    private static double Dist(Pt a, Pt b) { double dx = a.X - b.X, dy = a.Y - b.Y; return System.Math.Sqrt(dx * dx + dy * dy); }
    /// <summary>
    /// d is reset to 0 whenever the read fails. Only a value that reads as a double counts as
    /// numeric.
    /// </summary>
    private static bool Num(JsonNode? n, out double d) { d = 0; return n is JsonValue v && v.TryGetValue(out d); }

    /// <summary>Integer read — accepts a <see cref="long"/> natively, plus a double that rounds to itself (a JSON integer typed as a float survives as a plain whole number; a fractional double is rejected, not silently rounded).</summary>
    private static bool AsLong(JsonNode? n, out long id) {
        id = 0;
        if (n is not JsonValue v) return false;
        // The long read comes first, so an integer id is taken as is and never passes through a
        // double.
        if (v.TryGetValue(out id)) return true;
        // The 1e-9 tolerance accepts 12.0 as 12 and rejects 12.5.
        if (v.TryGetValue<double>(out double d) && System.Math.Abs(d - System.Math.Round(d)) < 1e-9) { id = (long)System.Math.Round(d); return true; }
        return false;
    }

    /// <summary>
    /// A non-string value comes back as its JSON text, so a number such as 5 becomes "5".
    /// </summary>
    private static string? Str(JsonNode? n) => n is not JsonValue v ? null : (v.TryGetValue<string>(out var s) ? s : v.ToJsonString());

    /// <summary>One plan vertex in Revit foot units — X stays, north-up Y stays.</summary>
    internal readonly record struct Pt(double X, double Y);

    /// <summary>One 3D point in Revit foot units — <c>Z</c> is height.</summary>
    internal readonly record struct Vec3(double X, double Y, double Z);

    /// <summary>An authored detail-line polyline — its vertices in foot units (≥ 2, every segment ≥ <see cref="MinSegmentFt"/>).</summary>
    internal sealed record ParsedPolyline(IReadOnlyList<Pt> Points);

    /// <summary>A parsed floor/ceiling sketched-boundary body — the outer loop and its holes in normalised winding (outer
    /// plan-CCW = positive signed area, holes plan-CW = negative), plus the outer loop's unsigned area and the net area
    /// (outer minus holes) already validated ≥ <see cref="MinLoopAreaFt2"/>.</summary>
    internal sealed record ParsedProfile(IReadOnlyList<Pt> Outer, IReadOnlyList<IReadOnlyList<Pt>> Holes, double OuterAreaFt2, double NetAreaFt2);
}
