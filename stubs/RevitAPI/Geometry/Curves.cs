// Stands in for the Revit API so that the add-in builds and runs without Revit.

using System;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>A parametric curve; Line and Arc are the kinds the stand-in makes.</summary>
    public abstract class Curve : GeometryObject
    {
        private protected Curve(double startParameter, double endParameter, bool isBound)
        {
            StartParameter = startParameter;
            EndParameter = endParameter;
            IsBound = isBound;
        }

        internal double StartParameter { get; }
        internal double EndParameter { get; }

        /// <summary>Length per unit of raw parameter.</summary>
        internal abstract double ParameterScale { get; }

        internal abstract XYZ PointAt(double parameter);

        /// <summary>Raw parameter of the closest point, kept within the bounds of a bound curve.</summary>
        internal abstract double ClosestParameter(XYZ point);

        internal abstract Curve Reversed();

        /// <summary>The unit tangent at a raw parameter, in the direction of increasing parameter.</summary>
        internal abstract XYZ TangentAt(double parameter);

        /// <summary>This curve moved by a transform (Revit's CreateTransformed).</summary>
        internal abstract Curve Transformed(Transform transform);

        public bool IsBound { get; }

        public double Length => IsBound ? (EndParameter - StartParameter) * ParameterScale : double.PositiveInfinity;

        public XYZ GetEndPoint(int index) => PointAt(GetEndParameter(index));

        public double GetEndParameter(int index) => index == 0 ? StartParameter : EndParameter;

        public XYZ Evaluate(double parameter, bool normalized) =>
            PointAt(normalized ? StartParameter + parameter * (EndParameter - StartParameter) : parameter);

        public IntersectionResult Project(XYZ point)
        {
            double parameter = ClosestParameter(point);
            XYZ onCurve = PointAt(parameter);
            return new IntersectionResult(onCurve, parameter, onCurve.DistanceTo(point));
        }

        public virtual IList<XYZ> Tessellate() => new List<XYZ> { GetEndPoint(0), GetEndPoint(1) };
    }

    /// <summary>A straight line; the raw parameter is the distance from its start.</summary>
    public class Line : Curve
    {
        /// <summary>Revit's short-curve tolerance (Application.ShortCurveTolerance): 1/256 ft.</summary>
        internal const double ShortCurveTolerance = 1.0 / 256;

        private Line(XYZ origin, XYZ direction, double length, bool isBound)
            : base(0, length, isBound)
        {
            Origin = origin;
            Direction = direction;
        }

        /// <summary>
        /// Internal in this stub, whereas Revit exposes a line's origin publicly.
        /// </summary>
        internal XYZ Origin { get; }

        public XYZ Direction { get; }

        internal override double ParameterScale => 1;

        /// <summary>The segment between two points; Revit refuses one shorter than its short-curve tolerance.</summary>
        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            if (endpoint1 == null || endpoint2 == null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("An end point of the line is null.");
            if (endpoint1.DistanceTo(endpoint2) < ShortCurveTolerance)
                throw new Autodesk.Revit.Exceptions.ArgumentException(
                    "Curve length is too small for Revit's tolerance (as identified by Application.ShortCurveTolerance).");
            return Segment(endpoint1, endpoint2);
        }

        /// <summary>A bound line without the tolerance check (edges of the stand-in's own solids).</summary>
        internal static Line Segment(XYZ endpoint1, XYZ endpoint2)
        {
            double length = endpoint1.DistanceTo(endpoint2);
            return new Line(endpoint1, length > 0 ? (endpoint2 - endpoint1) / length : XYZ.BasisX, length, true);
        }

        public static Line CreateUnbound(XYZ origin, XYZ direction) => new Line(origin, direction.Normalize(), 0, false);

        internal override XYZ PointAt(double parameter) => Origin + Direction * parameter;

        internal override double ClosestParameter(XYZ point)
        {
            double parameter = (point - Origin).DotProduct(Direction);
            return IsBound ? Math.Clamp(parameter, StartParameter, EndParameter) : parameter;
        }

        internal override Curve Reversed() =>
            IsBound ? Segment(GetEndPoint(1), GetEndPoint(0)) : CreateUnbound(Origin, -Direction);

        internal override XYZ TangentAt(double parameter) => Direction;

        internal override Curve Transformed(Transform transform) =>
            IsBound
                ? Segment(transform.OfPoint(GetEndPoint(0)), transform.OfPoint(GetEndPoint(1)))
                : CreateUnbound(transform.OfPoint(Origin), transform.OfVector(Direction));
    }

    /// <summary>A circular arc; the raw parameter is the angle in radians from its start.</summary>
    public class Arc : Curve
    {
        private Arc(XYZ center, double radius, XYZ xDirection, XYZ yDirection, double endAngle)
            : base(0, endAngle, true)
        {
            Center = center;
            Radius = radius;
            XDirection = xDirection;
            YDirection = yDirection;
        }

        /// <summary>
        /// Internal in this stub, whereas Revit exposes an arc's centre, X direction and Y
        /// direction publicly.
        /// </summary>
        internal XYZ Center { get; }
        internal XYZ XDirection { get; }
        internal XYZ YDirection { get; }

        public double Radius { get; }

        internal override double ParameterScale => Radius;

        /// <summary>The arc from <paramref name="end0"/> through <paramref name="pointOnArc"/> to <paramref name="end1"/>.</summary>
        public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc)
        {
            // Circumcentre of the three points, then a frame whose counterclockwise sense runs end0 → pointOnArc → end1.
            XYZ u = pointOnArc - end0, v = end1 - end0, w = u.CrossProduct(v);
            // This stub makes no check on the three points; Revit rejects collinear or coincident
            // points, but here they make ww zero, so the centre comes out non-finite instead of an
            // exception being thrown.
            double ww = w.DotProduct(w);
            XYZ center = end0 + (v.CrossProduct(w) * u.DotProduct(u) + w.CrossProduct(u) * v.DotProduct(v)) / (2 * ww);
            XYZ normal = (pointOnArc - end0).CrossProduct(end1 - pointOnArc).Normalize();
            XYZ x = (end0 - center).Normalize();
            XYZ y = normal.CrossProduct(x);
            XYZ toEnd = end1 - center;
            double endAngle = Math.Atan2(toEnd.DotProduct(y), toEnd.DotProduct(x));
            if (endAngle <= 0)
                endAngle += 2 * Math.PI;
            return new Arc(center, end0.DistanceTo(center), x, y, endAngle);
        }

        internal override XYZ PointAt(double parameter) =>
            Center + (XDirection * Math.Cos(parameter) + YDirection * Math.Sin(parameter)) * Radius;

        internal override double ClosestParameter(XYZ point)
        {
            XYZ d = point - Center;
            double angle = Math.Atan2(d.DotProduct(YDirection), d.DotProduct(XDirection));
            if (angle < 0)
                angle += 2 * Math.PI;
            if (angle <= EndParameter)
                return angle;
            // Outside the sweep: the nearer end, by angle.
            return angle - EndParameter < 2 * Math.PI - angle ? EndParameter : StartParameter;
        }

        internal override Curve Reversed() =>
            Create(GetEndPoint(1), GetEndPoint(0), PointAt((StartParameter + EndParameter) / 2));

        internal override XYZ TangentAt(double parameter) =>
            (YDirection * Math.Cos(parameter) - XDirection * Math.Sin(parameter)).Normalize();

        internal override Curve Transformed(Transform transform) =>
            Create(transform.OfPoint(GetEndPoint(0)), transform.OfPoint(GetEndPoint(1)),
                transform.OfPoint(PointAt((StartParameter + EndParameter) / 2)));

        public override IList<XYZ> Tessellate()
        {
            // In this stub the points are spaced at a fixed angle of π/24 (7.5°), with at least
            // two segments; a quarter circle gives 12 segments and 13 points. Revit chooses its
            // own spacing, so point counts can differ.
            int segments = Math.Max(2, (int)Math.Ceiling((EndParameter - StartParameter) / (Math.PI / 24)));
            var points = new List<XYZ>(segments + 1);
            for (int i = 0; i <= segments; i++)
                points.Add(PointAt(StartParameter + (EndParameter - StartParameter) * i / segments));
            return points;
        }
    }

    /// <summary>The closest point found by <see cref="Curve.Project"/>.</summary>
    public class IntersectionResult : APIObject
    {
        internal IntersectionResult(XYZ xyzPoint, double parameter, double distance)
        {
            XYZPoint = xyzPoint;
            Parameter = parameter;
            Distance = distance;
        }

        public XYZ XYZPoint { get; }
        public double Parameter { get; }
        public double Distance { get; }
    }

    /// <summary>An ordered chain of curves.</summary>
    public class CurveLoop : IEnumerable<Curve>
    {
        private readonly List<Curve> _curves = new List<Curve>();

        /// <summary>
        /// This stub takes the curves as given, with no check that each one ends where the next
        /// begins; Revit refuses curves that do not form a contiguous chain, both here and in
        /// Append.
        /// </summary>
        public static CurveLoop Create(IList<Curve> curves)
        {
            var loop = new CurveLoop();
            loop._curves.AddRange(curves);
            return loop;
        }

        public void Append(Curve curve) => _curves.Add(curve);

        /// <summary>Whether the chain fails to close: an end that does not meet the next curve's start.</summary>
        public bool IsOpen()
        {
            for (int i = 0; i < _curves.Count; i++)
                if (!_curves[i].IsBound || _curves[i].GetEndPoint(1).DistanceTo(_curves[(i + 1) % _curves.Count].GetEndPoint(0)) > 1e-6)
                    return true;
            return _curves.Count == 0;
        }

        /// <summary>Reverses the loop: the curves in reverse order, each reversed.</summary>
        public void Flip()
        {
            _curves.Reverse();
            for (int i = 0; i < _curves.Count; i++)
                _curves[i] = _curves[i].Reversed();
        }

        public IEnumerator<Curve> GetEnumerator() => _curves.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CurveArray : APIObject, IEnumerable
    {
        private readonly List<Curve> _curves = new List<Curve>();

        public int Size => _curves.Count;

        public void Append(Curve curve) => _curves.Add(curve);

        public IEnumerator GetEnumerator() => _curves.GetEnumerator();
    }

    public abstract class Surface : APIObject
    {
    }

    public class Plane : Surface
    {
        private Plane(XYZ normal, XYZ origin)
        {
            Normal = normal;
            Origin = origin;
        }

        public XYZ Normal { get; }
        public XYZ Origin { get; }

        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin) => new Plane(normal.Normalize(), origin);
    }

    public class Outline : APIObject
    {
        public Outline(XYZ minimumPoint, XYZ maximumPoint)
        {
            MinimumPoint = minimumPoint;
            MaximumPoint = maximumPoint;
        }

        public XYZ MinimumPoint { get; set; }
        public XYZ MaximumPoint { get; set; }
    }

    public class BoundingBoxXYZ : APIObject
    {
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;
    }

    public class BoundingBoxUV : APIObject
    {
        public UV Min { get; set; }
        public UV Max { get; set; }
    }
}
