using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Dralelor.RevitPlugin.Models;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Result of a column host attempt.
/// </summary>
public sealed record ColumnHostResult(Element Host, string Tier);

/// <summary>
/// Tier-1 COLUMN host strategy — sizes a structural column family from the
/// bundle's rect/circle section and places it through
/// <see cref="ColumnPlacer"/> at the command's location.
/// </summary>
public sealed class FamilyColumnHostStrategy : IColumnHostStrategy
{
    /// <summary>
    /// Throws for a section it cannot size, and the creator's general catch then falls back to
    /// DirectShape. Rotation is handed to ColumnPlacer through RotationDeg rather than applied
    /// afterwards.
    /// </summary>
    public ColumnHostResult Create(
        Document doc, CreateCxrColumnHostCommand cmd,
        GeneratedConcreteSolidDto solid, List<string> warnings)
    {
        var dims = ColumnHostTierResolver.ExtractFamilyDims(solid.OuterLoop);
        if (dims is null)
            throw new InvalidOperationException(
                $"Section of '{solid.SolidId}' is not a rect/circle the " +
                "Tier-1 family path can size — route to DirectShape");
        var (shape, widthFt, depthFt, diameterFt) = dims.Value;

        var bundle = cmd.Bundle;
        // RotationDeg is normalised into [0, 360) because C# % keeps the sign of the dividend. For
        // -90: -90 % 360 = -90, plus 360 = 270, % 360 = 270. For 450: 90 + 360 = 450, % 360 = 90.
        var cd = new ElementCommand
        {
            Action = "place_column",
            BimElementId = cmd.ColumnId,
            Position = cmd.Position,
            LevelName = cmd.LevelName,
            TopConstraintLevel = cmd.TopConstraintLevel,
            TopOffsetFt = cmd.TopOffsetFt,
            BaseOffsetFt = cmd.BaseOffsetFt,
            // Design length is the concrete solid's height (m→ft).
            HeightFt = CxrPlanMath.MToFt(solid.HeightM),
            Shape = shape,
            WidthFt = widthFt,
            DepthFt = depthFt,
            DiameterFt = diameterFt,
            RotationDeg = cmd.RotationDeg is { } rot
                ? (rot % 360.0 + 360.0) % 360.0
                : null,
            FamilyName = bundle.Family ?? solid.Family,
            TypeName = null,
            Label = bundle.TypeMark ?? solid.TypeMark
        };

        // Level-elevation mis-mapping guard: the host follows the level, the
        // cage is threaded from the plan's base elevation — a mis-mapping
        // lifts every bar by the level delta.
        var levels = new FilteredElementCollector(doc)
            .OfClass(typeof(Level)).Cast<Level>()
            .Where(l => l.Name == (cmd.LevelName ?? ""))
            .ToList();
        // The level name must match exactly, and with several same-named levels the first wins.
        // With no match, no elevation check is made on this path.
        var lvl = levels.FirstOrDefault();
        if (lvl is not null)
        {
            var planBaseFt = CxrPlanMath.MToFt(solid.BaseElevationM);
            var deltaFt = Math.Abs(lvl.Elevation - planBaseFt);
            // The tolerance is 0.01 ft, about 3 mm. Above it the mismatch is only warned about and
            // placement still goes ahead.
            if (deltaFt > 0.01)
            {
                warnings.Add(
                    $"level '{lvl.Name}' elevation {lvl.Elevation:F3}ft differs from the " +
                    $"plan base_elevation {planBaseFt:F3}ft by {deltaFt:F3}ft — the host follows the " +
                    "level and the baked cage is lifted to match; verify the Level Manager mapping");
            }
        }

        var column = ColumnPlacer.Place(doc, cd);
        Trace.TraceInformation(
            $"[FamilyColumnHostStrategy] Placed family host: ElementId={column.Id.Value}, " +
            $"solidId='{solid.SolidId}', shape={shape}, " +
            $"height={solid.HeightM:F3}m");
        return new ColumnHostResult(column, "family");
    }
}

/// <summary>
/// Tier-2 COLUMN host — DirectShape vertical extrusion on
/// BuiltInCategory.OST_StructuralColumns. No column type family required —
/// the reliable fallback.
///
/// Vertical orientation is critical: CreateExtrusionGeometry is passed
/// <see cref="XYZ.BasisZ"/> so the polygon is swept upward by the solid's
/// height, never along a plan axis.
/// </summary>
public sealed class DirectShapeColumnHostStrategy : IColumnHostStrategy
{
    /// <summary>
    /// With no position, the profile is anchored at the origin.
    /// </summary>
    public ColumnHostResult Create(
        Document doc, CreateCxrColumnHostCommand cmd,
        GeneratedConcreteSolidDto solid, List<string> warnings)
    {
        var anchorX = cmd.Position?.X ?? 0;
        var anchorY = cmd.Position?.Y ?? 0;
        // Loops are built at Z = 0 and raised afterwards by a single move.
        var loops = CxrGeometry.ToLoops(solid, anchorX, anchorY);
        double heightFt = CxrPlanMath.MToFt(solid.HeightM);

        // VERTICAL extrusion — XYZ.BasisZ is non-negotiable for a column.
        var danglingSolidElement = GeometryCreationUtilities.CreateExtrusionGeometry(
            loops, XYZ.BasisZ, heightFt);
        // A null result is not a valid host.
        switch (danglingSolidElement)
        {
        // Only a Solid can become the DirectShape's shape. Anything else, including null, falls to
        // the throw below.
        case Solid danglingSolid:
        {
            var catId = new ElementId(BuiltInCategory.OST_StructuralColumns);
            var ds = DirectShape.CreateElement(doc, catId);
            ds.SetShape(new List<GeometryObject>
            {
                danglingSolid
            });
            var levels = new FilteredElementCollector(doc)
                .OfClass(typeof(Level)).Cast<Level>()
                .Where(l => l.Name == (cmd.LevelName ?? ""))
                .ToList();
            var level = levels.FirstOrDefault();
            double planBaseFt = CxrPlanMath.MToFt(solid.BaseElevationM);
            // Base Z is the level elevation, or the plan base when no level matched, plus the base
            // offset. For example, a level at 10 ft with a 0.5 ft offset gives 10.5 ft.
            double zElevFt = (level?.Elevation ?? planBaseFt) +
                             (cmd.BaseOffsetFt ?? 0);
            if (level is not null)
            {
                // Guard against a wrong Level Manager mapping: the host follows
                // the level, but the bake geometry is threaded from the plan's
                // base_elevation — a mis-mapping lifts the cage by the level
                // delta. Surface it rather than bake silently.
                var deltaFt = Math.Abs(level.Elevation - planBaseFt);
                if (deltaFt > 0.01)
                {
                    warnings.Add(
                        $"level '{level.Name}' elevation {level.Elevation:F3}ft differs from the " +
                        $"plan base_elevation {planBaseFt:F3}ft by {deltaFt:F3}ft — the DirectShape host " +
                        "follows the level and the baked cage is lifted to match; verify the Level Manager mapping");
                }
            }
            else if (!string.IsNullOrWhiteSpace(cmd.LevelName))
            {
                warnings.Add(
                    $"level '{cmd.LevelName}' not found in the model; DirectShape host placed at the " +
                    $"plan base_elevation {planBaseFt:F3}ft instead of a mapped level");
            }
            // A base within 1e-9 ft of zero needs no move.
            if (Math.Abs(zElevFt) > 1e-9)
            {
                var move = new XYZ(0, 0, zElevFt);
                ElementTransformUtils.MoveElement(doc, ds.Id, move);
            }

            // Write canonical Origin/Sync ID identity (shared param).
            SharedParameterHelper.WriteOriginAndSyncId(ds, cmd.ColumnId);
            Trace.TraceInformation(
                $"[DirectShapeColumnHostStrategy] Created DirectShape host " +
                $"ElementId={ds.Id.Value} for '{solid.SolidId}' " +
                $"(level='{cmd.LevelName}', baseZ={zElevFt:F3}ft, planBase={solid.BaseElevationM:F3}m, " +
                $"height={solid.HeightM:F3}m)");
            return new ColumnHostResult(ds, "directshape");
        }
        default:
            // No element has been created yet when this throws, so the model is unchanged.
            string typeName = danglingSolidElement?.GetType().Name ?? "null";
            throw new InvalidOperationException(
                $"DirectShape '{solid.SolidId}': CreateExtrusionGeometry returned {typeName}, not a Solid — invalid rebar host");
        }
    }
}
