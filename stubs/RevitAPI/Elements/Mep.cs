// Stands in for the Revit API so that the add-in builds and runs without Revit.

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace Autodesk.Revit.DB
{
    /// <summary>A connection point of an MEP element.</summary>
    public class Connector : APIObject
    {
        internal Connector() { }

        public int Id { get; internal set; }
        public Element Owner { get; internal set; }
        public Domain Domain { get; internal set; }
        public ConnectorType ConnectorType { get; internal set; } = ConnectorType.End;
        public XYZ Origin { get; set; }
        /// <summary>The connector's frame: its origin, and its facing (out of the element) as BasisZ.</summary>
        public Transform CoordinateSystem { get; internal set; }
        public ConnectorSet AllRefs { get; } = new ConnectorSet();
        public bool IsConnected => AllRefs.Items.Any(c => c.ConnectorType != ConnectorType.Logical);

        /// <summary>Places the connector at a point facing a direction.</summary>
        internal void Place(XYZ origin, XYZ facing)
        {
            var z = facing == null || facing.IsZeroLength() ? XYZ.BasisZ : facing.Normalize();
            if (Origin != null && Origin.DistanceTo(origin) < 1e-9 && CoordinateSystem?.BasisZ != null && CoordinateSystem.BasisZ.DistanceTo(z) < 1e-9) return;
            Origin = origin;
            var x = Math.Abs(z.Z) > 0.9 ? XYZ.BasisX : XYZ.BasisZ.CrossProduct(z).Normalize();
            var frame = Transform.Identity;
            frame.Origin = origin;
            frame.BasisX = x;
            frame.BasisY = z.CrossProduct(x);
            frame.BasisZ = z;
            CoordinateSystem = frame;
        }

        /// <summary>Joins two connectors both ways.</summary>
        internal static void Connect(Connector a, Connector b)
        {
            if (!a.AllRefs.Items.Contains(b)) a.AllRefs.Items.Add(b);
            if (!b.AllRefs.Items.Contains(a)) b.AllRefs.Items.Add(a);
        }
    }

    /// <summary>The connectors of an element.</summary>
    public class ConnectorManager : APIObject
    {
        internal ConnectorManager() { }

        public ConnectorSet Connectors { get; } = new ConnectorSet();
    }

    /// <summary>A set of connectors.</summary>
    public class ConnectorSet : APIObject, IEnumerable
    {
        internal readonly List<Connector> Items = new List<Connector>();

        public virtual int Size => Items.Count;

        public virtual IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    /// <summary>Base of ducts, pipes, conduits, cable trays and wires: a run between its end points (through its path
    /// points for flex runs and wires), a connector at each end, sizes as parameters, and a box along it as geometry.</summary>
    public class MEPCurve : HostObject
    {
        private readonly ConnectorManager _connectorManager = new ConnectorManager();

        internal MEPCurve() { }

        /// <summary>What the Create factory was given: system type, level and path points.</summary>
        internal ElementId SystemTypeId { get; set; } = ElementId.InvalidElementId;
        internal ElementId ReferenceLevelId { get; set; } = ElementId.InvalidElementId;
        internal IList<XYZ> Points { get; set; } = new List<XYZ>();

        /// <summary>The run's connectors, kept at its current end points (facing away from the run).</summary>
        public ConnectorManager ConnectorManager
        {
            get
            {
                if (_connectorManager.Connectors.Items.Count == 0 && Location is LocationCurve)
                    for (int i = 0; i < 2; i++)
                        _connectorManager.Connectors.Items.Add(new Connector { Id = i, Owner = this, Domain = ConnectorDomain });
                if (Location is LocationCurve { Curve: Curve curve } && _connectorManager.Connectors.Items.Count == 2)
                {
                    var a = curve.GetEndPoint(0);
                    var b = curve.GetEndPoint(1);
                    _connectorManager.Connectors.Items[0].Place(a, a - b);
                    _connectorManager.Connectors.Items[1].Place(b, b - a);
                }
                return _connectorManager;
            }
        }

        public Level ReferenceLevel
        {
            get => Document?.GetElement(ReferenceLevelId) as Level;
            set
            {
                CheckValid();
                if (IsInStore) Document.RequireModifiable("change a run's level");
                ReferenceLevelId = value?.Id ?? ElementId.InvalidElementId;
                LevelId = ReferenceLevelId;
            }
        }

        internal virtual Domain ConnectorDomain => Domain.DomainUndefined;

        /// <summary>
        /// The system type id is stored without any check that it names a system type of the run's
        /// kind, unlike Revit, where Pipe.Create and Duct.Create throw an ArgumentException when it
        /// does not.
        /// </summary>
        internal static T Created<T>(T curve, Document document, ElementId systemTypeId, ElementId typeId, ElementId levelId, IList<XYZ> points)
            where T : MEPCurve
        {
            if (points == null || points.Count < 2 || points.Any(p => p == null) || points[0].DistanceTo(points[^1]) < 1.0 / 256)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The run's end points are missing or too close together.");
            if (typeId != null && typeId != ElementId.InvalidElementId && document.GetElement(typeId) is not ElementType)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The type does not exist.");
            if (levelId != null && levelId != ElementId.InvalidElementId && document.GetElement(levelId) is not Level)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The level does not exist.");
            curve.Document = document;
            curve.SystemTypeId = systemTypeId ?? ElementId.InvalidElementId;
            curve.ChangeTypeId(typeId ?? ElementId.InvalidElementId);
            curve.ReferenceLevelId = levelId ?? ElementId.InvalidElementId;
            curve.LevelId = curve.ReferenceLevelId;
            curve.Points = new List<XYZ>(points);
            // The location is always a straight line from the first point to the last, even for
            // flex runs given many points, unlike Revit, where a flex duct or flex pipe has a
            // spline through its points as its location curve.
            curve.Location = new LocationCurve(Line.CreateBound(points[0], points[^1]));
            _ = curve.ConnectorManager;
            return curve;
        }

        /// <summary>The shape of the run's type: round runs have a diameter, the others a width and height.</summary>
        internal virtual bool IsRound => true;

        internal virtual double DefaultDiameter => 0.5;
        internal virtual double DefaultWidth => 1.0;
        internal virtual double DefaultHeight => 1.0;

        internal double Size(BuiltInParameter parameterId, double fallback) =>
            GetStoredValue("bip:" + (int)parameterId) is double d ? d : fallback;

        /// <summary>A size parameter stored on the run, read back with its default until set.</summary>
        internal Parameter SizeParameter(BuiltInParameter parameterId, string name, double fallback) =>
            LiveParameter(parameterId, name, StorageType.Double, () => Size(parameterId, fallback), v =>
            {
                if ((double)v <= 0) throw new Autodesk.Revit.Exceptions.ArgumentException($"The {name.ToLowerInvariant()} must be positive.");
                SetStoredValue("bip:" + (int)parameterId, (double)v);
            });

        /// <summary>The diameter and system type parameters of a round run (pipes, flex pipes, flex ducts, conduits), or INVALID.</summary>
        internal virtual BuiltInParameter DiameterParameterId => BuiltInParameter.INVALID;
        internal virtual BuiltInParameter SystemTypeParameterId => BuiltInParameter.INVALID;

        internal virtual (double width, double height) Section()
        {
            double d = DiameterParameterId == BuiltInParameter.INVALID ? DefaultDiameter : Size(DiameterParameterId, DefaultDiameter);
            return (d, d);
        }

        internal override Parameter GetBuiltInParameter(BuiltInParameter parameterId)
        {
            if (parameterId == BuiltInParameter.CURVE_ELEM_LENGTH)
                return LiveParameter(parameterId, "Length", StorageType.Double, () => (Location as LocationCurve)?.Curve?.Length ?? 0, null);
            if (parameterId != BuiltInParameter.INVALID && parameterId == DiameterParameterId)
                return SizeParameter(parameterId, "Diameter", DefaultDiameter);
            if (parameterId != BuiltInParameter.INVALID && parameterId == SystemTypeParameterId)
                return SystemTypeParameter(parameterId);
            return base.GetBuiltInParameter(parameterId);
        }

        internal override BoundingBoxXYZ GetBoundingBox(View view) =>
            Box() is { } b ? BoxGeometry.Bounds(b.center, b.halfX, b.halfY, b.dir, b.z0, b.z1) : null;

        /// <summary>
        /// The geometry is one box around the straight run, sized from the section, unlike Revit,
        /// which gives the run's swept shape, such as a cylinder for a round pipe.
        /// </summary>
        internal override GeometryElement GetGeometry(Options options) =>
            Box() is { } b ? new GeometryElement(new GeometryObject[] { BoxGeometry.Solid(b.center, b.halfX, b.halfY, b.dir, b.z0, b.z1) }) : null;

        private (XYZ center, double halfX, double halfY, XYZ dir, double z0, double z1)? Box()
        {
            if (Location is not LocationCurve { Curve: Curve curve }) return null;
            var a = curve.GetEndPoint(0);
            var b = curve.GetEndPoint(1);
            var (width, height) = Section();
            var flat = new XYZ(b.X - a.X, b.Y - a.Y, 0);
            double halfLength = flat.GetLength() / 2;
            if (halfLength < 1e-9) (flat, halfLength) = (XYZ.BasisX, width / 2);
            return ((a + b) / 2, halfLength, width / 2, flat, Math.Min(a.Z, b.Z) - height / 2, Math.Max(a.Z, b.Z) + height / 2);
        }

        /// <summary>The system type parameter of pipes and ducts.</summary>
        internal Parameter SystemTypeParameter(BuiltInParameter parameterId) =>
            LiveParameter(parameterId, "System Type", StorageType.ElementId, () => SystemTypeId, v => SystemTypeId = (ElementId)v);
    }

    /// <summary>Base of the MEP curve types.</summary>
    public class MEPCurveType : ElementType
    {
        internal MEPCurveType() { }
    }

    /// <summary>The MEP part of a family instance.</summary>
    public class MEPModel : APIObject
    {
        internal MEPModel() { }

        public ConnectorManager ConnectorManager { get; } = new ConnectorManager();
    }

    /// <summary>An MEP system.</summary>
    public class MEPSystem : Element
    {
        internal MEPSystem() { }
    }

    /// <summary>Base of the MEP system types.</summary>
    public class MEPSystemType : ElementType
    {
        internal MEPSystemType() { }
    }

    /// <summary>The fabrication configuration of a document: the services the host loaded for it (none unless it did).</summary>
    public class FabricationConfiguration : APIObject
    {
        private static readonly ConditionalWeakTable<Document, FabricationConfiguration> Loaded = new ConditionalWeakTable<Document, FabricationConfiguration>();

        internal FabricationConfiguration() { }

        internal IList<FabricationService> Services { get; } = new List<FabricationService>();

        /// <summary>The document's configuration, or null when no fabrication configuration is loaded (as in Revit).</summary>
        public static FabricationConfiguration GetFabricationConfiguration(Document doc) =>
            doc != null && Loaded.TryGetValue(doc, out var configuration) ? configuration : null;

        /// <summary>Revit's side: loads a configuration into a document.</summary>
        internal static FabricationConfiguration LoadFor(Document doc) => Loaded.GetValue(doc, _ => new FabricationConfiguration());

        public IList<FabricationService> GetAllLoadedServices() => new List<FabricationService>(Services);
    }

    /// <summary>A fabrication part made from a service button on a level, at the origin until moved; two end connectors.</summary>
    public class FabricationPart : Element
    {
        internal FabricationPart() { }

        internal string ButtonName { get; set; } = string.Empty;
        internal int Condition { get; set; }
        internal double Width { get; set; } = 1.0;
        internal double Depth { get; set; } = 1.0;

        private readonly ConnectorManager _connectorManager = new ConnectorManager();

        /// <summary>The part's two connectors, kept either side of its origin along X.</summary>
        public ConnectorManager ConnectorManager
        {
            get
            {
                var items = _connectorManager.Connectors.Items;
                if (items.Count == 0)
                    for (int i = 0; i < 2; i++)
                        items.Add(new Connector { Id = i, Owner = this, Domain = Domain.DomainHvac });
                for (int i = 0; i < items.Count && i < 2; i++)
                {
                    var facing = i == 0 ? -XYZ.BasisX : XYZ.BasisX;
                    items[i].Place(Origin + facing * (Width / 2), facing);
                }
                return _connectorManager;
            }
        }

        /// <summary>The part's insertion point.</summary>
        public XYZ Origin => (Location as LocationPoint)?.Point ?? XYZ.Zero;

        /// <summary>A part of the button's condition.</summary>
        public static FabricationPart Create(Document doc, FabricationServiceButton button, int condition, ElementId levelId)
        {
            if (button == null || condition < 0 || (button.ConditionCount > 0 && condition >= button.ConditionCount))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The button has no such condition.");
            return Made(doc, button, levelId, condition, 1.0, 1.0);
        }

        /// <summary>A part of the button sized to the width and depth.</summary>
        public static FabricationPart Create(Document doc, FabricationServiceButton button, double width, double depth, ElementId levelId)
        {
            if (button == null || width <= 0 || depth <= 0)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The button is null or the size is not positive.");
            return Made(doc, button, levelId, 0, width, depth);
        }

        private static FabricationPart Made(Document doc, FabricationServiceButton button, ElementId levelId, int condition, double width, double depth)
        {
            var level = doc.GetElement(levelId) as Level
                ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The level does not exist.");
            var part = new FabricationPart
            {
                Document = doc,
                ButtonName = button.Name,
                Condition = condition,
                Width = width,
                Depth = depth,
                LevelId = level.Id,
                Location = new LocationPoint(new XYZ(0, 0, level.Elevation), 0),
            };
            part.SetNameUnchecked(button.Name);
            _ = part.ConnectorManager;
            return part;
        }

        internal override BoundingBoxXYZ GetBoundingBox(View view) =>
            BoxGeometry.Bounds(Origin, Width / 2, Width / 2, XYZ.BasisX, Origin.Z - Depth / 2, Origin.Z + Depth / 2);
    }

    /// <summary>A fabrication service: palettes of buttons.</summary>
    public class FabricationService : APIObject
    {
        internal FabricationService() { }

        /// <summary>Palette names and, per palette, its buttons.</summary>
        internal IList<string> PaletteNames { get; } = new List<string>();
        internal IList<IList<FabricationServiceButton>> Buttons { get; } = new List<IList<FabricationServiceButton>>();

        public string Name { get; internal set; } = string.Empty;
        public int ServiceId { get; internal set; }
        public int PaletteCount => PaletteNames.Count;

        public string GetPaletteName(int palette) => PaletteNames[palette];

        public int GetButtonCount(int palette) => Buttons[palette].Count;

        public FabricationServiceButton GetButton(int palette, int index) => Buttons[palette][index];
    }

    /// <summary>A button of a fabrication service palette.</summary>
    public class FabricationServiceButton : APIObject
    {
        internal FabricationServiceButton() { }

        internal IList<string> ConditionNames { get; } = new List<string>();

        public string Name { get; internal set; } = string.Empty;
        public int ConditionCount => ConditionNames.Count;

        public string GetConditionName(int condition) => ConditionNames[condition];
    }

    /// <summary>
    /// Revit's own part of MEP: fittings made for connectors (a family instance of the fitting category, with a
    /// connector joined to each given one), and the MEP types a new project starts with.
    /// </summary>
    internal static class MepConnections
    {
        /// <summary>A fitting joining the connectors, placed at their centre; its type is the first loaded fitting type of
        /// the runs' discipline, if any.</summary>
        internal static FamilyInstance NewFitting(Document document, params Connector[] connectors)
        {
            var given = connectors.Where(c => c != null).ToList();
            if (given.Count == 0)
                throw new Autodesk.Revit.Exceptions.ArgumentException("A fitting needs a connector.");
            if (given.Any(c => c.IsConnected))
                throw new Autodesk.Revit.Exceptions.ArgumentException("A connector is already connected.");
            if (given.Select(c => c.Domain).Distinct().Count() > 1)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The connectors are of different domains.");
            var center = given.Select(c => c.Origin).Aggregate((a, b) => a + b) / given.Count;
            var category = given[0].Owner switch
            {
                Pipe or FlexPipe => BuiltInCategory.OST_PipeFitting,
                Duct or FlexDuct => BuiltInCategory.OST_DuctFitting,
                Conduit => BuiltInCategory.OST_ConduitFitting,
                CableTray => BuiltInCategory.OST_CableTrayFitting,
                _ => BuiltInCategory.OST_PipeFitting,
            };
            var model = new MechanicalFitting();
            var fitting = new FamilyInstance
            {
                Document = document,
                Location = new LocationPoint(center, 0),
                LevelId = given[0].Owner?.LevelId ?? ElementId.InvalidElementId,
                MEPModel = model,
            };
            var symbol = document.GetElements().OfType<FamilySymbol>().FirstOrDefault(s => s.Category?.BuiltInCategory == category);
            if (symbol != null) fitting.ChangeTypeId(symbol.Id);
            else fitting.Category = Category.GetCategory(document, category);
            for (int i = 0; i < given.Count; i++)
            {
                var own = new Connector { Id = i, Owner = fitting, Domain = given[i].Domain };
                own.Place(given[i].Origin, given[i].Origin - center);
                model.ConnectorManager.Connectors.Items.Add(own);
                Connector.Connect(own, given[i]);
            }
            return fitting;
        }

        /// <summary>One type of each run kind and one system type each for piping and ducts.</summary>
        internal static void AddDefaultTypes(Document document)
        {
            void Type<T>(T type, string family, string name) where T : ElementType
            {
                if (document.GetElements().OfType<T>().Any()) return;
                type.Document = document;
                type.FamilyName = family;
                type.SetNameUnchecked(name);
            }
            Type(new PipeType(), "Pipe Types", "Default");
            Type(new DuctType(), "Rectangular Duct", "Radius Elbows / Taps");
            Type(new FlexPipeType(), "Flexible Pipe", "Flexible Pipe - Round");
            Type(new FlexDuctType(), "Flex Duct Round", "Flex - Round");
            Type(new ConduitType(), "Conduit with Fittings", "Rigid Nonmetallic Conduit (RNC Sch 40)");
            Type(new CableTrayType(), "Cable Tray with Fittings", "Ladder Cable Tray");
            Type(new WireType(), "Wire Types", "THWN");
            Type(new PipingSystemType(), "Piping System", "Domestic Cold Water");
            Type(new MechanicalSystemType(), "Duct System", "Supply Air");
        }
    }

    /// <summary>Connector domain.</summary>
    public enum Domain
    {
        DomainUndefined = 0,
        DomainHvac = 1,
        DomainElectrical = 2,
        DomainPiping = 3,
        DomainCableTrayConduit = 4,
    }

    /// <summary>Connector type.</summary>
    public enum ConnectorType
    {
        Invalid = 0,
        End = 1,
        Logical = 4,
        Reference = 8,
    }

    /// <summary>MEP family part type.</summary>
    public enum PartType
    {
        Undefined = -1,
    }
}

namespace Autodesk.Revit.DB.Electrical
{
    /// <summary>A cable tray.</summary>
    public class CableTray : MEPCurve
    {
        internal CableTray() { }

        internal override Domain ConnectorDomain => Domain.DomainCableTrayConduit;
        internal override bool IsRound => false;
        internal override double DefaultWidth => 1.0;
        internal override double DefaultHeight => 1.0 / 3;

        internal override (double width, double height) Section() =>
            (Size(BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM, DefaultWidth), Size(BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM, DefaultHeight));

        internal override Parameter GetBuiltInParameter(BuiltInParameter parameterId) => parameterId switch
        {
            BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM => SizeParameter(parameterId, "Width", DefaultWidth),
            BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM => SizeParameter(parameterId, "Height", DefaultHeight),
            _ => base.GetBuiltInParameter(parameterId),
        };

        public static CableTray Create(Document document, ElementId cableTrayType, XYZ startPoint, XYZ endPoint, ElementId levelId) =>
            Created(new CableTray(), document, null, cableTrayType, levelId, new[] { startPoint, endPoint });
    }

    /// <summary>A cable tray type.</summary>
    public class CableTrayType : MEPCurveType
    {
        internal CableTrayType() { }
    }

    /// <summary>A conduit.</summary>
    public class Conduit : MEPCurve
    {
        internal Conduit() { }

        internal override Domain ConnectorDomain => Domain.DomainCableTrayConduit;
        internal override double DefaultDiameter => 1.0 / 12;
        internal override BuiltInParameter DiameterParameterId => BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM;

        internal override Parameter GetBuiltInParameter(BuiltInParameter parameterId) =>
            parameterId == BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM ? SizeParameter(parameterId, "Diameter(Trade Size)", DefaultDiameter) : base.GetBuiltInParameter(parameterId);

        public static Conduit Create(Document document, ElementId conduitType, XYZ startPoint, XYZ endPoint, ElementId levelId) =>
            Created(new Conduit(), document, null, conduitType, levelId, new[] { startPoint, endPoint });
    }

    /// <summary>A conduit type.</summary>
    public class ConduitType : MEPCurveType
    {
        internal ConduitType() { }
    }

    /// <summary>An electrical wire: a curve through its vertices in a view, joined to the connectors at its ends.</summary>
    public class Wire : MEPCurve
    {
        internal Wire() { }

        /// <summary>What Create was given: the connectors at the ends.</summary>
        internal Connector StartConnectorTo { get; set; }
        internal Connector EndConnectorTo { get; set; }

        internal override Domain ConnectorDomain => Domain.DomainElectrical;
        internal override double DefaultDiameter => 0.01;

        public WiringType WiringType { get; set; }
        public int NumberOfVertices => Points.Count;

        public XYZ GetVertex(int index)
        {
            if (index < 0 || index >= Points.Count)
                throw new Autodesk.Revit.Exceptions.ArgumentException($"The wire has no vertex {index}.");
            return Points[index];
        }

        public static Wire Create(Document document, ElementId wireTypeId, ElementId viewId, WiringType wiringType, IList<XYZ> vertexPoints, Connector startConnectorTo, Connector endConnectorTo)
        {
            if (document.GetElement(viewId) is not ViewPlan)
                throw new Autodesk.Revit.Exceptions.ArgumentException("A wire is drawn in a plan view.");
            var level = (document.GetElement(viewId) as View)?.GenLevel?.Id ?? ElementId.InvalidElementId;
            var wire = Created(new Wire(), document, null, wireTypeId, level, vertexPoints);
            wire.OwnerViewId = viewId;
            wire.WiringType = wiringType;
            wire.StartConnectorTo = startConnectorTo;
            wire.EndConnectorTo = endConnectorTo;
            var own = wire.ConnectorManager.Connectors.Items;
            if (startConnectorTo != null) Connector.Connect(own[0], startConnectorTo);
            if (endConnectorTo != null) Connector.Connect(own[1], endConnectorTo);
            return wire;
        }
    }

    /// <summary>A wire type.</summary>
    public class WireType : ElementType
    {
        internal WireType() { }
    }

    /// <summary>Wiring type of a wire.</summary>
    public enum WiringType
    {
        Arc = 0,
        Chamfer = 1,
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    /// <summary>A duct: round (a diameter) when its type is a round duct, else rectangular (width and height).</summary>
    public class Duct : MEPCurve
    {
        internal Duct() { }

        internal override Domain ConnectorDomain => Domain.DomainHvac;
        /// <summary>
        /// A duct counts as round here only when its type's family name contains "Round", unlike
        /// Revit, where the duct type's shape gives the profile whatever the type is called.
        /// </summary>
        internal override bool IsRound => (Document?.GetElement(GetTypeIdUnchecked()) as ElementType)?.FamilyName?.Contains("Round", StringComparison.OrdinalIgnoreCase) == true;
        internal override double DefaultDiameter => 1.0;

        internal override (double width, double height) Section()
        {
            if (IsRound)
            {
                double d = Size(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM, DefaultDiameter);
                return (d, d);
            }
            return (Size(BuiltInParameter.RBS_CURVE_WIDTH_PARAM, DefaultWidth), Size(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM, DefaultHeight));
        }

        internal override Parameter GetBuiltInParameter(BuiltInParameter parameterId) => parameterId switch
        {
            BuiltInParameter.RBS_CURVE_DIAMETER_PARAM when IsRound => SizeParameter(parameterId, "Diameter", DefaultDiameter),
            BuiltInParameter.RBS_CURVE_WIDTH_PARAM when !IsRound => SizeParameter(parameterId, "Width", DefaultWidth),
            BuiltInParameter.RBS_CURVE_HEIGHT_PARAM when !IsRound => SizeParameter(parameterId, "Height", DefaultHeight),
            BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM => SystemTypeParameter(parameterId),
            _ => base.GetBuiltInParameter(parameterId),
        };

        public static Duct Create(Document document, ElementId systemTypeId, ElementId ductTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint) =>
            Created(new Duct(), document, systemTypeId, ductTypeId, levelId, new[] { startPoint, endPoint });
    }

    /// <summary>A duct type.</summary>
    public class DuctType : MEPCurveType
    {
        internal DuctType() { }
    }

    /// <summary>A flexible duct (round).</summary>
    public class FlexDuct : MEPCurve
    {
        internal FlexDuct() { }

        internal override Domain ConnectorDomain => Domain.DomainHvac;
        internal override BuiltInParameter DiameterParameterId => BuiltInParameter.RBS_CURVE_DIAMETER_PARAM;
        internal override BuiltInParameter SystemTypeParameterId => BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM;

        public static FlexDuct Create(Document document, ElementId systemTypeId, ElementId ductTypeId, ElementId levelId, IList<XYZ> points) =>
            Created(new FlexDuct(), document, systemTypeId, ductTypeId, levelId, points);
    }

    /// <summary>A flexible duct type.</summary>
    public class FlexDuctType : MEPCurveType
    {
        internal FlexDuctType() { }
    }

    /// <summary>The MEP part of a duct fitting.</summary>
    public class MechanicalFitting : MEPModel
    {
        internal MechanicalFitting() { }

        /// <summary>
        /// This always reads Undefined, unlike Revit, where a fitting's part type comes from its
        /// family.
        /// </summary>
        public PartType PartType { get; internal set; } = PartType.Undefined;
    }

    /// <summary>A duct system type.</summary>
    public class MechanicalSystemType : MEPSystemType
    {
        internal MechanicalSystemType() { }
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    /// <summary>A pipe.</summary>
    public class Pipe : MEPCurve
    {
        internal Pipe() { }

        internal override Domain ConnectorDomain => Domain.DomainPiping;
        internal override BuiltInParameter DiameterParameterId => BuiltInParameter.RBS_PIPE_DIAMETER_PARAM;
        internal override BuiltInParameter SystemTypeParameterId => BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM;

        public static Pipe Create(Document document, ElementId systemTypeId, ElementId pipeTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint) =>
            Created(new Pipe(), document, systemTypeId, pipeTypeId, levelId, new[] { startPoint, endPoint });
    }

    /// <summary>A pipe type.</summary>
    public class PipeType : MEPCurveType
    {
        internal PipeType() { }
    }

    /// <summary>A flexible pipe.</summary>
    public class FlexPipe : MEPCurve
    {
        internal FlexPipe() { }

        internal override Domain ConnectorDomain => Domain.DomainPiping;
        internal override BuiltInParameter DiameterParameterId => BuiltInParameter.RBS_PIPE_DIAMETER_PARAM;
        internal override BuiltInParameter SystemTypeParameterId => BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM;

        public static FlexPipe Create(Document document, ElementId systemTypeId, ElementId pipeTypeId, ElementId levelId, IList<XYZ> points) =>
            Created(new FlexPipe(), document, systemTypeId, pipeTypeId, levelId, points);
    }

    /// <summary>A flexible pipe type.</summary>
    public class FlexPipeType : MEPCurveType
    {
        internal FlexPipeType() { }
    }

    /// <summary>A piping system type.</summary>
    public class PipingSystemType : MEPSystemType
    {
        internal PipingSystemType() { }
    }
}
