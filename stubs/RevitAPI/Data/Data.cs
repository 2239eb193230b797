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
    public class Binding : APIObject
    {
    }
    public class BindingMap : APIObject
    {
    }
    public class BoundingBoxIntersectsFilter : ElementQuickFilter
    {
    }
    public class Definition : APIObject
    {
    }
    public class DefinitionBindingMapIterator : APIObject
    {
    }
    public class DefinitionFile : APIObject
    {
    }
    public class DefinitionGroup : APIObject
    {
    }
    public class DefinitionGroups : APIObject
    {
    }
    public class Definitions : APIObject
    {
    }
    public class DoubleParameterValue : ParameterValue
    {
    }
    public class ElementBinding : Binding
    {
    }
    public class ElementCategoryFilter : ElementQuickFilter
    {
    }
    public class ElementClassFilter : ElementQuickFilter
    {
    }
    public class ElementIdParameterValue : ParameterValue
    {
    }
    public class ElementIntersectsElementFilter : ElementSlowFilter
    {
    }
    public class ElementMulticategoryFilter : ElementQuickFilter
    {
    }
    public class ElementParameterFilter : ElementSlowFilter
    {
    }
    public class ExternalDefinition : Definition
    {
    }
    public class ExternalDefinitionCreationOptions
    {
    }
    public class FamilyInstanceFilter : ElementQuickFilter
    {
    }
    public class FilterRule : APIObject
    {
    }
    public class FilteredElementCollector
    {
    }
    public class ForgeTypeId
    {
    }
    public class FormatOptions : APIObject
    {
    }
    public class GlobalParameter : ParameterElement
    {
    }
    public class GlobalParametersManager
    {
    }
    public static class GroupTypeId
    {
    }
    public class InstanceBinding : ElementBinding
    {
    }
    public class IntegerParameterValue : ParameterValue
    {
    }
    public class InternalDefinition : Definition
    {
    }
    public static class LabelUtils
    {
    }
    public class ParameterElement : Element
    {
    }
    public static class ParameterFilterRuleFactory
    {
    }
    public static class ParameterFilterUtilities
    {
    }
    public class ParameterValue : APIObject
    {
    }
    public class SharedParameterElement : ParameterElement
    {
    }
    public static class SpecTypeId
    {
    }
    public class StringParameterValue : ParameterValue
    {
    }
    public class TypeBinding : ElementBinding
    {
    }
    public static class UnitFormatUtils
    {
    }
    public static class UnitTypeId
    {
    }
    public static class UnitUtils
    {
    }
    public class Units : APIObject
    {
    }
    public enum BuiltInCategory
    {
        INVALID,
        OST_Assemblies,
        OST_CLines,
        OST_CableTray,
        OST_CableTrayTags,
        OST_Casework,
        OST_CaseworkTags,
        OST_CeilingTags,
        OST_Ceilings,
        OST_Columns,
        OST_Conduit,
        OST_ConduitTags,
        OST_DetailComponents,
        OST_DoorTags,
        OST_Doors,
        OST_DuctAccessory,
        OST_DuctAccessoryTags,
        OST_DuctCurves,
        OST_DuctFitting,
        OST_DuctFittingTags,
        OST_DuctTags,
        OST_DuctTerminal,
        OST_DuctTerminalTags,
        OST_ElectricalEquipment,
        OST_ElectricalEquipmentTags,
        OST_ElectricalFixtureTags,
        OST_ElectricalFixtures,
        OST_FloorTags,
        OST_Floors,
        OST_Furniture,
        OST_FurnitureTags,
        OST_GenericAnnotation,
        OST_GenericModel,
        OST_GenericModelTags,
        OST_Grids,
        OST_Levels,
        OST_LightingFixtureTags,
        OST_LightingFixtures,
        OST_Lines,
        OST_MEPSpaces,
        OST_MechanicalEquipment,
        OST_MechanicalEquipmentTags,
        OST_MultiCategoryTags,
        OST_Parking,
        OST_ParkingTags,
        OST_Parts,
        OST_PipeAccessory,
        OST_PipeAccessoryTags,
        OST_PipeCurves,
        OST_PipeFitting,
        OST_PipeFittingTags,
        OST_PipeTags,
        OST_Planting,
        OST_PlantingTags,
        OST_PlumbingFixtureTags,
        OST_PlumbingFixtures,
        OST_ProjectBasePoint,
        OST_Rebar,
        OST_RoofTags,
        OST_Roofs,
        OST_RoomSeparationLines,
        OST_RoomTags,
        OST_Rooms,
        OST_SharedBasePoint,
        OST_Sheets,
        OST_SpecialityEquipment,
        OST_SpecialityEquipmentTags,
        OST_SprinklerTags,
        OST_Sprinklers,
        OST_Stairs,
        OST_StructuralColumnTags,
        OST_StructuralColumns,
        OST_StructuralFoundation,
        OST_StructuralFoundationTags,
        OST_StructuralFraming,
        OST_StructuralFramingTags,
        OST_TextNotes,
        OST_TitleBlocks,
        OST_Views,
        OST_WallTags,
        OST_Walls,
        OST_WindowTags,
        OST_Windows,
    }
    public enum BuiltInParameter
    {
        ALL_MODEL_INSTANCE_COMMENTS,
        ALL_MODEL_MARK,
        ALL_MODEL_TYPE_COMMENTS,
        ALL_MODEL_TYPE_MARK,
        BASEPOINT_EASTWEST_PARAM,
        BASEPOINT_ELEVATION_PARAM,
        BASEPOINT_NORTHSOUTH_PARAM,
        CEILING_HEIGHTABOVELEVEL_PARAM,
        CLEAR_COVER_BOTTOM,
        CLEAR_COVER_OTHER,
        CLEAR_COVER_TOP,
        CURVE_ELEM_LENGTH,
        DOOR_HEIGHT,
        DOOR_WIDTH,
        DPART_LAYER_INDEX,
        DPART_MATERIAL_ID_PARAM,
        DPART_OFFSET_FROM_EXTERIOR,
        DPART_OFFSET_FROM_WALL_FACE_EXTERIOR,
        DPART_ORIENTATION,
        ELEM_ASSOCIATED_LEVEL_PARAM,
        FAMILY_BASE_LEVEL_OFFSET_PARAM,
        FAMILY_BASE_LEVEL_PARAM,
        FAMILY_HEIGHT_PARAM,
        FAMILY_LEVEL_PARAM,
        FAMILY_TOP_LEVEL_OFFSET_PARAM,
        FAMILY_TOP_LEVEL_PARAM,
        FAMILY_WIDTH_PARAM,
        FIRE_RATING,
        FLOOR_HEIGHTABOVELEVEL_PARAM,
        FLOOR_PARAM_IS_STRUCTURAL,
        HOST_AREA_COMPUTED,
        HOST_ID_PARAM,
        INSTANCE_ELEVATION_PARAM,
        INSTANCE_FREE_HOST_OFFSET_PARAM,
        INSTANCE_HEAD_HEIGHT_PARAM,
        INSTANCE_REFERENCE_LEVEL_PARAM,
        INSTANCE_SILL_HEIGHT_PARAM,
        INVALID,
        OPTION_SET_ID,
        RBS_CABLETRAY_HEIGHT_PARAM,
        RBS_CABLETRAY_WIDTH_PARAM,
        RBS_CONDUIT_DIAMETER_PARAM,
        RBS_CURVE_DIAMETER_PARAM,
        RBS_CURVE_HEIGHT_PARAM,
        RBS_CURVE_WIDTH_PARAM,
        RBS_DUCT_SYSTEM_TYPE_PARAM,
        RBS_PIPE_DIAMETER_PARAM,
        RBS_PIPING_SYSTEM_TYPE_PARAM,
        REBAR_BAR_DIAMETER,
        REBAR_HOOK_LINE_LEN_FACTOR,
        ROOM_NAME,
        ROOM_NUMBER,
        ROOM_PHASE,
        ROOM_PHASE_ID,
        SCHEDULE_BASE_LEVEL_OFFSET_PARAM,
        SCHEDULE_BASE_LEVEL_PARAM,
        SCHEDULE_LEVEL_PARAM,
        SCHEDULE_TOP_LEVEL_OFFSET_PARAM,
        SCHEDULE_TOP_LEVEL_PARAM,
        SLANTED_COLUMN_TYPE_PARAM,
        STRUCTURAL_BEAM_END0_ELEVATION,
        STRUCTURAL_BEAM_END1_ELEVATION,
        STRUCTURAL_BEND_DIR_ANGLE,
        STRUCTURAL_ELEVATION_AT_BOTTOM,
        STRUCTURAL_ELEVATION_AT_TOP,
        STRUCTURAL_MATERIAL_PARAM,
        VIEWER_DETAIL_NUMBER,
        VIEWPORT_DETAIL_NUMBER,
        WALL_ATTR_ROOM_BOUNDING,
        WALL_BASE_CONSTRAINT,
        WALL_BASE_OFFSET,
        WALL_BOTTOM_IS_ATTACHED,
        WALL_HEIGHT_TYPE,
        WALL_KEY_REF_PARAM,
        WALL_STRUCTURAL_SIGNIFICANT,
        WALL_TOP_IS_ATTACHED,
        WALL_TOP_OFFSET,
        WALL_USER_HEIGHT_PARAM,
        WINDOW_TYPE_ID,
        YZ_JUSTIFICATION,
        Y_JUSTIFICATION,
        Z_JUSTIFICATION,
    }
    public enum DisplayUnit
    {
        IMPERIAL,
    }
    public enum RoundingMethod
    {
        Nearest,
    }
    public class ElementQuickFilter
    {
    }
    public class ElementSlowFilter
    {
    }
}

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public class Entity
    {
    }
    public class ExtensibleStorageFilter : ElementQuickFilter
    {
    }
    public class FieldBuilder
    {
    }
    public class Schema
    {
    }
    public class SchemaBuilder
    {
    }
    public enum AccessLevel
    {
        Public,
    }
}
