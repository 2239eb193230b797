// Stands in for the Revit API so that the add-in builds and runs without Revit.

using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>Base of rooms, spaces and areas.</summary>
    public class SpatialElement : Element
    {
        internal SpatialElement() { }

        public double Area { get; internal set; }
        public Level Level { get; internal set; }
        public string Number { get; set; } = string.Empty;
    }

    /// <summary>Base of room, space and area tags.</summary>
    public class SpatialElementTag : Element
    {
        internal SpatialElementTag() { }
    }

    /// <summary>An area in an area plan.</summary>
    public class Area : SpatialElement
    {
        internal Area() { }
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

        public bool IsPointInRoom(XYZ point) => false;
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

        public double Volume { get; internal set; }

        public bool IsPointInSpace(XYZ point) => false;
    }

    /// <summary>A tag of a space.</summary>
    public class SpaceTag : SpatialElementTag
    {
        internal SpaceTag() { }

        public Space Space { get; internal set; }
    }
}
