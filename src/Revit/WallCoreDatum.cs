namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// The wall's core centre plane, computed from the layer stack.
///
/// Every query is VALUES ONLY: an offset the call site composes into its own
/// geometry. Nothing here reads or changes the model.
/// </summary>
internal static class WallCoreDatum
{
    /// <summary>
    /// Offset in ft from the location curve to the core centre, for a curve
    /// lying <paramref name="curveFromExteriorFt"/> from the exterior face:
    /// offset = curve − core mid, where core mid is measured from the
    /// exterior face. Null when the core bounds are out of range or the core
    /// has zero/negative width.
    /// </summary>
    internal static double? OffsetToCoreMidFt(
        IReadOnlyList<double> layerWidthsFt, int firstCoreIndex, int lastCoreIndex,
        double curveFromExteriorFt)
    {
        // Example: layers [0.05, 0.3, 0.05] ft with core index 1..1 put the core mid 0.2 ft from
        // the exterior face. A curve at 0.2 gives 0, and one on the exterior face gives -0.2.
        var core = CoreBand(layerWidthsFt, firstCoreIndex, lastCoreIndex);
        if (core is not { } band) return null;
        return curveFromExteriorFt - band.Mid;
    }

    /// <summary>
    /// Whether a framing plane at <paramref name="offsetFromCurveFt"/> from the
    /// wall's location curve, with the given half thickness, lies wholly
    /// inside the wall body [<paramref name="bodyMinFt"/>,
    /// <paramref name="bodyMaxFt"/>].
    /// </summary>
    internal static bool IsPlaneInsideBody(
        double offsetFromCurveFt, double bodyMinFt, double bodyMaxFt, double halfThicknessFt = 0)
        => offsetFromCurveFt - halfThicknessFt >= bodyMinFt
           && offsetFromCurveFt + halfThicknessFt <= bodyMaxFt;

    /// <summary>
    /// The declined wall, worded. A defect rather than a bad request: the
    /// measured datum and the layer stack disagree about where the core is.
    /// </summary>
    internal static BatchElementException PlaneOutsideHost(
        long wallId, double offsetFromCurveFt, double bodyMinFt, double bodyMaxFt)
        => new(
            "framing_plane_outside_host",
            $"Host wall {wallId}: the computed framing plane is "
            + $"{offsetFromCurveFt:F4} ft from the location curve, but the wall "
            + $"body spans {bodyMinFt:F4} to {bodyMaxFt:F4} ft on that axis — so "
            + "the members would be placed OUTSIDE the wall. Declined. This is a "
            + "plugin defect rather than a bad request: the measured datum and the "
            + "layer stack disagree about where the core is.");

    private static (double Below, double Width, double Mid, double Total)? CoreBand(
        IReadOnlyList<double> layerWidthsFt, int firstCoreIndex, int lastCoreIndex)
    {
        // The guards run before the loop so every core index is valid. An empty stack or a
        // reversed range yields null rather than a zero-width core.
        if (layerWidthsFt.Count == 0) return null;
        if (firstCoreIndex < 0 || lastCoreIndex < firstCoreIndex) return null;
        if (lastCoreIndex >= layerWidthsFt.Count) return null;

        double total = 0, below = 0, coreWidth = 0;
        for (int i = 0; i < layerWidthsFt.Count; i++)
        {
            // Only layers before the core are summed, so the core mid is measured from the outer
            // face of layers[0].
            if (i < firstCoreIndex) below += layerWidthsFt[i];
            if (i >= firstCoreIndex && i <= lastCoreIndex) coreWidth += layerWidthsFt[i];
            total += layerWidthsFt[i];
        }
        // Negative layer widths can cancel out, so any non-positive core sum is treated as no
        // core.
        if (coreWidth <= 0) return null;

        double coreMid = below + coreWidth / 2;
        return (below, coreWidth, coreMid, total);
    }

    /// <summary>
    /// The offset in ft between the wall's location line and its core centre,
    /// both measured from the reference side (layers[0]): the location line's
    /// position minus the core mid. Null where the value is undefined — a
    /// degenerate layer stack or an unknown <see cref="LocationLine"/>.
    /// </summary>
    internal static double? OffsetToCoreMidFt(
        IReadOnlyList<double> layerWidthsFt, int firstCoreIndex, int lastCoreIndex,
        LocationLine locationLine)
    {
        if (layerWidthsFt.Count == 0) return null;
        if (firstCoreIndex < 0 || lastCoreIndex < firstCoreIndex) return null;
        if (lastCoreIndex >= layerWidthsFt.Count) return null;

        double total = 0, below = 0, coreWidth = 0;
        for (int i = 0; i < layerWidthsFt.Count; i++)
        {
            if (i < firstCoreIndex) below += layerWidthsFt[i];
            if (i >= firstCoreIndex && i <= lastCoreIndex) coreWidth += layerWidthsFt[i];
            total += layerWidthsFt[i];
        }
        if (coreWidth <= 0) return null;
        double coreMid = below + coreWidth / 2;

        // With the same example stack (total 0.4), WallCenterline gives 0.2 - 0.2 = 0,
        // FinishFaceInterior gives 0.4 - 0.2 = 0.2, and CoreExterior gives 0.05 - 0.2 = -0.15.
        double fromRefSide = locationLine switch
        {
            LocationLine.WallCenterline => total / 2,
            LocationLine.CoreCenterline => coreMid,
            LocationLine.FinishFaceExterior => 0,
            LocationLine.FinishFaceInterior => total,
            LocationLine.CoreExterior => below,
            LocationLine.CoreInterior => below + coreWidth,
            _ => double.NaN,
        };
        // An unlisted enum value becomes null, never a NaN offset.
        if (double.IsNaN(fromRefSide)) return null;

        // Positive when the location line lies farther from the reference side than the core
        // centre.
        return fromRefSide - coreMid;
    }

    internal enum LocationLine
    {
        WallCenterline,
        CoreCenterline,
        /// <summary>Reference-side Finish Face</summary>
        FinishFaceExterior,
        /// <summary>Far Finish Face</summary>
        FinishFaceInterior,
        /// <summary>Reference-side core face</summary>
        CoreExterior,
        /// <summary>Far core face</summary>
        CoreInterior,
    }
}
