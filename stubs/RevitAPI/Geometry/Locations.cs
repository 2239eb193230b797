// Stands in for the Revit API so that the add-in builds and runs without Revit.

using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class Location : APIObject
    {
    }

    /// <summary>The location of a curve-driven element (wall, beam, line).</summary>
    public class LocationCurve : Location
    {
        internal LocationCurve(Curve curve)
        {
            Curve = curve;
        }

        public Curve Curve { get; set; }

        /// <summary>The elements joined at end 0 or 1 (the indexed property <c>ElementsAtJoin</c>).</summary>
        public ElementArray get_ElementsAtJoin(int end) => new ElementArray();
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
        public double Rotation { get; }
    }

    public static class ElementTransformUtils
    {
        public static void MoveElement(Document document, ElementId elementToMove, XYZ translation) { }

        public static void MoveElements(Document document, ICollection<ElementId> elementsToMove, XYZ translation) { }

        public static void RotateElement(Document document, ElementId elementToRotate, Line axis, double angle) { }

        public static void RotateElements(Document document, ICollection<ElementId> elementsToRotate, Line axis, double angle) { }

        public static ICollection<ElementId> CopyElement(Document document, ElementId elementToCopy, XYZ translation) =>
            new List<ElementId>();

        public static ICollection<ElementId> CopyElements(Document document, ICollection<ElementId> elementsToCopy, XYZ translation) =>
            new List<ElementId>();

        public static IList<ElementId> MirrorElements(Document document, ICollection<ElementId> elementsToMirror, Plane plane, bool mirrorCopies) =>
            new List<ElementId>();
    }

    public static class JoinGeometryUtils
    {
        public static ICollection<ElementId> GetJoinedElements(Document document, Element element) => new List<ElementId>();
    }
}
