// Stands in for the Revit API so that the add-in builds and runs without Revit.

using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class DatumPlane : Element
    {
    }

    public class Level : DatumPlane
    {
        public double Elevation { get; set; }

        /// <summary>Elevation above the project base point; the stand-in's base point sits at zero.</summary>
        public double ProjectElevation => Elevation;

        public static Level Create(Document document, double elevation) =>
            new Level { Document = document, Elevation = elevation };
    }

    public class Grid : DatumPlane
    {
        public Curve Curve { get; private set; }

        public static Grid Create(Document document, Line line) => new Grid { Document = document, Curve = line };
    }

    public class SketchBase : Element
    {
    }

    public class Sketch : SketchBase
    {
        public SketchPlane SketchPlane { get; internal set; }

        public IList<ElementId> GetAllElements() => new List<ElementId>();
    }

    public class SketchPlane : Element
    {
        private Plane _plane;

        public static SketchPlane Create(Document document, Plane plane) =>
            new SketchPlane { Document = document, _plane = plane };

        public Plane GetPlane() => _plane;
    }

    public class CurveElement : Element
    {
        public Curve GeometryCurve { get; set; }
        public Element LineStyle { get; set; }
        public SketchPlane SketchPlane { get; set; }
    }

    public class ModelCurve : CurveElement
    {
    }

    public class DetailCurve : CurveElement
    {
    }

    public class ModelCurveArray : APIObject, IEnumerable
    {
        internal List<ModelCurve> Items { get; } = new List<ModelCurve>();

        public int Size => Items.Count;

        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    public class ReferencePoint : Element
    {
        public XYZ Position { get; set; }
    }
}
