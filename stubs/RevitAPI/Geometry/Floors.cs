// Stands in for the Revit API so that the add-in builds and runs without Revit.

using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class CeilingAndFloor : HostObject
    {
        /// <summary>The sketch loops the element was created from.</summary>
        internal IList<CurveLoop> Profile { get; set; }
    }

    public class Floor : CeilingAndFloor
    {
        private FloorType _floorType;

        public FloorType FloorType
        {
            get => Document?.GetElement(GetTypeId()) as FloorType ?? _floorType;
            set
            {
                _floorType = value;
                ChangeTypeId(value.Id);
            }
        }

        public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId)
        {
            var floor = new Floor { Document = document, Profile = profile, LevelId = levelId };
            floor.ChangeTypeId(floorTypeId);
            return floor;
        }

        public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId, bool isStructural, Line slopeArrow, double slope) =>
            Create(document, profile, floorTypeId, levelId);
    }

    public class FloorType : HostObjAttributes
    {
    }

    public class Ceiling : CeilingAndFloor
    {
        public static Ceiling Create(Document document, IList<CurveLoop> profile, ElementId ceilingTypeId, ElementId levelId)
        {
            var ceiling = new Ceiling { Document = document, Profile = profile, LevelId = levelId };
            ceiling.ChangeTypeId(ceilingTypeId);
            return ceiling;
        }
    }

    public class CeilingType : HostObjAttributes
    {
    }

    public class RoofBase : HostObject
    {
    }

    /// <summary>A hole cut in a host, by rectangle or by boundary curves.</summary>
    public class Opening : Element
    {
        public Element Host { get; internal set; }
        public bool IsRectBoundary { get; internal set; }
        public IList<XYZ> BoundaryRect { get; internal set; } = new List<XYZ>();
        public CurveArray BoundaryCurves { get; internal set; } = new CurveArray();
    }

    public class CurtainGrid : APIObject
    {
        public int NumPanels { get; internal set; }
        public int NumULines { get; internal set; }
        public int NumVLines { get; internal set; }
    }

    public class CurtainGridSet : APIObject, IEnumerable
    {
        internal List<CurtainGrid> Items { get; } = new List<CurtainGrid>();

        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    public class CurtainSystem : HostObject
    {
        public CurtainGridSet CurtainGrids { get; } = new CurtainGridSet();
    }

    public class CurtainSystemType : ElementType
    {
    }
}
