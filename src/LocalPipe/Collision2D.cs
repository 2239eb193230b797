using System;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// Intersection tests for detached shapes. The only public entry is
/// <see cref="Overlap"/>, which dispatches on the shape kinds so no caller
/// reaches these helpers on a mismatched pair.
/// </summary>
internal static class Collision2D
{
    /// <summary>
    /// Every pair not matched above, Circle-Circle included, takes the circle test, so a new shape
    /// kind needs its own arms here.
    /// </summary>
    public static bool Overlap(in Shape a, in Shape b) => (a.Kind, b.Kind) switch
    {
        (ShapeKind.Obb, ShapeKind.Obb)       => ObbObb(a, b),
        (ShapeKind.Obb, ShapeKind.Circle)    => ObbCircle(a, b),
        (ShapeKind.Circle, ShapeKind.Obb)    => ObbCircle(b, a),
        _                                    => CircleCircle(a, b),
    };

    // Separating axis test on the two boxes' own axes: the boxes overlap
    // unless one of these four axes separates their projections.
    private static bool ObbObb(in Shape a, in Shape b) =>
        !SeparatedOn(in a, in b, a.U) && !SeparatedOn(in a, in b, a.V) &&
        !SeparatedOn(in a, in b, b.U) && !SeparatedOn(in a, in b, b.V);

    /// <summary>
    /// True when the projections of <paramref name="a"/> and <paramref name="b"/>
    /// onto <paramref name="axis"/> are disjoint.
    /// </summary>
    private static bool SeparatedOn(in Shape a, in Shape b, V2 axis)
    {
        double ac = a.C.Dot(axis);
        // Projected half-width is each half-extent times the absolute cosine to the axis; an
        // axis-aligned box with Hu 2 and Hv 1 projects to radius 2 on its own U axis.
        double ar = a.Hu * Math.Abs(a.U.Dot(axis)) + a.Hv * Math.Abs(a.V.Dot(axis));
        double bc = b.C.Dot(axis);
        double br = b.Hu * Math.Abs(b.U.Dot(axis)) + b.Hv * Math.Abs(b.V.Dot(axis));
        // Strict comparisons leave touching intervals unseparated, so boxes that only touch count
        // as overlapping, like the circle tests.
        return ac + ar < bc - br || bc + br < ac - ar;
    }

    // Closed (touching counts) circle versus oriented box, in the box's frame.
    private static bool ObbCircle(in Shape o, in Shape c)
    {
        var q = c.C - o.C;                                   // circle center relative to the box center
        double u = q.Dot(o.U);                                // its signed coords along the box's U, V axes,
        double v = q.Dot(o.V);                                // expressed in the box's own (UV) frame
        double cu = Math.Clamp(u, -o.Hu, o.Hu);               // the closest point of the box to the circle center is
        double cv = Math.Clamp(v, -o.Hv, o.Hv);               // that coordinate pair clamped to the box's half-extents
        double du = u - cu, dv = v - cv;                      // the would-be vector from the box to the circle center (zero if inside)
        return du * du + dv * dv <= c.R * c.R;                // circle and box overlap iff that distance is no more than the radius
    }

    // Two-circle case.
    private static bool CircleCircle(in Shape a, in Shape b)
    {
        var r = a.R + b.R;
        // Squared distances avoid a square root; radii 1 and 2 with centers 3 apart give 9 <= 9, a
        // touching overlap.
        return (a.C - b.C).LenSq <= r * r;
    }
}
