// Stands in for the Revit API so that the add-in builds and runs without Revit.

using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Base of rooms, spaces and areas. Its extent is found from its point: the nearest bounding element in each of the
    /// four plan directions (room-bounding walls by their boxes, separation or area boundary lines on its level) closes
    /// a rectangle around it; when a direction finds none, the element is not enclosed and its area is zero.
    /// </summary>
    public class SpatialElement : Element
    {
        internal SpatialElement() { }

        private Level _level;

        public Level Level
        {
            get => _level ?? Document?.GetElement(LevelId) as Level;
            internal set => _level = value;
        }
        public string Number { get; set; } = string.Empty;

        /// <summary>Height of the element's upper limit above its level.</summary>
        internal double LimitOffset { get; set; } = 8.0;

        public double Area
        {
            get
            {
                CheckValid();
                var extent = Extent();
                return extent == null ? 0 : (extent.Value.maxX - extent.Value.minX) * (extent.Value.maxY - extent.Value.minY);
            }
        }

        private double LevelElevation => Level?.Elevation ?? 0;

        /// <summary>The category of boundary lines that bound this kind of element.</summary>
        internal virtual BuiltInCategory BoundaryLineCategory => BuiltInCategory.OST_RoomSeparationLines;

        /// <summary>Whether walls bound this kind of element (areas are bounded by their boundary lines only).</summary>
        internal virtual bool BoundedByWalls => true;

        /// <summary>The plan rectangle that encloses the element's point, or null when it is not enclosed.</summary>
        internal (double minX, double minY, double maxX, double maxY)? Extent()
        {
            if (Document == null || Location is not LocationPoint { Point: XYZ point }) return null;
            double z0 = LevelElevation, z1 = z0 + Math.Max(LimitOffset, 0.1);
            var obstacles = new List<(double minX, double minY, double maxX, double maxY)>();
            foreach (var element in Document.GetElements())
            {
                if (element is Wall && BoundedByWalls)
                {
                    var bounding = element.get_Parameter(BuiltInParameter.WALL_ATTR_ROOM_BOUNDING);
                    if (bounding != null && bounding.HasValue && bounding.AsInteger() == 0) continue;
                    if (element.GetBoundingBox(null) is BoundingBoxXYZ box && box.Max.Z > z0 + 1e-6 && box.Min.Z < z1 - 1e-6)
                        obstacles.Add((box.Min.X, box.Min.Y, box.Max.X, box.Max.Y));
                }
                else if (element is CurveElement line && line.Category?.BuiltInCategory == BoundaryLineCategory && line.GeometryCurve is Curve curve)
                {
                    var a = curve.GetEndPoint(0);
                    var b = curve.GetEndPoint(1);
                    if (Math.Abs(a.Z - z0) > 1e-3 && line.LevelId != LevelId && line.SketchPlane?.GetPlane()?.Origin is XYZ o && Math.Abs(o.Z - z0) > 1e-3)
                        continue;
                    obstacles.Add((Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y)));
                }
            }
            double? east = null, west = null, north = null, south = null;
            const double eps = 1e-9;
            foreach (var (minX, minY, maxX, maxY) in obstacles)
            {
                bool spansY = minY - eps <= point.Y && point.Y <= maxY + eps;
                bool spansX = minX - eps <= point.X && point.X <= maxX + eps;
                if (spansY && minX >= point.X - eps && !spansX) east = Math.Min(east ?? double.MaxValue, minX);
                if (spansY && maxX <= point.X + eps && !spansX) west = Math.Max(west ?? double.MinValue, maxX);
                if (spansX && minY >= point.Y - eps && !spansY) north = Math.Min(north ?? double.MaxValue, minY);
                if (spansX && maxY <= point.Y + eps && !spansY) south = Math.Max(south ?? double.MinValue, maxY);
            }
            if (east == null || west == null || north == null || south == null) return null;
            return (west.Value, south.Value, east.Value, north.Value);
        }

        /// <summary>Whether the point lies in the element's rectangle, between its level and its upper limit.</summary>
        internal bool Contains(XYZ point)
        {
            if (point == null || Extent() is not { } e) return false;
            double z0 = LevelElevation;
            return point.X >= e.minX - 1e-9 && point.X <= e.maxX + 1e-9 && point.Y >= e.minY - 1e-9 && point.Y <= e.maxY + 1e-9
                && point.Z >= z0 - 1e-9 && point.Z <= z0 + LimitOffset + 1e-9;
        }

        internal override BoundingBoxXYZ GetBoundingBox(View view)
        {
            if (Extent() is not { } e) return null;
            double z0 = LevelElevation;
            return new BoundingBoxXYZ { Min = new XYZ(e.minX, e.minY, z0), Max = new XYZ(e.maxX, e.maxY, z0 + LimitOffset) };
        }

        internal override Parameter GetBuiltInParameter(BuiltInParameter parameterId)
        {
            switch (parameterId)
            {
                case BuiltInParameter.ROOM_NAME:
                    return LiveParameter(parameterId, "Name", StorageType.String, () => Name, v => Name = (string)v);
                case BuiltInParameter.ROOM_NUMBER:
                    return LiveParameter(parameterId, "Number", StorageType.String, () => Number, v => Number = (string)v);
                case BuiltInParameter.HOST_AREA_COMPUTED:
                    return LiveParameter(parameterId, "Area", StorageType.Double, () => Area, null, SpecTypeId.Area);
                case BuiltInParameter.ROOM_PHASE:
                case BuiltInParameter.ROOM_PHASE_ID:
                    return LiveParameter(parameterId, "Phase", StorageType.ElementId, () => CreatedPhaseId, v => CreatedPhaseId = (ElementId)v);
                default:
                    return base.GetBuiltInParameter(parameterId);
            }
        }
    }

    /// <summary>Base of room, space and area tags.</summary>
    public class SpatialElementTag : Element
    {
        internal SpatialElementTag() { }
    }

    /// <summary>An area in an area plan, bounded by area boundary lines.</summary>
    public class Area : SpatialElement
    {
        internal Area() { }

        internal override BuiltInCategory BoundaryLineCategory => BuiltInCategory.OST_AreaSchemeLines;
        internal override bool BoundedByWalls => false;
    }

    /// <summary>An area scheme.</summary>
    public class AreaScheme : Element
    {
        internal AreaScheme() { }
    }

    /// <summary>A tag of an area.</summary>
    public class AreaTag : SpatialElementTag
    {
        internal AreaTag() { }

        public Area Area { get; internal set; }
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    /// <summary>A room.</summary>
    public class Room : SpatialElement
    {
        internal Room() { }

        public bool IsPointInRoom(XYZ point) => Contains(point);
    }

    /// <summary>A tag of a room.</summary>
    public class RoomTag : SpatialElementTag
    {
        internal RoomTag() { }

        public Room Room { get; internal set; }
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    /// <summary>An MEP space.</summary>
    public class Space : SpatialElement
    {
        internal Space() { }

        public double Volume => Area * LimitOffset;

        public bool IsPointInSpace(XYZ point) => Contains(point);
    }

    /// <summary>A tag of a space.</summary>
    public class SpaceTag : SpatialElementTag
    {
        internal SpaceTag() { }

        public Space Space { get; internal set; }
    }
}
