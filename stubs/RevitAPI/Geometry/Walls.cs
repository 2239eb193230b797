// Stands in for the Revit API so that the add-in builds and runs without Revit.

using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>An element that hosts inserts and has a compound structure: walls, floors, roofs, ceilings.</summary>
    public class HostObject : Element
    {
        public IList<ElementId> FindInserts(bool addRectOpenings, bool includeShadows, bool includeEmbeddedWalls, bool includeSharedEmbeddedInserts) =>
            new List<ElementId>();
    }

    /// <summary>The type of a host object; it carries the compound structure.</summary>
    public class HostObjAttributes : ElementType
    {
        private CompoundStructure _structure;

        public CompoundStructure GetCompoundStructure() => _structure?.Copy();

        public void SetCompoundStructure(CompoundStructure structure) => _structure = structure?.Copy();
    }

    public static class HostObjectUtils
    {
        public static IList<Reference> GetSideFaces(HostObject hostObject, ShellLayerType side) => new List<Reference>();

        public static IList<Reference> GetTopFaces(HostObject hostObject) => new List<Reference>();

        public static IList<Reference> GetBottomFaces(HostObject hostObject) => new List<Reference>();
    }

    public class Wall : HostObject
    {
        private WallType _wallType;

        public WallType WallType
        {
            get => Document?.GetElement(GetTypeId()) as WallType ?? _wallType;
            set
            {
                _wallType = value;
                ChangeTypeId(value.Id);
            }
        }

        public double Width => WallType?.Width ?? 0;

        public bool Flipped { get; private set; }

        /// <summary>The exterior side: left of the location line's direction, reversed when flipped.</summary>
        public XYZ Orientation =>
            (Location as LocationCurve)?.Curve is Line line
                ? XYZ.BasisZ.CrossProduct(line.Direction) * (Flipped ? -1 : 1)
                : XYZ.Zero;

        public WallCrossSection CrossSection { get; set; } = WallCrossSection.Vertical;
        public bool IsStackedWallMember { get; internal set; }
        public ElementId StackedWallOwnerId { get; internal set; } = ElementId.InvalidElementId;
        public ElementId SketchId { get; internal set; } = ElementId.InvalidElementId;

        public void Flip() => Flipped = !Flipped;

        public IList<ElementId> GetStackedWallMemberIds() => new List<ElementId>();

        public static Wall Create(Document document, Curve curve, ElementId wallTypeId, ElementId levelId, double height, double offset, bool flip, bool structural)
        {
            var wall = new Wall { Document = document, Location = new LocationCurve(curve), LevelId = levelId, Flipped = flip };
            wall.ChangeTypeId(wallTypeId);
            return wall;
        }
    }

    public class WallType : HostObjAttributes
    {
        public WallKind Kind { get; internal set; }
        public WallFunction Function { get; set; }

        /// <summary>The total thickness of the compound structure.</summary>
        public double Width => GetCompoundStructure()?.GetWidth() ?? 0;
    }

    public static class WallUtils
    {
        public static bool IsWallJoinAllowedAtEnd(Wall wall, int end) => true;

        public static void AllowWallJoinAtEnd(Wall wall, int end) { }
    }

    public class WallSweep : Element
    {
        public IList<ElementId> GetHostIds() => new List<ElementId>();
    }

    /// <summary>One sweep or reveal of a wall type's compound structure.</summary>
    public class WallSweepInfo
    {
    }

    public enum WallKind
    {
        Unknown = -1,
        Basic = 0,
        Curtain = 1,
        Stacked = 2,
    }

    public enum WallFunction
    {
        Interior = 0,
        Exterior = 1,
        Foundation = 2,
        Retaining = 3,
        Soffit = 4,
        Coreshaft = 5,
    }

    public enum WallLocationLine
    {
        WallCenterline = 0,
        CoreCenterline = 1,
        FinishFaceExterior = 2,
        FinishFaceInterior = 3,
        CoreExterior = 4,
        CoreInterior = 5,
    }

    public enum WallCrossSection
    {
        SingleSlanted = 0,
        Vertical = 1,
        Tapered = 2,
    }

    public enum WallSweepType
    {
        Sweep = 0,
        Reveal = 1,
    }
}
