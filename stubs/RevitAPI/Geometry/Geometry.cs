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
    public class Arc : Curve
    {
    }
    public class BoundingBoxUV : APIObject
    {
    }
    public class BoundingBoxXYZ : APIObject
    {
    }
    public class Ceiling : CeilingAndFloor
    {
    }
    public class CeilingType : HostObjAttributes
    {
    }
    public class CompoundStructure : APIObject
    {
    }
    public class CompoundStructureLayer : APIObject
    {
    }
    public class CurtainGrid : APIObject
    {
    }
    public class CurtainGridSet : APIObject
    {
    }
    public class CurtainSystem : HostObject
    {
    }
    public class CurtainSystemType : ElementType
    {
    }
    public class Curve : GeometryObject
    {
    }
    public class CurveArray : APIObject
    {
    }
    public class CurveElement : Element
    {
    }
    public class CurveLoop
    {
    }
    public class DetailCurve : CurveElement
    {
    }
    public class Edge : GeometryObject
    {
    }
    public class EdgeArray : APIObject
    {
    }
    public class EdgeArrayArray : APIObject
    {
    }
    public static class ElementTransformUtils
    {
    }
    public class Face : GeometryObject
    {
    }
    public class FaceArray : APIObject
    {
    }
    public class Floor : CeilingAndFloor
    {
    }
    public class FloorType : HostObjAttributes
    {
    }
    public static class GeometryCreationUtilities
    {
    }
    public class GeometryElement : GeometryObject
    {
    }
    public class GeometryInstance : GeometryObject
    {
    }
    public class GeometryObject : APIObject
    {
    }
    public class Grid : DatumPlane
    {
    }
    public class HostObjAttributes : ElementType
    {
    }
    public class HostObject : Element
    {
    }
    public static class HostObjectUtils
    {
    }
    public class IntersectionResult : APIObject
    {
    }
    public static class JoinGeometryUtils
    {
    }
    public class Level : DatumPlane
    {
    }
    public class Line : Curve
    {
    }
    public class Location : APIObject
    {
    }
    public class LocationCurve : Location
    {
    }
    public class LocationPoint : Location
    {
    }
    public class Material : Element
    {
    }
    public class ModelCurve : CurveElement
    {
    }
    public class ModelCurveArray : APIObject
    {
    }
    public class Opening : Element
    {
    }
    public class Options : APIObject
    {
    }
    public class Outline : APIObject
    {
    }
    public class Part : Element
    {
    }
    public class PartMaker : Element
    {
    }
    public class PartMakerMethodToDivideVolumes : Element
    {
    }
    public static class PartUtils
    {
    }
    public class PlanarFace : Face
    {
    }
    public class Plane : Surface
    {
    }
    public class PropertySetElement : Element
    {
    }
    public class Reference : APIObject
    {
    }
    public class ReferenceArray : APIObject
    {
    }
    public class ReferencePoint : Element
    {
    }
    public class RoofBase : HostObject
    {
    }
    public class Sketch : SketchBase
    {
    }
    public class SketchPlane : Element
    {
    }
    public class Solid : GeometryObject
    {
    }
    public class SolidOptions
    {
    }
    public class StructuralAsset
    {
    }
    public class Transform : APIObject
    {
    }
    public class UV
    {
    }
    public class Wall : HostObject
    {
    }
    public class WallSweep : Element
    {
    }
    public class WallType : HostObjAttributes
    {
    }
    public static class WallUtils
    {
    }
    public class XYZ
    {
    }
    public enum EndCapCondition
    {
        NoEndCap,
    }
    public enum MaterialFunctionAssignment
    {
        Finish1,
        Finish2,
        Insulation,
        Membrane,
        Structure,
        Substrate,
    }
    public enum ShellLayerType
    {
        Exterior,
        Interior,
    }
    public enum StructuralAssetClass
    {
        Concrete,
    }
    public enum StructuralBehavior
    {
        Isotropic,
    }
    public enum WallCrossSection
    {
        Vertical,
    }
    public enum WallKind
    {
        Basic,
        Curtain,
        Stacked,
    }
    public enum WallLocationLine
    {
    }
    public enum WallSweepType
    {
        Reveal,
        Sweep,
    }
    public class CeilingAndFloor
    {
    }
    public class DatumPlane
    {
    }
    public class SketchBase
    {
    }
    public class Surface
    {
    }
}
