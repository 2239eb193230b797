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
    public class CustomExporter
    {
    }
    public class DirectShape : Element
    {
    }
    public class ElevationMarker : Element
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
    public class FaceNode : RenderNode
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
    public class FillPattern : APIObject
    {
    }
    public class FillPatternElement : Element
    {
    }
    public class FilledRegion : Element
    {
    }
    public class FilledRegionType : ElementType
    {
    }
    public class FilterElement : Element
    {
    }
    public class GraphicsStyle : Element
    {
    }
    public class Group : Element
    {
    }
    public class GroupType : ElementType
    {
    }
    public interface IExportContext
    {
    }
    public class ImageExportOptions : APIObject
    {
    }
    public class ImportInstance : Instance
    {
    }
    public class IndependentTag : Element
    {
    }
    public class InstanceNode : GroupNode
    {
    }
    public class LightNode : GroupNode
    {
    }
    public class LinePatternElement : Element
    {
    }
    public class LinkNode : GroupNode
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
    public class MaterialNode : RenderNode
    {
    }
    public class OverrideGraphicSettings : APIObject
    {
    }
    public class ParameterFilterElement : FilterElement
    {
    }
    public class PolymeshTopology : APIObject
    {
    }
    public class RPCNode : GroupNode
    {
    }
    public class RevitLinkInstance : Instance
    {
    }
    public class SchedulableField : APIObject
    {
    }
    public class ScheduleDefinition : APIObject
    {
    }
    public class ScheduleField : APIObject
    {
    }
    public class ScheduleFieldId : APIObject
    {
    }
    public class ScheduleFilter : APIObject
    {
    }
    public class ScheduleSheetInstance : Element
    {
    }
    public class ScheduleSortGroupField : APIObject
    {
    }
    public class SelectionFilterElement : FilterElement
    {
    }
    public class SpatialElement : Element
    {
    }
    public class SpatialElementTag : Element
    {
    }
    public class TableCellCombinedParameterData : APIObject
    {
    }
    public class TableData : APIObject
    {
    }
    public class TableSectionData : APIObject
    {
    }
    public class View : Element
    {
    }
    public class View3D : View
    {
    }
    public class ViewFamilyType : ElementType
    {
    }
    public class ViewNode : RenderNode
    {
    }
    public class ViewPlan : View
    {
    }
    public class ViewSchedule : TableView
    {
    }
    public class ViewScheduleExportOptions : APIObject
    {
    }
    public class ViewSection : View
    {
    }
    public class ViewSheet : View
    {
    }
    public class Viewport : Element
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
    public enum ExportRange
    {
        SetOfViews,
        VisibleRegionOfCurrentView,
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
    public enum FitDirectionType
    {
        Horizontal,
    }
    public enum GraphicsStyleType
    {
        Projection,
    }
    public enum ImageFileType
    {
        PNG,
    }
    public enum ImageResolution
    {
        DPI_72,
    }
    public enum LeaderEndCondition
    {
        Free,
    }
    public enum RenderNodeAction
    {
        Proceed,
    }
    public enum ScheduleFieldDisplayType
    {
        Standard,
        Totals,
    }
    public enum ScheduleFilterType
    {
        BeginsWith,
        Contains,
        EndsWith,
        Equal,
        GreaterThan,
        GreaterThanOrEqual,
        LessThan,
        LessThanOrEqual,
        NotContains,
        NotEqual,
    }
    public enum ScheduleHorizontalAlignment
    {
        Center,
        Left,
        Right,
    }
    public enum ScheduleSortOrder
    {
        Ascending,
        Descending,
    }
    public enum SectionType
    {
        Body,
    }
    public enum TagOrientation
    {
        Horizontal,
        Vertical,
    }
    public enum TemporaryViewMode
    {
        TemporaryHideIsolate,
    }
    public enum ViewDetailLevel
    {
        Fine,
    }
    public enum ViewDiscipline
    {
        Coordination,
    }
    public enum ViewFamily
    {
        CeilingPlan,
        Elevation,
        FloorPlan,
        ThreeDimensional,
    }
    public enum ViewType
    {
        AreaPlan,
        CeilingPlan,
        Detail,
        DraftingView,
        Elevation,
        EngineeringPlan,
        FloorPlan,
        Section,
        ThreeD,
    }
    public enum ZoomFitType
    {
        FitToPage,
    }
    public class GroupNode
    {
    }
    public class Instance
    {
    }
    public class RenderNode
    {
    }
    public class TableView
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
