using System;
using System.Collections.Generic;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Projects 3D points into a 2D basis perpendicular to an arbitrary axis; no
/// Revit API dependency, so this stays testable without a live Revit session.
/// </summary>
internal static class SectionProjection
{
    /// <summary>Degenerate axis threshold: an axis this short would
    /// normalize into near-infinite floating point garbage, not into a
    /// meaningful basis.</summary>
    private const double MinAxisLength = 1e-9;

    /// <summary>An orthonormal basis perpendicular to some axis: E1 and E2 span
    /// the plane through the origin perpendicular to the axis.</summary>
    internal readonly record struct Basis(
        double E1X, double E1Y, double E1Z,
        double E2X, double E2Y, double E2Z);

    /// <summary>Builds a basis perpendicular to (<paramref name="ax"/>,
    /// <paramref name="ay"/>, <paramref name="az"/>). Returns null for a
    /// degenerate (near-zero) axis rather than inventing a direction.</summary>
    internal static Basis? PerpendicularTo(double ax, double ay, double az)
    {
        var mag = Math.Sqrt(ax * ax + ay * ay + az * az);
        // IsFinite also rejects any NaN or infinite axis component.
        if (!double.IsFinite(mag) || mag < MinAxisLength) return null;

        var ux = ax / mag;
        var uy = ay / mag;
        var uz = az / mag;

        // Seed axis: a world axis far from parallel to U, so the cross product
        // below (S × U) can never itself degenerate to near-zero for a
        // non-degenerate U — picking any fixed world axis unconditionally would
        // reintroduce that hazard.
        double sx, sy, sz;
        // When |uz| < 0.9 the Z seed is at least about 25.8 degrees off U, so |S × U| > 0.43;
        // otherwise ux² + uy² ≤ 0.19 and the X seed gives |S × U| ≥ 0.9.
        if (Math.Abs(uz) < 0.9) { sx = 0; sy = 0; sz = 1; }
        else { sx = 1; sy = 0; sz = 0; }

        // v1 = S × U, which is perpendicular to U.
        var v1x = sy * uz - sz * uy;
        var v1y = sz * ux - sx * uz;
        var v1z = sx * uy - sy * ux;
        var m1 = Math.Sqrt(v1x * v1x + v1y * v1y + v1z * v1z);
        if (!double.IsFinite(m1) || m1 < MinAxisLength) return null;
        v1x /= m1; v1y /= m1; v1z /= m1;

        // v2 = U × v1. Both are unit length and perpendicular, so v2 is already unit length and
        // needs no normalizing.
        var v2x = uy * v1z - uz * v1y;
        var v2y = uz * v1x - ux * v1z;
        var v2z = ux * v1y - uy * v1x;

        return new Basis(v1x, v1y, v1z, v2x, v2y, v2z);
    }

    /// <summary>
    /// The component along the axis is discarded. Example: for axis (0,0,1) the basis is E1 =
    /// (0,-1,0), E2 = (1,0,0), so the point (3,4,7) projects to (-4,3).
    /// </summary>
    internal static (double U, double V) Project(Basis b, double x, double y, double z) => (
        x * b.E1X + y * b.E1Y + z * b.E1Z,
        x * b.E2X + y * b.E2Y + z * b.E2Z);

    /// <summary>Null for a degenerate axis (see PerpendicularTo).</summary>
    internal static List<(double U, double V)>? Of(
        double ax, double ay, double az,
        IReadOnlyList<(double X, double Y, double Z)> points)
    {
        if (PerpendicularTo(ax, ay, az) is not { } b) return null;
        var rect = new List<(double U, double V)>(points.Count);
        foreach (var (px, py, pz) in points)
            rect.Add(Project(b, px, py, pz));
        return rect;
    }
}
