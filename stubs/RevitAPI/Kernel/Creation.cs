// Stands in for the Revit API so that the add-in builds and runs without Revit.

using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using DB = Autodesk.Revit.DB;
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

    /// <summary>
    /// Element creation shared by project and family documents. Each call adds an element holding what it
    /// was given (location, type, host, level, view); Revit's own computation (room extents, fitting
    /// geometry) is not made up here.
    /// </summary>
    public class ItemFactoryBase : APIObject
    {
        internal ItemFactoryBase() { }

        /// <summary>The document this factory creates in.</summary>
        internal DB.Document Owner { get; set; }

        public DetailCurve NewDetailCurve(View view, Curve geometryCurve) =>
            new DetailCurve { Document = Owner, OwnerViewId = view.Id, GeometryCurve = geometryCurve, Location = new LocationCurve(geometryCurve) };

        public FamilyInstance NewFamilyInstance(Reference reference, XYZ location, XYZ referenceDirection, FamilySymbol symbol)
        {
            var host = reference == null ? null : Owner.GetElement(reference.ElementId);
            var instance = Instance(symbol, new LocationPoint(location, 0), host?.LevelId, host);
            instance.HandOrientation = referenceDirection;
            return instance;
        }

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, StructuralType structuralType) =>
            Instance(symbol, new LocationPoint(location, 0), null, null, structuralType);

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType) =>
            Instance(symbol, new LocationPoint(location, 0), level?.Id, null, structuralType);

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, Level level, StructuralType structuralType) =>
            Instance(symbol, new LocationPoint(location, 0), level?.Id ?? host?.LevelId, host, structuralType);

        public FamilyInstance NewFamilyInstance(Curve curve, FamilySymbol symbol, Level level, StructuralType structuralType) =>
            Instance(symbol, new LocationCurve(curve), level?.Id, null, structuralType);

        /// <summary>A group of the elements, with a new group type.</summary>
        public Group NewGroup(ICollection<ElementId> elementIds)
        {
            int number = Owner.GetElements().OfType<GroupType>().Count() + 1;
            var type = new GroupType { Document = Owner };
            type.SetNameUnchecked("Group " + number);
            var group = new Group { Document = Owner, GroupType = type };
            group.SetNameUnchecked(type.Name);
            group.ChangeTypeId(type.Id);
            foreach (var id in elementIds ?? new List<ElementId>())
            {
                var member = Owner.GetElement(id)
                    ?? throw new Autodesk.Revit.Exceptions.ArgumentException($"The element {id} does not exist in the document.");
                member.GroupId = group.Id;
                group.MemberIds.Add(id);
            }
            return group;
        }

        /// <summary>
        /// The cutEntireThickness flag is ignored in this stub, and the opening only records its
        /// host, profile and level; in Revit that flag decides whether the opening cuts through the
        /// whole thickness of the host.
        /// </summary>
        public Opening NewOpening(Element famInstElement, CurveArray profile, bool cutEntireThickness)
        {
            var opening = new Opening { Document = Owner, Host = famInstElement, BoundaryCurves = profile ?? new CurveArray(), LevelId = famInstElement?.LevelId ?? ElementId.InvalidElementId };
            return opening;
        }

        public Opening NewOpening(Wall wall, XYZ pntFrom, XYZ pntTo) =>
            new Opening { Document = Owner, Host = wall, IsRectBoundary = true, BoundaryRect = new List<XYZ> { pntFrom, pntTo }, LevelId = wall?.LevelId ?? ElementId.InvalidElementId };

        /// <summary>A new family instance of the symbol (typed, placed, leveled and hosted as given).</summary>
        internal FamilyInstance Instance(FamilySymbol symbol, Location location, ElementId levelId, Element host, StructuralType structuralType = StructuralType.NonStructural)
        {
            if (symbol == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The family symbol is null.");
            var instance = new FamilyInstance { Document = Owner, Symbol = symbol, Host = host, Location = location, LevelId = levelId ?? ElementId.InvalidElementId };
            instance.ChangeTypeId(symbol.Id);
            instance.OnPlaced(structuralType);
            return instance;
        }
    }

    /// <summary>Element creation in a project document.</summary>
    public class Document : ItemFactoryBase
    {
        internal Document(DB.Document owner)
        {
            Owner = owner;
        }

        /// <summary>A shaft opening from the bottom level to the top level.</summary>
        public Opening NewOpening(Level bottomLevel, Level topLevel, CurveArray profile) =>
            new Opening { Document = Owner, BoundaryCurves = profile ?? new CurveArray(), LevelId = bottomLevel?.Id ?? ElementId.InvalidElementId, TopLevelId = topLevel?.Id ?? ElementId.InvalidElementId };

        /// <summary>A room at the point on the level, numbered after the rooms already there.</summary>
        public Room NewRoom(Level level, UV point) => Spatial(new Room(), level, point, "Room");

        public ModelCurveArray NewRoomBoundaryLines(SketchPlane sketchPlane, CurveArray curves, View view)
        {
            var lines = new ModelCurveArray();
            foreach (Curve curve in curves ?? new CurveArray())
            {
                var line = new ModelCurve { Document = Owner, GeometryCurve = curve, SketchPlane = sketchPlane, Location = new LocationCurve(curve) };
                line.Category = Category.GetCategory(Owner, BuiltInCategory.OST_RoomSeparationLines);
                lines.Items.Add(line);
            }
            return lines;
        }

        public RoomTag NewRoomTag(LinkElementId roomId, UV point, ElementId viewId)
        {
            var room = Owner.GetElement(roomId?.HostElementId) as Room;
            return Tag(new RoomTag { Room = room }, room, viewId, point);
        }

        public Area NewArea(ViewPlan areaView, UV point) => Spatial(new Area(), areaView?.GenLevel, point, "Area");

        public ModelCurve NewAreaBoundaryLine(SketchPlane sketchPlane, Curve geometryCurve, ViewPlan areaView)
        {
            var line = new ModelCurve { Document = Owner, GeometryCurve = geometryCurve, SketchPlane = sketchPlane, Location = new LocationCurve(geometryCurve) };
            line.Category = Category.GetCategory(Owner, BuiltInCategory.OST_AreaSchemeLines);
            return line;
        }

        public AreaTag NewAreaTag(ViewPlan areaView, Area area, UV point) => Tag(new AreaTag { Area = area }, area, areaView?.Id, point);

        public Space NewSpace(Level level, UV point) => Spatial(new Space(), level, point, "Space");

        public SpaceTag NewSpaceTag(Space space, UV point, View view) => Tag(new SpaceTag { Space = space }, space, view?.Id, point);

        /// <summary>One curtain system of the type over the faces: a grid per face, each one panel (the stand-in's types
        /// carry no grid spacing, so no grid lines).</summary>
        public ICollection<ElementId> NewCurtainSystem2(ReferenceArray faces, CurtainSystemType curtainSystemType)
        {
            var system = new CurtainSystem { Document = Owner };
            if (curtainSystemType != null) system.ChangeTypeId(curtainSystemType.Id);
            foreach (Reference face in faces ?? new ReferenceArray()) system.CurtainGrids.Items.Add(new CurtainGrid { NumPanels = 1 });
            return new List<ElementId> { system.Id };
        }

        public FamilyInstance NewElbowFitting(Connector connector1, Connector connector2) => Fitting(connector1, connector2);
        public FamilyInstance NewTeeFitting(Connector connector1, Connector connector2, Connector connector3) => Fitting(connector1, connector2, connector3);
        public FamilyInstance NewCrossFitting(Connector connector1, Connector connector2, Connector connector3, Connector connector4) => Fitting(connector1, connector2, connector3, connector4);
        public FamilyInstance NewTransitionFitting(Connector connector1, Connector connector2) => Fitting(connector1, connector2);
        public FamilyInstance NewUnionFitting(Connector connector1, Connector connector2) => Fitting(connector1, connector2);

        /// <summary>A takeoff joining the connector and a tap on the curve at its point nearest the connector.</summary>
        public FamilyInstance NewTakeoffFitting(Connector connector, MEPCurve curve)
        {
            if (connector == null || curve?.Location is not LocationCurve trunk)
                throw new Autodesk.Revit.Exceptions.ArgumentException("A takeoff needs a connector and a placed trunk curve.");
            var at = trunk.Curve.Project(connector.Origin).XYZPoint;
            var tap = new Connector { Owner = curve, Domain = curve.ConnectorDomain };
            tap.Place(at, connector.Origin - at);
            return Fitting(connector, tap);
        }

        private T Spatial<T>(T element, Level level, UV point, string name) where T : SpatialElement
        {
            int number = Owner.GetElements().OfType<T>().Count() + 1;
            element.Level = level;
            element.LevelId = level?.Id ?? ElementId.InvalidElementId;
            element.Number = number.ToString(System.Globalization.CultureInfo.InvariantCulture);
            element.SetNameUnchecked(name);
            element.Location = point == null ? null : new LocationPoint(new XYZ(point.U, point.V, level?.Elevation ?? 0), 0);
            element.Document = Owner;
            return element;
        }

        private T Tag<T>(T tag, Element tagged, ElementId viewId, UV point) where T : SpatialElementTag
        {
            tag.OwnerViewId = viewId ?? ElementId.InvalidElementId;
            tag.Location = point == null ? null : new LocationPoint(new XYZ(point.U, point.V, 0), 0);
            tag.Document = Owner;
            if (tagged != null) Owner.AddDependant(tagged.Id, tag.Id);
            return tag;
        }

        /// <summary>A fitting joining the connectors (MepConnections.NewFitting).</summary>
        private FamilyInstance Fitting(params Connector[] connectors) => MepConnections.NewFitting(Owner, connectors);
    }
}
