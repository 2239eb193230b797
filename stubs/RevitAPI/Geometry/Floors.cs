// Stands in for the Revit API so that the add-in builds and runs without Revit.

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>A floor or ceiling: sketch loops on a level at a height offset, as thick as its type's structure.</summary>
    public class CeilingAndFloor : HostObject
    {
        /// <summary>The sketch loops the element was created from.</summary>
        internal IList<CurveLoop> Profile { get; set; } = new List<CurveLoop>();

        /// <summary>The offset of its reference face (a floor's top, a ceiling's bottom) above its level.</summary>
        internal double HeightOffset { get; set; }

        /// <summary>The elevation of the reference face.</summary>
        internal double ReferenceElevation => ((Document?.GetElement(LevelId) as Level)?.Elevation ?? 0) + HeightOffset;

        /// <summary>True for a floor, whose body lies below its reference face; a ceiling's lies above.</summary>
        internal virtual bool HangsBelow => true;

        /// <summary>The area of the outline less its holes, its openings and the shafts through it, in plan.</summary>
        internal double PlanArea
        {
            get
            {
                var loops = Profile.Select(SolidBuilder.PointsOf).ToList();
                var areas = loops.Select(l => Math.Abs(SolidBuilder.AreaVector(l).Z)).ToList();
                if (areas.Count == 0) return 0;
                var outline = loops[areas.IndexOf(areas.Max())];
                double cut = 0;
                foreach (var opening in Document?.GetElements().OfType<Opening>() ?? Enumerable.Empty<Opening>())
                {
                    if (ReferenceEquals(opening.Host, this)) cut += opening.BoundaryArea();
                    else if (opening.Host == null && Document.GetElement(opening.LevelId) is Level bottom && Document.GetElement(opening.TopLevelId) is Level top
                        && ReferenceElevation >= bottom.Elevation - 1e-9 && ReferenceElevation <= top.Elevation + 1e-9)
                    {
                        var points = opening.BoundaryCurves.Cast<Curve>().SelectMany(c => c.Tessellate().SkipLast(1)).ToList();
                        if (points.Count > 0 && SolidBuilder.IsInside(new XYZ(points.Average(q => q.X), points.Average(q => q.Y), 0), outline))
                            cut += opening.BoundaryArea();
                    }
                }
                return Math.Max(0, 2 * areas.Max() - areas.Sum() - cut);
            }
        }

        /// <summary>Builds the element from its loops, checked as Revit checks them.</summary>
        internal static T Make<T>(T element, Document document, IList<CurveLoop> profile, ElementId typeId, ElementId levelId) where T : CeilingAndFloor
        {
            if (document == null || profile == null || profile.Count == 0 || profile.Any(l => l == null || l.IsOpen()))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The profile must be closed curve loops.");
            if (document.GetElement(typeId) is not HostObjAttributes)
                throw new Autodesk.Revit.Exceptions.ArgumentException($"The element {typeId} is not a {typeof(T).Name.ToLowerInvariant()} type.");
            if (document.GetElement(levelId) is not Level)
                throw new Autodesk.Revit.Exceptions.ArgumentException($"The element {levelId} is not a level.");
            document.RequireModifiable("create a " + typeof(T).Name.ToLowerInvariant());
            element.Document = document;
            element.Profile = profile.Select(l => CurveLoop.Create(l.ToList())).ToList();
            element.LevelId = levelId;
            element.ChangeTypeId(typeId);
            element.CreatedPhaseId = NewConstruction(document);
            return element;
        }

        internal override Parameter GetBuiltInParameter(BuiltInParameter parameterId) =>
            parameterId == BuiltInParameter.HOST_AREA_COMPUTED
                ? LiveParameter(parameterId, "Area", StorageType.Double, () => PlanArea, null, SpecTypeId.Area)
                : base.GetBuiltInParameter(parameterId);

        /// <summary>The loops at the reference face swept through the type's thickness.</summary>
        internal override GeometryElement GetGeometry(Options options)
        {
            double thickness = (Document?.GetElement(GetTypeId()) as HostObjAttributes)?.GetCompoundStructure()?.GetWidth() ?? 0;
            if (thickness <= 0 || Profile.Count == 0) return new GeometryElement(Array.Empty<GeometryObject>());
            double bottom = HangsBelow ? ReferenceElevation - thickness : ReferenceElevation;
            var loops = Profile.Select(l => (IList<XYZ>)SolidBuilder.PointsOf(l).Select(p => new XYZ(p.X, p.Y, bottom)).ToList()).ToList();
            return new GeometryElement(new GeometryObject[] { SolidBuilder.Prism(loops, XYZ.BasisZ, thickness, null, this) });
        }

        /// <summary>The body's box, or the loops' box at the reference face when the type has no thickness.</summary>
        internal override BoundingBoxXYZ GetBoundingBox(View view) =>
            base.GetBoundingBox(view)
            ?? SolidBuilder.BoxOf(Profile.SelectMany(SolidBuilder.PointsOf).Select(p => new XYZ(p.X, p.Y, ReferenceElevation)));
    }

    public class Floor : CeilingAndFloor
    {
        private FloorType _floorType;

        public FloorType FloorType
        {
            get => Document?.GetElement(GetTypeId()) as FloorType ?? _floorType;
            set
            {
                ChangeTypeId(value.Id);
                _floorType = value;
            }
        }

        internal bool IsStructural { get; set; }

        public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId) =>
            Make(new Floor(), document, profile, floorTypeId, levelId);

        /// <summary>The stand-in's floors are flat: the slope arrow and slope are taken and not applied.</summary>
        public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId, bool isStructural, Line slopeArrow, double slope)
        {
            var floor = Make(new Floor(), document, profile, floorTypeId, levelId);
            floor.IsStructural = isStructural;
            return floor;
        }

        internal override Parameter GetBuiltInParameter(BuiltInParameter parameterId) => parameterId switch
        {
            BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM =>
                LiveParameter(parameterId, "Height Offset From Level", StorageType.Double, () => HeightOffset, v => HeightOffset = (double)v),
            BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL =>
                LiveParameter(parameterId, "Structural", StorageType.Integer, () => IsStructural ? 1 : 0, v => IsStructural = (int)v != 0, SpecTypeId.Boolean.YesNo),
            _ => base.GetBuiltInParameter(parameterId),
        };
    }

    public class FloorType : HostObjAttributes
    {
    }

    public class Ceiling : CeilingAndFloor
    {
        internal override bool HangsBelow => false;

        public static Ceiling Create(Document document, IList<CurveLoop> profile, ElementId ceilingTypeId, ElementId levelId) =>
            Make(new Ceiling(), document, profile, ceilingTypeId, levelId);

        internal override Parameter GetBuiltInParameter(BuiltInParameter parameterId) =>
            parameterId == BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM
                ? LiveParameter(parameterId, "Height Offset From Level", StorageType.Double, () => HeightOffset, v => HeightOffset = (double)v)
                : base.GetBuiltInParameter(parameterId);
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

        /// <summary>The top level of a shaft opening (its bottom level is its LevelId).</summary>
        internal ElementId TopLevelId { get; set; } = ElementId.InvalidElementId;

        /// <summary>The plan area of its boundary curves.</summary>
        internal double BoundaryArea()
        {
            var points = BoundaryCurves.Cast<Curve>().SelectMany(c => c.Tessellate().SkipLast(1)).ToList();
            return points.Count < 3 ? 0 : Math.Abs(SolidBuilder.AreaVector(points).Z);
        }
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
