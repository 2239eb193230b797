using System;
using System.Collections.Generic;
using System.Linq;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// True minimal-area rotating calipers, not an axis-aligned bound: the
/// smallest rectangle enclosing the convex hull of the given 2D points.
/// </summary>
internal static class SectionRectangle
{
    /// <summary>A width smaller than this is treated as rounding rather than
    /// real geometry, and a "rectangle" this flat has no honest long/short axis
    /// distinction to report in the first place.</summary>
    internal const double MinAxisSeparationFt = 0.01;

    /// <summary>Smallest section extent treated as real geometry.</summary>
    internal const double MinSectionExtentFt = 0.01;

    internal record struct Section(double LongFt, double ShortFt, double? PrincipalAxisDeg);

    /// <summary>
    /// Returns null when there are fewer than three distinct hull vertices or
    /// no finite minimal-area rectangle (all collinear / zero area).
    /// </summary>
    internal static Section? Of(
        IReadOnlyList<(double Plan1, double Plan2)> points)
    {
        var hull = ConvexHull(points);
        // Fewer than three hull vertices means too few distinct points, or all of them collinear.
        if (hull.Count < 3) return null;

        double best = double.MaxValue, longFt = 0, shortFt = 0, axisDeg = 0;
        // A minimal-area enclosing rectangle has one side collinear with a hull edge, so trying
        // every edge's direction is enough.
        for (var i = 0; i < hull.Count; i++)
        {
            var (ax, ay) = hull[i];
            // The modulo closes the polygon with the last-to-first edge.
            var (bx, by) = hull[(i + 1) % hull.Count];
            var ex = bx - ax;
            var ey = by - ay;
            var len = Math.Sqrt(ex * ex + ey * ey);
            if (len < 1e-12) continue;
            // unit edge direction and its perpendicular
            var ux = ex / len;
            var uy = ey / len;
            var vx = -uy;
            var vy = ux;

            var minU = double.MaxValue;
            var maxU = double.MinValue;
            var minV = double.MaxValue;
            var maxV = double.MinValue;
            foreach (var (px, py) in hull)
            {
                var u = px * ux + py * uy;
                var v = px * vx + py * vy;
                if (u < minU) minU = u;
                if (u > maxU) maxU = u;
                if (v < minV) minV = v;
                if (v > maxV) maxV = v;
            }
            var w = maxU - minU;
            var h = maxV - minV;
            var area = w * h; // a true enclosing rect aligned with this edge
            // Using >= keeps the first edge on a tie, so equal-area candidates resolve by hull
            // order.
            if (area >= best) continue;

            best = area;
            var axisRad = Math.Atan2(uy, ux);
            axisDeg = axisRad * 180.0 / Math.PI;
            // When the edge-aligned side is the shorter one, the long axis is the perpendicular,
            // hence the added 90 degrees.
            if (w >= h) { longFt = w; shortFt = h; }
            else { longFt = h; shortFt = w; axisDeg += 90.0; }
        }

        // Only reachable if every edge was skipped as zero-length.
        if (best == double.MaxValue) return null;

        // A result thinner than 0.01 ft is treated as degenerate, not as a very flat section.
        if (shortFt < MinAxisSeparationFt) return null;

        // A near-square section has no meaningful principal axis.
        double? deg = longFt - shortFt < MinAxisSeparationFt ? null : Mod180(axisDeg);
        return new Section(longFt, shortFt, deg);
    }

    internal static double Mod180(double deg)
    {
        // C# % keeps the sign, so -30 gives -30 and becomes 150; 190 gives 10.
        var d = deg % 180.0;
        if (d < 0) d += 180.0;
        // A tiny negative remainder plus 180 can round to exactly 180.0, which folds back to 0.
        if (d >= 180.0) d = 0.0;
        return d;
    }

    /// <summary>Monotone-chain hull, deduped; hull vertices only, collinear
    /// points dropped.</summary>
    static List<(double X, double Y)> ConvexHull(IReadOnlyList<(double Plan1, double Plan2)> points)
    {
        // Distinct removes only exact duplicates; near-equal points both survive.
        var pts = points.Distinct()
            .OrderBy(p => p.Plan1).ThenBy(p => p.Plan2)
            .ToList();
        if (pts.Count < 3) return [.. pts.Select(p => (p.Plan1, p.Plan2))];

        var lower = new List<(double, double)>();
        foreach (var p in pts)
        {
            while (lower.Count >= 2 && Cross(lower[^2], lower[^1], p) <= 0) lower.RemoveAt(lower.Count - 1);
            lower.Add(p);
        }
        // The upper chain may pop only its own points, never back into the finished lower chain.
        var upperStart = lower.Count + 1;
        for (var i = pts.Count - 2; i >= 0; i--)
        {
            var p = pts[i];
            while (lower.Count >= upperStart && Cross(lower[^2], lower[^1], p) <= 0) lower.RemoveAt(lower.Count - 1);
            lower.Add(p);
        }
        // The last point added is pts[0] again, the hull's first vertex.
        lower.RemoveAt(lower.Count - 1);
        return lower;
    }

    static double Cross((double, double) o, (double, double) a, (double, double) b)
        => (a.Item1 - o.Item1) * (b.Item2 - o.Item2) - (a.Item2 - o.Item2) * (b.Item1 - o.Item1);
}
