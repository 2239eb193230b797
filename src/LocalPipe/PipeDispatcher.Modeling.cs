/*
 * Each handler turns one JSON request into a single Revit model change. Field parsing and the
 * cheap checks run first and return an error reply early on bad input. The handler then hands a
 * lambda to Marshal, which resolves the target document, types, levels or hosts and builds a
 * readable action sentence. That sentence and an apply delegate go to WriteGate.CommitWrite. The
 * place_in_host, place_on_curve, create_wall and create_floor handlers also wrap the commit in a
 * SingleUndo scope and pass its result through WithProvenance, using the plan fingerprint and
 * element reference read from the request before marshalling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Dralelor.RevitPlugin.LocalPipe;

internal static partial class PipeDispatcher
{
    // --- place_in_host : hand a loaded FAMILY INSTANCE to an existing wall so Revit opens the hole --

    private static async Task<string> HandlePlaceInHostAsync(JsonNode node, string requestId)
    {
        // Both symbolId and type are optional here; ResolveSymbol receives both and decides which
        // family type is meant. GetValue<long> throws, rather than yielding null, when the field
        // is present but not a number.
        long? symbolId = node["symbolId"]?.GetValue<long>();
        string? typeRef = FlexString(node["type"]);
        // hostId is the only field whose absence is refused before anything else is read.
        long? hostId = node["hostId"]?.GetValue<long>();
        if (hostId == null)
            return Error(requestId, "place_in_host requires 'hostId' (the wall to host on).");

        // Units default to mm and are lower-cased, so "MM" and "mm" behave the same. The factor
        // scales request-unit coordinates into the XYZ handed to Revit.
        string units = (FlexString(node["units"]) ?? "mm").ToLowerInvariant();
        // Unknown units are rejected.
        double factor = FamilyEditPlan.UnitFactor(units) ?? throw new ArgumentException(
            $"Unknown units '{units}'. Valid: mm, cm, m, in, ft, internal.");

        // A missing flag means false; a present value that is not a JSON boolean makes GetValue
        // throw.
        bool flipFacing = node["flipFacing"]?.GetValue<bool>() ?? false;
        bool flipHand   = node["flipHand"]?.GetValue<bool>() ?? false;

        // The fingerprint and element reference are read here, outside Marshal, and are used only
        // by WithProvenance after the commit.
        string planFingerprint = PlanFingerprintOf(node);
        string elementRef = ElementRefOf(node);

        // Explicit position: x/y/z in the request units, or an offset along the wall in mm.
        double? offsetAlongFt = null;
        // posDesc feeds only the action sentence; whichever of point or hostOffsetMm is parsed
        // sets it.
        string? posDesc = null;
        XYZ? point = null;
        if (node["point"] is JsonObject pt)
        {
            // All three coordinates must be present numeric values, so {x:1000, y:0} with no z is
            // refused. A string such as "1000" fails TryGetValue<double> and is refused as well.
            if (!(pt["x"] is JsonValue px && px.TryGetValue(out double x)
                && pt["y"] is JsonValue py && py.TryGetValue(out double y)
                && pt["z"] is JsonValue pz && pz.TryGetValue(out double z)))
                return Error(requestId, "place_in_host 'point' needs numeric x, y, z.");
            // Every axis is scaled by the same factor, so a point given in metres and the same
            // point given in millimetres end up equal.
            point = new XYZ(x * factor, y * factor, z * factor);
            posDesc = $"at ({x:0.###}, {y:0.###}, {z:0.###}) {units}";
        }
        // hostOffsetMm is always millimetres, whatever 'units' says. A non-numeric value is
        // skipped rather than reported, so the request then falls through to the "needs 'point' or
        // 'hostOffsetMm'" error below.
        if (node["hostOffsetMm"] is JsonValue off && off.TryGetValue<double>(out double offsetMm))
        {
            // At 304.8 mm per foot, 3048 mm gives an offset of 10 ft along the wall.
            offsetAlongFt = offsetMm / MmPerFoot;
            posDesc = $"at {Math.Round(offsetMm)} mm along the wall";
        }
        // Exactly one of the two position forms must survive parsing: neither present and both
        // present are each their own error.
        if (point == null && offsetAlongFt == null)
            return Error(requestId, "place_in_host needs 'point' {x, y, z} or 'hostOffsetMm'.");
        if (point != null && offsetAlongFt != null)
            return Error(requestId, "place_in_host: pass 'point' OR 'hostOffsetMm', not both.");

        // Optional sill height, applied to the instance after insertion.
        double? sillFt = null;
        string sillClause = "";
        // The sill follows the same rule: it is always in mm, a non-numeric value is ignored, and
        // sillClause stays empty, so the action sentence mentions no sill.
        if (node["sillHeightMm"] is JsonValue sh && sh.TryGetValue<double>(out double sillMm))
        {
            sillFt = sillMm / MmPerFoot;
            sillClause = $", sill {Math.Round(sillMm)} mm";
        }

        // Everything inside this lambda works on the Revit document; the string it returns is the
        // reply the await yields.
        return await Marshal<string>(app =>
        {
            Document doc = DocTargeting.ResolveDoc(app, node);
            string? activeBg = DocTargeting.BackgroundDocLabel(app, doc);
            // The "hosted_instance" label tells ResolveSymbol what kind of placement the type is
            // being looked up for.
            FamilySymbol symbol = PlacementService.ResolveSymbol(doc, symbolId, typeRef, "hosted_instance");

            // A family kind that cannot be hosted this way returns a structured refusal before the
            // host wall is looked up; the tuple's two items are forwarded as the refusal details.
            if (PlacementService.InHostKindRefused(symbol) is { } refused)
                return RefusalJson(FamilyDoorPlan.FamilyPlacementUnsupported(
                    requestId, "place_in_host", refused.Item1, "in_host", refused.Item2));

            Wall host = PlacementService.ResolveHostWall(doc, hostId.Value);
            // The insert's level is taken from the host wall's LevelId; if that id does not
            // resolve to a Level, the call throws instead of guessing one.
            Level level = doc.GetElement(host.LevelId) as Level
                ?? throw new InvalidOperationException(
                    $"Host wall {host.Id.Value} has no base level to host the insert on.");

            // Project the request onto the host wall before the gate.
            var (placePoint, projectionMm) = PlacementService.ResolveHostPoint(host, point, offsetAlongFt);

            // Each set flag adds its own leading space, so both together read " flip-facing
            // flip-hand".
            string flips = (flipFacing ? " flip-facing" : "") + (flipHand ? " flip-hand" : "");
            // The projection note appears only when ResolveHostPoint reported a positive distance
            // between the requested point and the wall line. The sentence always warns that the
            // wall gets cut.
            string action =
                $"Place “{symbol.FamilyName} : {symbol.Name}” into wall {host.Id.Value} on level " +
                $"“{level.Name}” {posDesc}" +
                (projectionMm > 0
                    ? $" ({projectionMm} mm off the wall line, projected on)" : "") +
                sillClause + flips + ". This cuts the host wall.";
            // The same name labels the SingleUndo scope and the CommitWrite call, so both refer to
            // one undo entry.
            string undoName = "Dralelor: Place " + symbol.Name + " in host";

            // One undo step over place, flip and sill together.
            using var undo = SingleUndo.Begin(doc, undoName);
            // CommitWrite runs inside the open undo scope, provenance is attached to its reply,
            // and undo.Done receives the result. The 1 is the element count reported for the
            // write.
            return undo.Done(WithProvenance(
                WriteGate.CommitWrite(doc, requestId,
                    "Place into host", action, undoName, 1, WriteKind.Benign,
                    () => PlacementService.ApplyPlaceInHost(
                        doc, symbol, host, level, placePoint, projectionMm,
                        flipFacing, flipHand, sillFt, units, factor),
                    false, null, activeBg),
                doc, planFingerprint, elementRef));
        });
    }

    // --- place_on_curve : seat a beam/brace/column cut on a line across a level ----------------

    // A line-based member (beam, brace, slanted column, or a non-structural line-based family)
    // placed between 'start' and 'end' with a requested level.
    private static async Task<string> HandlePlaceOnCurveAsync(JsonNode node, string requestId)
    {
        long? symbolId = node["symbolId"]?.GetValue<long>();
        string? typeRef = FlexString(node["type"]);
        string? levelRef = FlexString(node["level"]);
        // level is mandatory here, and an empty or whitespace-only value counts as absent.
        if (string.IsNullOrWhiteSpace(levelRef))
            return Error(requestId, "place_on_curve requires 'level' (an exact level name or id).");

        // The structural token is normalised first because both the justification choice and the
        // verticality check below branch on it; "none" means a non-structural line-based family.
        string structural = PlacementService.NormalizeCurveStructuralToken(FlexString(node["structural"]));
        // For "none" the justification code is fixed at 1 and the request's justification is never
        // parsed; any other token parses it.
        int zJustCode = structural == "none"
            ? 1
            : PlacementService.NormalizeJustification(FlexString(node["justification"]));

        // ParseUnits gives the unit label and the scale factor, and both endpoints are scaled by
        // that factor as they are parsed.
        var (units, factor) = GeometryWritePlan.ParseUnits(node);
        var start = GeometryWritePlan.ParseXYZ(node, "start", factor);
        var end = GeometryWritePlan.ParseXYZ(node, "end", factor);

        // rotationDeg defaults to 0, and a non-numeric value also becomes 0 without any error.
        double rotationDeg = node["rotationDeg"] is JsonValue r && r.TryGetValue<double>(out double rv)
            ? rv : 0;

        // disallowJoin defaults to true, unlike the other boolean flags in this file, which
        // default to false.
        bool disallowJoin = node["disallowJoin"]?.GetValue<bool>() ?? true;
        bool slanted = node["slanted"]?.GetValue<bool>() ?? false;

        string planFingerprint = PlanFingerprintOf(node);
        string elementRef = ElementRefOf(node);

        double dx = end.X - start.X, dy = end.Y - start.Y, dz = end.Z - start.Z;
        // The length is in internal feet. For example, start (0,0,0) and end (0.02,0.02,0) ft are
        // about 0.0283 ft, or 8.6 mm, apart and are refused by the 10 mm check below.
        double lengthFt = Math.Sqrt(dx * dx + dy * dy + dz * dz);
        // Minimum segment length: 10 mm in feet.
        if (lengthFt < 0.03280839895013123)
            return Error(requestId, $"place_on_curve: 'start' and 'end' are " +
                                    $"{Math.Round(lengthFt * MmPerFoot, 3)} mm apart — the " +
                                    "minimum framing length is 10 mm.");

        // Validated before reaching Revit, with the inclination computed here.
        double inclinationDeg = GeometryWritePlan.SegmentInclinationDeg(start, end);
        // Only the optional keys actually sent are collected, so LineFamilyProblem can refuse
        // options, or a vertical offset dz, that do not fit the chosen structural kind.
        var presentOptional = new[] { "justification", "rotationDeg", "disallowJoin", "slanted" }
            .Where(k => node[k] != null).ToList();
        if (PlacementService.LineFamilyProblem(structural, dz, presentOptional) is { } lineProblem)
            return Error(requestId, "place_on_curve: " + lineProblem);
        // Non-structural families skip this check. For example, start (0,0,0) and end (0,0.1,3) ft
        // sit about 88° from horizontal, so a beam or brace is refused; only a column with
        // slanted:true is let through.
        if (structural != "none" && inclinationDeg > 85 && !(structural == "column" && slanted))
            return Error(requestId,
                $"place_on_curve: the curve is {Math.Round(inclinationDeg, 1)}° from " +
                "horizontal (near-vertical) — a vertical beam/brace has no defined " +
                "cross-section orientation. Pass structural:\"column\" with slanted:true " +
                "for a slanted column, or use place_family_instance for a vertical column.");

        return await Marshal<string>(app =>
        {
            Document doc = DocTargeting.ResolveDoc(app, node);
            string? activeBg = DocTargeting.BackgroundDocLabel(app, doc);
            FamilySymbol symbol = PlacementService.ResolveSymbol(doc, symbolId, typeRef, "curve_instance");

            // The refusal check takes the structural token as well, so the same family type can
            // pass for one kind and be refused for another.
            if (PlacementService.CurveKindRefused(symbol, structural) is { } refused)
                return RefusalJson(FamilyDoorPlan.FamilyPlacementUnsupported(
                    requestId, "place_on_curve", refused.Item1, "curve", refused.Item2));

            Level level = PlacementService.ResolveLevel(doc, levelRef);
            // The structural type follows the requested 'structural' token.
            StructuralType st = PlacementService.DeriveCurveStructuralType(structural);
            // The endpoints are rebuilt as XYZ values inside the lambda from the parsed X, Y and
            // Z.
            var startXyz = new XYZ(start.X, start.Y, start.Z);
            var endXyz = new XYZ(end.X, end.Y, end.Z);

            // A rotation of exactly 0 leaves the clause out of the action sentence.
            string rot = rotationDeg != 0 ? $", rotated {rotationDeg:0.###}°" : "";
            // The action names the structural token itself, such as "beam", or the phrase
            // "line-based family" when no structural role was requested.
            string framingWord = structural == "none" ? "line-based family" : structural;
            // The sentence speaks of the requested level because the reply later reports the level
            // actually read back from the placed member.
            string action =
                $"Place a {Math.Round(lengthFt * MmPerFoot)} mm “{symbol.FamilyName} : {symbol.Name}” " +
                $"{framingWord} with requested level “{level.Name}”{rot} (the reply reports the level it reads back).";
            string undoName = "Dralelor: Place " + symbol.Name + " on curve";

            // This uses the same single-undo and provenance wrapping as place_in_host.
            using var undo = SingleUndo.Begin(doc, undoName);
            return undo.Done(WithProvenance(
                WriteGate.CommitWrite(doc, requestId,
                    "Place on curve", action, undoName, 1, WriteKind.Benign,
                    () => PlacementService.ApplyPlaceOnCurve(
                        doc, symbol, level, startXyz, endXyz, st, rotationDeg, zJustCode,
                        disallowJoin, units, factor),
                    false, null, activeBg),
                doc, planFingerprint, elementRef));
        });
    }

    // --- create_detail_lines : view-scoped 2D graphical curves ------------------------------

    private static async Task<string> HandleCreateDetailLinesAsync(JsonNode node, string requestId)
    {
        // The polylines are parsed before Marshal. segmentCount is the total across all polylines
        // and is later passed to CommitWrite as the element count.
        var (polylines, segmentCount, units) = GeometryWritePlan.ParsePolylines(node, "create_detail_lines");

        return await Marshal<string>(app =>
        {
            Document doc = DocTargeting.ResolveDoc(app, node);
            string? activeBg = DocTargeting.BackgroundDocLabel(app, doc);
            // The view comes from viewId or viewName, or falls back to the active view; null means
            // none of these could be resolved.
            View? view = ResolveTargetView(doc, node);
            if (view == null)
                return Error(requestId,
                    "create_detail_lines: no viewId/viewName and no active view. Detail lines " +
                    "are drawn in a plan, section, elevation, detail, or drafting view.");
            // Views that cannot hold detail curves are refused here, before any write is
            // attempted.
            GeometryWriteService.RequireDetailCurveView(view);

            string action =
                $"Draw {segmentCount} detail-line segment(s) across {polylines.Count} polyline(s) " +
                $"in “{view.Name}” ({units}).";
            // Detail lines commit directly, with no SingleUndo scope and no provenance wrapper.
            return WriteGate.CommitWrite(doc, requestId,
                "Create detail lines", action, "Dralelor: Create detail lines", segmentCount, WriteKind.Benign,
                () => GeometryWriteService.ApplyCreateDetailLines(doc, view, polylines, segmentCount),
                false, null, activeBg);
        });
    }

    // --- create_wall : a new straight wall from a 2D segment ------------------------------

    // The mandatory geometry params (create_wall / create_level / create_grid / create_floor)
    // parse through GeometryWritePlan.RequireNumber/RequireName.
    private static async Task<string> HandleCreateWallAsync(JsonNode node, string requestId)
    {
        // Item2 of the ParseUnits tuple is the scale factor. The wall length is held to the same
        // 10 mm minimum as framing, given in feet.
        double units2Inv = GeometryWritePlan.ParseUnits(node).Item2;
        var (start, end, lengthFt) = GeometryWritePlan.ParseSegment(node, units2Inv,
            0.03280839895013123, "create_wall");
        // The height is read in request units and scaled, and zero or negative results are
        // refused. For example, height 0 fails even when the segment itself is valid.
        double heightFt = GeometryWritePlan.RequireNumber(node, "height", "create_wall") * units2Inv;
        if (heightFt <= 0)
            return Error(requestId, "create_wall: 'height' must be positive.");
        // The wall type and level are required names; RequireName handles an absent value, so
        // nothing further is checked here.
        string wallTypeRef = GeometryWritePlan.RequireName(node, "wallType", "create_wall");
        string levelRef = GeometryWritePlan.RequireName(node, "level", "create_wall");
        // A wall is non-structural unless the request says otherwise.
        bool structural = node["structural"]?.GetValue<bool>() ?? false;

        string planFingerprint = PlanFingerprintOf(node);
        string elementRef = ElementRefOf(node);

        return await Marshal<string>(app =>
        {
            Document doc = DocTargeting.ResolveDoc(app, node);
            string? activeBg = DocTargeting.BackgroundDocLabel(app, doc);
            // The "wall" argument is the label ResolveWallType uses for the type it looks up.
            WallType wallType = GeometryWriteService.ResolveWallType(doc, wallTypeRef, "wall");
            Level level = PlacementService.ResolveLevel(doc, levelRef);

            // The length and height are rounded to whole millimetres only for the action text; the
            // apply delegate receives the unrounded feet values.
            string action =
                $"Create a {Math.Round(lengthFt * MmPerFoot)} mm “{wallType.Name}” wall on level " +
                $"“{level.Name}” (height {Math.Round(heightFt * MmPerFoot)} mm" +
                $"{(structural ? ", structural" : "")}).";
            string undoName = "Dralelor: Create wall";
            using var undo = SingleUndo.Begin(doc, undoName);
            return undo.Done(WithProvenance(
                WriteGate.CommitWrite(doc, requestId, "Create wall", action, undoName,
                    1, WriteKind.Benign,
                    () => GeometryWriteService.ApplyCreateWall(
                        doc, wallType, level, start, end, lengthFt, heightFt, structural),
                    false, null, activeBg),
                doc, planFingerprint, elementRef));
        });
    }

    // --- create_level : new level at an elevation -------------------------------------------

    private static async Task<string> HandleCreateLevelAsync(JsonNode node, string requestId)
    {
        // The elevation is always in mm and is not affected by 'units'; zero and negative
        // elevations pass this code unchanged.
        double elevationMm = GeometryWritePlan.RequireNumber(node, "elevationMm", "create_level");
        string name = GeometryWritePlan.RequireName(node, "name", "create_level");
        double elevationFt = elevationMm / MmPerFoot;

        return await Marshal<string>(app =>
        {
            Document doc = DocTargeting.ResolveDoc(app, node);
            string? activeBg = DocTargeting.BackgroundDocLabel(app, doc);
            // A level whose name is already taken is refused before committing, so no
            // duplicate-named level is created by this path.
            GeometryWriteService.RequireNoLevelNamed(doc, name);

            string action = $"Create level “{name}” at elevation {elevationMm:0.###} mm.";
            // Levels and grids commit without SingleUndo or provenance.
            return WriteGate.CommitWrite(doc, requestId,
                "Create level", action, "Dralelor: Create level", 1, WriteKind.Benign,
                () => GeometryWriteService.ApplyCreateLevel(doc, elevationFt, name),
                false, null, activeBg);
        });
    }

    // --- create_grid : new straight grid line between two XY points ------------------------

    private static async Task<string> HandleCreateGridAsync(JsonNode node, string requestId)
    {
        // The grid length uses the same factor and 10 mm floor as create_wall, expressed in feet.
        double units2Grid = GeometryWritePlan.ParseUnits(node).Item2;
        var (start, end, lengthFt) = GeometryWritePlan.ParseSegment(node, units2Grid,
            0.03280839895013123, "create_grid");
        string name = GeometryWritePlan.RequireName(node, "name", "create_grid");

        return await Marshal<string>(app =>
        {
            Document doc = DocTargeting.ResolveDoc(app, node);
            string? activeBg = DocTargeting.BackgroundDocLabel(app, doc);
            // A grid name that is already taken is refused before the write, just as for levels.
            GeometryWriteService.RequireNoGridNamed(doc, name);

            string action =
                $"Create grid “{name}” ({Math.Round(lengthFt * MmPerFoot)} mm long).";
            return WriteGate.CommitWrite(doc, requestId,
                "Create grid", action, "Dralelor: Create grid", 1, WriteKind.Benign,
                () => GeometryWriteService.ApplyCreateGrid(doc, start, end, name, lengthFt),
                false, null, activeBg);
        });
    }

    // --- rotate_element : rotate element(s) around a vertical axis -------------------------

    // Rotate around a vertical axis through a given plan center.
    private static async Task<string> HandleRotateElementAsync(JsonNode node, string requestId)
    {
        double unitsFactor = GeometryWritePlan.ParseUnits(node).Item2;
        // The 500 argument to ParseElementIds is the same one flip_wall and create_group use.
        List<long> ids = GeometryWritePlan.ParseElementIds(node, "elementIds", 500, "rotate_element");
        // The center is a 2D point, and the vertical rotation axis passes through it. It is scaled
        // by the same unit factor as the other coordinates.
        var center = GeometryWritePlan.ParseXY(node, "center", unitsFactor);
        double angleDeg = GeometryWritePlan.ParseAngleDeg(node);

        return await Marshal<string>(app =>
        {
            Document doc = DocTargeting.ResolveDoc(app, node);
            string? activeBg = DocTargeting.BackgroundDocLabel(app, doc);
            // The preview keeps only ids that resolve to live elements and writes the action text.
            // When none resolve, the request is declined with "targets_not_found" instead of being
            // committed.
            var (liveIds, action) = GeometryWriteService.PreviewRotate(doc, ids, angleDeg, center);
            if (liveIds.Count == 0)
                return Declined(requestId, action + " (no target element resolved)", "targets_not_found");

            // The resolved ids supply the count and are also passed as the final CommitWrite
            // argument.
            return WriteGate.CommitWrite(doc, requestId,
                "Rotate elements", action, "Dralelor: Rotate elements", liveIds.Count, WriteKind.Benign,
                () => GeometryWriteService.ApplyRotate(doc, liveIds, center, angleDeg),
                false, null, activeBg, liveIds);
        });
    }

    // --- flip_wall : flip wall orientation -------------------------------------------------

    private static async Task<string> HandleFlipWallAsync(JsonNode node, string requestId)
    {
        List<long> ids = GeometryWritePlan.ParseElementIds(node, "elementIds", 500, "flip_wall");

        return await Marshal<string>(app =>
        {
            Document doc = DocTargeting.ResolveDoc(app, node);
            string? activeBg = DocTargeting.BackgroundDocLabel(app, doc);
            // The preview yields the walls to flip, and their count drives both the summary and
            // the write count; no empty-list check happens before committing.
            List<Wall> walls = GeometryWriteService.PreviewFlip(doc, ids);
            return WriteGate.CommitWrite(doc, requestId,
                "Flip walls", FlipWallPlan.Summary(walls.Count), "Dralelor: Flip walls", walls.Count, WriteKind.Benign,
                () => GeometryWriteService.ApplyFlip(walls),
                false, null, activeBg);
        });
    }

    // --- create_group : group existing elements --------------------------------------------

    private static async Task<string> HandleCreateGroupAsync(JsonNode node, string requestId)
    {
        List<long> ids = GeometryWritePlan.ParseElementIds(node, "elementIds", 500, "create_group");
        // The group name is optional; a null name goes to the preview, summary and apply
        // unchanged.
        string? name = CreateGroupPlan.OptionalName(node);

        return await Marshal<string>(app =>
        {
            Document doc = DocTargeting.ResolveDoc(app, node);
            string? activeBg = DocTargeting.BackgroundDocLabel(app, doc);
            // The preview turns the requested ids into ElementIds, and that list, not the raw
            // input, is what gets grouped.
            List<ElementId> elementIds = GeometryWriteService.PreviewGroup(doc, ids, name);
            return WriteGate.CommitWrite(doc, requestId,
                "Create group", CreateGroupPlan.Summary(elementIds.Count, name), "Dralelor: Create group",
                elementIds.Count, WriteKind.Benign,
                () => GeometryWriteService.ApplyGroup(doc, elementIds, name),
                false, null, activeBg);
        });
    }

    // --- type lifecycle : duplicate_type / duplicate_material -------------------------------
    //
    // Additive only — a new type or material; nothing is renamed or deleted here. An exact
    // new name is required.

    private static async Task<string> HandleDuplicateTypeAsync(JsonNode node, string requestId)
    {
        // typeId and type are alternatives handed together to ResolveType, which decides which
        // type is being duplicated.
        long? typeId = node["typeId"]?.GetValue<long>();
        string? typeRef = FlexString(node["type"]);
        string newName = GeometryWritePlan.RequireName(node, "newName", "duplicate_type");
        // Each entry of the optional 'set' object becomes a (parameter, value) pair. Entries whose
        // FlexString result is null are dropped without an error.
        var sets = new List<(string, string)>();
        if (node["set"] is JsonObject setObj)
        {
            foreach (var entry in setObj)
            {
                string? value = FlexString(entry.Value);
                if (value != null)
                    sets.Add((entry.Key, value));
            }
        }

        return await Marshal<string>(app =>
        {
            Document doc = DocTargeting.ResolveDoc(app, node);
            string? activeBg = DocTargeting.BackgroundDocLabel(app, doc);
            ElementType baseType = GeometryWriteService.ResolveType(doc, typeId, typeRef);
            // A sibling type that already has the new name is refused before the write, so the
            // duplicate never clashes with an existing type name.
            GeometryWriteService.RequireNoSiblingTypeNamed(doc, baseType, newName);

            // The action names only the parameters being set, never their values.
            string setClause = sets.Count > 0
                ? " and set " + string.Join(", ", sets.Select(s => s.Item1))
                : "";
            string action = $"Duplicate type “{baseType.FamilyName} : {baseType.Name}” as “{newName}”{setClause}.";
            return WriteGate.CommitWrite(doc, requestId,
                "Duplicate type", action, "Dralelor: Duplicate type", 1, WriteKind.Benign,
                () => GeometryWriteService.ApplyDuplicateType(doc, baseType, newName, sets),
                false, null, activeBg);
        });
    }

    private static async Task<string> HandleDuplicateMaterialAsync(JsonNode node, string requestId)
    {
        // The source, the new name and the optional class are all read through
        // DuplicateMaterialPlan before marshalling.
        DuplicateMaterialPlan.Source source = DuplicateMaterialPlan.ParseSource(node);
        string newName = DuplicateMaterialPlan.NewName(node);
        string? materialClass = DuplicateMaterialPlan.OptionalClass(node);

        return await Marshal<string>(app =>
        {
            Document doc = DocTargeting.ResolveDoc(app, node);
            string? activeBg = DocTargeting.BackgroundDocLabel(app, doc);
            // The preview resolves the source material. Its Name goes into the summary, and the
            // same Material object is passed to ApplyDuplicate.
            Material src = MaterialWriteService.PreviewDuplicate(doc, source, newName);
            return WriteGate.CommitWrite(doc, requestId,
                "Duplicate material", DuplicateMaterialPlan.Summary(src.Name, newName, materialClass),
                "Dralelor: Duplicate material", 1, WriteKind.Benign,
                () => MaterialWriteService.ApplyDuplicate(doc, src, newName, materialClass),
                false, null, activeBg);
        });
    }

    // --- create_floor : a new floor from a profile ------------------------------------------

    private static async Task<string> HandleCreateFloorAsync(JsonNode node, string requestId)
    {
        double units2Floor = GeometryWritePlan.ParseUnits(node).Item2;
        // Only the parsed profile is used; the tuple's second item is discarded.
        var (profile, _) = GeometryWritePlan.ParseProfile(node, "create_floor");
        // The offset defaults to 0 when absent. When present it must be numeric, and it is scaled
        // by the unit factor.
        double offsetFt = node["offset"] != null
            ? GeometryWritePlan.RequireNumber(node, "offset", "create_floor") * units2Floor
            : 0;
        string floorTypeRef = GeometryWritePlan.RequireName(node, "floorType", "create_floor");
        string levelRef = GeometryWritePlan.RequireName(node, "level", "create_floor");
        bool structural = node["structural"]?.GetValue<bool>() ?? false;

        string planFingerprint = PlanFingerprintOf(node);
        string elementRef = ElementRefOf(node);

        return await Marshal<string>(app =>
        {
            Document doc = DocTargeting.ResolveDoc(app, node);
            string? activeBg = DocTargeting.BackgroundDocLabel(app, doc);
            FloorType floorType = GeometryWriteService.ResolveFloorType(doc, floorTypeRef, "floor");
            Level level = PlacementService.ResolveLevel(doc, levelRef);

            // The square-foot area is converted at 0.09290304 m² per ft² and rounded to two
            // places, so 100 ft² reads as 9.29 m².
            double areaM2 = Math.Round(profile.NetAreaFt2 * 0.09290304, 2);
            // The hole clause appears only when the profile carries holes, and the structural note
            // only when structural is true.
            string action =
                $"Create a {areaM2} m² “{floorType.Name}” floor on level “{level.Name}”" +
                $"{(profile.Holes.Count > 0 ? $" with {profile.Holes.Count} hole(s)" : "")}" +
                $"{(structural ? ", structural" : "")}.";
            string undoName = "Dralelor: Create floor";
            using var undo = SingleUndo.Begin(doc, undoName);
            return undo.Done(WithProvenance(
                WriteGate.CommitWrite(doc, requestId, "Create floor", action, undoName,
                    1, WriteKind.Benign,
                    () => GeometryWriteService.ApplyCreateFloor(
                        doc, floorType, level, profile, offsetFt, structural),
                    false, null, activeBg),
                doc, planFingerprint, elementRef));
        });
    }
}
