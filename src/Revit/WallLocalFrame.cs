using Autodesk.Revit.DB;
using Dralelor.RevitPlugin.Models;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// A host wall's own reference frame. U runs along the wall's straight location
/// line from its start, W is the wall's outward normal, and V is world up. The
/// origin sits on the structural core's mid-plane at the wall's base.
///
/// <para>
/// Built for one use and not held across separate requests. The host wall can be
/// moved, retyped, or demolished between two requests, and a stored frame would
/// then be wrong.
/// </para>
/// </summary>
internal sealed class WallLocalFrame
{
    private readonly XYZ _origin;
    private readonly XYZ _along;
    private readonly XYZ _outward;
    private readonly Extents _extent;

    /// <summary>
    /// The host's framing envelope: its length, its height, and its body's extent
    /// along W relative to the core plane. A host that reports no height is declined
    /// with <c>host_not_usable</c>.
    /// </summary>
    internal HostFramingEnvelope.Wall ReadExtent()
    {
        var length = _extent.LengthFt;
        var height = _extent.HeightFt;
        if (height is null)
            throw new BatchElementException(
                "host_not_usable",
                $"Host wall {_extent.WallId} reports no height, so its framing envelope is undefined.");
        // height is proven non-null above, so .Value cannot throw.
        return new HostFramingEnvelope.Wall(length, height.Value, _extent.WMinFt, _extent.WMaxFt);
    }

    private WallLocalFrame(XYZ origin, XYZ along, XYZ outward, Level hostLevel, Extents extent)
    {
        _origin = origin;
        _along = along;
        _outward = outward;
        HostLevel = hostLevel;
        _extent = extent;
    }

    /// <summary>The wall-local coordinates (u along host, v above origin, w perpendicular) of a world point.</summary>
    internal HostFramingEnvelope.Local ToLocal(XYZ world)
    {
        var offset = world - _origin;
        // v is the raw Z difference because V is world up. u and w invert ToWorld only while along
        // and outward are perpendicular unit vectors. Example: origin (0,0,10), along +X, outward
        // +Y; world (3,0.5,12) gives u 3, v 2, w 0.5.
        return new HostFramingEnvelope.Local(offset.DotProduct(_along), offset.Z, offset.DotProduct(_outward));
    }

    /// <summary>The world elevation of the frame's origin: base level plus base offset.</summary>
    internal double BaseElevationFt => _origin.Z;

    /// <summary>
    /// The along-run direction in plan, as read from the host's own straight
    /// location line by <see cref="Of"/>.
    /// </summary>
    internal Point3D AlongPlan => new(_along.X, _along.Y, 0);

    internal Level HostLevel { get; }

    /// <summary>The world point at wall-local (u along host, v above host, w perpendicular).</summary>
    internal XYZ ToWorld(double uFt, double vFt, double wFt) =>
        _origin + (_along * uFt) + (_outward * wFt) + (XYZ.BasisZ * vFt);

    /// <summary>
    /// The host wall's own frame: its location-curve start, its base level elevation,
    /// and — the half this exists to supply — the perpendicular at which its STRUCTURAL
    /// CORE's mid-plane actually lies. Throws a typed <see cref="BatchElementException"/>
    /// rather than falling back to the location curve: placing on the exterior face line
    /// while reporting success was the defect, and an answer that cannot be produced
    /// correctly is a refusal, not a guess.
    /// </summary>
    internal static WallLocalFrame Of(Document doc, Wall wall)
    {
        // The property pattern matches only when Location is a LocationCurve whose Curve is
        // non-null, so both a missing location and a missing curve decline here.
        if (wall.Location is not LocationCurve { Curve: { } hostCurve })
            throw new BatchElementException(
                "host_not_usable",
                $"Host wall {wall.Id.Value} has no location curve, so no wall-local frame exists.");

        // Only a straight location line has one along direction and one normal.
        if (hostCurve is not Line)
            throw new BatchElementException(
                "host_not_straight",
                $"Host wall {wall.Id.Value} is curved. Wall-local coordinates assume a straight " +
                "wall: u runs along one direction and w from one normal, and on an arc both turn. Frame a straight " +
                "wall, or use place_framing with world coordinates, which makes no assumption about the host's shape.");

        // Read once: the start point and the plan direction come from the same measurement.
        var ends = LocationGeometry.Of(hostCurve);
        // along has zero Z, so u measures distance in plan along the run, and v stays independent
        // of it.
        var (dx, dy) = ends.PlanarUnit;
        var along = new XYZ(dx, dy, 0);
        XYZ? outwardOrNull = wall.Orientation?.Normalize();
        if (outwardOrNull is not { } outward)
            throw new BatchElementException(
                "host_not_usable",
                $"Host wall {wall.Id.Value} reports no orientation, so the offset axis is undefined.");

        // The wall body's own extent along the outward axis, measured from its solid.
        if (BodyExtentFt(wall, ends.Start, outward) is not { } extent)
            throw new BatchElementException(
                "host_not_usable",
                $"Host wall {wall.Id.Value} has no readable solid, so the framing datum cannot be measured. " +
                "Declined rather than placed on an inferred one: inferring it is the defect this measurement replaces.");

        // The core plane must lie inside the measured body; a host where it does not
        // is declined here, once, for every consumer of this frame.
        var curveFromExteriorFt = CoreMidOffsetFt(wall, extent.Max);
        // The tolerance is zero, so a core plane exactly on a body face is judged only by
        // WallCoreDatum's own boundary rule.
        if (!WallCoreDatum.IsPlaneInsideBody(curveFromExteriorFt, extent.Min, extent.Max, 0))
            throw WallCoreDatum.PlaneOutsideHost(wall.Id.Value, curveFromExteriorFt, extent.Min, extent.Max);

        var levelElement = doc.GetElement(wall.LevelId) as Level;
        if (levelElement is null)
            throw new BatchElementException(
                "host_not_usable",
                $"Host wall {wall.Id.Value} has no base level, so the vertical datum is undefined.");

        // A missing base-offset parameter is read as zero here, so only a missing level declines
        // the vertical datum.
        var baseOffset = wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)?.AsDouble() ?? 0;
        var start = ends.Start;

        // Example: level at 10 ft, base offset 0.5 ft, core offset -0.25 ft puts the origin at Z
        // 10.5, shifted 0.25 ft opposite outward from the curve start.
        var origin = new XYZ(start.X, start.Y, levelElement.Elevation + baseOffset) + (outward * curveFromExteriorFt);
        var extents = new Extents(
            wall.Id.Value,
            hostCurve.Length,
            wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.AsDouble(),
            // Relative to the core plane rather than the location line.
            extent.Min - curveFromExteriorFt,
            extent.Max - curveFromExteriorFt);
        return new WallLocalFrame(origin, along, outward, levelElement, extents);
    }

    /// <summary>
    /// The perpendicular, in feet from the host's CURVE along <c>outward</c>, at which its
    /// structural core's mid-plane lies. Thin over <see cref="WallCoreDatum.OffsetToCoreMidFt"/>:
    /// the geometry is read here, the offset is computed there.
    /// <para>
    /// Throws rather than returning the curve on any read failure — the curve is not on the
    /// core this places against for any wall without symmetric face layers, and a confident
    /// wrong plane is the bug the caller exists to fix.
    /// </para>
    /// </summary>
    private static double CoreMidOffsetFt(Wall wall, double curveFromExteriorFt)
    {
        var wallType = wall.WallType;
        CompoundStructure? structure;
        try
        {
            structure = wallType?.GetCompoundStructure();
        }
        catch
        {
            // Revit throws rather than returning null for a wall type that has never
            // materialised its structure. Decline identically to a null read.
            structure = null;
        }
        if (structure is null)
            throw NoCore(wall, "its type has no compound structure");

        IList<CompoundStructureLayer>? layers = structure.GetLayers();
        if (layers is null || layers.Count == 0)
            throw NoCore(wall, "its compound structure reports no layers");

        // Widths keep the layer order, so the core indices read below address this same list.
        var widthsFt = new List<double>(layers.Count);
        foreach (var layer in layers)
            widthsFt.Add(layer.Width);

        // A structure that cannot name its core band throws here; that is the same decline.
        int firstCore;
        int lastCore;
        try
        {
            firstCore = structure.GetFirstCoreLayerIndex();
            lastCore = structure.GetLastCoreLayerIndex();
        }
        catch
        {
            throw NoCore(wall, "its compound structure cannot name a core band");
        }

        // A null offset means the core band is unusable and becomes the same no_structural_core
        // decline.
        var offsetFt = WallCoreDatum.OffsetToCoreMidFt(widthsFt, firstCore, lastCore, curveFromExteriorFt);
        return offsetFt
            ?? throw NoCore(wall, "its layer stack has no usable structural core");
    }

    /// <summary>
    /// The wall body's extents along the host CURVE'S OWN ORIGIN, measured by projecting
    /// its solid's edges onto <paramref name="outward"/> — Revit's own geometry rather than a
    /// parameter. Null when no solid with volume can be read.
    /// </summary>
    private static (double Min, double Max)? BodyExtentFt(Wall wall, Point3D curveStart, XYZ outward)
    {
        Solid? solid = null;
        try
        {
            // Fine detail is requested so the solid includes the layers the measured extent
            // depends on.
            var geometry = wall.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine });
            if (geometry is null)
                return null;
            foreach (var obj in geometry)
            {
                // Only solids with positive volume count, and the largest wins, so empty or
                // zero-volume geometry never sets the extent.
                if (obj is Solid candidate && candidate.Volume > 0 && (solid is null || candidate.Volume > solid.Volume))
                    solid = candidate;
            }
        }
        catch
        {
            return null;
        }
        if (solid is null)
            return null;

        var origin = new XYZ(curveStart.X, curveStart.Y, curveStart.Z);
        // These sentinels stay crossed only if no edge yields an endpoint, which the min <= max
        // check turns into null.
        var min = double.MaxValue;
        var max = double.MinValue;
        foreach (Edge edge in solid.Edges)
        {
            var curve = edge.AsCurve();
            if (curve is null)
                continue;
            foreach (var end in new[] { curve.GetEndPoint(0), curve.GetEndPoint(1) })
            {
                // Only the outward component counts, so the start point's height does not affect
                // the extent.
                var projected = (end - origin).DotProduct(outward);
                if (projected < min) min = projected;
                if (projected > max) max = projected;
            }
        }
        return min <= max ? (min, max) : null;
    }

    private static BatchElementException NoCore(Wall wall, string why) =>
        new(
            "no_structural_core",
            $"Host wall {wall.Id.Value} declined: {why}. Framing is positioned from the core " +
            "mid-plane, and placing it on the location curve instead would put members on a different plane while reporting success.");

    private sealed record Extents(long WallId, double LengthFt, double? HeightFt, double WMinFt, double WMaxFt);
}
