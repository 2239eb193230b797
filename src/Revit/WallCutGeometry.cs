using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Dralelor.RevitPlugin.Models;

namespace Dralelor.RevitPlugin.Revit
{
    /// <summary>
    /// The host wall's solid faces: the frame an opening's reported offset and width are measured against.
    /// </summary>
    internal static class WallCutGeometry
    {
        // Coincidence tolerance, in feet, for jamb edges and the wall bounds.
        private const double ToleranceFt = 0.001;

        /// <summary>
        /// A memoised or freshly computed per-wall cut frame. <see cref="Jambs"/> are level-local to the
        /// wall's base elevation (vertical is the frame's own z), so a cut is valid for any curve whose
        /// <em>horizontal</em> centre line and base elevation match.
        /// </summary>
        internal sealed class WallCut
        {
            /// <summary>
            /// Origin is the curve start at the base elevation, so vertical values are heights
            /// above the base level.
            /// </summary>
            internal required Frame Frame { get; init; }

            /// <summary>
            /// U is measured along the wall direction and VStart/VEnd are level-local heights. No
            /// two entries coincide within ToleranceFt in all three values.
            /// </summary>
            internal required IReadOnlyList<OpeningExtents.JambEdge> Jambs { get; init; }

            /// <summary>The solid's own extent along the wall's normal.</summary>
            internal required double WStart { get; init; }

            /// <summary>
            /// WStart never exceeds WEnd, because a cut is only built once at least one finite
            /// point on a long face was read.
            /// </summary>
            internal required double WEnd { get; init; }
        }

        /// <summary>
        /// Where measured cut-geometry time went, in <c>Stopwatch</c> ticks. Opt-in: <see cref="Timing"/>
        /// is null unless a measuring caller sets it for the current thread.
        /// </summary>
        internal sealed class GeometryTimings
        {
            /// <summary>
            /// Counts only time spent inside the fetch. The early returns for missing or unreadable
            /// geometry add nothing.
            /// </summary>
            internal long SolidFetchTicks;

            internal long FaceScanTicks;

            internal long FamilySolidTicks;

            /// <summary>
            /// Jambs kept after deduplication, summed over every wall measured while this instance
            /// is set.
            /// </summary>
            internal int JambEdges;

            /// <summary>
            /// Counts every timed call, including ones that returned null or threw.
            /// </summary>
            internal int FamilySolids;
        }

        /// <summary>
        /// Each thread sees its own value, so setting it on one thread never times work done on
        /// another.
        /// </summary>
        [ThreadStatic]
        internal static GeometryTimings? Timing;

        /// <summary>
        /// The wall's cut frame: one solid fetch and the exact jamb measurement -- or the same, memoised on
        /// the wall's curve placement and base elevation.
        /// </summary>
        internal static WallCut? Of(Wall wall, Point3D curveStart, double baseElevationFt,
            double dirX, double dirY, WallCutMemo<WallCut?>? memo)
        {
            // Without a memo every call measures afresh.
            if (memo is null)
            {
                return Of(wall, curveStart, baseElevationFt, dirX, dirY);
            }

            // The wall id selects the entry and the key must match exactly. A null result is
            // memoised like any other.
            return memo.Get(
                wall.Id.Value,
                WallCutKey.Of(curveStart.X, curveStart.Y, curveStart.Z, baseElevationFt, dirX, dirY),
                () => Of(wall, curveStart, baseElevationFt, dirX, dirY));
        }

        internal static WallCut? Of(Wall wall, Point3D curveStart, double baseElevationFt, double dirX, double dirY)
        {
            // A wall without an orientation has no outward axis, so it gets no cut.
            XYZ? normal = wall.Orientation?.Normalize();
            if (normal is null)
            {
                return null;
            }

            // The origin's z is the base elevation, not curveStart.Z. A point at z = 12.5 over a
            // base of 10.0 maps to vertical 2.5.
            var frame = new Frame(new XYZ(curveStart.X, curveStart.Y, baseElevationFt), new XYZ(dirX, dirY, 0.0), normal);

            // The wall's fine-detail solid, largest positive-volume piece: a wall may report more than one
            // Solid and only the largest is the wall itself. A solid that cannot even be read leaves a null
            // cut rather than a declared width.
            Solid? solid = null;
            long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
            try
            {
                GeometryElement? geometry = wall.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine });
                if (geometry is null)
                {
                    return null;
                }

                foreach (GeometryObject g in geometry)
                {
                    // On equal volumes the first solid read is kept.
                    if (g is Solid s && s.Volume > 0.0 && (solid is null || s.Volume > solid.Volume))
                    {
                        solid = s;
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceWarning(
                    $"[WallCutGeometry] wall {wall.Id.Value}: solid unreadable ({ex.GetType().Name}); " +
                    "openings will report a null cut rather than a declared width.");
                return null;
            }
            long t1 = System.Diagnostics.Stopwatch.GetTimestamp();
            GeometryTimings? timing = Timing;
            if (timing is not null) timing.SolidFetchTicks += t1 - t0;

            if (solid is null)
            {
                return null;
            }

            // These stay at their sentinels unless some long face yields a finite point; that case
            // is caught before the cut is built.
            double minV = double.MaxValue;
            double maxV = double.MinValue;
            var jambs = new List<OpeningExtents.JambEdge>();
            foreach (Face face in solid.Faces)
            {
                if (face is not PlanarFace planar)
                {
                    continue;
                }
                // Only the faces whose normal is (anti)parallel to the wall's orientation are the wall's
                // own long faces; end caps and top/bottom caps are skipped.
                if (Math.Abs(planar.FaceNormal.DotProduct(normal)) < 0.999)
                {
                    continue;
                }

                // The wall extent comes from the long faces' edges.
                var jambCandidates = new List<(double u, double vMin, double vMax)>();
                // These are this face's ends, used to tell the wall's own end edges from jambs.
                double faceUMin = double.MaxValue;
                double faceUMax = double.MinValue;
                foreach (EdgeArray loop in planar.EdgeLoops)
                {
                    foreach (Edge edge in loop)
                    {
                        IList<XYZ>? pts;
                        try
                        {
                            pts = edge.Tessellate();
                        }
                        catch
                        {
                            // Some edges (degenerate or parametric) refuse tessellation; the remaining
                            // loop edges still bound the face, and a face that cannot be bounded at all
                            // simply contributes no jamb.
                            continue;
                        }

                        // Fewer than two points give no span to measure.
                        if (pts is null || pts.Count < 2)
                        {
                            continue;
                        }

                        double eU = double.MaxValue;
                        double eUMax = double.MinValue;
                        double eVMin = double.MaxValue;
                        double eVMax = double.MinValue;
                        // One non-finite point drops the whole edge, including its effect on the
                        // face ends. Thickness values read before that point remain.
                        bool ok = true;
                        foreach (XYZ p in pts)
                        {
                            // Every facet point contributes; only the level-local vertical (verticalFt)
                            // feeds the jamb's span.
                            (double plan, double verticalFt, double outward) = frame.ToLocal(p);

                            // A non-finite facet point is a tessellation fault: the edge is dropped.
                            if (!Measured(plan) || !Measured(verticalFt) || !Measured(outward))
                            {
                                ok = false;
                                break;
                            }
                            if (plan < eU)
                            {
                                eU = plan;
                            }
                            if (plan > eUMax)
                            {
                                eUMax = plan;
                            }
                            if (verticalFt < eVMin)
                            {
                                eVMin = verticalFt;
                            }
                            if (verticalFt > eVMax)
                            {
                                eVMax = verticalFt;
                            }
                            if (outward < minV)
                            {
                                minV = outward;
                            }
                            if (outward > maxV)
                            {
                                maxV = outward;
                            }
                        }
                        if (!ok)
                        {
                            continue;
                        }

                        if (eU < faceUMin)
                        {
                            faceUMin = eU;
                        }
                        if (eUMax > faceUMax)
                        {
                            faceUMax = eUMax;
                        }

                        // An edge counts as vertical when its plan span is within tolerance and
                        // its height is not. Points at u 3.0000 and 3.0004 spanning 0 to 7 give a
                        // candidate at u 3.0002, spanning 0 to 7.
                        if (eUMax - eU <= ToleranceFt && eVMax - eVMin > ToleranceFt)
                        {
                            jambCandidates.Add(((eU + eUMax) / 2.0, eVMin, eVMax));
                        }
                    }
                }
                // Keep only vertical edges inside the face's ends -- the jambs -- and no duplicates.
                foreach (var (u, vMin, vMax) in jambCandidates)
                {
                    // Vertical edges at the face's ends are the wall's ends, not jambs.
                    if (Math.Abs(u - faceUMin) <= ToleranceFt || Math.Abs(u - faceUMax) <= ToleranceFt)
                    {
                        continue;
                    }

                    // An opening through both long faces leaves a matching edge on each; only the
                    // first is kept.
                    if (jambs.Any(j => Math.Abs(j.U - u) <= ToleranceFt
                        && Math.Abs(j.VStart - vMin) <= ToleranceFt
                        && Math.Abs(j.VEnd - vMax) <= ToleranceFt))
                    {
                        continue;
                    }

                    jambs.Add(new OpeningExtents.JambEdge(u, vMin, vMax));
                }
            }
            // Timing is measured from the end of the solid fetch, so it covers the scan of every
            // face.
            GeometryTimings? faceTiming = Timing;
            if (faceTiming is not null)
            {
                faceTiming.FaceScanTicks += System.Diagnostics.Stopwatch.GetTimestamp() - t1;
                faceTiming.JambEdges += jambs.Count;
            }

            // No finite point was read on any long face, so there is no thickness to report.
            if (minV > maxV)
            {
                return null;
            }

            return new WallCut { Frame = frame, Jambs = jambs, WStart = minV, WEnd = maxV };
        }

        private static bool Measured(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

        /// <summary>An opening's cut inside its wall's frame: inset straight bounds and an inner-jamb cut.</summary>
        internal static OpeningExtents.Extent? CutFor(WallCut wall, double insertCentreU) =>
            OpeningExtents.CutFromJambs(insertCentreU, wall.Jambs, wall.WStart, wall.WEnd, ToleranceFt);

        /// <summary>
        /// The opening's own fine-detail solid in the host wall's frame. <c>null</c> when Revit returns no
        /// geometry or the geometry cannot be read.
        /// </summary>
        internal static OpeningExtents.Extent? FamilySolidOf(FamilyInstance fi, Frame frame)
        {
            // With no timing set, no stopwatch reads are taken.
            GeometryTimings? timing = Timing;
            if (timing is null)
            {
                return FamilySolidOfUntimed(fi, frame);
            }

            long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
            try
            {
                return FamilySolidOfUntimed(fi, frame);
            }
            finally
            {
                // Runs even when the untimed call throws, so failed fetches are counted too.
                timing.FamilySolidTicks += System.Diagnostics.Stopwatch.GetTimestamp() - t0;
                timing.FamilySolids++;
            }
        }

        private static OpeningExtents.Extent? FamilySolidOfUntimed(FamilyInstance fi, Frame frame)
        {
            var points = new List<(double along, double vertical, double outward)>();
            try
            {
                GeometryElement? geometry = fi.get_Geometry(
                    new Options { DetailLevel = ViewDetailLevel.Fine });
                if (geometry is null)
                {
                    return null;
                }

                foreach (GeometryObject g in geometry)
                {
                    // Zero-volume solids are skipped, and a solid is never also treated as an
                    // instance.
                    if (g is Solid s)
                    {
                        if (s.Volume > 0.0)
                        {
                            Collect(s, frame, points);
                        }
                        continue;
                    }

                    // Family geometry usually arrives wrapped in an instance. GetInstanceGeometry
                    // yields it already placed, and only one level is descended.
                    if (g is GeometryInstance instance)
                    {
                        foreach (GeometryObject instanceGeometry in instance.GetInstanceGeometry())
                        {
                            if (instanceGeometry is Solid nested && nested.Volume > 0.0)
                            {
                                Collect(nested, frame, points);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A family whose geometry cannot be fetched reports no solid.
                System.Diagnostics.Trace.TraceWarning(
                    $"[WallCutGeometry] opening {fi.Id.Value}: family geometry unreadable " +
                    $"({ex.GetType().Name}); familySolid reported null.");
                return null;
            }

            return OpeningExtents.Extent.FromPoints(points);
        }

        private static void Collect(Solid solid, Frame frame,
            List<(double along, double vertical, double outward)> into)
        {
            // Edge tessellation points, not faces, bound the extent, so curved edges contribute
            // their facet points.
            foreach (Edge e in solid.Edges)
            {
                IList<XYZ>? tess;
                try
                {
                    tess = e.Tessellate();
                }
                catch
                {
                    // Parametric or degenerate edges refuse tessellation; the remaining edges still
                    // contribute.
                    continue;
                }

                if (tess is null)
                {
                    continue;
                }
                foreach (XYZ p in tess)
                {
                    into.Add(frame.ToLocal(p));
                }
            }
        }

        /// <summary>
        /// world -> wall frame: <c>along</c> is the projection onto the wall direction, <c>vertical</c> the
        /// global vertical and <c>outward</c> the projection onto the wall's normal, all measured from the
        /// wall curve start at its base elevation, so <c>vertical</c> is level-local.
        /// </summary>
        internal readonly struct Frame
        {
            private readonly XYZ _origin;
            private readonly XYZ _along;
            private readonly XYZ _outward;

            internal Frame(XYZ origin, XYZ along, XYZ outward)
            {
                _origin = origin; _along = along; _outward = outward;
            }

            internal (double along, double vertical, double outward) ToLocal(XYZ p)
            {
                XYZ d = p - _origin;
                // Vertical is the world z difference, not a projection onto a wall axis, so it
                // equals p.Z minus the base elevation.
                return (d.DotProduct(_along), d.DotProduct(XYZ.BasisZ), d.DotProduct(_outward));
            }
        }
    }
}
