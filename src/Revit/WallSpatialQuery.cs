namespace Dralelor.RevitPlugin.Revit;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using Dralelor.RevitPlugin.Models;

/// <summary>
/// Helper that finds Revit walls geometrically near the selected walls and
/// serializes them in the <c>WallInputJson</c> shape.
/// </summary>
public static class WallSpatialQuery
{
    /// <summary>Default probe radius in feet when the given radius is not finite or is negative.</summary>
    public const double DefaultRadiusFt = 1.0;

    /// <summary>
    /// Returns Revit walls whose axis-aligned bounding box intersects the
    /// radius-padded envelope around the selected walls, serialized as
    /// <see cref="WallInputJson"/>.
    ///
    /// Selected walls are always included even if outside the envelope.
    ///
    /// Never throws for normal data issues — logs Trace and keeps going.
    /// </summary>
    public static List<WallInputJson> FindWallsNear(
        Document doc,
        IReadOnlyList<long> selectedWallIds,
        double radiusFt)
    {
        if (doc == null) throw new ArgumentNullException(nameof(doc));

        if (selectedWallIds == null || selectedWallIds.Count == 0)
        {
            Trace.TraceInformation("[WallSpatialQuery] FindWallsNear called with no selected walls; returning empty list.");
            return new List<WallInputJson>();
        }

        // NaN, infinities and negatives fall back to the default. Zero is kept and probes the
        // exact union box.
        if (!double.IsFinite(radiusFt) || radiusFt < 0)
        {
            Trace.TraceWarning($"[WallSpatialQuery] radiusFt={radiusFt} is invalid; falling back to {DefaultRadiusFt} ft.");
            radiusFt = DefaultRadiusFt;
        }

        // Resolve selected walls (skip non-walls or missing IDs).
        var selectedWalls = new List<Wall>(selectedWallIds.Count);
        foreach (var idLong in selectedWallIds)
        {
            var el = doc.GetElement(new ElementId(idLong));
            // Repeated ids add the same wall more than once here. The id dictionary later removes
            // the repeats, but the logged selected count still includes them.
            if (el is Wall w)
            {
                selectedWalls.Add(w);
            }
            else
            {
                Trace.TraceWarning($"[WallSpatialQuery] ElementId {idLong} is not a Wall (or does not exist); skipping.");
            }
        }

        if (selectedWalls.Count == 0)
        {
            Trace.TraceInformation("[WallSpatialQuery] no Wall instances resolved from selectedWallIds; returning empty list.");
            return new List<WallInputJson>();
        }

        // Compute union bounding box across resolved selected walls (in world space).
        const double huge = double.PositiveInfinity;
        // Seeding with infinities lets the first bounding box set every bound; anyBbox stops these
        // seeds from reaching the Outline when no wall has a box.
        var unionMinX = huge;
        var unionMinY = huge;
        var unionMinZ = huge;
        var unionMaxX = -huge;
        var unionMaxY = -huge;
        var unionMaxZ = -huge;

        var anyBbox = false;
        foreach (var w in selectedWalls)
        {
            // A null view asks for the model-space box, so the result does not depend on any
            // view's cropping or visibility.
            BoundingBoxXYZ? bb = w.get_BoundingBox(null);
            if (bb == null) continue;
            anyBbox = true;
            if (bb.Min.X < unionMinX) unionMinX = bb.Min.X;
            if (bb.Min.Y < unionMinY) unionMinY = bb.Min.Y;
            if (bb.Min.Z < unionMinZ) unionMinZ = bb.Min.Z;
            if (bb.Max.X > unionMaxX) unionMaxX = bb.Max.X;
            if (bb.Max.Y > unionMaxY) unionMaxY = bb.Max.Y;
            if (bb.Max.Z > unionMaxZ) unionMaxZ = bb.Max.Z;
        }

        if (!anyBbox)
        {
            Trace.TraceWarning("[WallSpatialQuery] no bounding boxes resolved from selected walls; returning selection only.");
            // No box means no envelope, so the collector is skipped and only the selection is
            // serialized.
            var fallback = new List<WallInputJson>(selectedWalls.Count);
            foreach (var w in selectedWalls)
            {
                var json = Serialize(w, doc);
                if (json != null) fallback.Add(json);
            }
            return fallback;
        }

        // Expand envelope by radiusFt on every axis.
        var minPt = new XYZ(unionMinX - radiusFt, unionMinY - radiusFt, unionMinZ - radiusFt);
        // Each bound moves out by the radius on all three axes, e.g. min X 10 and max X 25 with
        // radius 1 give 9 to 26.
        var maxPt = new XYZ(unionMaxX + radiusFt, unionMaxY + radiusFt, unionMaxZ + radiusFt);

        // The box test compares axis-aligned boxes, so around a diagonal wall it can also match
        // walls farther than the radius.
        var bbFilter = new BoundingBoxIntersectsFilter(new Outline(minPt, maxPt));

        // Collect wall instances whose bounding box intersects the envelope.
        var nearbyWallsRaw = new FilteredElementCollector(doc)
            .OfClass(typeof(Wall))
            .WhereElementIsNotElementType()
            .WherePasses(bbFilter)
            .Cast<Wall>()
            .ToList();

        // Merge nearby walls with selected walls, dedupe by wall id value.
        var seenIds = new Dictionary<long, Wall>(nearbyWallsRaw.Count + selectedWalls.Count);

        foreach (var w in nearbyWallsRaw)
        {
            seenIds[w.Id.Value] = w;
        }
        foreach (var w in selectedWalls)
        {
            // Selected walls are written last, so they are kept even when the box filter missed
            // them, and a wall that is both nearby and selected is emitted only once.
            seenIds[w.Id.Value] = w;
        }

        var output = new List<WallInputJson>(seenIds.Count);
        foreach (var kvp in seenIds.Values)
        {
            var json = Serialize(kvp, doc);
            // Walls without a location curve are dropped, so the output can hold fewer entries
            // than seenIds.
            if (json != null) output.Add(json);
        }

        Trace.TraceInformation(
            $"[WallSpatialQuery] selected={selectedWalls.Count}, " +
            $"radiusFt={radiusFt:F3}, candidates={nearbyWallsRaw.Count}, " +
            $"emitted={output.Count}");

        return output;
    }

    // ------------------------------------------------------------------
    // Serialization
    // ------------------------------------------------------------------

    /// <summary>
    /// Serializes a single wall into the <see cref="WallInputJson"/> shape.
    /// Returns null (and logs) when the wall has no usable location curve.
    /// </summary>
    internal static WallInputJson? Serialize(Wall wall, Document doc)
    {
        if (wall.Location is not LocationCurve lc || lc.Curve == null)
        {
            Trace.TraceWarning(
                $"[WallSpatialQuery] wall {wall.Id.Value} has no LocationCurve; skipping serialization.");
            return null;
        }

        var curve = lc.Curve;
        var start = curve.GetEndPoint(0);
        var end = curve.GetEndPoint(1);

        // Revit internal units are feet.
        var length = curve.Length;

        // Local frame:
        //   XAxis = unit direction along the wall axis (start→end)
        //   YAxis = world up (unit Z)
        //   ZAxis = the wall's orientation (exterior face normal)
        var dx = end.X - start.X;
        var dy = end.Y - start.Y;
        var dz = end.Z - start.Z;
        var mag = Math.Sqrt(dx * dx + dy * dy + dz * dz);
        // The axis follows the straight start-to-end chord, not the curve's tangent. For start
        // (0,0,0) and end (3,4,0), mag is 5 and the axis is (0.6, 0.8, 0). A zero-length wall gets
        // world X instead of dividing by zero.
        var xAxis = mag > 1e-10 ? new XYZ(dx / mag, dy / mag, dz / mag) : new XYZ(1, 0, 0);
        var yAxis = new XYZ(0, 0, 1);
        var zAxis = wall.Orientation;

        // Length and thickness are rounded to 4 decimals, points and axes to 6.
        return new WallInputJson
        {
            WallId = wall.Id.Value.ToString(),
            WallLength = Math.Round(length, 4),
            WallThickness = Math.Round(wall.Width, 4),
            BaseCurveStart = new Point3Json
            {
                X = Math.Round(start.X, 6),
                Y = Math.Round(start.Y, 6),
                Z = Math.Round(start.Z, 6),
            },
            BaseCurveEnd = new Point3Json
            {
                X = Math.Round(end.X, 6),
                Y = Math.Round(end.Y, 6),
                Z = Math.Round(end.Z, 6),
            },
            BasePlane = new BasePlaneJson
            {
                Origin = new Point3Json
                {
                    X = Math.Round(start.X, 6),
                    Y = Math.Round(start.Y, 6),
                    Z = Math.Round(start.Z, 6),
                },
                XAxis = new Point3Json
                {
                    X = Math.Round(xAxis.X, 6),
                    Y = Math.Round(xAxis.Y, 6),
                    Z = Math.Round(xAxis.Z, 6),
                },
                YAxis = new Point3Json
                {
                    X = Math.Round(yAxis.X, 6),
                    Y = Math.Round(yAxis.Y, 6),
                    Z = Math.Round(yAxis.Z, 6),
                },
                ZAxis = new Point3Json
                {
                    X = Math.Round(zAxis.X, 6),
                    Y = Math.Round(zAxis.Y, 6),
                    Z = Math.Round(zAxis.Z, 6),
                },
            },
        };
    }
}
