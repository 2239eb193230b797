// Stands in for the Revit API so that the add-in builds and runs without Revit.

using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>An element that hosts inserts and has a compound structure: walls, floors, roofs, ceilings.</summary>
    public class HostObject : Element
    {
        /// <summary>As in Revit, a host instance is named after its type.</summary>
        public override string Name
        {
            get => Document?.GetElement(GetTypeId()) is ElementType type ? type.Name : base.Name;
            set => base.Name = value;
        }

        /// <summary>The elements hosted by this one (family instances and openings whose Host it is), by id.</summary>
        public IList<ElementId> FindInserts(bool addRectOpenings, bool includeShadows, bool includeEmbeddedWalls, bool includeSharedEmbeddedInserts)
        {
            CheckValid();
            return (Document?.GetElements() ?? Enumerable.Empty<Element>())
                .Where(e => ReferenceEquals(e.HostElement, this) && (addRectOpenings || e is not Opening))
                .Select(e => e.Id).ToList();
        }

        internal override BoundingBoxXYZ GetBoundingBox(View view) =>
            SolidBuilder.BoxOf(SolidBuilder.VerticesOf(GetGeometry(new Options())));

        internal override GeometryObject GeometryObjectFromReference(Reference reference) =>
            reference != null && reference.ElementId == Id ? SolidBuilder.FaceOf(GetGeometry(new Options { ComputeReferences = true }), reference) : null;

        internal override ICollection<ElementId> MaterialIds(bool returnPaintMaterials) =>
            ((Document?.GetElement(GetTypeId()) as HostObjAttributes)?.GetCompoundStructure()?.GetLayers() ?? new List<CompoundStructureLayer>())
                .Select(l => l.MaterialId).Where(id => id != null && id != ElementId.InvalidElementId).Distinct().ToList();

        /// <summary>The phase new elements are created in: the project's last phase, as in a view of the default template.</summary>
        internal static ElementId NewConstruction(Document document) =>
            document.GetElements().OfType<Phase>().LastOrDefault()?.Id ?? ElementId.InvalidElementId;

        /// <summary>The references of the faces of this element's geometry with the given key.</summary>
        internal IList<Reference> FaceReferences(string key)
        {
            var geometry = GetGeometry(new Options { ComputeReferences = true });
            var solid = geometry?.OfType<Solid>().FirstOrDefault();
            return solid == null
                ? new List<Reference>()
                : solid.Faces.Items.Where(f => f.Key == key && f.Reference != null).Select(f => f.Reference).ToList();
        }
    }

    /// <summary>The type of a host object; it carries the compound structure.</summary>
    public class HostObjAttributes : ElementType
    {
        private CompoundStructure _structure;

        public CompoundStructure GetCompoundStructure() => _structure?.Copy();

        /// <summary>Takes a copy of the structure; Revit refuses an invalid one.</summary>
        public void SetCompoundStructure(CompoundStructure structure)
        {
            CheckValid();
            if (IsInStore) Document.RequireModifiable("set a compound structure");
            if (structure != null && !structure.IsValidStructure(out string why))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The compound structure is not valid: " + why);
            _structure = structure?.Copy();
        }
    }

    public static class HostObjectUtils
    {
        /// <summary>The exterior or interior side faces of a wall.</summary>
        public static IList<Reference> GetSideFaces(HostObject hostObject, ShellLayerType side) =>
            hostObject is Wall wall ? wall.FaceReferences(side == ShellLayerType.Exterior ? "w1" : "w0") : new List<Reference>();

        public static IList<Reference> GetTopFaces(HostObject hostObject) => hostObject?.FaceReferences("z1") ?? new List<Reference>();

        public static IList<Reference> GetBottomFaces(HostObject hostObject) => hostObject?.FaceReferences("z0") ?? new List<Reference>();
    }

    /// <summary>
    /// A wall: a location curve with a type, a base level and offset, and either an unconnected
    /// height or a top level and offset. Its body is the type's compound structure placed by the
    /// location line on the curve, between its base and top.
    /// </summary>
    public class Wall : HostObject
    {
        private WallType _wallType;

        public WallType WallType
        {
            get => Document?.GetElement(GetTypeId()) as WallType ?? _wallType;
            set
            {
                if (value == null)
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The wall type is null.");
                ChangeTypeId(value.Id);
                _wallType = value;
            }
        }

        public double Width => WallType?.Width ?? 0;

        public bool Flipped { get; private set; }

        /// <summary>The exterior side: left of the location line's direction, reversed when flipped.</summary>
        public XYZ Orientation
        {
            get
            {
                var curve = (Location as LocationCurve)?.Curve;
                return curve == null || !curve.IsBound ? XYZ.Zero : SideNormal(curve, (curve.GetEndParameter(0) + curve.GetEndParameter(1)) / 2);
            }
        }

        public WallCrossSection CrossSection { get; set; } = WallCrossSection.Vertical;
        public Structure.StructuralWallUsage StructuralUsage { get; set; }
        public bool IsStackedWallMember { get; internal set; }
        public ElementId StackedWallOwnerId { get; internal set; } = ElementId.InvalidElementId;
        public ElementId SketchId { get; internal set; } = ElementId.InvalidElementId;

        // ---- the wall's own state (kept in properties so that the file form keeps it) ----

        internal double UnconnectedHeight { get; set; }
        internal double BaseOffset { get; set; }
        internal double TopOffset { get; set; }
        /// <summary>The top constraint; invalid when the wall is unconnected.</summary>
        internal ElementId TopLevelId { get; set; } = ElementId.InvalidElementId;
        internal WallLocationLine LocationLine { get; set; } = WallLocationLine.WallCenterline;
        internal bool IsStructural { get; set; }
        internal bool RoomBounding { get; set; } = true;

        /// <summary>The elevation of the wall's base: its base level plus the base offset.</summary>
        internal double BaseElevation =>
            (Document?.GetElement(LevelId) as Level)?.Elevation ?? (Location as LocationCurve)?.Curve?.GetEndPoint(0).Z ?? 0;

        /// <summary>The height from base to top: from the top level and offset when constrained, else the unconnected height.</summary>
        internal double Height =>
            Document?.GetElement(TopLevelId) is Level top
                ? top.Elevation + TopOffset - (BaseElevation + BaseOffset)
                : UnconnectedHeight;

        public void Flip()
        {
            CheckValid();
            if (IsInStore) Document.RequireModifiable("flip a wall");
            Flipped = !Flipped;
        }

        public IList<ElementId> GetStackedWallMemberIds() => new List<ElementId>();

        /// <summary>A wall of the type on the curve, based on the level at the offset, with an unconnected height.</summary>
        public static Wall Create(Document document, Curve curve, ElementId wallTypeId, ElementId levelId, double height, double offset, bool flip, bool structural)
        {
            if (document == null || curve == null || !curve.IsBound)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The wall needs a document and a bound curve.");
            if (document.GetElement(wallTypeId) is not Autodesk.Revit.DB.WallType)
                throw new Autodesk.Revit.Exceptions.ArgumentException($"The element {wallTypeId} is not a wall type.");
            if (document.GetElement(levelId) is not Level)
                throw new Autodesk.Revit.Exceptions.ArgumentException($"The element {levelId} is not a level.");
            if (!(height > 0))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The height of the wall must be positive.");
            document.RequireModifiable("create a wall");
            var wall = document.AddElement(new Wall { Document = document });
            wall.Location = new LocationCurve(curve);
            wall.LevelId = levelId;
            wall.ChangeTypeId(wallTypeId);
            wall.UnconnectedHeight = height;
            wall.BaseOffset = offset;
            wall.Flipped = flip;
            wall.IsStructural = structural;
            wall.StructuralUsage = structural ? Structure.StructuralWallUsage.Bearing : Structure.StructuralWallUsage.NonBearing;
            wall.CreatedPhaseId = NewConstruction(document);
            return wall;
        }

        internal override Parameter GetBuiltInParameter(BuiltInParameter parameterId)
        {
            switch (parameterId)
            {
                case BuiltInParameter.WALL_USER_HEIGHT_PARAM:
                    return LiveParameter(parameterId, "Unconnected Height", StorageType.Double, () => Height,
                        IsTopConstrained ? null : v => UnconnectedHeight = PositiveLength(v));
                case BuiltInParameter.WALL_BASE_OFFSET:
                    return LiveParameter(parameterId, "Base Offset", StorageType.Double, () => BaseOffset, v => BaseOffset = (double)v);
                case BuiltInParameter.WALL_TOP_OFFSET:
                    return LiveParameter(parameterId, "Top Offset", StorageType.Double, () => TopOffset,
                        IsTopConstrained ? v => TopOffset = (double)v : null);
                case BuiltInParameter.WALL_BASE_CONSTRAINT:
                    return LiveParameter(parameterId, "Base Constraint", StorageType.ElementId, () => LevelId, v => LevelId = LevelOrThrow((ElementId)v));
                case BuiltInParameter.WALL_HEIGHT_TYPE:
                    return LiveParameter(parameterId, "Top Constraint", StorageType.ElementId, () => TopLevelId, v => SetTopConstraint((ElementId)v));
                case BuiltInParameter.WALL_KEY_REF_PARAM:
                    return LiveParameter(parameterId, "Location Line", StorageType.Integer, () => (int)LocationLine, v => SetLocationLine((int)v));
                case BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT:
                    return LiveParameter(parameterId, "Structural", StorageType.Integer, () => IsStructural ? 1 : 0,
                        v => IsStructural = (int)v != 0, SpecTypeId.Boolean.YesNo);
                case BuiltInParameter.WALL_ATTR_ROOM_BOUNDING:
                    return LiveParameter(parameterId, "Room Bounding", StorageType.Integer, () => RoomBounding ? 1 : 0,
                        v => RoomBounding = (int)v != 0, SpecTypeId.Boolean.YesNo);
                case BuiltInParameter.WALL_TOP_IS_ATTACHED:
                    return LiveParameter(parameterId, "Top is Attached", StorageType.Integer, () => 0, null, SpecTypeId.Boolean.YesNo);
                case BuiltInParameter.WALL_BOTTOM_IS_ATTACHED:
                    return LiveParameter(parameterId, "Base is Attached", StorageType.Integer, () => 0, null, SpecTypeId.Boolean.YesNo);
                case BuiltInParameter.CURVE_ELEM_LENGTH:
                    return LiveParameter(parameterId, "Length", StorageType.Double, () => (Location as LocationCurve)?.Curve?.Length ?? 0, null);
                case BuiltInParameter.HOST_AREA_COMPUTED:
                    return LiveParameter(parameterId, "Area", StorageType.Double, () => Area, null, SpecTypeId.Area);
                default:
                    return base.GetBuiltInParameter(parameterId);
            }
        }

        /// <summary>The area of one side: length by height, less its rectangular openings.</summary>
        private double Area
        {
            get
            {
                var curve = (Location as LocationCurve)?.Curve;
                if (curve == null) return 0;
                XYZ along = curve is Line line ? line.Direction : (curve.GetEndPoint(1) - curve.GetEndPoint(0)).Normalize();
                double cut = FindInserts(true, false, false, false).Select(id => Document.GetElement(id)).OfType<Opening>()
                    .Where(o => o.IsRectBoundary && o.BoundaryRect.Count == 2)
                    .Sum(o => Math.Abs((o.BoundaryRect[1] - o.BoundaryRect[0]).DotProduct(along)) * Math.Abs(o.BoundaryRect[1].Z - o.BoundaryRect[0].Z));
                return Math.Max(0, curve.Length * Math.Max(0, Height) - cut);
            }
        }

        private bool IsTopConstrained => Document?.GetElement(TopLevelId) is Level;

        private static double PositiveLength(object value)
        {
            double length = (double)value;
            if (!(length > 0))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The height of a wall must be positive.");
            return length;
        }

        private ElementId LevelOrThrow(ElementId id)
        {
            if (Document?.GetElement(id) is not Level)
                throw new Autodesk.Revit.Exceptions.ArgumentException($"The element {id} is not a level.");
            return id;
        }

        /// <summary>A level ties the top to it; the invalid id leaves the wall unconnected at its present height.</summary>
        private void SetTopConstraint(ElementId id)
        {
            if (id == null || id == ElementId.InvalidElementId)
            {
                UnconnectedHeight = Height;
                TopLevelId = ElementId.InvalidElementId;
                return;
            }
            TopLevelId = LevelOrThrow(id);
        }

        /// <summary>A new location line keeps the body where it is and moves the location curve onto that line.</summary>
        private void SetLocationLine(int code)
        {
            if (!Enum.IsDefined(typeof(WallLocationLine), code))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"{code} is not a location line.");
            var structure = WallType?.GetCompoundStructure();
            if (structure != null && Location is LocationCurve location && location.Curve != null)
            {
                double shift = structure.GetOffsetForLocationLine((WallLocationLine)code) - structure.GetOffsetForLocationLine(LocationLine);
                if (Math.Abs(shift) > 1e-12) location.Curve = OffsetCurve(location.Curve, shift);
            }
            LocationLine = (WallLocationLine)code;
        }

        /// <summary>The curve moved sideways toward the exterior by <paramref name="distance"/>.</summary>
        private Curve OffsetCurve(Curve curve, double distance)
        {
            if (curve is Line)
                return curve.Transformed(Transform.CreateTranslation(SideNormal(curve, curve.GetEndParameter(0)) * distance));
            double s = curve.GetEndParameter(0), e = curve.GetEndParameter(1), m = (s + e) / 2;
            XYZ At(double p) => curve.Evaluate(p, false) + SideNormal(curve, p) * distance;
            return Arc.Create(At(s), At(e), At(m));
        }

        /// <summary>The plan normal toward the exterior at a curve parameter.</summary>
        private XYZ SideNormal(Curve curve, double parameter)
        {
            var tangent = curve.TangentAt(parameter);
            return XYZ.BasisZ.CrossProduct(new XYZ(tangent.X, tangent.Y, 0)).Normalize() * (Flipped ? -1 : 1);
        }

        /// <summary>The distance of the exterior face from the location line, toward the exterior.</summary>
        internal double ExteriorFaceOffset(CompoundStructure structure) =>
            structure.GetWidth() / 2 - structure.GetOffsetForLocationLine(LocationLine);

        /// <summary>
        /// A slab of the body: between <paramref name="wFrom"/> and <paramref name="wTo"/> from the
        /// location line toward the exterior, between distances <paramref name="uFrom"/> and
        /// <paramref name="uTo"/> along the curve, and between heights <paramref name="zFrom"/> and
        /// <paramref name="zTo"/> above the wall's base. Null when it has no extent.
        /// </summary>
        internal Solid Slab(double wFrom, double wTo, double uFrom, double uTo, double zFrom, double zTo, Element owner)
        {
            var curve = (Location as LocationCurve)?.Curve;
            if (curve == null || !curve.IsBound || wTo - wFrom <= 1e-9 || uTo - uFrom <= 1e-9 || zTo - zFrom <= 1e-9) return null;
            double length = curve.Length;
            double s = curve.GetEndParameter(0), e = curve.GetEndParameter(1);
            double pFrom = s + (e - s) * uFrom / length, pTo = s + (e - s) * uTo / length;
            int segments = curve is Line ? 1 : Math.Max(1, (int)Math.Ceiling(Math.Abs(pTo - pFrom) / (Math.PI / 24)));
            double z0 = BaseElevation + BaseOffset + zFrom;
            var outer = new List<XYZ>();
            var inner = new List<XYZ>();
            for (int i = 0; i <= segments; i++)
            {
                double p = pFrom + (pTo - pFrom) * i / segments;
                XYZ at = curve.Evaluate(p, false), n = SideNormal(curve, p);
                outer.Add(new XYZ(at.X + n.X * wTo, at.Y + n.Y * wTo, z0));
                inner.Add(new XYZ(at.X + n.X * wFrom, at.Y + n.Y * wFrom, z0));
            }
            inner.Reverse();
            var footprint = outer.Concat(inner).ToList();
            var keys = Enumerable.Repeat("w1", segments).Append("u1").Concat(Enumerable.Repeat("w0", segments)).Append("u0").ToList();
            return SolidBuilder.Prism(new List<IList<XYZ>> { footprint }, XYZ.BasisZ, zTo - zFrom, new List<IList<string>> { keys }, owner);
        }

        /// <summary>The body's box; a wall without thickness (a curtain wall) spans its curve from base to top.</summary>
        internal override BoundingBoxXYZ GetBoundingBox(View view)
        {
            var box = base.GetBoundingBox(view);
            var curve = (Location as LocationCurve)?.Curve;
            if (box != null || curve == null || !curve.IsBound) return box;
            double bottom = BaseElevation + BaseOffset;
            return SolidBuilder.BoxOf(curve.Tessellate().SelectMany(p => new[] { new XYZ(p.X, p.Y, bottom), new XYZ(p.X, p.Y, bottom + Height) }));
        }

        /// <summary>The body: the whole compound structure along the whole curve, from base to top.</summary>
        internal override GeometryElement GetGeometry(Options options)
        {
            var structure = WallType?.GetCompoundStructure();
            var curve = (Location as LocationCurve)?.Curve;
            if (structure == null || curve == null) return new GeometryElement(Array.Empty<GeometryObject>());
            double exterior = ExteriorFaceOffset(structure);
            var body = Slab(exterior - structure.GetWidth(), exterior, 0, curve.Length, 0, Height, this);
            return new GeometryElement(body == null ? Array.Empty<GeometryObject>() : new GeometryObject[] { body });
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
        /// <summary>Joins are never disallowed in the stand-in (nothing it is given can disallow one).</summary>
        public static bool IsWallJoinAllowedAtEnd(Wall wall, int end) => true;

        public static void AllowWallJoinAtEnd(Wall wall, int end)
        {
            if (wall.IsInStore) wall.Document.RequireModifiable("allow a wall join");
        }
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
