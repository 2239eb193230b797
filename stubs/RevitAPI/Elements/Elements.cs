// Stands in for the Revit API so that the add-in builds and runs without Revit.

using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB
{
    public static class AdaptiveComponentFamilyUtils
    {
    }
    public static class AdaptiveComponentInstanceUtils
    {
    }
    public class Area : SpatialElement
    {
    }
    public class AreaScheme : Element
    {
    }
    public class AreaTag : SpatialElementTag
    {
    }
    public class AssemblyInstance : Element
    {
    }
    public static class AssemblyViewUtils
    {
    }
    public class BasePoint : Element
    {
    }
    public class Connector : APIObject
    {
    }
    public class ConnectorManager : APIObject
    {
    }
    public class ConnectorSet : APIObject
    {
    }
    public class DirectShape : Element
    {
    }
    public class FabricationConfiguration : APIObject
    {
    }
    public class FabricationPart : Element
    {
    }
    public class FabricationService : APIObject
    {
    }
    public class FabricationServiceButton : APIObject
    {
    }
    public class Family : Element
    {
    }
    public class FamilyInstance : Instance
    {
    }
    public class FamilySymbol : ElementType
    {
    }
    public class Group : Element
    {
    }
    public class GroupType : ElementType
    {
    }
    public class ImportInstance : Instance
    {
    }
    public class MEPCurve : HostObject
    {
    }
    public class MEPModel : APIObject
    {
    }
    public class MEPSystem : Element
    {
    }
    public class RevitLinkInstance : Instance
    {
    }
    public class SpatialElement : Element
    {
    }
    public class SpatialElementTag : Element
    {
    }
    public enum AssemblyDetailViewOrientation
    {
        ElevationBack,
        ElevationBottom,
        ElevationFront,
        ElevationLeft,
        ElevationRight,
        ElevationTop,
    }
    public enum ConnectorType
    {
        Logical,
        Reference,
    }
    public enum Domain
    {
        DomainElectrical,
    }
    public enum FamilyPlacementType
    {
        Adaptive,
        CurveBased,
        CurveDrivenStructural,
        OneLevelBased,
        OneLevelBasedHosted,
        TwoLevelsBased,
        WorkPlaneBased,
    }
    public class Instance
    {
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public class Room : SpatialElement
    {
    }
    public class RoomTag : SpatialElementTag
    {
    }
}

namespace Autodesk.Revit.DB.Electrical
{
    public class CableTray : MEPCurve
    {
    }
    public class CableTrayType : MEPCurveType
    {
    }
    public class Conduit : MEPCurve
    {
    }
    public class ConduitType : MEPCurveType
    {
    }
    public class Wire : MEPCurve
    {
    }
    public class WireType : ElementType
    {
    }
    public enum WiringType
    {
        Arc,
        Chamfer,
    }
    public class MEPCurveType
    {
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public class Duct : MEPCurve
    {
    }
    public class DuctType : MEPCurveType
    {
    }
    public class FlexDuct : MEPCurve
    {
    }
    public class FlexDuctType : MEPCurveType
    {
    }
    public class MechanicalFitting : MEPModel
    {
    }
    public class MechanicalSystemType : MEPSystemType
    {
    }
    public class Space : SpatialElement
    {
    }
    public class SpaceTag : SpatialElementTag
    {
    }
    public class MEPSystemType
    {
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public class FlexPipe : MEPCurve
    {
    }
    public class FlexPipeType : MEPCurveType
    {
    }
    public class Pipe : MEPCurve
    {
    }
    public class PipeType : MEPCurveType
    {
    }
    public class PipingSystemType : MEPSystemType
    {
    }
}

namespace Autodesk.Revit.DB.Structure
{
    public class Rebar : Element
    {
    }
    public class RebarBarType : ElementType
    {
    }
    public class RebarCoverType : ElementType
    {
    }
    public class RebarFreeFormAccessor : APIObject
    {
    }
    public class RebarHookType : ElementType
    {
    }
    public class RebarHostData : APIObject
    {
    }
    public class RebarShapeDrivenAccessor : APIObject
    {
    }
    public static class StructuralFramingUtils
    {
    }
    public enum MultiplanarOption
    {
        IncludeAllMultiplanarCurves,
    }
    public enum RebarDeformationType
    {
        Deformed,
        Plain,
    }
    public enum RebarFreeFormValidationResult
    {
        Success,
    }
    public enum RebarHookOrientation
    {
        Left,
        Right,
    }
    public enum RebarStyle
    {
        Standard,
        StirrupTie,
    }
    public enum StructuralMaterialType
    {
        Concrete,
        PrecastConcrete,
        Steel,
    }
    public enum StructuralType
    {
        Beam,
        Brace,
        Column,
        Footing,
        NonStructural,
    }
}
