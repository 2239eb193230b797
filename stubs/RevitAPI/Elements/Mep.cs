// Stands in for the Revit API so that the add-in builds and runs without Revit.

using System;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>A connection point of an MEP element.</summary>
    public class Connector : APIObject
    {
        internal Connector() { }

        public int Id { get; internal set; }
        public Element Owner { get; internal set; }
        public Domain Domain { get; internal set; }
        public ConnectorType ConnectorType { get; internal set; }
        public XYZ Origin { get; set; }
        public Transform CoordinateSystem { get; internal set; }
        public ConnectorSet AllRefs { get; } = new ConnectorSet();
        public bool IsConnected { get; internal set; }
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

    /// <summary>Base of ducts, pipes, conduits, cable trays and wires.</summary>
    public class MEPCurve : HostObject
    {
        internal MEPCurve() { }

        /// <summary>What the Create factory was given: system type, level and path points.</summary>
        internal ElementId SystemTypeId { get; set; } = ElementId.InvalidElementId;
        internal ElementId ReferenceLevelId { get; set; } = ElementId.InvalidElementId;
        internal IList<XYZ> Points { get; set; } = new List<XYZ>();

        public ConnectorManager ConnectorManager { get; } = new ConnectorManager();
        public Level ReferenceLevel { get; set; }

        internal static T Created<T>(T curve, Document document, ElementId systemTypeId, ElementId typeId, ElementId levelId, IList<XYZ> points)
            where T : MEPCurve
        {
            curve.Document = document;
            curve.SystemTypeId = systemTypeId ?? ElementId.InvalidElementId;
            curve.ChangeTypeId(typeId);
            curve.ReferenceLevelId = levelId;
            curve.LevelId = levelId;
            curve.Points = new List<XYZ>(points);
            return curve;
        }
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

    /// <summary>The fabrication configuration of a document.</summary>
    public class FabricationConfiguration : APIObject
    {
        internal FabricationConfiguration() { }

        internal IList<FabricationService> Services { get; } = new List<FabricationService>();

        public static FabricationConfiguration GetFabricationConfiguration(Document doc) => new FabricationConfiguration();

        public IList<FabricationService> GetAllLoadedServices() => new List<FabricationService>(Services);
    }

    /// <summary>A fabrication part.</summary>
    public class FabricationPart : Element
    {
        internal FabricationPart() { }

        public ConnectorManager ConnectorManager { get; } = new ConnectorManager();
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

    /// <summary>Connector domain.</summary>
    public enum Domain
    {
        DomainUndefined = 0,
        DomainElectrical = 2,
    }

    /// <summary>Connector type.</summary>
    public enum ConnectorType
    {
        Invalid = 0,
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

        public static Conduit Create(Document document, ElementId conduitType, XYZ startPoint, XYZ endPoint, ElementId levelId) =>
            Created(new Conduit(), document, null, conduitType, levelId, new[] { startPoint, endPoint });
    }

    /// <summary>A conduit type.</summary>
    public class ConduitType : MEPCurveType
    {
        internal ConduitType() { }
    }

    /// <summary>An electrical wire.</summary>
    public class Wire : MEPCurve
    {
        internal Wire() { }

        /// <summary>What Create was given: the connectors at the ends.</summary>
        internal Connector StartConnectorTo { get; set; }
        internal Connector EndConnectorTo { get; set; }

        public WiringType WiringType { get; set; }
        public int NumberOfVertices => Points.Count;

        public XYZ GetVertex(int index) => Points[index];

        public static Wire Create(Document document, ElementId wireTypeId, ElementId viewId, WiringType wiringType, IList<XYZ> vertexPoints, Connector startConnectorTo, Connector endConnectorTo)
        {
            var wire = Created(new Wire(), document, null, wireTypeId, ElementId.InvalidElementId, vertexPoints);
            wire.OwnerViewId = viewId;
            wire.WiringType = wiringType;
            wire.StartConnectorTo = startConnectorTo;
            wire.EndConnectorTo = endConnectorTo;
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
    /// <summary>A duct.</summary>
    public class Duct : MEPCurve
    {
        internal Duct() { }

        public static Duct Create(Document document, ElementId systemTypeId, ElementId ductTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint) =>
            Created(new Duct(), document, systemTypeId, ductTypeId, levelId, new[] { startPoint, endPoint });
    }

    /// <summary>A duct type.</summary>
    public class DuctType : MEPCurveType
    {
        internal DuctType() { }
    }

    /// <summary>A flexible duct.</summary>
    public class FlexDuct : MEPCurve
    {
        internal FlexDuct() { }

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
