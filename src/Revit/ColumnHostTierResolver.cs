using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Dralelor.RevitPlugin.Models;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Pure decision logic for the column Host/DirectShape tier. Resolves the
/// host-supplied equipment kind vs. the cross-section silhouette to decide
/// between a native structural-column family (rectangular or circular) and
/// the DirectShape fallback.
///
/// <para>
/// The cross-section is classified from the outer loop only, in plan (XY).
/// Any void loop sends the column to DirectShape.
/// </para>
/// </summary>
public static class ColumnHostTierResolver
{
    /// <summary>
    /// These values must stay lowercase because the hint is lowercased before it is compared with
    /// them.
    /// </summary>
    public const string Family = "family";
    public const string DirectShape = "directshape";

    /// <summary>Geometric tolerance, metres.</summary>
    private const double TolM = 0.001;

    /// <summary>
    /// Two-signal resolver. The server's equipment kind wins on a clean match;
    /// otherwise the profile-derived classification decides.
    /// </summary>
    public static string Resolve(string? serverHint, GeneratedConcreteSolidDto solid)
    {
        // Only an exact "family" or "directshape" after trimming and lowercasing wins, so " Family
        // " gives "family". A null, empty or unknown hint falls through to geometry.
        var normalised = serverHint?.Trim().ToLowerInvariant();
        if (normalised == Family || normalised == DirectShape)
        {
            return normalised;
        }

        return Classify(solid.OuterLoop, solid.VoidLoops);
    }

    /// <summary>
    /// Single-signal classifier: pure inspection of the OuterLoop silhouette
    /// (cross-section) plus the absence of voids.
    /// </summary>
    public static string Classify(
        IReadOnlyList<CurveSpecDto> outerLoop,
        IReadOnlyList<List<CurveSpecDto>> voidLoops)
    {
        // Any void forces DirectShape, whatever the outline.
        if (voidLoops is { Count: > 0 })
        {
            return DirectShape;
        }

        if (outerLoop.Count == 0)
        {
            return DirectShape;
        }

        if (IsRectangle(outerLoop))
        {
            return Family;
        }

        if (IsCircle(outerLoop))
        {
            return Family;
        }

        return DirectShape;
    }

    /// <summary>
    /// Extract the family dim payload for a column silhouette that passes one of
    /// the <see cref="IsRectangle"/> / <see cref="IsCircle"/> predicates. Returns
    /// null if neither family profile matches (the caller falls back to DirectShape).
    ///
    /// <para>For a circular column the third slot, heightFt, carries the
    /// <b>cross-section diameter</b>.</para>
    /// </summary>
    public static (string shape,
        double? widthFt,
        double? depthFt,
        double? heightFt)? ExtractFamilyDims(
        IReadOnlyList<CurveSpecDto> outerLoop)
    {
        if (IsRectangle(outerLoop))
        {
            // Column cross-section XY rect: width along p[0]→p[1] and depth
            // along p[1]→p[2]. Convert m→ft.
            var pts = LinePoints(outerLoop)!;
            // Width and depth follow the input point order, so starting the loop one corner later
            // swaps them.
            var w = Dist(pts[0], pts[1]);
            var d = Dist(pts[1], pts[2]);
            return ("rect", CxrPlanMath.MToFt(w), CxrPlanMath.MToFt(d), null);
        }
        if (IsCircle(outerLoop))
        {
            var fit = CircleFit(outerLoop);
            // The diameter goes in the heightFt slot and width and depth stay null. A fitted
            // radius of 0.25 m sends 0.5 m to MToFt.
            return ("circle", null, null, CxrPlanMath.MToFt(fit.r * 2.0));
        }
        return null;
    }


    // -----------------------------------------------------------------
    // Profile detection — silhouette only (cross-section)
    // -----------------------------------------------------------------

    /// <summary>
    /// True if the outer loop forms a closed 4-line rectangle in plan (XY):
    /// 4 line-only curves, consecutive points coincident, all angles ~90°,
    /// opposite sides equal within tolerance.
    /// </summary>
    private static bool IsRectangle(IReadOnlyList<CurveSpecDto> loop)
    {
        if (loop.Count != 4 || loop.Any(c => c.Kind != "line"))
        {
            return false;
        }

        var pts = LinePoints(loop);
        if (pts is null)
        {
            return false;
        }

        // Modulo indexing also checks the two corners that wrap past the last point.
        for (var i = 0; i < 4; i++)
        {
            var prev = pts[i];
            var cur = pts[(i + 1) % 4];
            var nxt = pts[(i + 2) % 4];

            var ax = cur.X - prev.X;
            var ay = cur.Y - prev.Y;
            var bx = nxt.X - cur.X;
            var by = nxt.Y - cur.Y;

            var aLen = System.Math.Sqrt((ax * ax) + (ay * ay));
            var bLen = System.Math.Sqrt((bx * bx) + (by * by));
            // An edge shorter than 1 mm rejects the loop and also prevents division by zero in the
            // cosine below.
            if (aLen < TolM || bLen < TolM)
            {
                return false;
            }

            var cos = ((ax * bx) + (ay * by)) / (aLen * bLen);
            // A limit of 0.01 on |cos| allows about 0.57° off a right angle.
            if (System.Math.Abs(cos) > 0.01)
            {
                return false;
            }
        }

        var side01 = Dist(pts[0], pts[1]);
        var side12 = Dist(pts[1], pts[2]);
        var side23 = Dist(pts[2], pts[3]);
        var side30 = Dist(pts[3], pts[0]);

        return System.Math.Abs(side01 - side23) <= TolM
            && System.Math.Abs(side12 - side30) <= TolM;
    }

    /// <summary>
    /// True if the outer loop forms an approximate full circle: at least 2
    /// arc curves whose every point sits at the same XY distance from a
    /// common centre (within TolM), plus radius ≥ TolM.
    /// </summary>
    private static bool IsCircle(IReadOnlyList<CurveSpecDto> loop)
    {
        // Fewer than two curves, or any non-arc curve, is never a circle.
        if (loop.Count < 2 || loop.Any(c => c.Kind != "arc"))
        {
            return false;
        }

        // The centre is the mean of all sample points, and an endpoint shared by two arcs is
        // counted once per arc. Uneven sampling can shift the centre and fail the 1 mm check.
        var fit = CircleFit(loop);
        var cx = fit.cx;
        var cy = fit.cy;
        var r = fit.r;
        // This also rejects a loop with no points, since CircleFit returns zero radius for it.
        if (r < TolM)
        {
            return false;
        }

        foreach (var curve in loop)
        {
            foreach (var p in curve.Points)
            {
                var actual = System.Math.Sqrt(((p.X - cx) * (p.X - cx))
                    + ((p.Y - cy) * (p.Y - cy)));
                if (System.Math.Abs(actual - r) > TolM)
                {
                    return false;
                }
            }
        }

        return true;
    }

    private static (double cx, double cy, double r) CircleFit(
        IReadOnlyList<CurveSpecDto> loop)
    {
        var all = loop.SelectMany(c => c.Points).ToList();
        if (all.Count == 0)
        {
            return (0.0, 0.0, 0.0);
        }

        var cx = all.Average(p => p.X);
        var cy = all.Average(p => p.Y);
        var r = all.Average(p => System.Math.Sqrt(((p.X - cx) * (p.X - cx))
            + ((p.Y - cy) * (p.Y - cy))));
        return (cx, cy, r);
    }

    /// <summary>
    /// This returns each curve's start point. It returns null if any curve has fewer than two
    /// points or ends more than 1 mm from the next start, including last to first.
    /// </summary>
    private static List<CxrPoint3>? LinePoints(IReadOnlyList<CurveSpecDto> loop)
    {
        var pts = new List<CxrPoint3>(loop.Count);
        for (var i = 0; i < loop.Count; i++)
        {
            if (loop[i].Points.Count < 2)
            {
                return null;
            }

            pts.Add(loop[i].Points[0]);

            var endOfCur = loop[i].Points[^1];
            var startOfNext = loop[(i + 1) % loop.Count].Points[0];
            if (Dist(endOfCur, startOfNext) > TolM)
            {
                return null;
            }
        }

        return pts;
    }

    /// <summary>
    /// Z is ignored, so every tolerance check here is in plan.
    /// </summary>
    private static double Dist(CxrPoint3 a, CxrPoint3 b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        return System.Math.Sqrt((dx * dx) + (dy * dy));
    }
}

/// <summary>
/// Thrown when no native structural-column family matches the requested
/// column profile.
/// </summary>
internal sealed class ColumnFamilyDeclinedException : FamilyDeclinedException
{
    internal ColumnFamilyDeclinedException(string familyRequested, string why)
        : base(familyRequested, "column", why)
    {
    }
}
