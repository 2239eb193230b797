using System;
using System.Collections.Generic;
using System.Linq;

namespace Dralelor.RevitPlugin.Revit
{
    /// <summary>
    /// Lengths are in metres unless the name ends in Ft. Plan lengths use X and Y only; Z is
    /// ignored.
    /// </summary>
    public static class CxrPlanMath
    {
        /// <summary>
        /// Exactly 1 / 0.3048, since the foot is defined as 0.3048 m.
        /// </summary>
        public const double FtPerM = 3.280839895013123;
        /// <summary>
        /// Compared with a strict less-than, so a segment of exactly this length still counts.
        /// </summary>
        public const double DegenerateEdgeM = 0.00079248;

        public static double MToFt(double m)
        {
            return m * FtPerM;
        }

        public static bool IsDegenerateLine(Dralelor.RevitPlugin.Models.CurveSpecDto curve)
        {
            // Measures the chord from the first to the last point and ignores intermediate points.
            // Non-line curves and curves with fewer than two points are never degenerate.
            if (curve.Kind != "line" || curve.Points.Count < 2) return false;
            var p0 = curve.Points[0];
            var p1 = curve.Points[curve.Points.Count - 1];
            double dx = p1.X - p0.X;
            double dy = p1.Y - p0.Y;
            return Math.Sqrt(dx * dx + dy * dy) < DegenerateEdgeM;
        }

        public static bool IsTieFeasible(double barDiameterM, double minLegM)
        {
            // Non-finite or non-positive bar diameters and NaN or non-positive legs are infeasible.
            // A +inf leg means there is no leg to measure, so there is nothing to block.
            if (!double.IsFinite(barDiameterM) || barDiameterM <= 0 || double.IsNaN(minLegM) || minLegM <= 0) return false;
            // MinLineSegmentLengthM returns +inf when a path has no measurable segment, which
            // lands here as feasible.
            if (double.IsPositiveInfinity(minLegM)) return true;
            double dia_mm = barDiameterM * 1000.0;
            // For a 12 mm bar the leg must be at least 48 mm; for 20 mm, at least 120 mm. A bar of
            // exactly 16 mm still uses 4·db, giving 64 mm.
            double minimumMm = dia_mm <= 16.0 ? 4.0 * dia_mm : 6.0 * dia_mm;
            return minLegM * 1000.0 >= minimumMm;
        }

        /// <summary>
        /// Min line-segment length over a cage path: degenerate edges (&lt; 0.79248 mm) are
        /// skipped; non-line segments excluded.
        /// </summary>
        public static double MinLineSegmentLengthM(IEnumerable<Dralelor.RevitPlugin.Models.CurveSpecDto> path)
        {
            double min = double.PositiveInfinity;
            foreach (var c in path)
            {
                if (c.Kind != "line" || c.Points.Count < 2) continue;
                var p0 = c.Points[0];
                var p1 = c.Points[c.Points.Count - 1];
                double dx = p1.X - p0.X;
                double dy = p1.Y - p0.Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                // An empty path, or one holding only degenerate or non-line segments, returns
                // +inf.
                if (!(len < DegenerateEdgeM) && len < min) min = len;
            }
            return min;
        }

        public static bool IsCrosstie(Dralelor.RevitPlugin.Models.GeneratedRebarDto rebar)
        {
            if (rebar.IsClosed) return false;
            if (rebar.Paths == null || rebar.Paths.Count == 0) return false;
            // A crosstie is open and every path is a single curve. An empty path list is not a
            // crosstie.
            return rebar.Paths.All(p => p.Count == 1);
        }

        public static int HookAngleOf(string? hookCode)
        {
            if (string.IsNullOrEmpty(hookCode)) return 0;
            // Any code beginning "aci_90" counts as 90°, while 135 and 180 need an exact match.
            // Unknown codes give 0, which HookExtensionMm treats with the 6·db rule.
            if (hookCode.StartsWith("aci_90", StringComparison.Ordinal)) return 90;
            if (hookCode == "aci_135") return 135;
            if (hookCode == "aci_180") return 180;
            return 0;
        }

        /// <summary>
        /// Normalizes the per-bar hook plane normal. Missing, wrongly sized, non-finite or
        /// zero-length normals yield null.
        /// </summary>
        public static (double X, double Y, double Z)? HookPlaneNormal(IReadOnlyList<double>? normal)
        {
            if (normal == null || normal.Count != 3) return null;
            double x = normal[0], y = normal[1], z = normal[2];
            if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(z)) return null;
            double len = Math.Sqrt(x * x + y * y + z * z);
            if (!(len > 1e-9)) return null;
            return (x / len, y / len, z / len);
        }

        /// <summary>Tie plane normal (shared by both ring ends) with a degenerate flag.</summary>
        public static (double X, double Y, double Z)? TiePlaneNormal(
            IReadOnlyList<double>? normal, out bool degenerate)
        {
            degenerate = false;
            if (normal == null) return null;
            var planar = HookPlaneNormal(normal);
            // A null input is not degenerate. A normal that is present but unusable sets the flag.
            if (planar == null) degenerate = true;
            return planar;
        }

        /// <summary>
        /// Cage Z position: the host top minus the plan cutoff converted to feet.
        /// </summary>
        public static double PileCageZLiftFt(double hostTopFt, double planCutoffM)
        {
            // For example, a host top of 10 ft and a 0.5 m cutoff give 10 − 1.6404 = 8.3596 ft.
            return hostTopFt - MToFt(planCutoffM);
        }

        /// <summary>
        /// 180° hooks → 4·db but not &lt; 65 mm; all other angles → 6·db but not &lt; 75 mm.
        /// </summary>
        public static double HookExtensionMm(double barDiameterM, int angleDeg)
        {
            double dia_mm = barDiameterM * 1000.0;
            // A 12 mm bar with a 180° hook gives max(48, 65) = 65 mm. A 16 mm bar at 90° gives
            // max(96, 75) = 96 mm.
            if (angleDeg == 180) return Math.Max(4.0 * dia_mm, 65.0);
            return Math.Max(6.0 * dia_mm, 75.0);
        }
    }
}
