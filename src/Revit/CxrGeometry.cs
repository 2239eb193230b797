using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Dralelor.RevitPlugin.Models;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// curves[] → CurveLoop / Revit IList&lt;Curve&gt;. metres→internal feet. Anchor
/// offset is applied at this layer (not in SharedParameterHelper).
/// </summary>
public static class CxrGeometry
{
    /// <summary>
    /// Plausibility cap on any one linear coordinate, in metres (±100 km).
    /// Finitude alone is not enough: a finite but absurd value would still
    /// convert to feet and be baked silently into the model.
    /// </summary>
    private const double MaxCoordM = 100_000.0;

    /// <summary>
    /// Returns true as soon as one curve is an arc, and false for an empty sequence. Kind is
    /// compared case-sensitively.
    /// </summary>
    public static bool HasArc(IEnumerable<CurveSpecDto> curves)
    {
        foreach (var c in curves)
            if (c.Kind == "arc")
                return true;
        return false;
    }

    /// <summary>
    /// Points are metres relative to the anchor. The anchor is already in feet and is added after
    /// conversion. Curves come back in input order, minus any skipped zero-length lines.
    /// </summary>
    public static List<Curve> ToDbCurves(
        IEnumerable<CurveSpecDto> curves,
        double anchorXFt,
        double anchorYFt,
        double zOffsetM)
    {
        var list = new List<Curve>();
        foreach (var c in curves)
        {
            if (c.Kind == "line")
            {
                if (c.Points.Count != 2)
                    throw new InvalidOperationException(
                        $"line CurveSpec needs exactly 2 points, got {c.Points.Count}");
                // A zero-length edge would make Line.CreateBound throw; it
                // is skipped rather than failing the whole command.
                if (CxrPlanMath.IsDegenerateLine(c))
                    continue;
                list.Add(Line.CreateBound(
                    ToXyz(c.Points[0], anchorXFt, anchorYFt, zOffsetM),
                    ToXyz(c.Points[1], anchorXFt, anchorYFt, zOffsetM)));
                continue;
            }

            if (c.Kind == "arc")
            {
                // Circular arc through three coordinates:
                // points = exactly three CxrPoint3 ⇒ [p0, mid, p1].
                if (c.Points.Count != 3)
                    throw new InvalidOperationException(
                        $"arc CurveSpec needs exactly 3 points [p0, mid, p1], got {c.Points.Count}");
                var p0 = ToXyz(c.Points[0], anchorXFt, anchorYFt, zOffsetM);
                var pMid = ToXyz(c.Points[1], anchorXFt, anchorYFt, zOffsetM);
                var p1 = ToXyz(c.Points[2], anchorXFt, anchorYFt, zOffsetM);
                // Arc.Create takes both ends first and the point on the arc last, so the middle
                // point is passed third.
                list.Add(Arc.Create(p0, p1, pMid));
                continue;
            }

            // Any kind other than exactly "line" or "arc" aborts the whole conversion.
            throw new InvalidOperationException(
                $"Unknown CurveSpec kind '{c.Kind}'");
        }

        return list;
    }

    /// <summary>
    /// Z gets no anchor. zOffsetM is added in metres before the range check, so the cap applies to
    /// the sum. For example, X = 0.3 m with a 10 ft anchor gives about 10.984 ft.
    /// </summary>
    public static XYZ ToXyz(
        CxrPoint3 p, double anchorXFt, double anchorYFt, double zOffsetM) =>
        new(
            anchorXFt + CxrPlanMath.MToFt(CheckedCoord(p.X)),
            anchorYFt + CxrPlanMath.MToFt(CheckedCoord(p.Y)),
            CxrPlanMath.MToFt(CheckedCoord(p.Z + zOffsetM)));

    /// <summary>
    /// Range guard on a metre-domain coordinate, applied before the ft
    /// conversion: a non-finite value or one outside ±<see cref="MaxCoordM"/>
    /// aborts the create rather than baking silent garbage into the model.
    /// </summary>
    private static double CheckedCoord(double valueM)
    {
        // The cap is checked in metres before the anchor is added, so it bounds the relative
        // coordinate only.
        if (!double.IsFinite(valueM) || Math.Abs(valueM) > MaxCoordM)
            throw new InvalidOperationException(
                $"Coordinate {valueM} is non-finite or outside the " +
                $"plausible ±{MaxCoordM} m range");
        return valueM;
    }

    /// <summary>
    /// The outer loop is always first and the voids follow in input order. All loops lie at Z = 0.
    /// </summary>
    public static List<CurveLoop> ToLoops(
        GeneratedConcreteSolidDto solid,
        double anchorXFt,
        double anchorYFt)
    {
        var loops = new List<CurveLoop>();

        var outer = new CurveLoop();
        foreach (var c in ToDbCurves(solid.OuterLoop, anchorXFt, anchorYFt, 0))
            outer.Append(c);
        loops.Add(outer);

        foreach (var hole in solid.VoidLoops)
        {
            var inner = new CurveLoop();
            foreach (var c in ToDbCurves(hole, anchorXFt, anchorYFt, 0))
                inner.Append(c);
            loops.Add(inner);
        }

        return loops;
    }
}
