// Stands in for the Revit API so that the add-in builds and runs without Revit.

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class DatumPlane : Element
    {
    }

    public class Level : DatumPlane
    {
        private double _elevation;

        public double Elevation
        {
            get => _elevation;
            set
            {
                if (IsInStore) Document.RequireModifiable("move a level");
                _elevation = value;
            }
        }

        /// <summary>Elevation above the project base point; the stand-in's base point sits at zero.</summary>
        public double ProjectElevation => Elevation;

        /// <summary>A level at the elevation, named "Level N" with the first N not taken.</summary>
        public static Level Create(Document document, double elevation)
        {
            if (document == null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The document is null.");
            document.RequireModifiable("create a level");
            var level = document.AddElement(new Level { Document = document, _elevation = elevation });
            level.SetNameUnchecked(FreeName(document, "Level ", typeof(Level)));
            return level;
        }

        /// <summary>The prefix followed by the first counting number that no element of the class is named.</summary>
        internal static string FreeName(Document document, string prefix, Type type)
        {
            var taken = new HashSet<string>(document.GetElements().Where(type.IsInstanceOfType).Select(e => e.Name), StringComparer.OrdinalIgnoreCase);
            int n = 1;
            while (taken.Contains(prefix + n)) n++;
            return prefix + n;
        }
    }

    public class Grid : DatumPlane
    {
        public Curve Curve { get; private set; }

        /// <summary>A straight grid on the line, labelled with the first free number.</summary>
        public static Grid Create(Document document, Line line)
        {
            if (document == null || line == null || !line.IsBound)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The grid needs a document and a bound line.");
            if (Math.Abs(line.Direction.Z) > 1e-9)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The line of a grid must be horizontal.");
            document.RequireModifiable("create a grid");
            var grid = document.AddElement(new Grid { Document = document, Curve = line });
            grid.SetNameUnchecked(Level.FreeName(document, string.Empty, typeof(Grid)));
            return grid;
        }

        /// <summary>Grid names are unique as well; a taken one is refused.</summary>
        public override string Name
        {
            get => base.Name;
            set
            {
                if (IsInStore && Document.GetElements().OfType<Grid>().Any(g => !ReferenceEquals(g, this) && string.Equals(g.Name, value, StringComparison.OrdinalIgnoreCase)))
                    throw new Autodesk.Revit.Exceptions.ArgumentException($"The name \"{value}\" is already in use.");
                base.Name = value;
            }
        }

        /// <summary>Moves, rotates and mirrors carry the line with them.</summary>
        internal void SetCurve(Curve curve) => Curve = curve;

        internal override GeometryElement GetGeometry(Options options) =>
            new GeometryElement(Curve == null ? Array.Empty<GeometryObject>() : new GeometryObject[] { Curve });

        internal override BoundingBoxXYZ GetBoundingBox(View view) => SolidBuilder.BoxOf(Curve?.Tessellate());
    }

    public class SketchBase : Element
    {
    }

    /// <summary>A sketch: a plane and the curves drawn on it.</summary>
    public class Sketch : SketchBase
    {
        public SketchPlane SketchPlane
        {
            get => Document?.GetElement(SketchPlaneId) as SketchPlane;
            internal set => SketchPlaneId = value?.Id ?? ElementId.InvalidElementId;
        }

        internal ElementId SketchPlaneId { get; set; } = ElementId.InvalidElementId;

        /// <summary>The ids of the sketch's own elements (its curves), comma-separated so that the file form keeps them.</summary>
        internal string Members { get; set; } = string.Empty;

        internal void AddMember(ElementId id) => Members = Members.Length == 0 ? id.Value.ToString() : Members + "," + id.Value;

        public IList<ElementId> GetAllElements() =>
            Members.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(v => new ElementId(long.Parse(v)))
                .Where(id => Document?.GetElement(id) != null).ToList();
    }

    public class SketchPlane : Element
    {
        public static SketchPlane Create(Document document, Plane plane)
        {
            if (document == null || plane == null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The sketch plane needs a document and a plane.");
            document.RequireModifiable("create a sketch plane");
            return document.AddElement(new SketchPlane { Document = document, Origin = plane.Origin, Normal = plane.Normal });
        }

        /// <summary>The plane, kept as its origin and normal so that the file form keeps it.</summary>
        internal XYZ Origin { get; set; } = XYZ.Zero;
        internal XYZ Normal { get; set; } = XYZ.BasisZ;

        public Plane GetPlane() => Plane.CreateByNormalAndOrigin(Normal, Origin);
    }

    /// <summary>A line element: its geometry curve is its location curve.</summary>
    public class CurveElement : Element
    {
        public Curve GeometryCurve
        {
            get => (Location as LocationCurve)?.Curve;
            set
            {
                if (IsInStore) Document.RequireModifiable("change a curve");
                if (Location is LocationCurve location) location.Curve = value;
                else Location = new LocationCurve(value);
            }
        }

        public Element LineStyle { get; set; }

        public SketchPlane SketchPlane
        {
            get => Document?.GetElement(SketchPlaneId) as SketchPlane;
            set => SketchPlaneId = value?.Id ?? ElementId.InvalidElementId;
        }

        internal ElementId SketchPlaneId { get; set; } = ElementId.InvalidElementId;

        internal override Parameter GetBuiltInParameter(BuiltInParameter parameterId) =>
            parameterId == BuiltInParameter.CURVE_ELEM_LENGTH
                ? LiveParameter(parameterId, "Length", StorageType.Double, () => GeometryCurve?.Length ?? 0, null)
                : base.GetBuiltInParameter(parameterId);

        internal override GeometryElement GetGeometry(Options options) =>
            new GeometryElement(GeometryCurve == null ? Array.Empty<GeometryObject>() : new GeometryObject[] { GeometryCurve });

        internal override BoundingBoxXYZ GetBoundingBox(View view) => SolidBuilder.BoxOf(GeometryCurve?.Tessellate());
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
