namespace Dralelor.RevitPlugin.Revit;

// The pure maths of an opening, with no Revit in it.
//
// Extent is one axis-aligned U/V/W box; JambEdge is a jamb the cut might sit between.
internal static class OpeningExtents
{
    /// <summary>
    /// These two constants are not read by any of the methods in this class.
    /// </summary>
    internal const bool WarningCalibrated = false;
    internal const double ProvisionalOverhangFt = 0.25;

    // The cut between the nearest jamb on each side of the insert. Null when either side has no jamb,
    // or when the two jambs' V extents differ by more than the tolerance.
    internal static Extent? CutFromJambs(double insertCentreU, IReadOnlyList<JambEdge> jambs, double wStart, double wEnd, double toleranceFt)
    {
        JambEdge? leftJamb = null, rightJamb = null;

        foreach (var jamb in jambs)
        {
            // A jamb exactly at the insert's centre counts as neither side, and on equal U the
            // first jamb in the list wins.
            if (jamb.U < insertCentreU && (leftJamb is null || jamb.U > leftJamb.Value.U)) leftJamb = jamb;
            else if (jamb.U > insertCentreU && (rightJamb is null || jamb.U < rightJamb.Value.U)) rightJamb = jamb;
        }

        if (leftJamb is not { } left || rightJamb is not { } right) return null;
        // For example, jambs running V 0–7 and 0.02–7.01 with a 0.05 tolerance give a cut from V 0
        // to 7.01, the union of the two.
        if (Math.Abs(left.VStart - right.VStart) > toleranceFt || Math.Abs(left.VEnd - right.VEnd) > toleranceFt) return null;

        // U spans from jamb to jamb, and W is taken as given rather than from the jambs.
        return new Extent(
            left.U,
            right.U,
            Math.Min(left.VStart, right.VStart),
            Math.Max(left.VEnd, right.VEnd),
            wStart,
            wEnd);
    }

    // How far the family's solid runs past the cut on each side, along U.
    internal static (double Low, double High) Overhangs(Extent cut, Extent familySolid)
        => (cut.UStart - familySolid.UStart, familySolid.UEnd - cut.UEnd);

    /// <summary>
    /// The cut and solid arguments are not used here.
    /// </summary>
    internal static bool ExtendsBeyondCut(Extent cut, Extent familySolid)
        => false;

    // The warning text, larger overhang first, in inches.
    internal static string ExtendsBeyondCutMessage(Extent cut, Extent familySolid)
    {
        var (low, high) = Overhangs(cut, familySolid);
        // For example, a cut at U 1–4 and a solid at 0.5–4.25 give overhangs of 0.5 and 0.25 ft,
        // so the message reads 6.0" then 3.0".
        var (far, near) = (Math.Max(low, high) * 12, Math.Min(low, high) * 12);
        return $"This opening's family solid extends {far:F1}\" past one edge of the cut and {near:F1}\" " +
               "past the other. Framing the cut only; anything beyond it is not modelled.";
    }

    // The hole whose U centre is nearest the insert's, or null when none is within tolerance.
    internal static int? NearestHole(
        double insertCentreU,
        IReadOnlyList<Extent> holes,
        double toleranceFt)
    {
        int? nearestIndex = null;
        // The strict < keeps the earlier hole on a tie, and an empty list leaves this at MaxValue,
        // which gives null.
        var distance = double.MaxValue;
        for (var i = 0; i < holes.Count; i++)
        {
            var uCentre = (holes[i].UStart + holes[i].UEnd) / 2;
            var candidate = Math.Abs(uCentre - insertCentreU);
            if (candidate < distance) { distance = candidate; nearestIndex = i; }
        }
        // Only the winner is tested against the tolerance. Holes centred at U 2.0 and 3.5 with the
        // insert at 3.0 give index 1 only if the tolerance is at least 0.5.
        return distance <= toleranceFt ? nearestIndex : null;
    }

    // An axis-aligned U/V/W box.
    internal readonly record struct Extent(double UStart, double UEnd, double VStart, double VEnd, double WStart, double WEnd)
    {
        internal double UWidth => UEnd - UStart;
        internal double VHeight => VEnd - VStart;

        // The box around the points. Null when there are none, or when any coordinate is NaN or infinite.
        internal static Extent? FromPoints(IReadOnlyList<(double U, double V, double W)> points)
        {
            if (points.Count == 0) return null;

            // These seeds are replaced by the first point, so a single point gives a zero-size
            // box.
            var uMin = double.MaxValue; var uMax = double.MinValue;
            var vMin = double.MaxValue; var vMax = double.MinValue;
            var wMin = double.MaxValue; var wMax = double.MinValue;
            foreach (var (u, v, w) in points)
            {
                // One bad coordinate rejects the whole box rather than being skipped.
                if (double.IsNaN(u) || double.IsNaN(v) || double.IsNaN(w)
                    || double.IsInfinity(u) || double.IsInfinity(v) || double.IsInfinity(w)) return null;
                if (u < uMin) uMin = u;
                if (u > uMax) uMax = u;
                if (v < vMin) vMin = v;
                if (v > vMax) vMax = v;
                if (w < wMin) wMin = w;
                if (w > wMax) wMax = w;
            }

            return new Extent(uMin, uMax, vMin, vMax, wMin, wMax);
        }
    }

    // One jamb an insert's cut could be drawn against: its U along the wall and the V range it runs.
    internal readonly record struct JambEdge(double U, double VStart, double VEnd);
}
