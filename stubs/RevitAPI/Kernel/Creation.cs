// Stands in for the Revit API so that the add-in builds and runs without Revit.

using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.Creation
{
    public class Application : APIObject
    {
        internal Application() { }

        public CategorySet NewCategorySet() => new CategorySet();
        public InstanceBinding NewInstanceBinding(CategorySet categorySet) => new InstanceBinding(categorySet);
        public TypeBinding NewTypeBinding(CategorySet categorySet) => new TypeBinding(categorySet);
        public FamilySymbolProfile NewFamilySymbolProfile(FamilySymbol familySymbol) => new FamilySymbolProfile(familySymbol);
    }

    public class ItemFactoryBase : APIObject
    {
        internal ItemFactoryBase() { }

        public DetailCurve NewDetailCurve(View view, Curve geometryCurve) => null;
        public FamilyInstance NewFamilyInstance(Reference reference, XYZ location, XYZ referenceDirection, FamilySymbol symbol) => null;
        public Group NewGroup(ICollection<ElementId> elementIds) => null;
        public Opening NewOpening(Element famInstElement, CurveArray profile, bool cutEntireThickness) => null;
        public Opening NewOpening(Wall wall, XYZ pntFrom, XYZ pntTo) => null;
    }

    public class Document : ItemFactoryBase
    {
        internal Document() { }

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, StructuralType structuralType) => null;
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType) => null;
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, Level level, StructuralType structuralType) => null;
        public FamilyInstance NewFamilyInstance(Curve curve, FamilySymbol symbol, Level level, StructuralType structuralType) => null;

        public Opening NewOpening(Level bottomLevel, Level topLevel, CurveArray profile) => null;

        public Room NewRoom(Level level, UV point) => null;
        public ModelCurveArray NewRoomBoundaryLines(SketchPlane sketchPlane, CurveArray curves, View view) => null;
        public RoomTag NewRoomTag(LinkElementId roomId, UV point, ElementId viewId) => null;
        public Area NewArea(ViewPlan areaView, UV point) => null;
        public ModelCurve NewAreaBoundaryLine(SketchPlane sketchPlane, Curve geometryCurve, ViewPlan areaView) => null;
        public AreaTag NewAreaTag(ViewPlan areaView, Area area, UV point) => null;
        public Space NewSpace(Level level, UV point) => null;
        public SpaceTag NewSpaceTag(Space space, UV point, View view) => null;

        public ICollection<ElementId> NewCurtainSystem2(ReferenceArray faces, CurtainSystemType curtainSystemType) => new List<ElementId>();

        public FamilyInstance NewElbowFitting(Connector connector1, Connector connector2) => null;
        public FamilyInstance NewTeeFitting(Connector connector1, Connector connector2, Connector connector3) => null;
        public FamilyInstance NewCrossFitting(Connector connector1, Connector connector2, Connector connector3, Connector connector4) => null;
        public FamilyInstance NewTransitionFitting(Connector connector1, Connector connector2) => null;
        public FamilyInstance NewUnionFitting(Connector connector1, Connector connector2) => null;
        public FamilyInstance NewTakeoffFitting(Connector connector, MEPCurve curve) => null;
    }
}
