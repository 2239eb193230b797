using System.Diagnostics;
using Autodesk.Revit.DB;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Resolves (finding or creating) the levels, plan views, elevations and sheets the
/// Melnetro baselines are authored into and documented on.
/// </summary>
public static class MelnetroViewResolver
{
    /// <summary>One millimetre in decimal feet — how far an existing level may sit from
    /// the declared elevation before a warning is logged.</summary>
    private const double LevelToleranceFt = 1.0 / 304.8;

    /// <summary>
    /// The only view types that accept detail curves, and so may host a baseline.
    /// </summary>
    private static readonly HashSet<ViewType> DetailCurveViewTypes = new()
    {
        ViewType.FloorPlan,
        ViewType.CeilingPlan,
        ViewType.EngineeringPlan,
        ViewType.AreaPlan,
        ViewType.Section,
        ViewType.Elevation,
        ViewType.Detail,
        ViewType.DraftingView,
    };

    /// <summary>
    /// Throws unless <paramref name="view"/> is a real (non-template) view whose type can
    /// host detail curves.
    /// </summary>
    public static void RequireDetailCurveView(View view)
    {
        if (view.IsTemplate)
        {
            throw new InvalidOperationException(
                "View '" + view.Name + "' is a view template — Melnetro baselines need a real view.");
        }

        if (!DetailCurveViewTypes.Contains(view.ViewType))
        {
            throw new InvalidOperationException(
                $"View '{view.Name}' is a {view.ViewType} view, which cannot host detail curves. " +
                "Melnetro baselines need a plan, section, elevation, detail or drafting view.");
        }
    }

    /// <summary>
    /// The level named <paramref name="levelName"/>, created at
    /// <paramref name="elevationMm"/> when missing. An existing level is never moved —
    /// moving a datum moves everything hosted on it.
    /// </summary>
    public static Level EnsureLevel(Document doc, string levelName, double elevationMm, out bool created)
    {
        created = false;
        var existing = FamilyResolver.FindLevelExact(doc, levelName);
        if (existing is not null)
        {
            // The comparison is in feet, so the 1 mm tolerance must be in feet as well.
            if (Math.Abs(existing.ProjectElevation - MelnetroPlanMath.MmToFt(elevationMm)) > LevelToleranceFt)
            {
                Trace.TraceWarning(
                    $"[MelnetroViewResolver] Level '{levelName}' exists at {MelnetroPlanMath.FtToMm(existing.ProjectElevation):F1} mm but detections declare {elevationMm:F1} mm — using the existing level, NOT moving it " +
                    "(moving a datum moves everything hosted on it).");
            }

            return existing;
        }

        // The level is created first and named second; if naming throws, the new level is deleted
        // so no unnamed level remains, and the error is rethrown.
        var level = Level.Create(doc, MelnetroPlanMath.MmToFt(elevationMm));
        try
        {
            level.Name = levelName;
        }
        catch
        {
            doc.Delete(level.Id);
            throw;
        }

        created = true;
        Trace.TraceInformation(
            $"[MelnetroViewResolver] Created level '{levelName}' at {elevationMm:F1} mm " +
            $"(ElementId={level.Id.Value})");
        return level;
    }

    /// <summary>
    /// A plan view on <paramref name="level"/>: the one named
    /// <paramref name="preferredName"/> when it exists, else any floor plan on that level,
    /// else a new floor plan named after the preferred name (or the level).
    /// </summary>
    public static ViewPlan EnsurePlanView(Document doc, Level level, string preferredName, out bool created)
    {
        created = false;
        // Templates are excluded here, so a template can never be returned as the plan view.
        var plans = new FilteredElementCollector(doc)
            .OfClass(typeof(ViewPlan))
            .Cast<ViewPlan>()
            .Where(v => !v.IsTemplate)
            .ToList();

        if (!string.IsNullOrWhiteSpace(preferredName))
        {
            // A plan with the preferred name on a different level is ignored; the name match is
            // case-insensitive.
            var named = plans.FirstOrDefault(v =>
                string.Equals(v.Name, preferredName, StringComparison.OrdinalIgnoreCase)
                && v.GenLevel is not null
                && v.GenLevel.Id == level.Id);
            if (named is not null)
            {
                return named;
            }
        }

        // This fallback accepts only floor plans, so a ceiling or area plan on the level is never
        // reused.
        var onLevel = plans.FirstOrDefault(v =>
            v.GenLevel is not null
            && v.GenLevel.Id == level.Id
            && v.ViewType == ViewType.FloorPlan);
        if (onLevel is not null)
        {
            return onLevel;
        }

        var planType = FindViewFamilyType(doc, ViewFamily.FloorPlan)
            ?? throw new InvalidOperationException(
                "This document has no floor-plan view family type — a plan view for the Melnetro baselines cannot be created. Author from a project template that includes one.");
        var plan = ViewPlan.Create(doc, planType.Id, level.Id);
        // Created is set before naming, so a failed rename still reports that a view was created.
        created = true;

        var name = string.IsNullOrWhiteSpace(preferredName) ? level.Name : preferredName;
        try
        {
            plan.Name = name;
        }
        catch (Exception e)
        {
            Trace.TraceWarning(
                $"[MelnetroViewResolver] Created the plan view but could not name it '{name}': {e.Message}. Keeping Revit's name '{plan.Name}'.");
        }

        Trace.TraceInformation(
            $"[MelnetroViewResolver] Created plan view '{plan.Name}' on level '{level.Name}' " +
            $"(ElementId={plan.Id.Value})");
        return plan;
    }

    /// <summary>
    /// Creates an elevation at <paramref name="markerPointFt"/> on
    /// <paramref name="plan"/>, looking from the room side
    /// (<paramref name="roomSideUnit"/>) toward the partition, cropped to the run when its
    /// length is known, optionally placed on <paramref name="sheet"/>, and given the
    /// desired detail number. Returns the view (null when none could be made), the detail
    /// number it ended up with, and a note describing anything that did not go through.
    /// </summary>
    public static (ViewSection? View, string DetailNumber, string? Note) CreateElevation(
        Document doc,
        ViewPlan plan,
        XYZ markerPointFt,
        XYZ roomSideUnit,
        string desiredDetailNumber,
        string viewName,
        ViewSheet? sheet,
        double runLengthFt = 0)
    {
        var elevationType = FindViewFamilyType(doc, ViewFamily.Elevation);
        if (elevationType is null)
        {
            return (null, "", "no elevation view family type in this document");
        }

        // The marker takes its scale from the plan it is placed in.
        var marker = ElevationMarker.CreateElevationMarker(doc, elevationType.Id, markerPointFt, plan.Scale);
        var slot = ChooseSlot(SlotFacing(roomSideUnit.X, roomSideUnit.Y), marker.MaximumViewCount, marker.IsAvailableIndex);
        if (slot is null)
        {
            // The marker is deleted so that a failed call leaves no empty marker behind.
            doc.Delete(marker.Id);
            return (null, "", "the model's elevation marker family exposes no available view slot");
        }

        ViewSection elevation;
        try
        {
            elevation = marker.CreateElevation(doc, plan.Id, slot.Value);
        }
        catch
        {
            // The marker is removed if the elevation cannot be created, then the exception is
            // rethrown.
            doc.Delete(marker.Id);
            throw;
        }

        // Turn the marker so the view looks from the room side straight at the partition.
        var facing = new XYZ(-roomSideUnit.X, -roomSideUnit.Y, 0);
        // A zero room side skips rotation and keeps the slot's cardinal aim.
        if (facing.GetLength() > 1e-9)
        {
            try
            {
                // AngleOnPlaneTo gives the counterclockwise angle about Z, in [0, 2π). Rotating
                // the marker about a vertical axis through its point swings the slot onto the
                // facing direction. Angles of about 0 or 2π need no turn.
                var angle = SlotDirection(slot.Value).AngleOnPlaneTo(facing.Normalize(), XYZ.BasisZ);
                if (angle > 1e-9 && Math.Abs(angle - 2 * Math.PI) > 1e-9)
                {
                    ElementTransformUtils.RotateElement(
                        doc, marker.Id, Line.CreateBound(markerPointFt, markerPointFt + XYZ.BasisZ), angle);
                }
            }
            catch (Exception e)
            {
                Trace.TraceWarning(
                    $"[MelnetroViewResolver] Could not rotate marker for '{viewName}' " +
                    $"toward its partition: {e.Message} — the view keeps its cardinal slot aim.");
            }
        }

        try
        {
            elevation.Name = viewName;
        }
        catch (Exception e)
        {
            Trace.TraceWarning("[MelnetroViewResolver] Could not name elevation '" + viewName + "': " + e.Message);
        }

        // The default run length of 0 leaves the crop untouched.
        if (runLengthFt > 0)
        {
            try
            {
                var span = Regen.Time("MelnetroViewResolver");
                try
                {
                    // Regenerating first means the crop box read below reflects the marker's
                    // rotation.
                    doc.Regenerate();
                }
                finally
                {
                    span.Dispose();
                }

                // Crop horizontally to the run plus one foot each side.
                var crop = elevation.CropBox;
                // The marker point is taken into crop-box coordinates, where X runs across the
                // view. A 10 ft run gives a half-width of 6 ft, so the crop is 12 ft wide.
                var local = crop.Transform.Inverse.OfPoint(markerPointFt);
                var halfWidth = runLengthFt / 2 + 1;
                // Only the horizontal extent changes; the height (Y) and depth (Z) keep Revit's
                // defaults.
                crop.Min = new XYZ(local.X - halfWidth, crop.Min.Y, crop.Min.Z);
                crop.Max = new XYZ(local.X + halfWidth, crop.Max.Y, crop.Max.Z);
                elevation.CropBox = crop;
                elevation.CropBoxActive = true;
                elevation.CropBoxVisible = true;
            }
            catch (Exception e)
            {
                Trace.TraceWarning("[MelnetroViewResolver] Could not crop '" + viewName + "' to its partition: " + e.Message);
            }
        }

        string? note = null;
        // A failed placement becomes the note instead of an exception, so the elevation is still
        // returned.
        if (sheet is not null)
        {
            try
            {
                PlaceOnSheet(doc, sheet, elevation);
                var span = Regen.Time("MelnetroViewResolver");
                try
                {
                    // Regenerating after placement lets the Detail Number parameter read the
                    // viewport's current state.
                    doc.Regenerate();
                }
                finally
                {
                    span.Dispose();
                }
            }
            catch (Exception e)
            {
                note = "could not place on sheet '" + sheet.Name + "': " + e.Message;
            }
        }

        // This runs after sheet placement because Detail Number stays read-only until the view
        // sits on a sheet.
        var detailNumber = TrySetDetailNumber(elevation, desiredDetailNumber, ref note);
        Trace.TraceInformation(
            $"[MelnetroViewResolver] Created elevation '{elevation.Name}' (ElementId={elevation.Id.Value}), " +
            $"detailNumber='{detailNumber}'{(note == null ? "" : " — " + note)}");
        return (elevation, detailNumber, note);
    }

    /// <summary>The non-template elevation/section view named <paramref name="viewName"/>, or null.</summary>
    public static ViewSection? FindElevation(Document doc, string viewName)
        => new FilteredElementCollector(doc)
            .OfClass(typeof(ViewSection))
            .Cast<ViewSection>()
            .FirstOrDefault(v => !v.IsTemplate && string.Equals(v.Name, viewName, StringComparison.OrdinalIgnoreCase));

    /// <summary>The elevation view name for a run.</summary>
    public static string ElevationViewName(string runId) => "MFX - Elevation - " + runId;

    /// <summary>
    /// Places <paramref name="view"/> on <paramref name="sheet"/> in a four-column grid,
    /// filling after the viewports already there.
    /// </summary>
    private static void PlaceOnSheet(Document doc, ViewSheet sheet, View view)
    {
        // Viewports already on the sheet decide the next cell, so repeated calls fill the grid in
        // order.
        int placed = new FilteredElementCollector(doc, sheet.Id).OfClass(typeof(Viewport)).GetElementCount();
        var min = sheet.Outline.Min;
        var max = sheet.Outline.Max;
        // The sheet is split into 5 × 5 cells and only columns 1–4 are used, leaving the left-edge
        // cell empty. Rows count down from the top. With 5 viewports already placed, the next view
        // goes in column 2, row 2.
        double cellWidth = (max.U - min.U) / 5;
        double cellHeight = (max.V - min.V) / 5;
        double x = min.U + cellWidth * (placed % 4 + 1);
        double y = max.V - cellHeight * (placed / 4 + 1);
        Viewport.Create(doc, sheet.Id, view.Id, new XYZ(x, y, 0));
    }

    /// <summary>
    /// The marker slot that looks from the room side toward the partition:
    /// 0 = +Y, 1 = +X, 2 = −Y, 3 = −X. A zero room side falls back to slot 0.
    /// </summary>
    public static int SlotFacing(double roomSideX, double roomSideY)
    {
        // The slot is chosen from the view direction, which is the negated room side. A room side
        // of (0.6, −0.8) gives (−0.6, 0.8), so Y dominates and slot 0 is chosen.
        double x = -roomSideX;
        double y = -roomSideY;
        if (Math.Abs(x) < 1e-9 && Math.Abs(y) < 1e-9)
        {
            return 0;
        }

        // On a tie, the X axis wins.
        if (Math.Abs(x) >= Math.Abs(y))
        {
            return x >= 0 ? 1 : 3;
        }

        return y >= 0 ? 0 : 2;
    }

    /// <summary>
    /// The desired slot when it is in range and available, else the first available
    /// slot, else null.
    /// </summary>
    public static int? ChooseSlot(int desiredSlot, int maximumViewCount, Func<int, bool> isAvailable)
    {
        // An out-of-range desired slot is never passed to isAvailable; the method goes straight to
        // the scan.
        if (desiredSlot >= 0 && desiredSlot < maximumViewCount && isAvailable(desiredSlot))
        {
            return desiredSlot;
        }

        for (int slot = 0; slot < maximumViewCount; slot++)
        {
            if (isAvailable(slot))
            {
                return slot;
            }
        }

        return null;
    }

    /// <summary>The direction a marker slot looks in, per <see cref="SlotFacing"/>.</summary>
    private static XYZ SlotDirection(int slot) => slot switch
    {
        1 => XYZ.BasisX,
        2 => -XYZ.BasisY,
        3 => -XYZ.BasisX,
        _ => XYZ.BasisY,
    };

    /// <summary>
    /// Sets the view's Detail Number to <paramref name="desired"/> where Revit allows it
    /// and returns the number the view carries; the first reason it could not be set is
    /// written to <paramref name="note"/>.
    /// </summary>
    private static string TrySetDetailNumber(View view, string desired, ref string? note)
    {
        var parameter = view.get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER);
        if (parameter is null)
        {
            // The ??= keeps the first reason recorded and never overwrites an earlier note.
            note ??= "view exposes no Detail Number parameter";
            return "";
        }

        if (parameter.IsReadOnly)
        {
            // When the parameter is read-only but already holds a number, that number is returned
            // without a note.
            var current = parameter.AsString();
            if (!string.IsNullOrEmpty(current))
            {
                return current;
            }

            note ??= "Detail Number is read-only until the view is placed on a sheet";
            return "";
        }

        try
        {
            parameter.Set(desired);
            // The value Revit stored is read back rather than assuming the desired one.
            return parameter.AsString() ?? "";
        }
        catch (Exception e)
        {
            note ??= "Detail Number '" + desired + "' rejected: " + e.Message;
            return "";
        }
    }

    /// <summary>
    /// The sheet named <paramref name="sheetName"/>, created with the first title block
    /// (or none) when missing.
    /// </summary>
    public static ViewSheet EnsureSheet(Document doc, string sheetName)
    {
        var existing = new FilteredElementCollector(doc)
            .OfClass(typeof(ViewSheet))
            .Cast<ViewSheet>()
            .FirstOrDefault(s => !s.IsTemplate && string.Equals(s.Name, sheetName, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            return existing;
        }

        var titleBlock = new FilteredElementCollector(doc)
            .OfCategory(BuiltInCategory.OST_TitleBlocks)
            .WhereElementIsElementType()
            .FirstOrDefault();
        // With no title block type in the document, the sheet is created with InvalidElementId,
        // meaning no title block.
        var sheet = ViewSheet.Create(doc, titleBlock?.Id ?? ElementId.InvalidElementId);
        try
        {
            sheet.Name = sheetName;
        }
        catch (Exception e)
        {
            Trace.TraceWarning("[MelnetroViewResolver] Created sheet but could not name it '" + sheetName + "': " + e.Message);
        }

        return sheet;
    }

    /// <summary>
    /// This returns the first matching type in the collector's order.
    /// </summary>
    private static ViewFamilyType? FindViewFamilyType(Document doc, ViewFamily family)
        => new FilteredElementCollector(doc)
            .OfClass(typeof(ViewFamilyType))
            .Cast<ViewFamilyType>()
            .FirstOrDefault(v => v.ViewFamily == family);
}
