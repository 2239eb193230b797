// Stands in for the Revit API so that the add-in builds and runs without Revit.

using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB
{
    /// <summary>Element that is an instance of a type (families, imports, links).</summary>
    public class Instance : Element
    {
        internal Instance() { }
    }

    /// <summary>A loadable or in-place family: its category, placement and parameter list; its symbols are the types that name it.</summary>
    public class Family : Element
    {
        internal Family() { }

        internal ElementId FamilyCategoryId { get; set; } = ElementId.InvalidElementId;
        /// <summary>The family's parameters as the family file lists them (see <see cref="FamilyParameterData"/>).</summary>
        internal string ParameterList { get; set; } = string.Empty;
        internal int AdaptivePointCount { get; set; }

        public FamilyPlacementType FamilyPlacementType { get; internal set; } = FamilyPlacementType.OneLevelBased;
        public bool IsInPlace { get; internal set; }
        public StructuralMaterialType StructuralMaterialType { get; internal set; }

        public Category FamilyCategory
        {
            get => FamilyCategoryId == ElementId.InvalidElementId || Document == null ? null : Category.GetCategory(Document, FamilyCategoryId);
            set => FamilyCategoryId = value?.Id ?? ElementId.InvalidElementId;
        }

        public ISet<ElementId> GetFamilySymbolIds() =>
            new HashSet<ElementId>(Document == null ? Enumerable.Empty<ElementId>()
                : Document.GetElements().OfType<FamilySymbol>().Where(s => s.FamilyId == Id).Select(s => s.Id));

        internal IEnumerable<FamilyParameterData> ParameterData => FamilyParameterData.Split(ParameterList);

        /// <summary>The placement a family of the category takes when its file names none.</summary>
        internal static FamilyPlacementType PlacementFor(BuiltInCategory category) => category switch
        {
            BuiltInCategory.OST_Doors or BuiltInCategory.OST_Windows => FamilyPlacementType.OneLevelBasedHosted,
            BuiltInCategory.OST_StructuralColumns or BuiltInCategory.OST_Columns => FamilyPlacementType.TwoLevelsBased,
            BuiltInCategory.OST_StructuralFraming => FamilyPlacementType.CurveDrivenStructural,
            _ => FamilyPlacementType.OneLevelBased,
        };
    }

    /// <summary>A type of a family: its type parameters (by name, or shared by GUID) and values.</summary>
    public class FamilySymbol : ElementType
    {
        internal FamilySymbol() { }

        internal ElementId FamilyId { get; set; } = ElementId.InvalidElementId;

        public Family Family
        {
            get => Document?.GetElement(FamilyId) as Family;
            internal set => FamilyId = value?.Id ?? ElementId.InvalidElementId;
        }

        public bool IsActive { get; internal set; }

        public void Activate()
        {
            CheckValid();
            if (IsActive) return;
            if (IsInStore) Document.RequireModifiable("activate a family symbol");
            IsActive = true;
        }

        internal override IEnumerable<Parameter> OwnParameters() =>
            Family?.ParameterData.Where(p => !p.IsInstance && p.Guid != null).Select(p => p.On(this)) ?? Enumerable.Empty<Parameter>();

        /// <summary>The type's parameter known by the name, if it has one.</summary>
        private Parameter Named(string name)
        {
            foreach (var pair in NamedParameters)
                if (pair.Key == name) return AddNamedParameter(name, pair.Value.Key, null, pair.Value.Value);
            return null;
        }

        internal override Parameter GetBuiltInParameter(BuiltInParameter parameterId)
        {
            switch (parameterId)
            {
                case BuiltInParameter.DOOR_WIDTH:
                    return Named("Width");
                case BuiltInParameter.DOOR_HEIGHT:
                    return Named("Height");
                case BuiltInParameter.WINDOW_TYPE_ID:
                    return base.GetBuiltInParameter(BuiltInParameter.ALL_MODEL_TYPE_MARK);
                case BuiltInParameter.STRUCTURAL_MATERIAL_PARAM:
                    return StoredParameter(parameterId, "Structural Material", StorageType.ElementId);
                default:
                    return base.GetBuiltInParameter(parameterId);
            }
        }
    }

    /// <summary>A placed instance of a family type: point, curve, host or face placement, its levels and offsets as
    /// live parameters, and a box of its type's width, depth and height as geometry.</summary>
    public class FamilyInstance : Instance
    {
        private Element _host;
        private XYZ _facing;
        private XYZ _hand;

        internal FamilyInstance() { }

        /// <summary>Join flags at end 0 and end 1, for <see cref="Structure.StructuralFramingUtils"/>.</summary>
        internal bool[] JoinDisallowedAtEnd { get; } = new bool[2];
        internal ElementId HostId { get; set; } = ElementId.InvalidElementId;
        internal ElementId TopLevelId { get; set; } = ElementId.InvalidElementId;
        internal double TopOffset { get; set; }
        internal StructuralType StructuralType { get; set; }
        internal List<ElementId> PlacementPointIds { get; } = new List<ElementId>();

        /// <summary>The facing and hand the instance was placed with, if any (so that the document file form keeps them).</summary>
        internal XYZ PlacedFacing { get => _facing; set => _facing = value; }
        internal XYZ PlacedHand { get => _hand; set => _hand = value; }

        public FamilySymbol Symbol
        {
            get => Document?.GetElement(GetTypeIdUnchecked()) as FamilySymbol;
            set
            {
                // A null symbol is ignored silently here and the type stays as it was, unlike
                // Revit, which throws ArgumentNullException for a null argument.
                if (value != null) ChangeTypeId(value.Id);
            }
        }

        public Element Host
        {
            get => _host ?? (HostId == ElementId.InvalidElementId ? null : Document?.GetElement(HostId));
            internal set
            {
                _host = value;
                HostId = value?.Id ?? ElementId.InvalidElementId;
            }
        }

        public MEPModel MEPModel { get; internal set; }
        public bool FacingFlipped { get; internal set; }
        public bool HandFlipped { get; internal set; }
        public bool Mirrored { get; internal set; }

        /// <summary>The instance's facing: its rotation's Y axis (or as placed on a face), reversed when flipped.</summary>
        public XYZ FacingOrientation
        {
            get
            {
                var facing = _facing ?? new XYZ(-Math.Sin(Rotation), Math.Cos(Rotation), 0);
                return FacingFlipped ? -facing : facing;
            }
            internal set => _facing = value;
        }

        /// <summary>The instance's hand: its rotation's X axis (or the reference direction it was placed with), reversed when flipped.</summary>
        public XYZ HandOrientation
        {
            get
            {
                var hand = _hand ?? new XYZ(Math.Cos(Rotation), Math.Sin(Rotation), 0);
                return HandFlipped ? -hand : hand;
            }
            internal set => _hand = value;
        }

        public bool flipFacing()
        {
            if (IsInStore) Document.RequireModifiable("flip an instance");
            FacingFlipped = !FacingFlipped;
            return true;
        }

        public bool flipHand()
        {
            if (IsInStore) Document.RequireModifiable("flip an instance");
            HandFlipped = !HandFlipped;
            return true;
        }

        // ---- the stand-in's own ----

        private double Rotation => Location is LocationPoint point ? point.Rotation : 0;

        private BuiltInCategory CategoryKind => Category?.BuiltInCategory ?? BuiltInCategory.INVALID;
        private bool IsColumn => CategoryKind is BuiltInCategory.OST_StructuralColumns or BuiltInCategory.OST_Columns;
        private bool IsFraming => CategoryKind is BuiltInCategory.OST_StructuralFraming || Location is LocationCurve;
        private bool IsHosted => CategoryKind is BuiltInCategory.OST_Doors or BuiltInCategory.OST_Windows;
        private bool IsFoundation => CategoryKind is BuiltInCategory.OST_StructuralFoundation;

        private double LevelElevation(ElementId levelId) => (Document?.GetElement(levelId) as Level)?.Elevation ?? 0;

        /// <summary>The placement point's (or curve start's) height.</summary>
        private double PlacementZ => Location switch
        {
            LocationPoint { Point: XYZ p } => p.Z,
            LocationCurve { Curve: Curve c } => c.GetEndPoint(0).Z,
            _ => LevelElevation(LevelId),
        };

        /// <summary>Height of the placement above the instance's level.</summary>
        internal double Offset
        {
            get => PlacementZ - LevelElevation(LevelId);
            set => MoveToZ(LevelElevation(LevelId) + value);
        }

        private void MoveToZ(double z)
        {
            switch (Location)
            {
                case LocationPoint { Point: XYZ p } point:
                    point.Point = new XYZ(p.X, p.Y, z);
                    break;
                case LocationCurve { Curve: Curve c } curve:
                    double dz = z - c.GetEndPoint(0).Z;
                    var a = c.GetEndPoint(0);
                    var b = c.GetEndPoint(1);
                    curve.Curve = Line.CreateBound(new XYZ(a.X, a.Y, a.Z + dz), new XYZ(b.X, b.Y, b.Z + dz));
                    break;
            }
        }

        /// <summary>Moves the instance to another level, keeping its offset above the level.</summary>
        private void SetLevel(ElementId levelId)
        {
            double offset = Offset;
            LevelId = levelId ?? ElementId.InvalidElementId;
            MoveToZ(LevelElevation(LevelId) + offset);
        }

        /// <summary>Called by the creation factories once the instance is placed: its instance parameters, its type's
        /// structural use, and for a column the level it runs up to.</summary>
        internal void OnPlaced(StructuralType structuralType)
        {
            StructuralType = structuralType;
            var symbol = Symbol;
            foreach (var parameter in symbol?.Family?.ParameterData.Where(p => p.IsInstance) ?? Enumerable.Empty<FamilyParameterData>())
            {
                var value = symbol.GetStoredValue("default:" + parameter.Name);
                if (parameter.Guid == null) AddNamedParameter(parameter.Name, parameter.StorageType, value);
                else if (value != null) SetStoredValue(parameter.Key, value);
            }
            if (IsColumn && TopLevelId == ElementId.InvalidElementId && Location is LocationPoint)
            {
                double baseElevation = LevelElevation(LevelId);
                var above = Document.GetElements().OfType<Level>().Where(l => l.Elevation > baseElevation + 1e-9).OrderBy(l => l.Elevation).FirstOrDefault();
                TopLevelId = above?.Id ?? LevelId;
                TopOffset = above == null ? Dimension(10.0, "Height", "Length") : 0;
            }
            // Hosted by the wall itself (not placed on its face): on the location line, facing the exterior.
            bool inWall = Symbol?.Family?.FamilyPlacementType != FamilyPlacementType.WorkPlaneBased;
            if (inWall && Host is Wall { Location: LocationCurve { Curve: Curve wallLine } } && Location is LocationPoint { Point: XYZ onWall } placed
                && wallLine.Project(onWall)?.XYZPoint is XYZ snapped)
                placed.Point = new XYZ(snapped.X, snapped.Y, onWall.Z);
            if (inWall && Host is Wall wall && wall.Orientation is XYZ facing && !facing.IsZeroLength())
            {
                _facing = facing;
                _hand = facing.CrossProduct(XYZ.BasisZ);
            }
            if (IsHosted && string.IsNullOrEmpty(get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString()))
            {
                int next = Document.GetElements().OfType<FamilyInstance>().Where(i => i != this && i.CategoryKind == CategoryKind)
                    .Select(i => int.TryParse(i.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString(), out var n) ? n : 0)
                    .DefaultIfEmpty(0).Max() + 1;
                SetStoredValue("bip:" + (int)BuiltInParameter.ALL_MODEL_MARK, next.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            if (IsHosted && Host is Wall && Location is LocationPoint { Point: XYZ point } && LevelId != ElementId.InvalidElementId
                && Math.Abs(point.Z - LevelElevation(LevelId)) < 1e-9 && CategoryKind == BuiltInCategory.OST_Windows)
                Offset = Dimension(3.0, "Default Sill Height", "Sill Height");
        }

        /// <summary>A length the instance or its type gives under one of the names, else the fallback.</summary>
        internal double Dimension(double fallback, params string[] names)
        {
            var symbol = Document == null ? null : Symbol;
            foreach (var name in names)
            {
                foreach (var owner in new Element[] { this, symbol })
                {
                    var parameter = owner?.LookupParameter(name);
                    if (parameter != null && parameter.StorageType == StorageType.Double && parameter.HasValue && parameter.AsDouble() > 1e-9)
                        return parameter.AsDouble();
                }
            }
            return fallback;
        }

        private double Width => Dimension(IsHosted ? 3.0 : 1.0, "Width", "b", "W", "Diameter", "Pile Diameter", "Rough Width");

        private double Depth
        {
            get
            {
                if (IsHosted && Host is HostObject host && host.get_BoundingBox(null) is BoundingBoxXYZ hostBox)
                    return Math.Max(0.1, Math.Min(hostBox.Max.X - hostBox.Min.X, hostBox.Max.Y - hostBox.Min.Y));
                return Dimension(IsFraming ? 1.0 : Width, IsFraming ? new[] { "d", "h", "Depth", "Height" } : new[] { "Depth", "Diameter", "Pile Diameter", "Length", "h", "d", "l", "D" });
            }
        }

        private double Height => IsColumn && Location is LocationPoint
            ? Math.Max(0.1, LevelElevation(TopLevelId) + TopOffset - PlacementZ)
            : Dimension(IsHosted ? 7.0 : 1.0, "Height", "Foundation Thickness", "Thickness", "H", "Pile Length", "Length", "Rough Height");

        /// <summary>The box the instance occupies: bottom and top heights, centre, half sizes along its hand and facing.</summary>
        private (XYZ center, double halfX, double halfY, XYZ dirX, double z0, double z1)? Box()
        {
            switch (Location)
            {
                case LocationCurve { Curve: Curve c }:
                {
                    var a = c.GetEndPoint(0);
                    var b = c.GetEndPoint(1);
                    var flat = new XYZ(b.X - a.X, b.Y - a.Y, 0);
                    var dir = flat.GetLength() < 1e-9 ? XYZ.BasisX : flat.Normalize();
                    double top = Math.Max(a.Z, b.Z);
                    return (new XYZ((a.X + b.X) / 2, (a.Y + b.Y) / 2, 0), flat.GetLength() / 2, Width / 2, dir, Math.Min(a.Z, b.Z) - Depth, top);
                }
                case LocationPoint { Point: XYZ p }:
                {
                    double height = Height;
                    double z0 = IsFoundation ? p.Z - height : p.Z;
                    return (p, Width / 2, Depth / 2, HandOrientation, z0, z0 + height);
                }
                default:
                    return null;
            }
        }

        /// <summary>
        /// The bounds come from the parameter-sized box of Box(), not from modelled shapes, unlike
        /// Revit, where an instance's bounding box encloses its family's actual geometry.
        /// </summary>
        internal override BoundingBoxXYZ GetBoundingBox(View view) =>
            Box() is { } box ? BoxGeometry.Bounds(box.center, box.halfX, box.halfY, box.dirX, box.z0, box.z1) : null;

        /// <summary>
        /// The solid is the parameter-sized box wrapped once in an identity-transform
        /// GeometryInstance, unlike Revit, where an instance's geometry is its family symbol's
        /// modelled geometry placed by the instance's transform.
        /// </summary>
        internal override GeometryElement GetGeometry(Options options)
        {
            if (Box() is not { } box) return null;
            var solid = BoxGeometry.Solid(box.center, box.halfX, box.halfY, box.dirX, box.z0, box.z1);
            var symbolGeometry = new GeometryElement(new GeometryObject[] { solid });
            return new GeometryElement(new GeometryObject[] { new GeometryInstance(symbolGeometry, Transform.Identity) });
        }

        /// <summary>
        /// Only the structural material (the instance's own, else its type's) is reported, unlike
        /// Revit, where GetMaterialIds gives the materials the element's geometry uses.
        /// </summary>
        internal override ICollection<ElementId> MaterialIds(bool returnPaintMaterials)
        {
            var material = get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM)?.AsElementId() ?? ElementId.InvalidElementId;
            if (material == ElementId.InvalidElementId)
                material = Symbol?.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM)?.AsElementId() ?? ElementId.InvalidElementId;
            return material == ElementId.InvalidElementId ? new List<ElementId>() : new List<ElementId> { material };
        }

        internal override IEnumerable<Parameter> OwnParameters() =>
            Symbol?.Family?.ParameterData.Where(p => p.IsInstance && p.Guid != null).Select(p => p.On(this)) ?? Enumerable.Empty<Parameter>();

        internal override Parameter GetBuiltInParameter(BuiltInParameter parameterId)
        {
            switch (parameterId)
            {
                case BuiltInParameter.HOST_ID_PARAM:
                    return LiveParameter(parameterId, "Host Id", StorageType.ElementId, () => HostId, null);
                case BuiltInParameter.STRUCTURAL_ELEVATION_AT_TOP:
                    return LiveParameter(parameterId, "Elevation at Top", StorageType.Double, () => GetBoundingBox(null)?.Max.Z ?? PlacementZ, null);
                case BuiltInParameter.STRUCTURAL_ELEVATION_AT_BOTTOM:
                    return LiveParameter(parameterId, "Elevation at Bottom", StorageType.Double, () => GetBoundingBox(null)?.Min.Z ?? PlacementZ, null);
                case BuiltInParameter.STRUCTURAL_MATERIAL_PARAM:
                    return StoredParameter(parameterId, "Structural Material", StorageType.ElementId);
                case BuiltInParameter.CLEAR_COVER_TOP:
                    return StoredParameter(parameterId, "Rebar Cover - Top Face", StorageType.ElementId);
                case BuiltInParameter.CLEAR_COVER_BOTTOM:
                    return StoredParameter(parameterId, "Rebar Cover - Bottom Face", StorageType.ElementId);
                case BuiltInParameter.CLEAR_COVER_OTHER:
                    return StoredParameter(parameterId, "Rebar Cover - Other Faces", StorageType.ElementId);
                // The justification values are only stored and Box() never reads them, so changing
                // them does not move the member's geometry, unlike Revit, where y and z
                // justification shift the member relative to its location line.
                case BuiltInParameter.Y_JUSTIFICATION:
                    return IsFraming ? StoredParameter(parameterId, "y Justification", StorageType.Integer) : null;
                case BuiltInParameter.Z_JUSTIFICATION:
                    return IsFraming ? StoredParameter(parameterId, "z Justification", StorageType.Integer) : null;
                case BuiltInParameter.YZ_JUSTIFICATION:
                    return IsFraming ? StoredParameter(parameterId, "yz Justification", StorageType.Integer) : null;
                case BuiltInParameter.SLANTED_COLUMN_TYPE_PARAM:
                    return IsColumn ? StoredParameter(parameterId, "Column Style", StorageType.Integer) : null;
                // The cross-section rotation is only stored and Box() ignores it, so the box keeps
                // its orientation, unlike Revit, where this angle turns the framing member's
                // profile about its axis.
                case BuiltInParameter.STRUCTURAL_BEND_DIR_ANGLE:
                    return IsFraming ? StoredParameter(parameterId, "Cross-Section Rotation", StorageType.Double, SpecTypeId.Angle) : null;
            }
            if (IsColumn)
            {
                switch (parameterId)
                {
                    case BuiltInParameter.FAMILY_BASE_LEVEL_PARAM:
                    case BuiltInParameter.SCHEDULE_BASE_LEVEL_PARAM:
                        return LiveParameter(parameterId, "Base Level", StorageType.ElementId, () => LevelId, v => SetLevel((ElementId)v));
                    case BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM:
                    case BuiltInParameter.SCHEDULE_BASE_LEVEL_OFFSET_PARAM:
                        return LiveParameter(parameterId, "Base Offset", StorageType.Double, () => Offset, v => Offset = (double)v);
                    case BuiltInParameter.FAMILY_TOP_LEVEL_PARAM:
                    case BuiltInParameter.SCHEDULE_TOP_LEVEL_PARAM:
                        return LiveParameter(parameterId, "Top Level", StorageType.ElementId, () => TopLevelId, v => TopLevelId = (ElementId)v);
                    case BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM:
                    case BuiltInParameter.SCHEDULE_TOP_LEVEL_OFFSET_PARAM:
                        return LiveParameter(parameterId, "Top Offset", StorageType.Double, () => TopOffset, v => TopOffset = (double)v);
                }
            }
            else if (IsFraming)
            {
                switch (parameterId)
                {
                    case BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM:
                        return LiveParameter(parameterId, "Reference Level", StorageType.ElementId, () => LevelId, v => SetLevel((ElementId)v));
                    case BuiltInParameter.STRUCTURAL_BEAM_END0_ELEVATION:
                        return LiveParameter(parameterId, "Start Level Offset", StorageType.Double, () => Offset, v => Offset = (double)v);
                    // This parameter has no setter here, so it is read-only, unlike Revit, where
                    // End Level Offset can be set to raise or lower the beam's end.
                    case BuiltInParameter.STRUCTURAL_BEAM_END1_ELEVATION:
                        return LiveParameter(parameterId, "End Level Offset", StorageType.Double,
                            () => (Location as LocationCurve)?.Curve?.GetEndPoint(1).Z - LevelElevation(LevelId) ?? 0, null);
                }
            }
            else
            {
                switch (parameterId)
                {
                    case BuiltInParameter.FAMILY_LEVEL_PARAM:
                    case BuiltInParameter.SCHEDULE_LEVEL_PARAM:
                        return LiveParameter(parameterId, "Level", StorageType.ElementId, () => LevelId, v => SetLevel((ElementId)v));
                    case BuiltInParameter.INSTANCE_ELEVATION_PARAM:
                        return LiveParameter(parameterId, "Elevation from Level", StorageType.Double, () => Offset, v => Offset = (double)v);
                    case BuiltInParameter.INSTANCE_FREE_HOST_OFFSET_PARAM when !IsHosted:
                        return LiveParameter(parameterId, "Offset from Host", StorageType.Double, () => Offset, v => Offset = (double)v);
                    case BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM when IsHosted:
                        return LiveParameter(parameterId, "Sill Height", StorageType.Double, () => Offset, v => Offset = (double)v);
                    case BuiltInParameter.INSTANCE_HEAD_HEIGHT_PARAM when IsHosted:
                        return LiveParameter(parameterId, "Head Height", StorageType.Double, () => Offset + Height, v => Offset = (double)v - Height);
                }
            }
            return base.GetBuiltInParameter(parameterId);
        }
    }

    /// <summary>Boxes that the stand-in gives as element geometry: a rectangle turned to a direction, extruded between two heights.</summary>
    internal static class BoxGeometry
    {
        internal static XYZ[] Corners(XYZ center, double halfX, double halfY, XYZ dirX, double z)
        {
            var x = new XYZ(dirX.X, dirX.Y, 0);
            x = x.GetLength() < 1e-9 ? XYZ.BasisX : x.Normalize();
            var y = new XYZ(-x.Y, x.X, 0);
            var c = new XYZ(center.X, center.Y, z);
            return new[]
            {
                c - x * halfX - y * halfY,
                c + x * halfX - y * halfY,
                c + x * halfX + y * halfY,
                c - x * halfX + y * halfY,
            };
        }

        internal static BoundingBoxXYZ Bounds(XYZ center, double halfX, double halfY, XYZ dirX, double z0, double z1)
        {
            var corners = Corners(center, halfX, halfY, dirX, z0);
            return new BoundingBoxXYZ
            {
                Min = new XYZ(corners.Min(p => p.X), corners.Min(p => p.Y), Math.Min(z0, z1)),
                Max = new XYZ(corners.Max(p => p.X), corners.Max(p => p.Y), Math.Max(z0, z1)),
            };
        }

        internal static Solid Solid(XYZ center, double halfX, double halfY, XYZ dirX, double z0, double z1)
        {
            var corners = Corners(center, Math.Max(halfX, 0.01), Math.Max(halfY, 0.01), dirX, Math.Min(z0, z1));
            var loop = CurveLoop.Create(Enumerable.Range(0, 4).Select(i => (Curve)Line.CreateBound(corners[i], corners[(i + 1) % 4])).ToList());
            return GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, XYZ.BasisZ, Math.Max(Math.Abs(z1 - z0), 0.01));
        }

        /// <summary>An axis-aligned box between two corners.</summary>
        internal static Solid Solid(XYZ min, XYZ max) =>
            Solid((min + max) / 2, (max.X - min.X) / 2, (max.Y - min.Y) / 2, XYZ.BasisX, min.Z, max.Z);
    }

    /// <summary>The placement a family requires.</summary>
    public enum FamilyPlacementType
    {
        OneLevelBased = 0,
        OneLevelBasedHosted = 1,
        TwoLevelsBased = 2,
        WorkPlaneBased = 4,
        CurveBased = 5,
        CurveDrivenStructural = 7,
        Adaptive = 8,
    }

    /// <summary>Queries on adaptive component families.</summary>
    public static class AdaptiveComponentFamilyUtils
    {
        public static bool IsAdaptiveComponentFamily(Family family) => family?.FamilyPlacementType == FamilyPlacementType.Adaptive;

        public static int GetNumberOfPlacementPoints(Family family) => IsAdaptiveComponentFamily(family) ? family.AdaptivePointCount : 0;
    }

    /// <summary>Creation and queries of adaptive component instances.</summary>
    public static class AdaptiveComponentInstanceUtils
    {
        /// <summary>An instance of the adaptive family with one placement point (a reference point at the origin) per family point.</summary>
        public static FamilyInstance CreateAdaptiveComponentInstance(Document document, FamilySymbol familySymbol)
        {
            if (familySymbol == null || !AdaptiveComponentFamilyUtils.IsAdaptiveComponentFamily(familySymbol.Family))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The family symbol is not of an adaptive component family.");
            var instance = new FamilyInstance { Document = document, Symbol = familySymbol, Location = new LocationPoint(XYZ.Zero, 0) };
            for (int i = 0; i < familySymbol.Family.AdaptivePointCount; i++)
            {
                var point = new ReferencePoint { Document = document, Position = XYZ.Zero };
                instance.PlacementPointIds.Add(point.Id);
                document.AddDependant(instance.Id, point.Id);
            }
            instance.OnPlaced(StructuralType.NonStructural);
            return instance;
        }

        public static IList<ElementId> GetInstancePlacementPointElementRefIds(FamilyInstance famInst) => new List<ElementId>(famInst.PlacementPointIds);
    }

    /// <summary>An element that holds geometry given to it directly.</summary>
    public class DirectShape : Element
    {
        internal DirectShape() { }

        internal ElementId CategoryId { get; set; } = ElementId.InvalidElementId;
        internal IList<GeometryObject> Shape { get; private set; } = new List<GeometryObject>();

        public string ApplicationId { get; set; } = string.Empty;
        public string ApplicationDataId { get; set; } = string.Empty;

        /// <summary>
        /// A null or invalid category is accepted here and leaves the shape with no category,
        /// unlike Revit, which throws ArgumentException for a category that DirectShape cannot
        /// take.
        /// </summary>
        public static DirectShape CreateElement(Document document, ElementId categoryId)
        {
            var shape = new DirectShape { Document = document, CategoryId = categoryId ?? ElementId.InvalidElementId };
            if (categoryId != null && categoryId != ElementId.InvalidElementId)
                shape.Category = Category.GetCategory(document, categoryId);
            return shape;
        }

        /// <summary>
        /// Any list of geometry is accepted and null becomes an empty shape, unlike Revit, which
        /// throws ArgumentNullException for null and ArgumentException for a shape it cannot store.
        /// </summary>
        public void SetShape(IList<GeometryObject> shape)
        {
            CheckValid();
            if (IsInStore) Document.RequireModifiable("set a direct shape's geometry");
            Shape = new List<GeometryObject>(shape ?? new List<GeometryObject>());
        }

        internal override GeometryElement GetGeometry(Options options)
        {
            // Revit references the faces of a direct shape's geometry as the shape's own.
            if (Shape.OfType<Solid>().FirstOrDefault() is { } solid && Id.Value > 0)
                for (int i = 0; i < solid.Faces.Items.Count; i++)
                    if (solid.Faces.Items[i].Reference == null) { solid.Faces.Items[i].Owner = this; solid.Faces.Items[i].Reference = new Reference(this, i); }
            return new GeometryElement(Shape);
        }

        internal override GeometryObject GeometryObjectFromReference(Reference reference) =>
            reference != null && reference.ElementId == Id ? SolidBuilder.FaceOf(GetGeometry(new Options { ComputeReferences = true }), reference) : null;

        /// <summary>
        /// Only the edges of solids are measured, so meshes, curves and points in the shape add
        /// nothing, and a shape without solid edges gives null. This differs from Revit, where the
        /// box encloses all of the element's geometry.
        /// </summary>
        internal override BoundingBoxXYZ GetBoundingBox(View view)
        {
            var points = Shape.OfType<Solid>().SelectMany(s => s.Edges.Cast<Edge>()).SelectMany(e => e.Tessellate()).ToList();
            if (points.Count == 0) return null;
            return new BoundingBoxXYZ
            {
                Min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
                Max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)),
            };
        }
    }

    /// <summary>A group instance.</summary>
    public class Group : Element
    {
        internal Group() { }

        internal IList<ElementId> MemberIds { get; } = new List<ElementId>();

        public GroupType GroupType { get; set; }

        public IList<ElementId> GetMemberIds() => new List<ElementId>(MemberIds.Where(id => Document?.GetElement(id) != null));
    }

    /// <summary>The type of a group.</summary>
    public class GroupType : ElementType
    {
        internal GroupType() { }
    }

    /// <summary>The project base point or survey point.</summary>
    public class BasePoint : Element
    {
        internal BasePoint() { }
    }

    /// <summary>An imported or linked CAD file.</summary>
    public class ImportInstance : Instance
    {
        internal ImportInstance() { }

        public bool IsLinked { get; internal set; }
    }

    /// <summary>An instance of a linked Revit model.</summary>
    public class RevitLinkInstance : Instance
    {
        internal RevitLinkInstance() { }
    }
}
