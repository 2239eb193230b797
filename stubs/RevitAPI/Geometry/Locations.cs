// Stands in for the Revit API so that the add-in builds and runs without Revit.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Autodesk.Revit.DB
{
    public class Location : APIObject
    {
        /// <summary>The element whose location this is (set when the element takes it).</summary>
        internal Element Owner { get; set; }
    }

    /// <summary>The location of a curve-driven element (wall, beam, line).</summary>
    public class LocationCurve : Location
    {
        private Curve _curve;

        internal LocationCurve(Curve curve)
        {
            _curve = curve;
        }

        public Curve Curve
        {
            get => _curve;
            set
            {
                if (value == null)
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The curve is null.");
                if (Owner != null && Owner.IsInStore) Owner.Document.RequireModifiable("move an element's curve");
                _curve = value;
            }
        }

        /// <summary>
        /// The elements joined at end 0 or 1 (the indexed property <c>ElementsAtJoin</c>): for a wall,
        /// the other walls that this end meets (within half their combined widths of their location
        /// line, over a shared height), with the wall itself listed first, as Revit lists it.
        /// </summary>
        public ElementArray get_ElementsAtJoin(int end)
        {
            var joined = new ElementArray();
            if (Owner is not Wall wall || wall.Document == null || _curve == null || !_curve.IsBound) return joined;
            XYZ p = _curve.GetEndPoint(end);
            var at = new XYZ(p.X, p.Y, 0);
            double bottom = wall.BaseElevation + wall.BaseOffset, top = bottom + wall.Height;
            var others = wall.Document.GetElements().OfType<Wall>().Where(other =>
            {
                if (ReferenceEquals(other, wall) || other.Location is not LocationCurve { Curve: { IsBound: true } curve }) return false;
                double otherBottom = other.BaseElevation + other.BaseOffset;
                if (otherBottom > top + 1e-9 || otherBottom + other.Height < bottom - 1e-9) return false;
                var a = curve.GetEndPoint(0);
                var plan = curve.Transformed(Transform.CreateTranslation(new XYZ(0, 0, -a.Z)));
                return plan.Project(at).Distance <= (wall.Width + other.Width) / 2 + 1e-3;
            }).ToList();
            if (others.Count == 0) return joined;
            joined.Append(wall);
            foreach (var other in others) joined.Append(other);
            return joined;
        }
    }

    /// <summary>The location of a point-driven element.</summary>
    public class LocationPoint : Location
    {
        internal LocationPoint(XYZ point, double rotation)
        {
            Point = point;
            Rotation = rotation;
        }

        public XYZ Point { get; set; }
        public double Rotation { get; internal set; }
    }

    /// <summary>Moves, rotations, copies and mirrors of located elements; hosted elements go with their hosts.</summary>
    public static class ElementTransformUtils
    {
        public static void MoveElement(Document document, ElementId elementToMove, XYZ translation) =>
            MoveElements(document, new List<ElementId> { elementToMove }, translation);

        public static void MoveElements(Document document, ICollection<ElementId> elementsToMove, XYZ translation)
        {
            var elements = Resolve(document, elementsToMove, "move");
            foreach (var element in WithInserts(document, elements))
                Apply(element, Transform.CreateTranslation(translation), translation);
        }

        public static void RotateElement(Document document, ElementId elementToRotate, Line axis, double angle) =>
            RotateElements(document, new List<ElementId> { elementToRotate }, axis, angle);

        /// <summary>Turns the elements about the axis by the angle (radians, counterclockwise about its direction).</summary>
        public static void RotateElements(Document document, ICollection<ElementId> elementsToRotate, Line axis, double angle)
        {
            if (axis == null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The axis is null.");
            var elements = Resolve(document, elementsToRotate, "rotate");
            var rotation = Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin);
            foreach (var element in WithInserts(document, elements))
                Apply(element, rotation, XYZ.Zero);
        }

        public static ICollection<ElementId> CopyElement(Document document, ElementId elementToCopy, XYZ translation) =>
            CopyElements(document, new List<ElementId> { elementToCopy }, translation);

        /// <summary>Copies of the elements (and of the elements they host), moved by the translation; returns the copies' ids.</summary>
        public static ICollection<ElementId> CopyElements(Document document, ICollection<ElementId> elementsToCopy, XYZ translation)
        {
            var elements = Resolve(document, elementsToCopy, "copy");
            var copies = Copy(document, elements);
            foreach (var copy in copies)
                Apply(copy, Transform.CreateTranslation(translation), translation);
            return copies.Select(c => c.Id).ToList();
        }

        /// <summary>Mirrors the elements (or copies of them) in the plane; returns the copies' ids, none when the originals were mirrored.</summary>
        public static IList<ElementId> MirrorElements(Document document, ICollection<ElementId> elementsToMirror, Plane plane, bool mirrorCopies)
        {
            if (plane == null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The plane is null.");
            var elements = Resolve(document, elementsToMirror, "mirror");
            var reflection = Transform.CreateReflection(plane);
            var targets = mirrorCopies ? Copy(document, elements) : WithInserts(document, elements);
            foreach (var element in targets)
                Apply(element, reflection, XYZ.Zero);
            return mirrorCopies ? targets.Select(c => c.Id).ToList() : new List<ElementId>();
        }

        private static List<Element> Resolve(Document document, ICollection<ElementId> ids, string what)
        {
            if (document == null || ids == null)
                throw new Autodesk.Revit.Exceptions.ArgumentException($"Nothing to {what}.");
            document.RequireModifiable(what + " elements");
            var elements = new List<Element>();
            foreach (var id in ids)
            {
                var element = document.GetElement(id)
                    ?? throw new Autodesk.Revit.Exceptions.ArgumentException($"The element {id} does not exist in the document.");
                if (element is ElementType)
                    throw new Autodesk.Revit.Exceptions.ArgumentException($"The element {id} is a type and cannot be moved or copied.");
                if (!elements.Contains(element)) elements.Add(element);
            }
            return elements;
        }

        /// <summary>The elements and, after them, every element hosted by one of them that is not listed itself.</summary>
        private static List<Element> WithInserts(Document document, List<Element> elements)
        {
            var all = new List<Element>(elements);
            foreach (var element in document.GetElements())
                if (!all.Contains(element) && element.HostElement is Element host && elements.Contains(host))
                    all.Add(element);
            return all;
        }

        /// <summary>New elements copied from these (their inserts copied onto the copies), added to the document.</summary>
        private static List<Element> Copy(Document document, List<Element> elements)
        {
            var copies = new List<Element>();
            foreach (var element in elements)
            {
                var copy = CopyOne(document, element, null);
                copies.Add(copy);
                foreach (var insert in document.GetElements().Where(e => ReferenceEquals(e.HostElement, element) && !elements.Contains(e)).ToList())
                    copies.Add(CopyOne(document, insert, copy));
            }
            return copies;
        }

        private static Element CopyOne(Document document, Element element, Element newHost)
        {
            var copy = ObjectState.Clone(element);
            copy.Id = ElementId.InvalidElementId;
            copy.UniqueId = string.Empty;
            document.AddElement(copy);
            copy.Location = copy.Location;
            if (newHost != null)
                copy.GetType().GetProperty("Host", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.SetValue(copy, newHost);
            if (copy is Level) copy.SetNameUnchecked(Level.FreeName(document, "Level ", typeof(Level)));
            else if (copy is Grid) copy.SetNameUnchecked(Level.FreeName(document, string.Empty, typeof(Grid)));
            return copy;
        }

        /// <summary>Carries one element's location (and what hangs on it) through a transform.</summary>
        private static void Apply(Element element, Transform transform, XYZ translation)
        {
            switch (element.Location)
            {
                case LocationCurve location when location.Curve != null:
                    var moved = location.Curve.Transformed(transform);
                    // A mirrored wall runs the other way, so that its exterior is the mirror image of the old one.
                    location.Curve = transform.HasReflection && element is Wall ? moved.Reversed() : moved;
                    break;
                case LocationPoint point when point.Point != null:
                    point.Point = transform.OfPoint(point.Point);
                    var facing = transform.OfVector(new XYZ(Math.Cos(point.Rotation), Math.Sin(point.Rotation), 0));
                    point.Rotation = Math.Atan2(facing.Y, facing.X);
                    break;
            }
            switch (element)
            {
                case Wall wall:
                    wall.BaseOffset += translation.Z;
                    break;
                case CeilingAndFloor slab:
                    slab.HeightOffset += translation.Z;
                    slab.Profile = slab.Profile.Select(l => CurveLoop.Create(l.Select(c => c.Transformed(
                        Transform.CreateTranslation(new XYZ(0, 0, -translation.Z)).Multiply(transform))).ToList())).ToList();
                    break;
                case Level level:
                    level.Elevation += translation.Z;
                    break;
                case Grid grid when grid.Curve != null:
                    grid.SetCurve(grid.Curve.Transformed(Transform.CreateTranslation(new XYZ(0, 0, -translation.Z)).Multiply(transform)));
                    break;
                case DirectShape shape:
                    shape.SetShape(SolidBuilder.Transformed(new GeometryElement(shape.Shape), transform).ToList());
                    break;
                case Opening opening:
                    opening.BoundaryRect = opening.BoundaryRect.Select(transform.OfPoint).ToList();
                    var curves = new CurveArray();
                    foreach (Curve c in opening.BoundaryCurves) curves.Append(c.Transformed(transform));
                    opening.BoundaryCurves = curves;
                    break;
            }
        }
    }

    public static class JoinGeometryUtils
    {
        /// <summary>Elements joined by Join Geometry; the stand-in makes no such joins, so none.</summary>
        public static ICollection<ElementId> GetJoinedElements(Document document, Element element) => new List<ElementId>();
    }
}
