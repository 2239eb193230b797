using System;
using System.Collections.Generic;
using System.Globalization;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Reading the Layer a part sits in — geometry first, the build-time stamp
/// as fallback when the Part's geometry yields no extents — plus the texts
/// and snapshot records that go with it.
/// </summary>
internal static class PartLayerStamp
{
    /// <summary>
    /// Source of a Layer resolved from the Part's footprint.
    /// </summary>
    internal const string SourceGeometry = "geometry";

    /// <summary>
    /// Source of a Layer taken from the build-time stamp.
    /// </summary>
    internal const string SourceStamp = "stamp";

    /// <summary>
    /// Resolves a Part's Layer: from its geometry first; when the Part has no
    /// extents, from the stamp if it names a Layer wider than the match
    /// tolerance. <c>Layer</c> and <c>Source</c> are null when neither resolves.
    /// </summary>
    /// <param name="normalWidthFt">
    /// The Part's normal width, or null.
    /// </param>
    /// <param name="offsetFromExteriorFt">
    /// The Part's offset from the exterior, or null.
    /// </param>
    /// <param name="stampedLayer">
    /// The build-time stamp, or null.
    /// </param>
    /// <param name="layerWidthsFt">
    /// The Wall's layer widths.
    /// </param>
    /// <returns>
    /// The resolved Layer and its source.
    /// </returns>
    internal static Resolved Resolve(
        double? normalWidthFt,
        double? offsetFromExteriorFt,
        int? stampedLayer,
        IReadOnlyList<double> layerWidthsFt)
    {
        // A geometry match always takes precedence, even when a stamp is present and names a
        // different Layer.
        if (PartLayerMatch.LayerOf(normalWidthFt, offsetFromExteriorFt, layerWidthsFt) is int byGeometry)
        {
            return new Resolved(byGeometry, SourceGeometry);
        }

        // The stamp is consulted only when an extent is missing. A Part that was measured but
        // matched no Layer stays unresolved rather than taking its stamp. The range check keeps a
        // stale or negative stamp from indexing past the widths. Thin Layers are refused here just
        // as they are in geometry matching.
        if ((normalWidthFt is null || offsetFromExteriorFt is null)
            && stampedLayer is int stamped
            && stamped >= 0
            && stamped < layerWidthsFt.Count
            && layerWidthsFt[stamped] > PartLayerMatch.PartMatchToleranceFt)
        {
            return new Resolved(stamped, SourceStamp);
        }

        // Layer and Source are always null together, so a caller can test either one.
        return new Resolved(null, null);
    }

    /// <summary>
    /// The note listing excluded Parts that carry no layer stamp.
    /// </summary>
    /// <param name="excludedUnstampedIds">
    /// The excluded, unstamped Parts' element ids.
    /// </param>
    /// <returns>
    /// The note text (leading space when non-empty), or empty.
    /// </returns>
    internal static string UnstampedExcludedNote(IReadOnlyCollection<long> excludedUnstampedIds)
        => excludedUnstampedIds.Count == 0
            ? ""
            : $" {excludedUnstampedIds.Count} Part(s) are excluded and carry no " + $"layer stamp, so no layer can be stated for them: {string.Join(", ", excludedUnstampedIds)}.";

    /// <summary>
    /// A snapshot rendered as text: the Layer, the plan and piece, the take
    /// time, the extent, and the area and volume.
    /// </summary>
    /// <param name="s">
    /// The snapshot.
    /// </param>
    /// <returns>
    /// The rendered facts.
    /// </returns>
    internal static string Facts(Snapshot s)
    {
        // "R" with the invariant culture gives a round-trippable number with a '.' decimal point,
        // whatever the machine's locale.
        static string N(double v) => v.ToString("R", CultureInfo.InvariantCulture);
        return $"layer={s.LayerIndex} plan={s.PlanId} piece={s.PieceId} taken={s.TakenUtc} " +
            $"u=[{N(s.UMin)},{N(s.UMax)}] v=[{N(s.VMin)},{N(s.VMax)}] " +
            $"area={N(s.AreaSqFt)} volume={N(s.VolumeCuFt)}";
    }

    /// <summary>
    /// One part take as a <see cref="Snapshot"/>, or null when the extent is
    /// incomplete or non-finite, the area is not finite, or the volume is not a
    /// positive finite number.
    /// </summary>
    /// <param name="layerIndex">The resolved Layer.</param>
    /// <param name="planId">The containing plan's id.</param>
    /// <param name="pieceId">The reported piece's id.</param>
    /// <param name="takenUtc">When the take was recorded.</param>
    /// <param name="extent">The held material footprint.</param>
    /// <param name="areaSqFt">The held surface area, in square feet.</param>
    /// <param name="volumeCuFt">The held geometric volume, in cubic feet.</param>
    internal static Snapshot? SnapshotOf(
        int layerIndex,
        string? planId,
        string? pieceId,
        DateTime takenUtc,
        DivideWallLayerPlan.Extent extent,
        double areaSqFt,
        double volumeCuFt)
    {
        // The { } patterns bind only non-null bounds, and the whole pattern also fails when extent
        // itself is null. NaN or an infinity in any bound rejects the take.
        if (extent is not { UMin: { } uMin, UMax: { } uMax, VMin: { } vMin, VMax: { } vMax }
            || !double.IsFinite(uMin)
            || !double.IsFinite(uMax)
            || !double.IsFinite(vMin)
            || !double.IsFinite(vMax))
        {
            return null;
        }

        // Written as !(volume > 0) rather than volume <= 0, so NaN would be refused as well. Zero
        // or negative volume is rejected. The area is checked for finiteness only, so a zero or
        // negative area passes.
        if (!double.IsFinite(areaSqFt) || !double.IsFinite(volumeCuFt) || !(volumeCuFt > 0.0))
        {
            return null;
        }

        // Null plan and piece ids become empty strings. The "O" format emits a 'Z' only for a
        // Utc-kind DateTime, an offset for Local, and no suffix for Unspecified.
        return new Snapshot(
            layerIndex,
            planId ?? "",
            pieceId ?? "",
            takenUtc.ToString("O", CultureInfo.InvariantCulture),
            uMin,
            uMax,
            vMin,
            vMax,
            areaSqFt,
            volumeCuFt);
    }

    /// <summary>
    /// A resolved Layer and the source it came from.
    /// </summary>
    /// <param name="Layer">The resolved Layer index, or null.</param>
    /// <param name="Source">The resolution source, or null.</param>
    internal sealed record Resolved(int? Layer, string? Source);

    /// <summary>
    /// One piece's recorded facts.
    /// </summary>
    /// <param name="LayerIndex">The resolved Layer.</param>
    /// <param name="PlanId">The containing plan's id.</param>
    /// <param name="PieceId">The reported piece's id.</param>
    /// <param name="TakenUtc">The take time.</param>
    /// <param name="UMin">The U extent's min.</param>
    /// <param name="UMax">The U extent's max.</param>
    /// <param name="VMin">The V extent's min.</param>
    /// <param name="VMax">The V extent's max.</param>
    /// <param name="AreaSqFt">The surface area, in square feet.</param>
    /// <param name="VolumeCuFt">
    /// The geometric volume, in cubic feet.
    /// </param>
    internal sealed record Snapshot(
        int LayerIndex,
        string PlanId,
        string PieceId,
        string TakenUtc,
        double UMin,
        double UMax,
        double VMin,
        double VMax,
        double AreaSqFt,
        double VolumeCuFt);
}
