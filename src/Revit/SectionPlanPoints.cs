/*
 * Gathers edge points from an element's visible geometry at fine detail level, for sizing its
 * cross-section. Of and Of3D each ask for the geometry once and hand every top-level object to a
 * recursive collector that appends to one shared list. Of stores each point through
 * SectionReport.ToPlan, which drops Z. Of3D keeps full coordinates. Points shared by adjacent
 * edges are added again each time, and an element with no geometry yields an empty list.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Collects the tessellated edge points of an element's solids (including
/// nested instance geometry), either projected to plan or as full 3D points.
/// Solids without volume contribute nothing.
/// </summary>
internal static class SectionPlanPoints
{
    internal static List<(double X, double Y)> Of(Element el)
    {
        var points = new List<(double X, double Y)>();
        var options = new Options
        {
            ComputeReferences = false,
            IncludeNonVisibleObjects = false,
            DetailLevel = ViewDetailLevel.Fine,
        };
        var geometry = el.get_Geometry(options);
        if (geometry != null)
        {
            foreach (GeometryObject obj in geometry)
                Collect(obj, points);
        }
        return points;
    }

    static void Collect(GeometryObject obj, List<(double X, double Y)> into)
    {
        switch (obj)
        {
            case Solid solid:
                // Written as a negated comparison so a NaN volume is rejected too, which "Volume
                // <= 0" would let through.
                if (!(solid.Volume > 0)) return;
                foreach (Edge edge in solid.Edges)
                    foreach (var p in edge.Tessellate())
                        into.Add(SectionReport.ToPlan(p.X, p.Y, p.Z));
                return;
            case GeometryInstance instance:
                // Instance geometry comes back with the instance transform applied, so nested
                // points share one frame with the element's own solids.
                var nested = instance.GetInstanceGeometry();
                if (nested != null)
                {
                    foreach (GeometryObject child in nested)
                        Collect(child, into);
                }
                // Any other geometry object, such as a curve, mesh or point, matches no case and
                // adds nothing.
                return;
        }
    }

    /// <summary>
    /// Same walk as Of but keeps Z, so the points can later be projected onto a plane perpendicular
    /// to an arbitrary axis.
    /// </summary>
    internal static List<(double X, double Y, double Z)> Of3D(Element el)
    {
        var points = new List<(double X, double Y, double Z)>();
        var options = new Options
        {
            ComputeReferences = false,
            IncludeNonVisibleObjects = false,
            DetailLevel = ViewDetailLevel.Fine,
        };
        var geometry = el.get_Geometry(options);
        if (geometry != null)
        {
            foreach (GeometryObject obj in geometry)
                Collect3D(obj, points);
        }
        return points;
    }

    static void Collect3D(GeometryObject obj, List<(double X, double Y, double Z)> into)
    {
        switch (obj)
        {
            case Solid solid:
                if (!(solid.Volume > 0)) return;
                foreach (Edge edge in solid.Edges)
                    foreach (var p in edge.Tessellate())
                        into.Add((p.X, p.Y, p.Z));
                return;
            case GeometryInstance instance:
                var nested = instance.GetInstanceGeometry();
                if (nested != null)
                {
                    foreach (GeometryObject child in nested)
                        Collect3D(child, into);
                }
                return;
        }
    }
}
