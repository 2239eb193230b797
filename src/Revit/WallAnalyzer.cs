using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Dralelor.RevitPlugin.Models;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Analyzes Revit walls to extract geometry, orientation, elevation, and opening data.
/// </summary>
public static class WallAnalyzer
{
    /// <summary>
    /// Analyzes a wall by its ElementId and returns a complete geometry result.
    /// Passing a null cheap pass forces the exact path.
    /// </summary>
    public static WallGeometryResult Analyze(Document doc, long wallElementId)
        => Analyze(doc, wallElementId, null);

    /// <param name="pass">
    /// The batch's cheap measurement, or null to take the exact path that
    /// <c>Analyze</c> guarantees.
    /// </param>
    /// <param name="familySolids">
    /// Whether an opening may also be measured from its own family solid.
    /// </param>
    internal static WallGeometryResult Analyze(
        Document doc,
        long wallElementId,
        WallCheapPass pass,
        bool familySolids = true)
    {
        var wall = doc.GetElement(new ElementId(wallElementId)) as Wall;
        if (wall == null)
        {
            // Failures come back as Success = false with an Error rather than as an exception.
            return new WallGeometryResult
            {
                Success = false,
                Error = $"Element {wallElementId} is not a wall"
            };
        }

        var locationCurve = wall.Location as LocationCurve;
        if (locationCurve?.Curve == null)
        {
            return new WallGeometryResult
            {
                Success = false,
                Error = $"Wall {wallElementId} has no LocationCurve"
            };
        }

        var curve = locationCurve.Curve;
        var ends = LocationGeometry.Of(curve);
        var startPoint = ends.Start;
        var endPoint = ends.End;
        var length = ends.LengthFt;

        // Base level elevation
        ElementId? baseLevelId = wall.get_Parameter(
            BuiltInParameter.WALL_BASE_CONSTRAINT)?.AsElementId();
        // baseLevel is null when the parameter is missing or names something other than a Level.
        // In that case no door or window on the wall is declared.
        var baseLevel = baseLevelId != null ? doc.GetElement(baseLevelId) as Level : null;
        var (baseElevation, baseElevationReadError) = WallMeasurement.BaseElevation(
            baseLevel?.Elevation,
            wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)?.AsDouble());

        if (baseElevationReadError != null)
            Trace.TraceWarning(
                $"[WallAnalyzer] wall {wallElementId}: base elevation unreadable ({baseElevationReadError}); " +
                $"reported as null, no cut is measured, and a hosted opening refuses the analysis.");

        // Wall height. An unreadable height is null, not a finite 0.
        var height = wall.get_Parameter(
            BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.AsDouble();
        var (wallHeight, heightReadError) = WallMeasurement.Height(height);

        if (heightReadError != null)
            Trace.TraceWarning(
                $"[WallAnalyzer] wall {wallElementId}: height unreadable ({heightReadError}); " +
                $"reported as null, and no opening on it is clamped to a height.");

        // Wall direction unit vector
        var (unitX, unitY) = ends.PlanarUnit;

        var (level, baseLevelError) = WallMeasurement.LevelName(baseLevel?.Name);

        var wallType = wall.WallType;
        var functionName = WallMeasurement.Function((int)wallType.Function);

        // Measured opening cut: the wall's body, read once for all its openings.
        var cutView = baseElevation is { } cutBase
            ? WallCutView.For(wall, startPoint, cutBase, unitX, unitY, pass)
            : null;
        // True only for a cut view whose body comes from the type width or a readable solid.
        // Otherwise every opening keeps Cut, FamilySolid and Overhang null.
        var measured = cutView != null
            && (cutView.BodySource == "type_width" || cutView.Solid != null);

        if (cutView?.BodySource == "type_width")
            Trace.TraceInformation(
                $"[WallAnalyzer][FER978] wall {wallElementId}: body ±W/2 from its type (read_walls cheap pass); " +
                "each cut from a held pair, else off the solid.");
        else if (cutView?.Solid is { } solid)
            Trace.TraceInformation(
                $"[WallAnalyzer][FER58] wall {wallElementId}: {solid.Jambs.Count} jamb edge(s), " +
                $"thickness w=[{solid.WStart:F4},{solid.WEnd:F4}]");
        else
            Trace.TraceWarning(
                $"[WallAnalyzer] wall {wallElementId}: no readable solid, so no opening on it can " +
                "report a measured cut. Declared extents are still reported and are the numbers FER-58 exists because they are wrong on some families.");

        var openings = new List<WallOpeningInfo>();
        int unresolvedOpenings = 0;

        // Only doors and windows are kept below. Any other insert returned here is skipped without
        // being counted.
        foreach (var hostedId in ((HostObject)wall).FindInserts(
                     true, true, true, true))
        {
            if (doc.GetElement(hostedId) is not FamilyInstance fi) continue;
            var cat = fi.Category?.BuiltInCategory;
            if (cat is not (BuiltInCategory.OST_Doors or BuiltInCategory.OST_Windows))
                continue;

            var openingType = cat == BuiltInCategory.OST_Doors ? "door" : "window";

            // DECLARED coordinates — every product computed in the declared
            // frame, and every label names its frame.
            if (baseElevation is null || baseLevel is null)
            {
                // The opening is counted rather than reported. The count goes to Report, so
                // openings dropped for lack of a base are not lost silently. Only doors and
                // windows reach this point.
                unresolvedOpenings++;
                continue;
            }
            var declared = Declare(doc, fi, curve, length,
                                   baseLevel, baseElevation.Value, wallHeight);
            // An opening that Declare cannot place is skipped without adding to
            // unresolvedOpenings.
            if (declared is not { } d)
                continue;
            var (uCentre, uStart, uEnd, vStart, vEnd, width) = d;

            OpeningExtents.Extent? cut = null;
            OpeningExtents.Extent? familySolid = null;
            if (measured)
            {
                // cutView is always non-null here, because measured requires it.
                cut = cutView!.CutFor(fi, uCentre);
                familySolid = familySolids && cutView.Frame is { } frame
                    ? WallCutGeometry.FamilySolidOf(fi, frame)
                    : null;
                if (cut is null)
                    Trace.TraceWarning(
                        $"[WallAnalyzer] opening {fi.Id.Value}: no jamb pair found on the wall " +
                        $"solid, so its cut is reported NULL. The declared extents beside it are unverified.");
            }

            OpeningOverhang? overhang = null;
            // An overhang needs both a cut and a family solid, so it stays null whenever
            // familySolids is false or the cut view has no frame.
            if (cut is { } cu && familySolid is { } fs)
            {
                var (so0, so1) = OpeningExtents.Overhangs(cu, fs);
                overhang = new OpeningOverhang
                {
                    Of = fi.Id.Value,
                    Frame = wallElementId,
                    StartFt = Math.Round(so0, 6),
                    EndFt = Math.Round(so1, 6),
                };
            }

            Trace.TraceInformation(
                $"[WallAnalyzer][FER58] opening {fi.Id.Value} ({openingType}): " +
                $"declared u=[{uStart:F4},{uEnd:F4}] v=[{vStart:F4},{vEnd:F4}] | " +
                $"cut {Describe(cut)} | family {Describe(familySolid)} | " +
                $"overhang start={FmtIn(overhang?.StartFt)} end={FmtIn(overhang?.EndFt)}");

            // Width is the declared width, before any clamp. Height is vEnd - vStart, so it shows
            // the clamped extent. SillHeight is vStart in the wall's frame.
            openings.Add(new WallOpeningInfo
            {
                RevitElementId = fi.Id.Value,
                OpeningType = openingType,
                UStart = Math.Round(uStart, 6),
                UEnd = Math.Round(uEnd, 6),
                VStart = Math.Round(vStart, 6),
                VEnd = Math.Round(vEnd, 6),
                Width = Math.Round(width, 6),
                Height = Math.Round(vEnd - vStart, 6),
                SillHeight = Math.Round(vStart, 6),

                // Measured geometry is wire data, not debug output: it is the
                // only record that connects a cut to this opening.
                Cut = Wire(cut, fi.Id.Value, wallElementId),
                FamilySolid = Wire(familySolid, fi.Id.Value, wallElementId),
                Overhang = overhang
            });
        }

        // Structural layer thickness — diagnostic only, does not
        // affect any other WallResult field.
        var structuralLayer = ResolveStructuralLayerThickness(wallType);

        Trace.TraceInformation(
            $"[WallAnalyzer] Wall {wallElementId}: " +
            $"length={length:F2}ft, height={wallHeight:F2}ft, {openings.Count} openings, level={level}, " +
            $"structural_layer_thickness={structuralLayer.ThicknessFt?.ToString("F4") ?? "null"}ft, " +
            $"count={structuralLayer.LayerCount?.ToString() ?? "null"} (source={structuralLayer.Source})");

        var result = new WallGeometryResult
        {
            Success = true,
            WallElementId = wallElementId,
            StartPoint = startPoint,
            EndPoint = endPoint,
            Direction = new Point3D(Math.Round(unitX, 6), Math.Round(unitY, 6), 0.0),
            WallLengthFt = length,
            WallTypeName = wallType?.Name ?? "",
            WallFunction = functionName.Name,
            WallFunctionUnavailable = functionName.Unavailable,
            IsExterior = functionName.IsWeatherBarrier,
            Openings = openings,
            StructuralLayerThicknessFt = structuralLayer.ThicknessFt is { } ft
                ? Math.Round(ft, 6)
                : (double?)null,
            StructuralLayerCount = structuralLayer.LayerCount,
            StructuralLayerSource = structuralLayer.Source,
        };
        return WallMeasurement.Report(
            result,
            (wallHeight, heightReadError),
            (level, baseLevelError),
            (baseElevation, baseElevationReadError),
            unresolvedOpenings);
    }

    /// <summary>
    /// One opening's DECLARED placement in its wall's frame. The
    /// <c>UStart..UEnd</c> span is the DECLARED width.
    /// </summary>
    internal readonly record struct DeclaredOpening(
        double UCentre, double UStart, double UEnd,
        double VStart, double VEnd, double Width);

    /// <summary>
    /// The DECLARED placement of one door or window: <c>LocationPoint</c> for
    /// the along-wall centre, the family's own parameters for the span and the
    /// sill, and the wall's base level for the vertical datum.
    ///
    /// Returns <c>null</c> where a boundary is unknowable — no <c>LocationPoint</c>,
    /// no projection onto the curve, or non-finite geometry — and the caller
    /// skips the opening.
    /// </summary>
    internal static DeclaredOpening? Declare(
        Document doc, FamilyInstance fi, Curve curve, double wallLength,
        Level baseLevel, double baseElevation, double? wallHeight)
    {
        // Centre along the wall, from the LocationPoint.
        var point = (fi.Location as LocationPoint)?.Point;
        if (point is null)
            return null;

        var result = curve.Project(point);
        if (result is null)
            return null;

        var paramAtPoint = result.Parameter;
        var curveStart = curve.GetEndParameter(0);
        var curveEnd = curve.GetEndParameter(1);
        var curveSpan = curveEnd - curveStart;
        // Maps the projected parameter to a fraction of the curve's parameter range, then to feet
        // along the wall. Example: end parameters 0 and 10, a projected parameter of 2.5 and a 20
        // ft wall give uCentre = 5 ft. A range of 1e-10 or less would divide by nearly zero, so
        // the centre is put at the wall start instead.
        var position = curveSpan > 1e-10
            ? (paramAtPoint - curveStart) / curveSpan
            : 0.0;
        // The clamp keeps only the centre within [0, wallLength]; the tips derived from it are not
        // clamped.
        var uCentre = Math.Clamp(position * wallLength, 0.0, wallLength);

        var (width, widthSource) = ResolveOpeningWidth(fi);

        var (height, heightSource) = ResolveOpeningHeight(fi);

        // v span from the opening's own level when it reports one: sill
        // elevation is level.Elevation + INSTANCE_SILL_HEIGHT_PARAM, or the
        // head height less the opening height.
        var openingLevelZ = LevelElevationOf(doc, fi);
        // This falls back to the base level's own elevation, which excludes the wall's base
        // offset. The no-parameter fallback below uses baseElevation, which includes it.
        var siblingLevel = openingLevelZ ?? baseLevel.Elevation;
        var instSillHeight = GetPositionParam(
            fi, BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM);
        var instHeadHeight = GetPositionParam(
            fi, BuiltInParameter.INSTANCE_HEAD_HEIGHT_PARAM);

        double sillWorld;
        string sillSource;
        // The sill parameter wins over the head height when both are set. GetPositionParam has no
        // 0.01 ft floor, so a sill of 0 is kept as a real sill on the level.
        if (instSillHeight is { } sill)
        {
            sillWorld = siblingLevel + sill;
            sillSource = "INSTANCE_SILL_HEIGHT";
        }
        else if (instHeadHeight is { } head)
        {
            // Example: a level at 10 ft, a head height of 7 ft and an opening height of 6.5 ft
            // give a sill at 10.5 ft. The height here may be the 7 ft default.
            sillWorld = siblingLevel + head - height;
            sillSource = "HEAD_HEIGHT-height";
        }
        else
        {
            // The sill is put at the wall base itself, so the opening starts at the foot of the
            // wall.
            sillWorld = baseElevation;
            sillSource = "ASSUMED_wall_base";
            Trace.TraceWarning(
                $"[WallAnalyzer] opening {fi.Id}: neither INSTANCE_SILL_HEIGHT_PARAM nor " +
                "INSTANCE_HEAD_HEIGHT_PARAM is present, so its sill was ASSUMED to sit on the " +
                "wall base. Its vertical position is a guess, not a measurement.");
        }

        // uStart/uEnd are the declared width's own tips, before the clamp, so
        // scoping keeps the exporter's width semantics exactly.
        var uStart = uCentre - width / 2.0;
        // Both tips can lie outside the wall. A 3 ft opening centred at 0.5 ft gives uStart = -1.0
        // and uEnd = 2.0.
        var uEnd = uCentre + width / 2.0;

        var datum = OpeningDatum.Of(sillWorld, height, baseElevation, wallHeight);
        if (datum is not { } d)
        {
            Trace.TraceWarning(
                $"[WallAnalyzer] opening {fi.Id}: non-finite geometry " +
                $"(sillWorld={sillWorld}, height={height}, base={baseElevation}, " +
                $"wallHeight={wallHeight}); skipped rather than reported at NaN.");
            return null;
        }

        var vStart = d.VStart;
        var vEnd = d.VEnd;

        // Say plainly when the clamp moved the height.
        if (d.Clamped)
            Trace.TraceWarning(
                $"[WallAnalyzer] opening {fi.Id}: reaches {vStart + height:F4} ft in a " +
                $"{wallHeight:F4} ft wall and was CLAMPED to the wall top. The reported " +
                "height is the clamped extent, not the opening's own.");

        Trace.TraceInformation(
            $"[WallAnalyzer][COORD_DEBUG] opening {fi.Id}: fi.Location=({point.X:F4},{point.Y:F4},{point.Z:F4}), " +
            $"projected_param={paramAtPoint:F4}, end_param_0={curveStart:F4}, end_param_1={curveEnd:F4}, " +
            $"curve_length={wallLength:F4}, computed_u_center={uCentre:F4}, " +
            $"width={width:F4} (src={widthSource}), height={height:F4} (src={heightSource}), " +
            $"u_start={uStart:F4}, u_end={uEnd:F4}, " +
            $"v_start={vStart:F4}, v_end={vEnd:F4} (sill src={sillSource}, " +
            $"opening level={siblingLevel:F4}, wall base={baseElevation:F4})");

        return new DeclaredOpening(uCentre, uStart, uEnd, vStart, vEnd, width);
    }

    /// <summary>
    /// Wires an extent onto a record, rounded to six decimals, or null when
    /// there is none.
    /// </summary>
    /// <param name="e">The opening's spans in the wall's frame.</param>
    /// <param name="of">The element id the record belongs to.</param>
    /// <param name="frame">
    /// The id of the wall whose frame <c>e</c> is expressed in.
    /// </param>
    internal static MeasuredExtent? Wire(
        OpeningExtents.Extent? e, long of, long frame)
    {
        if (e is not { } x)
            return null;

        return new MeasuredExtent
        {
            Of = of,
            Frame = frame,
            UStart = Math.Round(x.UStart, 6),
            UEnd = Math.Round(x.UEnd, 6),
            VStart = Math.Round(x.VStart, 6),
            VEnd = Math.Round(x.VEnd, 6),
            WStart = Math.Round(x.WStart, 6),
            WEnd = Math.Round(x.WEnd, 6)
        };
    }

    // ---- Formatting for the COORD_DEBUG trace ---------------------------------

    private static string Describe(OpeningExtents.Extent? e)
        => e is { } x
            ? $"u=[{x.UStart:F4},{x.UEnd:F4}] v=[{x.VStart:F4},{x.VEnd:F4}] w=[{x.WStart:F4},{x.WEnd:F4}]"
            : "NULL";

    /// <summary>
    /// Converts feet to inches for the trace: 0.25 ft prints as 3.00".
    /// </summary>
    private static string FmtIn(double? ft)
        => ft is { } v ? $"{v * 12.0:F2}\"" : "n/a";

    /// <summary>
    /// Resolves the structural layer's thickness and count into the report's
    /// <c>(ThicknessFt, LayerCount, Source)</c>. Reading the
    /// <c>CompoundStructure</c> stays a Revit-side concern;
    /// <see cref="StructuralLayerService.Resolve"/> only ever sees plain values.
    /// </summary>
    private static StructuralLayerService.Resolution ResolveStructuralLayerThickness(WallType? wallType)
    {
        if (wallType is null)
            return StructuralLayerService.Resolve(
                false, false, Array.Empty<(double width, bool isStructural)>());

        // Non-basic wall kinds go through Resolve with both flags false, the same as a missing
        // type.
        if (wallType.Kind != WallKind.Basic)
            return StructuralLayerService.Resolve(
                false, false, Array.Empty<(double width, bool isStructural)>());

        CompoundStructure cs;
        try
        {
            // A throw here is caught and reported with source "exception" and null thickness and
            // count. The rest of the wall result is unaffected.
            cs = wallType.GetCompoundStructure();
        }
        catch (Exception ex)
        {
            Trace.TraceWarning(
                $"[WallAnalyzer] structural-layer resolution failed for " +
                $"wall_type='{wallType.Name}': {ex.GetType().Name}");
            return new StructuralLayerService.Resolution(null, null, "exception");
        }

        if (cs is null)
            return StructuralLayerService.Resolve(
                wallKindIsBasic: true, hasCompoundStructure: false,
                layers: Array.Empty<(double width, bool isStructural)>());

        try
        {
            // ToList enumerates inside the try, so an exception from reading any layer is caught
            // here rather than escaping later in Resolve.
            var layers = cs.GetLayers()
                .Select(l => (width: l.Width, isStructural: l.Function == MaterialFunctionAssignment.Structure))
                .ToList();

            return StructuralLayerService.Resolve(
                wallKindIsBasic: true, hasCompoundStructure: true, layers: layers);
        }
        catch (Exception ex)
        {
            Trace.TraceWarning(
                $"[WallAnalyzer] structural-layer enumeration failed for " +
                $"wall_type='{wallType.Name}': {ex.GetType().Name}");
            return new StructuralLayerService.Resolution(null, null, "exception");
        }
    }

    private static double? GetPositionParam(FamilyInstance fi, BuiltInParameter bip)
    {
        var param = fi.get_Parameter(bip);
        if (param is null || !param.HasValue) return null;
        return param.AsDouble();
    }

    /// <summary>
    /// The elevation of the level an instance actually sits on, or null when
    /// it reports none.
    ///
    /// <para>
    /// This is the datum a door/window <c>INSTANCE_SILL_HEIGHT</c> is measured
    /// from; the caller falls back to the wall's base level when it is null.
    /// </para>
    /// </summary>
    private static double? LevelElevationOf(Document doc, Element el)
    {
        // Sources are tried in order: LevelId, then the schedule level, then the family level. The
        // first id that is neither null nor invalid is final. If it is not a Level, the result is
        // null and the later sources are not tried.
        var id = el.LevelId;
        if (id is null || id == ElementId.InvalidElementId)
            id = el.get_Parameter(BuiltInParameter.SCHEDULE_LEVEL_PARAM)?.AsElementId();
        if (id is null || id == ElementId.InvalidElementId)
            id = el.get_Parameter(BuiltInParameter.FAMILY_LEVEL_PARAM)?.AsElementId();
        if (id is null || id == ElementId.InvalidElementId)
            return null;

        return doc.GetElement(id) is Level lvl ? lvl.Elevation : null;
    }

    /// <summary>
    /// A BuiltInParameter dimension as a decimal-feet value, or null when the
    /// parameter is missing, unset, or not a positive length.
    ///
    /// <para>
    /// Anything at or below 0.01 ft is rejected here rather than passed
    /// downstream as a zero-sized opening, so the caller falls through to the
    /// next candidate source.
    /// </para>
    /// </summary>
    private static double? GetDimensionParam(FamilyInstance fi, BuiltInParameter bip)
    {
        var param = fi.get_Parameter(bip);
        if (param is null || !param.HasValue) return null;
        var v = param.AsDouble();
        // 0.01 ft is 0.12 in. Any value that small, zero or negative counts as unset, so the
        // cascade moves on to the next source.
        return v > 0.01 ? v : null;
    }

    /// <summary>
    /// A named (non-built-in) dimension parameter, e.g. Width on a door family,
    /// read through LookupParameter. Returns null on missing or zero-floored
    /// values per the same rule as GetDimensionParam.
    /// </summary>
    private static double? GetNamedParam(FamilyInstance fi, string name)
    {
        var param = fi.LookupParameter(name);
        if (param is null || !param.HasValue) return null;
        var v = param.AsDouble();
        return v > 0.01 ? v : null;
    }

    /// <summary>
    /// Resolves the opening width from the cascade of available sources.
    ///
    /// Priority order (highest priority first):
    /// 1. Rough Width — named parameter on the instance, then on the type.
    /// 2. DOOR_WIDTH / FAMILY_WIDTH_PARAM — family dimension.
    /// 3. Width — named parameter on the type, then on the instance.
    ///
    /// The sources are weighed by PickDimension; with none set the width
    /// falls back to 3 ft.
    /// </summary>
    private static (double Width, string Source) ResolveOpeningWidth(FamilyInstance fi)
    {
        var roughWidthInstance = GetNamedParam(fi, "Rough Width");
        var roughWidthType = GetNamedParamFromType(fi, "Rough Width");
        var doorWidth = GetDimensionParam(fi, BuiltInParameter.DOOR_WIDTH);
        var familyWidthParam = GetDimensionParam(fi, BuiltInParameter.FAMILY_WIDTH_PARAM);
        var widthTypeNamed = GetNamedParamFromType(fi, "Width");
        var widthInstanceNamed = GetNamedParam(fi, "Width");

        return PickDimension(fi.Id.Value, "width", new[]
        {
            (roughWidthInstance, "RoughWidth(inst)"),
            (roughWidthType, "RoughWidth(type)"),
            (doorWidth, "DOOR_WIDTH"),
            (familyWidthParam, "FAMILY_WIDTH_PARAM"),
            (widthTypeNamed, "Width(type)"),
            (widthInstanceNamed, "Width(inst)"),
        }, fallback: 3.0);
    }

    private static (double Height, string Source) ResolveOpeningHeight(FamilyInstance fi)
    {
        var roughHeightInstance = GetNamedParam(fi, "Rough Height");
        var roughHeightType = GetNamedParamFromType(fi, "Rough Height");
        var doorHeight = GetDimensionParam(fi, BuiltInParameter.DOOR_HEIGHT);
        var familyHeightParam = GetDimensionParam(fi, BuiltInParameter.FAMILY_HEIGHT_PARAM);
        var heightTypeNamed = GetNamedParamFromType(fi, "Height");
        var heightInstanceNamed = GetNamedParam(fi, "Height");

        return PickDimension(fi.Id.Value, "height", new[]
        {
            (roughHeightInstance, "RoughHeight(inst)"),
            (roughHeightType, "RoughHeight(type)"),
            (doorHeight, "DOOR_HEIGHT"),
            (familyHeightParam, "FAMILY_HEIGHT_PARAM"),
            (heightTypeNamed, "Height(type)"),
            (heightInstanceNamed, "Height(inst)"),
        }, fallback: 7.0);
    }

    // Exposed as a named function so unit tests can pin the fallback
    // cascade: the first populated source wins, except that a rough
    // dimension smaller than the family's declared one is skipped.
    internal static (double Width, string Source) PickDimension(
        long openingId, string axis,
        (double? Value, string Source)[] sources, double fallback)
    {
        // The reference is read by position, not by name: entry 2, then 3, then 4. For width those
        // are DOOR_WIDTH, FAMILY_WIDTH_PARAM and Width(type); for height they are DOOR_HEIGHT,
        // FAMILY_HEIGHT_PARAM and Height(type). Reordering either caller's array changes which
        // values act as the reference. With fewer than three entries there is no reference, and no
        // rough value is ever skipped.
        var doorWidth = sources.Length > 2 ? sources[2].Value : null;
        var doorHeight = sources.Length > 3 ? sources[3].Value : null;
        var widthTypeNamed = sources.Length > 4 ? sources[4].Value : null;

        var catV = doorWidth ?? doorHeight ?? widthTypeNamed;
        Trace.TraceInformation(
            $"[WallAnalyzer][COORD_DEBUG] opening {openingId} {axis} fallback: " +
            string.Join(", ", sources.Select(s => $"{s.Source}={Fmt(s.Value)}")));

        // Return the first populated source.
        for (int i = 0; i < sources.Length; i++)
        {
            var (value, source) = sources[i];
            // Only entries 0 and 1, the rough values, are tested against the reference, and only a
            // strictly smaller one is skipped; an equal one wins. Example: Rough Width 2.5 ft with
            // DOOR_WIDTH 3.0 ft returns (3.0, "DOOR_WIDTH"), while Rough Width 3.2 ft returns the
            // rough value.
            if (value is null) continue;
            // A rough dimension smaller than the declared reference is likely a
            // stray project parameter rather than a real rough opening.
            if (i <= 1 && catV is { } t && value.Value < t)
            {
                Trace.TraceWarning(
                    $"[WallAnalyzer][COORD_DEBUG] opening {openingId} {axis} skipping {source}={value.Value:F4} " +
                    $"because it is smaller than the leaf reference {t:F4} — " +
                    $"likely a stray project parameter, not a real rough opening.");
                continue;
            }
            return (value.Value, source);
        }

        // Reached only when every source is null, which includes values of 0.01 ft or less dropped
        // by the readers. The callers pass 3 ft for width and 7 ft for height.
        return (fallback, "default");
    }

    /// <summary>
    /// Like <see cref="GetNamedParam"/> but reads from the instance's
    /// type rather than the instance itself.
    /// </summary>
    private static double? GetNamedParamFromType(FamilyInstance fi, string name)
    {
        var type = fi.Document.GetElement(fi.GetTypeId()) as ElementType;
        if (type is null) return null;
        var param = type.LookupParameter(name);
        if (param is null || !param.HasValue) return null;
        var v = param.AsDouble();
        return v > 0.01 ? v : null;
    }

    private static string Fmt(double? v) => v is { } x ? x.ToString("F4") : "null";
}
