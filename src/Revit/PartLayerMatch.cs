using System;
using System.Collections.Generic;
using System.Linq;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Reading a Part's Layer off its measured footprint — its offset from the
/// Wall's exterior face and its width along the normal — by comparing them
/// with the Wall's cumulative Layer offsets and Layer widths.
/// </summary>
internal static class PartLayerMatch
{
    /// <summary>
    /// The tolerance, in feet, within which a Part's width and offset must match
    /// a Layer's; Layers no wider than this are never matched.
    /// </summary>
    internal const double PartMatchToleranceFt = 1.0 / 3072.0;

    /// <summary>
    /// Cumulative offsets of each layer from the exterior face, in layer order.
    /// </summary>
    /// <param name="layerWidthsFt">
    /// The Wall's Layer widths in feet, in layer order.
    /// </param>
    /// <returns>
    /// One cumulative offset per Layer.
    /// </returns>
    internal static IReadOnlyList<double> OffsetsFromExterior(IReadOnlyList<double> layerWidthsFt)
    {
        double[] offsets = new double[layerWidthsFt.Count];
        double sum = 0.0;
        for (int i = 0; i < offsets.Length; i++)
        {
            // The offset is stored before the Layer's own width is added, so Layer 0 sits at 0 and
            // each offset is the sum of the Layers before it. Example: widths [0.05, 0.5, 0.1]
            // give offsets [0, 0.05, 0.55]. An empty width list gives an empty array.
            offsets[i] = sum;
            sum += layerWidthsFt[i];
        }

        return offsets;
    }

    /// <summary>
    /// The Layer a Part sits in, read off its measured footprint: the first Layer
    /// wider than the tolerance whose width and cumulative offset both match the
    /// Part's within <see cref="PartMatchToleranceFt"/>. Null when either extent
    /// is missing or no Layer matches.
    /// </summary>
    /// <param name="normalWidthFt">
    /// The thickness-axis span from the geometry, or null.
    /// </param>
    /// <param name="offsetFromExteriorFt">
    /// The cumulative offset from the Exterior, or null.
    /// </param>
    /// <param name="layerWidthsFt">
    /// The Wall's Layer widths in feet, in layer order.
    /// </param>
    /// <returns>
    /// The Part's Layer index, or null.
    /// </returns>
    internal static int? LayerOf(
        double? normalWidthFt,
        double? offsetFromExteriorFt,
        IReadOnlyList<double> layerWidthsFt)
    {
        // A single missing extent is enough to give up here; the stamp fallback is applied only by
        // the caller.
        if (normalWidthFt is not double normal || offsetFromExteriorFt is not double offset)
        {
            return null;
        }

        IReadOnlyList<double> offsets = OffsetsFromExterior(layerWidthsFt);
        for (int i = 0; i < layerWidthsFt.Count; i++)
        {
            // The tolerance is 1/3072 ft, which is 1/256 inch. A Layer no wider than that has an
            // offset within tolerance of the next Layer's, so it is skipped. When two Layers both
            // fit, the lower index wins.
            if (layerWidthsFt[i] > PartMatchToleranceFt
                && Math.Abs(normal - layerWidthsFt[i]) <= PartMatchToleranceFt
                && Math.Abs(offset - offsets[i]) <= PartMatchToleranceFt)
            {
                return i;
            }
        }

        // Reached also when both extents are present but match nothing. Resolve then does not fall
        // back to the stamp.
        return null;
    }
}
