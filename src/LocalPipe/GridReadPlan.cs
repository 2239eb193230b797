using System;
using System.Collections.Generic;
using Dralelor.RevitPlugin.Models;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// Geometry stamping for grid rows: where a Grid's reported line comes from
/// and what it is, in one vocabulary and one place.
///
/// A Grid row is stamped from <c>Grid.Curve</c>, the authored datum line at
/// internal Z = 0. Pure: no Revit types, no API access; the projection to
/// <see cref="Point3D"/> stays with the caller.
/// </summary>
internal static class GridReadPlan
{
    internal const string CurveSource = "Grid.Curve";

    internal const string LineNote =
        "datum line at internal Z=0; vertical extents are view-dependent";

    /// <summary>
    /// Stamp a grid row's curve fields from <paramref name="start"/> to
    /// <paramref name="end"/>: <c>curveSource = "Grid.Curve"</c>,
    /// <c>curveType</c>, <c>start</c>, <c>end</c>, <c>lengthFt</c> and
    /// <c>lineNote</c>.
    /// </summary>
    internal static void Apply(
        IDictionary<string, object?> row, string curveType, Point3D start, Point3D end, double lengthFt)
    {
        // Existing keys in the row are overwritten, so calling Apply twice leaves the last curve.
        row["curveSource"] = CurveSource;
        row["curveType"] = curveType;
        row["start"] = Point(start);
        row["end"] = Point(end);
        // The length is taken as given, not derived here from start and end.
        row["lengthFt"] = lengthFt;
        // The note tells callers that z reflects the datum line, not the grid's visible vertical
        // extent.
        row["lineNote"] = LineNote;
    }

    /// <summary>
    /// Keys are lowercase x, y, z and looked up ordinally.
    /// </summary>
    private static Dictionary<string, object?> Point(Point3D p) => new(StringComparer.Ordinal)
    {
        ["x"] = p.X,
        ["y"] = p.Y,
        ["z"] = p.Z,
    };
}
