using Autodesk.Revit.DB;
using Dralelor.RevitPlugin.Models;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Linear location of a host-side element, read as its curve ends.
///
/// All reads are rounded to 6 decimal feet; anything finer is float noise.
/// </summary>
internal static class LocationGeometry
{
    // 6 dp feet.
    internal const int Decimals = 6;

    /// <summary>
    /// Example: 1.23456789 becomes 1.234568.
    /// </summary>
    internal static double Round(double v) => Math.Round(v, Decimals);

    /// <summary>
    /// The straight ends plus derived direction and length.
    ///
    /// A record struct for value equality: two reads of an unchanged curve
    /// compare equal.
    /// </summary>
    internal readonly record struct CurveEnds(Point3D Start, Point3D End, double LengthFt)
    {
        /// <summary>Plan direction in degrees, atan2(dy, dx), rounded to 3 dp.
        /// null on a zero-length curve.</summary>
        internal double? DirectionDeg
        {
            get
            {
                var dx = End.X - Start.X;
                var dy = End.Y - Start.Y;
                // The zero test is exact on the already-rounded ends, so a vertical curve gives
                // null. The range is (-180, 180]: (dx, dy) = (0, 1) gives 90, and (-1, 0) gives
                // 180.
                return dx == 0d && dy == 0d
                    ? null
                    : Math.Round(Math.Atan2(dy, dx) * 180d / Math.PI, 3);
            }
        }

        /// <summary>
        /// Unit direction in plan as (X, Y), unrounded. Zero-length curves → (1, 0).
        /// </summary>
        internal (double X, double Y) PlanarUnit
        {
            get
            {
                var dx = End.X - Start.X;
                var dy = End.Y - Start.Y;
                var l = Math.Sqrt(dx * dx + dy * dy);
                // A vertical curve lands here as well, but yields (1, 0) instead of null.
                return l > 1e-10 ? (dx / l, dy / l) : (1d, 0d);
            }
        }
    }

    internal static CurveEnds Of(Curve curve)
    {
        var a = curve.GetEndPoint(0);
        var b = curve.GetEndPoint(1);
        // LengthFt is the curve's own length, so for an arc it exceeds the end-to-end distance.
        // Both directions use only the ends.
        return new CurveEnds(
            new Point3D(Round(a.X), Round(a.Y), Round(a.Z)),
            new Point3D(Round(b.X), Round(b.Y), Round(b.Z)),
            Round(curve.Length));
    }

    /// <summary>Null when the element has no linear location.</summary>
    internal static CurveEnds? OfElement(Element element) =>
        element.Location is LocationCurve lc && lc.Curve is { } curve ? Of(curve) : null;
}
