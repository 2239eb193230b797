using System;
using System.Collections.Generic;
using System.Linq;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Pure-math core of the Melnetro plan extraction: ring cleanup, area and containment,
/// interior points, and working out which parts of a wall's own length are left open.
///
/// This file deliberately has no dependency on the Revit API, so the geometry can be
/// compiled against and unit-tested without a Revit install.
///
/// All lengths are in millimetres, in Revit's plan coordinates (x east, y north).
/// </summary>
public static class MelnetroPlanMath
{
    /// <summary>Revit's internal length unit is the foot.</summary>
    public const double MmPerFoot = 304.8;

    /// <summary>
    /// A 1 mm point tolerance expressed in feet, for comparing against
    /// Revit coordinates (which are always in feet).
    /// </summary>
    public const double ToleranceFt = 1.0 / MmPerFoot;

    /// <summary>
    /// A ring edge shorter than this is a modelling artefact and does not count as an edge.
    /// </summary>
    public const double MinSegmentMm = 1.0;

    /// <summary>Smallest room dimension (mm) that still counts as enclosable.</summary>
    public const double MinEnclosableRoomDimensionMm = 276.0;

    /// <summary>
    /// How far an interior corner may shift when it is re-intersecting the lines of
    /// its two adjacent edges.
    /// </summary>
    public const double WallOwnsBoundarySlackMm = 50.0;

    /// <summary>
    /// Minimum length of a kept sub-range on a wall for it to still own that stretch.
    /// </summary>
    public const double MinKeptSeparatorMm = 50.0;

    /// <summary>
    /// Minimum clearance between an interior point and the boundary of any ring it
    /// has to avoid.
    /// </summary>
    public const double RoomHoleClearanceMm = 300.0;

    private static readonly IReadOnlyList<IReadOnlyList<(double x, double y)>> NoRingsToAvoid =
        Array.Empty<IReadOnlyList<(double x, double y)>>();

    /// <summary>Closest distance (mm) from a point to the boundary of a ring of points.</summary>
    public static double DistanceToRing(IReadOnlyList<(double x, double y)> ring, double px, double py)
    {
        double best = double.MaxValue;
        // j trails i and starts at the last point, so the closing edge is included; an empty ring
        // returns double.MaxValue.
        for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
        {
            var (ax, ay) = ring[j];
            var (bx, by) = ring[i];
            double dx = bx - ax, dy = by - ay;
            double lenSq = dx * dx + dy * dy;
            double cx, cy;
            // A zero-length edge would divide by zero; its distance is taken to the point itself.
            if (lenSq < 1e-12)
            {
                cx = ax; cy = ay;
            }
            else
            {
                // Clamping t to [0, 1] keeps the nearest point on the segment. Example: a (0,0), b
                // (10,0), p (15,3): t = 1.5 becomes 1, distance √34 ≈ 5.83.
                double t = Math.Max(0, Math.Min(1, ((px - ax) * dx + (py - ay) * dy) / lenSq));
                cx = ax + dx * t; cy = ay + dy * t;
            }

            double d = Distance(px, py, cx, cy);
            if (d < best)
            {
                best = d;
            }
        }

        return best;
    }

    /// <summary>
    /// Moves the vertices of a chain onto the given edge lines: each interior corner
    /// becomes the intersection of its two adjacent edge lines when that lies within
    /// <paramref name="maxShift"/> of the original corner, otherwise the corner is
    /// projected onto the following edge line. Open ends are projected onto their
    /// edge line; a closed chain reuses its first corner as its last.
    /// </summary>
    public static List<(double x, double y)> ReintersectChain(
        IReadOnlyList<(double x, double y)> vertices,
        IReadOnlyList<((double x, double y) Point, (double x, double y) Dir)> edgeLines,
        double maxShift)
    {
        int edgeCount = edgeLines.Count;
        // Needs exactly one more vertex than edge lines and at least one edge; otherwise an
        // unchanged copy is returned.
        if (vertices.Count != edgeCount + 1 || edgeCount == 0)
        {
            return vertices.ToList();
        }

        // The chain counts as closed when its ends are less than 1 mm apart.
        bool closed = Distance(vertices[0].x, vertices[0].y, vertices[edgeCount].x, vertices[edgeCount].y) < MinSegmentMm;
        var result = new List<(double x, double y)>(vertices.Count);
        for (int i = 0; i <= edgeCount; i++)
        {
            if (i == 0)
            {
                // A closed chain's first corner joins the last edge to the first; a single-edge
                // chain is always treated as open.
                result.Add(closed && edgeCount > 1
                    ? ReintersectCorner(edgeCount - 1, 0, vertices[0])
                    : ProjectOntoLine(edgeLines[0], vertices[0]));
            }
            else if (i == edgeCount)
            {
                // Reusing the first result keeps a closed chain exactly closed.
                result.Add(closed && edgeCount > 1
                    ? result[0]
                    : ProjectOntoLine(edgeLines[edgeCount - 1], vertices[edgeCount]));
            }
            else
            {
                // Interior corner i joins edge i − 1 to edge i.
                result.Add(ReintersectCorner(i - 1, i, vertices[i]));
            }
        }

        return result;

        (double x, double y) ReintersectCorner(int prevEdge, int thisEdge, (double x, double y) original)
        {
            var hit = IntersectLines(edgeLines[prevEdge], edgeLines[thisEdge]);
            if (hit.HasValue)
            {
                var corner = hit.Value;
                if (Distance(corner.x, corner.y, original.x, original.y) <= maxShift)
                {
                    return corner;
                }
            }

            // Parallel edges, or an intersection more than maxShift away, fall back to projecting
            // onto the following edge.
            return ProjectOntoLine(edgeLines[thisEdge], original);
        }
    }

    /// <summary>
    /// The parts of [0, length] not covered by any of the given intervals, keeping only
    /// gaps at least <paramref name="minKeep"/> long.
    /// </summary>
    public static List<(double start, double end)> SubtractIntervals(
        double length,
        IEnumerable<(double start, double end)> covered,
        double minKeep)
    {
        // Reversed intervals are reordered, clipped to [0, length], dropped when empty, then
        // sorted by start. Example: length 1000, covered (300,100), (200,250), (700,980), minKeep
        // 50 gives (0,100) and (300,700); the 20 mm tail is dropped.
        var sorted = covered
            .Select(c => (start: Math.Max(Math.Min(c.start, c.end), 0), end: Math.Min(Math.Max(c.start, c.end), length)))
            .Where(c => c.end > c.start)
            .OrderBy(c => c.start)
            .ToList();

        var kept = new List<(double start, double end)>();
        double cursor = 0;
        foreach (var (start, end) in sorted)
        {
            if (start - cursor >= minKeep)
            {
                kept.Add((cursor, start));
            }

            // The cursor only moves forward, so a nested interval never reopens a covered stretch.
            if (end > cursor)
            {
                cursor = end;
            }
        }

        // With no intervals, the whole [0, length] is kept when it is at least minKeep long.
        if (length - cursor >= minKeep)
        {
            kept.Add((cursor, length));
        }

        return kept;
    }

    public static double MmToFt(double mm) => mm / MmPerFoot;

    /// <summary>
    /// Only this direction rounds, to 0.001 mm, so a round trip through MmToFt may not return the
    /// exact input.
    /// </summary>
    public static double FtToMm(double ft) => Math.Round(ft * MmPerFoot, 3);

    public static double Distance(double ax, double ay, double bx, double by)
    {
        double dx = bx - ax;
        double dy = by - ay;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>True when the two segments have the same endpoints, in either direction.</summary>
    public static bool SegmentsMatch(
        double a1X, double a1Y, double a2X, double a2Y,
        double b1X, double b1Y, double b2X, double b2Y,
        double tolerance)
    {
        bool sameDirection = Distance(a1X, a1Y, b1X, b1Y) <= tolerance && Distance(a2X, a2Y, b2X, b2Y) <= tolerance;
        bool reversed = Distance(a1X, a1Y, b2X, b2Y) <= tolerance && Distance(a2X, a2Y, b1X, b1Y) <= tolerance;
        return sameDirection || reversed;
    }

    /// <summary>Copies the ring, dropping trailing points that repeat the first point.</summary>
    public static List<(double x, double y)> NormalizeRing(IReadOnlyList<(double x, double y)> ring, double toleranceMm = 1.0)
    {
        var result = new List<(double x, double y)>(ring);
        // Stops at one point, so a ring of coincident points collapses to one point, never to
        // none.
        while (result.Count > 1
               && Distance(result[0].x, result[0].y, result[result.Count - 1].x, result[result.Count - 1].y) <= toleranceMm)
        {
            result.RemoveAt(result.Count - 1);
        }

        return result;
    }

    /// <summary>The closed ring's edges, skipping those shorter than <see cref="MinSegmentMm"/>.</summary>
    public static List<((double x, double y) a, (double x, double y) b)> RingEdges(IReadOnlyList<(double x, double y)> ring)
    {
        var pts = NormalizeRing(ring);
        var edges = new List<((double x, double y) a, (double x, double y) b)>();
        // Two points yield two edges, a→b and b→a.
        if (pts.Count < 2)
        {
            return edges;
        }

        for (int i = 0; i < pts.Count; i++)
        {
            var a = pts[i];
            var b = pts[(i + 1) % pts.Count];
            // Dropping a short edge can leave a gap under 1 mm between neighbouring edges.
            if (Distance(a.x, a.y, b.x, b.y) < MinSegmentMm)
            {
                continue;
            }

            edges.Add((a, b));
        }

        return edges;
    }

    /// <summary>Shoelace area; positive for counter-clockwise rings.</summary>
    public static double SignedArea(IReadOnlyList<(double x, double y)> ring)
    {
        var pts = NormalizeRing(ring);
        if (pts.Count < 3)
        {
            return 0;
        }

        double sum = 0;
        for (int i = 0; i < pts.Count; i++)
        {
            var a = pts[i];
            var b = pts[(i + 1) % pts.Count];
            // Example: square (0,0), (1000,0), (1000,1000), (0,1000) sums to 2 000 000, giving +1
            // 000 000 mm².
            sum += a.x * b.y - b.x * a.y;
        }

        return sum / 2;
    }

    /// <summary>Even-odd point-in-polygon test.</summary>
    public static bool ContainsPoint(IReadOnlyList<(double x, double y)> ring, double px, double py)
    {
        var pts = NormalizeRing(ring);
        if (pts.Count < 3)
        {
            return false;
        }

        bool inside = false;
        for (int i = 0, j = pts.Count - 1; i < pts.Count; j = i++)
        {
            var (xi, yi) = pts[i];
            var (xj, yj) = pts[j];
            // The half-open height test never counts a horizontal edge, and when it holds yj
            // differs from yi, so the division is defined. Points exactly on the boundary may land
            // either way.
            if (yi > py != yj > py && px < (xj - xi) * (py - yi) / (yj - yi) + xi)
            {
                inside = !inside;
            }
        }

        return inside;
    }

    /// <summary>A point inside the ring, or the vertex average when none is found.</summary>
    public static (double x, double y) InteriorPoint(IReadOnlyList<(double x, double y)> ring)
    {
        if (TryInteriorPoint(ring, out var point))
        {
            return point;
        }

        // The vertex average of a concave ring can lie outside it.
        if (ring.Count != 0)
        {
            return (ring.Average(p => p.x), ring.Average(p => p.y));
        }

        // An empty ring falls back to the origin.
        return (0, 0);
    }

    public static bool TryInteriorPoint(IReadOnlyList<(double x, double y)> ring, out (double x, double y) point)
        => TryInteriorPointAvoiding(ring, NoRingsToAvoid, out point);

    public static bool TryInteriorPointAvoiding(
        IReadOnlyList<(double x, double y)> ring,
        IReadOnlyList<IReadOnlyList<(double x, double y)>> avoidRings,
        out (double x, double y) point)
    {
        point = (0, 0);
        var candidates = InteriorPointCandidatesAvoiding(ring, avoidRings, 1);
        if (candidates.Count == 0)
        {
            return false;
        }

        point = candidates[0];
        return true;
    }

    /// <summary>
    /// Up to <paramref name="max"/> distinct points inside the ring. Points that lie inside,
    /// or within <see cref="RoomHoleClearanceMm"/> of, one of the rings to avoid are only
    /// used once the clear ones run out.
    /// </summary>
    public static IReadOnlyList<(double x, double y)> InteriorPointCandidatesAvoiding(
        IReadOnlyList<(double x, double y)> ring,
        IReadOnlyList<IReadOnlyList<(double x, double y)>> avoidRings,
        int max)
    {
        var clear = new List<(double x, double y)>();
        var blocked = new List<(double x, double y)>();
        var pts = NormalizeRing(ring);
        if (pts.Count < 3 || max <= 0)
        {
            return clear;
        }

        var others = avoidRings
            .Select(r => NormalizeRing(r))
            .Where(r => r.Count >= 3)
            .ToList();
        // Vertex heights of the rings to avoid become extra scanlines, so spans split at those
        // heights and candidates appear beside the other rooms, not only across them.
        var extraYs = others
            .SelectMany(r => r)
            .Select(p => p.y)
            .ToList();

        foreach (var candidate in InteriorCandidates(pts, extraYs))
        {
            // The centroid of a concave ring can fall outside it, so every candidate is re-tested;
            // points within 0.01 mm of one already taken are skipped.
            if (!ContainsPoint(pts, candidate.x, candidate.y)
                || clear.Any(p => SamePoint(p, candidate))
                || blocked.Any(p => SamePoint(p, candidate)))
            {
                continue;
            }

            bool nearOther = others.Any(other =>
                ContainsPoint(other, candidate.x, candidate.y)
                || DistanceToRing(other, candidate.x, candidate.y) < RoomHoleClearanceMm);
            (nearOther ? blocked : clear).Add(candidate);
            // Only clear points end the scan early; blocked ones are kept as a fallback.
            if (clear.Count >= max)
            {
                break;
            }
        }

        // Blocked points fill the remaining slots in the order they were found.
        foreach (var p in blocked)
        {
            if (clear.Count >= max)
            {
                break;
            }

            clear.Add(p);
        }

        return clear;
    }

    /// <summary>
    /// True when the segment a–b is fully covered, within <paramref name="tolerance"/>,
    /// by the collinear parts of the given segments (x1, y1, x2, y2).
    /// </summary>
    public static bool SegmentCoveredBy(
        (double x, double y) a,
        (double x, double y) b,
        IEnumerable<(double x1, double y1, double x2, double y2)> segments,
        double tolerance)
    {
        double length = Distance(a.x, a.y, b.x, b.y);
        // A segment no longer than the tolerance counts as covered even with no segments at all.
        if (length <= tolerance)
        {
            return true;
        }

        double ux = (b.x - a.x) / length;
        double uy = (b.y - a.y) / length;
        var spans = new List<(double start, double end)>();
        foreach (var (x1, y1, x2, y2) in segments)
        {
            // Perpendicular distance from the line through a–b; both ends must lie within
            // tolerance, so a segment crossing that line at an angle is ignored.
            double offset1 = Math.Abs((x1 - a.x) * uy - (y1 - a.y) * ux);
            double offset2 = Math.Abs((x2 - a.x) * uy - (y2 - a.y) * ux);
            if (offset1 > tolerance || offset2 > tolerance)
            {
                continue;
            }

            double t1 = (x1 - a.x) * ux + (y1 - a.y) * uy;
            double t2 = (x2 - a.x) * ux + (y2 - a.y) * uy;
            double start = Math.Max(Math.Min(t1, t2), 0);
            double end = Math.Min(Math.Max(t1, t2), length);
            if (end - start <= 0)
            {
                continue;
            }

            spans.Add((start, end));
        }

        if (spans.Count == 0)
        {
            return false;
        }

        spans.Sort((p, q) => p.start.CompareTo(q.start));
        double reach = 0;
        foreach (var (start, end) in spans)
        {
            // Gaps up to tolerance are bridged. Example: length 1000, tolerance 1: spans (0,400)
            // and (400.5,1000) cover it; (0,400) and (402,1000) do not.
            if (start > reach + tolerance)
            {
                return false;
            }

            if (end > reach)
            {
                reach = end;
            }
        }

        return reach >= length - tolerance;
    }

    /// <summary>Projects p onto the infinite line given in point+unit-direction form.</summary>
    internal static (double x, double y) ProjectOntoLine(((double x, double y) Point, (double x, double y) Dir) line, (double x, double y) p)
    {
        // Project p onto the infinite line through line.Point along line.Dir.
        double t = (p.x - line.Point.x) * line.Dir.x + (p.y - line.Point.y) * line.Dir.y;
        // Dir must be unit length; otherwise t is scaled by its squared length and the point lands
        // off the foot of the perpendicular.
        return (line.Point.x + line.Dir.x * t, line.Point.y + line.Dir.y * t);
    }

    /// <summary>
    /// Intersection of two infinite lines in point+direction form, or null when they
    /// are parallel.
    /// </summary>
    internal static (double x, double y)? IntersectLines(((double x, double y) Point, (double x, double y) Dir) l1, ((double x, double y) Point, (double x, double y) Dir) l2)
    {
        // Below 1e-6, with unit directions, the lines are within about a microradian of parallel
        // and treated as parallel.
        double denom = l1.Dir.x * l2.Dir.y - l1.Dir.y * l2.Dir.x;
        if (Math.Abs(denom) < 1e-6)
        {
            return null;
        }

        // Solves l1.Point + t·l1.Dir = l2.Point + s·l2.Dir for t by crossing both sides with
        // l2.Dir.
        double t = (((l2.Point.x - l1.Point.x) * l2.Dir.y) - ((l2.Point.y - l1.Point.y) * l2.Dir.x)) / denom;
        return (l1.Point.x + l1.Dir.x * t, l1.Point.y + l1.Dir.y * t);
    }

    internal static bool SamePoint((double x, double y) a, (double x, double y) b)
        => Math.Abs(a.x - b.x) < 0.01 && Math.Abs(a.y - b.y) < 0.01;

    /// <summary>
    /// Candidate interior points: the centroid first (when the ring has area), then the
    /// midpoints of horizontal scanline spans, wide spans (≥ 500 mm) first, then closest
    /// to the centroid, widest, lowest and leftmost.
    /// </summary>
    private static IEnumerable<(double x, double y)> InteriorCandidates(
        IReadOnlyList<(double x, double y)> pts,
        IReadOnlyList<double> extraYs = null)
    {
        double area = SignedArea(pts);
        double cx = 0;
        double cy = 0;
        // The centroid formula divides by 6 × area, so a ring with no area gets no centroid; the
        // sign of the area cancels, so either winding works.
        bool hasCentroid = Math.Abs(area) > 1e-9;
        if (hasCentroid)
        {
            for (int i = 0; i < pts.Count; i++)
            {
                var p = pts[i];
                var q = pts[(i + 1) % pts.Count];
                double cross = p.x * q.y - q.x * p.y;
                cx += (p.x + q.x) * cross;
                cy += (p.y + q.y) * cross;
            }

            cx /= 6 * area;
            cy /= 6 * area;
            yield return (cx, cy);
        }

        // Scanlines run at the midpoints between consecutive distinct heights, so no scanline
        // passes through a vertex of this ring.
        var ys = pts
            .Select(p => p.y)
            .Concat(extraYs ?? Enumerable.Empty<double>())
            .Distinct()
            .OrderBy(y => y)
            .ToList();

        var spans = new List<(double width, double x, double y)>();
        for (int row = 0; row + 1 < ys.Count; row++)
        {
            double midY = (ys[row] + ys[row + 1]) / 2;
            var xs = new List<double>();
            for (int i = 0, j = pts.Count - 1; i < pts.Count; j = i++)
            {
                var (xi, yi) = pts[i];
                var (xj, yj) = pts[j];
                if (yi > midY != yj > midY)
                {
                    xs.Add((xj - xi) * (midY - yi) / (yj - yi) + xi);
                }
            }

            xs.Sort();
            // Sorted crossings pair up as inside spans: first to second, third to fourth.
            for (int k = 0; k + 1 < xs.Count; k += 2)
            {
                double width = xs[k + 1] - xs[k];
                if (width < 1)
                {
                    continue;
                }

                spans.Add((width, (xs[k] + xs[k + 1]) / 2, midY));
            }
        }

        // Every span of 500 mm or more ranks ahead of any narrower one, however near the centroid;
        // with no centroid the distance key is 0 for all, so width decides.
        var ordered = spans
            .OrderBy(c => c.width >= 500 ? 0 : 1)
            .ThenBy(c => hasCentroid ? (c.x - cx) * (c.x - cx) + (c.y - cy) * (c.y - cy) : 0)
            .ThenByDescending(c => c.width)
            .ThenBy(c => c.y)
            .ThenBy(c => c.x);

        foreach (var span in ordered)
        {
            yield return (span.x, span.y);
        }
    }
}
