/*
 * Reads a Revit wall or wall type into JSON objects shaped by WallAssemblyWire, without changing
 * the document. Read resolves the id. A WallType gives a type-only assembly; a Wall gives both a
 * wall object and a type object, built from one CompoundStructure taken from the wall's type.
 * Every field is either Set with a value or marked Unread with a reason code, and each object is
 * handed to Finish with its field and empty-allowed lists. Inside ReadWall, the base level and
 * base offset are read first and reused for the height, the cut view and the opening measurements.
 * Revit failures while reading hosts, openings or stacked members are traced and turn into null
 * rather than propagating.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Reads the whole of a wall — instance and type — onto the wire shape of `read_wall_assembly`,
/// and writes nothing.
/// </summary>
internal static class WallAssemblyReader
{
    internal static JsonObject Read(Document doc, Autodesk.Revit.ApplicationServices.Application app,
        long elementId)
    {
        // An unknown id gives null, which matches neither pattern below, so it reaches the
        // ArgumentException.
        Element el = doc.GetElement(new ElementId(elementId));
        // Computed once and handed to ReadType, where it gates layer priority and picks the
        // assembly and classification parameter names.
        string apiVersion = WallAssemblyWire.ApiVersion(app.VersionNumber, app.SubVersionNumber);

        // The WallType test comes first; a bare type has no instance data, so only the type object
        // is produced.
        if (el is WallType wallType)
        {
            // This may be null for types without layers; ReadType accepts a null structure and
            // writes the without-structure shape.
            CompoundStructure wtcs = wallType.GetCompoundStructure();
            return WallAssemblyWire.TypeOnlyAssembly(ReadType(doc, wallType, wtcs, apiVersion));
        }

        if (el is not Wall wall)
            throw new ArgumentException($"Element {elementId} is not a wall or a wall type.");

        WallType type = wall.WallType;
        // The same structure feeds both halves, so the wall's location line offset and the type's
        // layers describe one structure.
        CompoundStructure cs = type.GetCompoundStructure();
        return WallAssemblyWire.Assembly(ReadWall(doc, wall, cs), ReadType(doc, type, cs, apiVersion));
    }

    /// <summary>The wall object alone, with the pass it was handed.</summary>
    internal static JsonObject ReadWallOf(Document doc, Wall wall, CompoundStructure cs,
        WallCheapPass pass)
    {
        // Passes the caller's pass down to WallCutView.For; Read reaches ReadWall without one, so
        // there the pass is null.
        return ReadWall(doc, wall, cs, pass);
    }

    /// <summary>The wall type object alone.</summary>
    internal static JsonObject ReadTypeOf(Document doc, WallType type, CompoundStructure cs, string apiVersion)
    {
        return ReadType(doc, type, cs, apiVersion);
    }

    private static JsonObject ReadWall(Document doc, Wall wall, CompoundStructure cs,
        WallCheapPass? pass = null)
    {
        var o = new WallAssemblyWire.Obj()
            .Set("elementId", wall.Id.Value)
            .Set("uniqueId", wall.UniqueId)
            .Set("typeId", wall.GetTypeId().Value);

        // A wall whose Location is not a LocationCurve leaves curve null, and all five
        // curve-derived fields are then marked not_measured.
        var lc = wall.Location as LocationCurve;
        Curve? curve = lc?.Curve;

        if (curve is null)
        {
            foreach (string f in new[] { "curveKind", "curveStartWorld", "curveEndWorld",
                "joinedAtStart", "joinedAtEnd" })
                o.Unread(f, "not_measured");
        }
        else
        {
            XYZ s = curve.GetEndPoint(0);
            XYZ e = curve.GetEndPoint(1);
            // The curve kind is derived from the runtime class name of the curve, not from a
            // stored property.
            o.Set("curveKind", WallAssemblyWire.CurveKind(curve.GetType().Name))
                .Set("curveStartWorld", WallAssemblyWire.Point(s.X, s.Y, s.Z))
                .Set("curveEndWorld", WallAssemblyWire.Point(e.X, e.Y, e.Z))
                .Set("joinedAtStart", WallAssemblyWire.Ids(JoinedAt(lc!, 0, wall.Id)))
                .Set("joinedAtEnd", WallAssemblyWire.Ids(JoinedAt(lc!, 1, wall.Id)));
        }

        // The location line parameter's integer is cast to WallLocationLine below. A missing
        // parameter leaves both location fields not_read.
        Parameter? llp = wall.get_Parameter(BuiltInParameter.WALL_KEY_REF_PARAM);
        if (llp is null)
        {
            o.Unread("locationLineCode", "not_read").Unread("locationLineOffsetFt", "not_read");
        }
        else
        {
            int code = llp.AsInteger();
            o.Set("locationLineCode", code);
            // Without a compound structure there is nothing to measure the offset against; a code
            // Revit rejects with ArgumentException becomes not_measured.
            if (cs is null)
                o.Unread("locationLineOffsetFt", "no_compound_structure");
            else
                try
                {
                    o.Set("locationLineOffsetFt",
                        cs.GetOffsetForLocationLine((WallLocationLine)code));
                }
                catch (Autodesk.Revit.Exceptions.ArgumentException)
                {
                    o.Unread("locationLineOffsetFt", "not_measured");
                }
        }

        XYZ ori = wall.Orientation;
        o.Set("orientation", WallAssemblyWire.Vector(ori.X, ori.Y, ori.Z))
            .Set("flipped", wall.Flipped);

        // An undefined cross-section value is passed on as null.
        WallCrossSection xs = wall.CrossSection;
        WallAssemblyWire.CrossSection(o, Enum.IsDefined(xs) ? xs.ToString() : null);

        // Written as the enum's integer code, not its name.
        o.Set("structuralUsageCode", (int)wall.StructuralUsage);
        // Flag writes true only when the integer is exactly 1, and not_read when the parameter is
        // missing.
        Flag(o, "isStructural", wall.get_Parameter(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT));

        // LevelOf gives null for a missing parameter, an invalid id, or an element that is not a
        // Level.
        Level? baseLevel = LevelOf(doc, wall.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT));
        // The base offset parameter is held on to, because the height, the body extent and the
        // openings all use it later.
        Parameter? bop = wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET);
        if (baseLevel is null)
            o.Unread("baseLevelUniqueId", "not_read").Unread("baseLevelElevationFt", "not_read");
        else
            o.Set("baseLevelUniqueId", baseLevel.UniqueId)
                .Set("baseLevelElevationFt", baseLevel.Elevation);

        if (bop is null) o.Unread("baseOffsetFt", "not_read");
        else o.Set("baseOffsetFt", bop.AsDouble());

        // The top constraint parameter names the top level. Without one, the top fields are
        // written as explicit null rather than marked unread.
        Level? topLevel = LevelOf(doc, wall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE));
        double? topOffset = null;
        if (topLevel is null)
        {
            o.Set("topLevelUniqueId", null).Set("topOffsetFt", null);
        }
        else
        {
            o.Set("topLevelUniqueId", topLevel.UniqueId);
            // The top offset is only read when a top level exists; otherwise it stays null and
            // Height receives null for it.
            topOffset = wall.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET)?.AsDouble();
            if (!topOffset.HasValue) o.Unread("topOffsetFt", "not_read");
            else o.Set("topOffsetFt", topOffset.Value);
        }

        // Unconnected height: a missing parameter is not_read, and a value of zero, a negative
        // value or a non-finite value is not_measured. For example, 0 is not_measured and 10.0 is
        // written as 10.0.
        double? uch = wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.AsDouble();
        if (!uch.HasValue) o.Unread("unconnectedHeightFt", "not_read");
        else if (uch.Value <= 0d || !double.IsFinite(uch.Value))
            o.Unread("unconnectedHeightFt", "not_measured");
        else o.Set("unconnectedHeightFt", uch.Value);

        if (baseLevel is null)
            o.Unread("baseLevelName", "base_level_unresolved");
        else
            o.Set("baseLevelName", baseLevel.Name);

        if (topLevel is null)
        {
            o.Set("topLevelName", null).Set("topLevelElevationFt", null);
        }
        else
        {
            o.Set("topLevelName", topLevel.Name).Set("topLevelElevationFt", topLevel.Elevation);
        }

        (double? height, string? hRefusal) = WallAssemblyWire.Height(topLevel is not null,
            topLevel?.ProjectElevation, topOffset,
            baseLevel?.ProjectElevation, bop?.AsDouble(), uch);
        // Height returns either a value or a refusal reason. It uses ProjectElevation, while the
        // level fields above report Elevation.
        if (hRefusal is not null) o.Unread("heightFt", hRefusal);
        else o.Set("heightFt", height!.Value);

        Flag(o, "topIsAttached", wall.get_Parameter(BuiltInParameter.WALL_TOP_IS_ATTACHED));
        Flag(o, "baseIsAttached", wall.get_Parameter(BuiltInParameter.WALL_BOTTOM_IS_ATTACHED));

        // The curve fixes the plane u runs along, and the base level plus offset gives the world
        // height the section starts at.
        WallCutView? cut = null;
        // The body extent needs the curve, the base level and the base offset. When any is
        // missing, cut stays null, and every opening later gets no cut extent.
        if (curve is null || baseLevel is null || bop is null)
        {
            o.Unread("bodyExtentWFt", "not_measured");
        }
        else
        {
            LocationGeometry.CurveEnds ends = LocationGeometry.Of(curve);
            (double ux, double uy) = ends.PlanarUnit;
            // For example, a base level at 10 ft with a 2 ft offset starts the section at 12 ft.
            // The pass, null when called through Read, goes straight to WallCutView.For.
            cut = WallCutView.For(wall, ends.Start, baseLevel.ProjectElevation + bop.AsDouble(), ux, uy, pass);
            (double, double)? body = cut.Body;
            // A cut with no measurable body gives not_measured; otherwise its two bounds become
            // the extent.
            if (body is null) o.Unread("bodyExtentWFt", "not_measured");
            else o.Set("bodyExtentWFt", WallAssemblyWire.Extent(body.Value.Item1, body.Value.Item2));
        }

        // End 0 is the start of the location curve and end 1 its end, matching joinedAtStart and
        // joinedAtEnd.
        bool joinAtStart = Autodesk.Revit.DB.WallUtils.IsWallJoinAllowedAtEnd(wall, 0);
        bool joinAtEnd = Autodesk.Revit.DB.WallUtils.IsWallJoinAllowedAtEnd(wall, 1);

        // groupInEdit is always written as not_read.
        o.Set("joinAllowedStart", joinAtStart)
            .Set("joinAllowedEnd", joinAtEnd)
            .Set("groupId", wall.GroupId.Value)
            .Unread("groupInEdit", "not_read")
            .Set("designOptionId", wall.DesignOption?.Id.Value ?? -1L) // -1 = main model
            .Set("isLinked", doc.IsLinked)
            .Set("stackedOwnerId", wall.StackedWallOwnerId.Value);
        // The kind code travels with the member list, which is null for any kind other than
        // stacked and null when reading the members failed.
        WallAssemblyWire.StackedMemberIds(o, (int)wall.WallType.Kind, StackedMembers(wall));

        // A created phase that does not resolve to a Phase is unread, but a missing demolished
        // phase is written as null.
        if (doc.GetElement(wall.CreatedPhaseId) is Phase pc) o.Set("phaseCreated", pc.Name);
        else o.Unread("phaseCreated", "not_read");
        o.Set("phaseDemolished",
            (doc.GetElement(wall.DemolishedPhaseId) as Phase)?.Name);

        Flag(o, "roomBounding", wall.get_Parameter(BuiltInParameter.WALL_ATTR_ROOM_BOUNDING));

        // All four insert kinds are requested. The same list feeds hostedInsertIds and the
        // openings, so an insert that is skipped as an opening still appears in the ids.
        IList<ElementId> inserts = wall.FindInserts(true, true, true, true);
        o.Set("hostedInsertIds", WallAssemblyWire.Ids(inserts.Select(i => i.Value)));

        // ReadOpenings returns null when a Revit error stopped it, and that null is passed on as
        // it is.
        WallAssemblyWire.Openings(o, ReadOpenings(doc, wall, curve, baseLevel, bop, cut, inserts));

        // roomBoundaries is always written as not_read.
        o.Unread("roomBoundaries", "not_read");
        return o.Finish(WallAssemblyWire.WallFields, WallAssemblyWire.WallEmptyAllowed);
    }

    /// <summary>
    /// The host of an insert: a family instance's or an opening's <see cref="Element.Host"/>, or
    /// null (traced) when the insert is of neither kind, the host is absent or invalid, or reading
    /// it fails.
    /// </summary>
    private static long? HostWallIdOf(Element insert, Wall wall)
    {
        try
        {
            Element? host = insert is FamilyInstance fi ? fi.Host
                : insert is Opening op ? op.Host
                : null;
            // A host that was deleted or otherwise invalidated counts the same as no host.
            if (host is null || !host.IsValidObject)
            {
                Trace.WriteLine($"read_wall_assembly: insert {insert.Id.Value} of wall " +
                    $"{wall.Id.Value} has no readable host.");
                return null;
            }
            return host.Id.Value;
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException e)
        {
            Trace.WriteLine($"read_wall_assembly: host of insert {insert.Id.Value} not read: " +
                $"{e.GetType().Name}: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// The doors, windows and wall openings one wall hosts, each carried into the host's own u axis
    /// (breadth) and z axis (height). One that cannot be measured is kept as a not_measured row.
    /// </summary>
    private static IReadOnlyList<WallAssemblyWire.OpeningRead> ReadOpenings(
        Document doc, Wall wall, Curve? curve, Level? baseLevel, Parameter? baseOffset,
        WallCutView? cut, IList<ElementId> inserts)
    {
        try
        {
            // Item1 of each tuple is the value; it is null when an input is missing, and a null
            // base elevation makes every row not_measured.
            double? baseElevation = WallMeasurement
                .BaseElevation(baseLevel?.ProjectElevation, baseOffset?.AsDouble()).Item1;
            // The opening height comes only from the unconnected height parameter, not from the
            // level-based height ReadWall computed.
            double? height = WallMeasurement.Height(
                wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.AsDouble()).Item1;
            var rows = new List<WallAssemblyWire.OpeningRead>();
            foreach (ElementId id in inserts)
            {
                Element insert = doc.GetElement(id);
                var fi = insert as FamilyInstance;
                // Only family instances have a category read here; for an Opening, cat is null and
                // kind rests on the third argument.
                BuiltInCategory? cat = fi?.Category?.BuiltInCategory;
                string? kind = WallAssemblyWire.OpeningType(
                    cat == BuiltInCategory.OST_Doors, cat == BuiltInCategory.OST_Windows,
                    insert is Opening);
                // Inserts that are null or not classified are traced and dropped from the openings
                // list.
                if (insert is null || kind is null)
                {
                    Trace.WriteLine($"read_wall_assembly: insert {id.Value} of wall {wall.Id.Value} is not " +
                        "a door, window or wall opening, so it is not carried (S0 names it).");
                    continue;
                }

                // The host is read before any measurement, so even a not_measured row carries it.
                long? hostId = HostWallIdOf(insert, wall);

                // No curve, no level or no base elevation: the opening is kept, not measured.
                if (curve is null || baseLevel is null || baseElevation is null)
                {
                    rows.Add(new WallAssemblyWire.OpeningRead(id.Value, insert.UniqueId,
                        kind, null, null, "not_measured", null, null, hostId));
                    continue;
                }

                LocationGeometry.CurveEnds ends = LocationGeometry.Of(curve);

                (double, double)? boundary = null, boundaryZ = null;
                double centre = 0d;
                // Family instances are measured through WallAnalyzer.Declare. A null result leaves
                // boundary null, which gives a not_measured row below.
                if (insert is FamilyInstance fi2)
                {
                    var dec = WallAnalyzer.Declare(doc, fi2, curve, ends.LengthFt, baseLevel,
                        baseElevation.Value, height);
                    if (dec is { } dd)
                    {
                        boundary = (dd.UStart, dd.UEnd);
                        boundaryZ = (dd.VStart, dd.VEnd);
                        centre = dd.UCentre;
                    }
                }
                else
                {
                    // Opening elements are measured from their own boundary geometry, and the
                    // centre is the midpoint of the u span. For example, u from 2 to 5 gives a
                    // centre of 3.5.
                    OpeningExtents.Extent? ext = Boundary((Opening)insert, wall, ends, baseElevation.Value);
                    if (ext is { } e)
                    {
                        boundary = (e.UStart, e.UEnd);
                        boundaryZ = (e.VStart, e.VEnd);
                        centre = (e.UStart + e.UEnd) / 2d;
                    }
                }

                if (boundary is null || boundaryZ is null)
                {
                    rows.Add(new WallAssemblyWire.OpeningRead(id.Value, insert.UniqueId,
                        kind, null, null, "not_measured", null, null, hostId));
                    continue;
                }

                // The cut depends on the centre, so it is taken last.
                OpeningExtents.Extent? cutExtent = cut?.CutFor(insert, centre);
                // The cut extent is null when ReadWall built no cut view or CutFor found none; the
                // boolean records whether one exists.
                rows.Add(new WallAssemblyWire.OpeningRead(id.Value, insert.UniqueId,
                    kind, boundary, boundaryZ, null, cutExtent is not null, cutExtent, hostId));
            }
            return rows;
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException e)
        {
            Trace.WriteLine($"read_wall_assembly: openings of {wall.Id.Value} not read: " +
                $"{e.GetType().Name}: {e.Message}");
            return null;
        }
    }

    private static OpeningExtents.Extent? Boundary(Opening opening, Wall wall, LocationGeometry.CurveEnds ends,
        double baseElevation)
    {
        // The wall normal becomes the frame's depth axis; without it, no local coordinates can be
        // formed.
        XYZ? n = wall.Orientation?.Normalize();
        if (n is null) return null; // no orientation, no normal to fold through

        (double ux, double uy) = ends.PlanarUnit;
        // The frame's origin is the curve start lifted to the base elevation; its u axis is the
        // curve's horizontal unit direction.
        var frame = new WallCutGeometry.Frame(new XYZ(ends.Start.X, ends.Start.Y, baseElevation),
            new XYZ(ux, uy, 0), n);

        var local = new List<(double U, double V, double Z)>();
        // Rectangular openings contribute their boundary rectangle points; other openings
        // contribute the tessellated points of every boundary curve.
        if (opening.IsRectBoundary)
        {
            foreach (XYZ c in opening.BoundaryRect)
                local.Add(frame.ToLocal(c));
        }
        else
        {
            foreach (Curve part in opening.BoundaryCurves)
                foreach (XYZ p in part.Tessellate())
                    local.Add(frame.ToLocal(p));
        }
        // All points are reduced to one extent; how an empty point list comes out is left to
        // FromPoints.
        return OpeningExtents.Extent.FromPoints(local);
    }

    /// <summary>
    /// A stacked wall's member ids: null for every other kind, and null (traced) when the members
    /// cannot be read.
    /// </summary>
    private static IReadOnlyCollection<long>? StackedMembers(Wall wall)
    {
        // Non-stacked walls return null without calling the member query, which fails for them.
        if (wall.WallType.Kind != WallKind.Stacked) return null;
        try
        {
            return wall.GetStackedWallMemberIds().Select(id => id.Value).ToList();
        }
        catch (Autodesk.Revit.Exceptions.InvalidOperationException e)
        {
            Trace.WriteLine($"read_wall_assembly: stacked members of {wall.Id.Value} not read: {e.Message}");
            return null;
        }
    }

    private static JsonObject ReadType(Document doc, WallType type, CompoundStructure? cs, string apiVersion)
    {
        var o = new WallAssemblyWire.Obj()
            .Set("apiVersion", apiVersion)
            .Set("typeId", type.Id.Value)
            .Set("typeUniqueId", type.UniqueId)
            .Set("typeName", type.Name)
            .Set("kindCode", (int)type.Kind)
            .Set("functionCode", (int)type.Function);

        // A missing structure is filled in by WithoutCompoundStructure, and none of the layer or
        // core fields below are written.
        if (cs is null) WallAssemblyWire.WithoutCompoundStructure(o);
        else
        {
            var layers = new JsonArray();
            IList<CompoundStructureLayer> ls = cs.GetLayers();

            // Looked up by name, so an API without it reads as not_read.
            MethodInfo? layerPri = typeof(CompoundStructure).GetMethod("GetLayerPriority",
                new[] { typeof(int) });
            for (int i = 0; i < ls.Count; i++)
            {
                CompoundStructureLayer l = ls[i];
                ElementId matId = l.MaterialId;
                // An invalid material id gives a null materialId. A valid id that does not resolve
                // to a Material gives a null mat, so materialName is null.
                bool hasMat = matId != ElementId.InvalidElementId;
                var mat = hasMat ? doc.GetElement(matId) as Material : null;
                var row = new WallAssemblyWire.Obj()
                    .Set("index", i)
                    .Set("functionCode", (int)l.Function)
                    .Set("widthFt", l.Width)
                    .Set("materialId", hasMat ? matId.Value : null)
                    .Set("materialName", mat?.Name)
                    .Set("participatesInWrapping", cs.ParticipatesInWrapping(i))
                    .Set("isStructuralMaterial", cs.StructuralMaterialIndex == i);
                // The invalid-id guard sits before the asset is looked up.
                ElementId assetId = mat?.StructuralAssetId ?? ElementId.InvalidElementId;
                bool hasAsset = assetId != ElementId.InvalidElementId;
                WallAssemblyWire.LayerMaterial(row, hasMat, mat is not null, mat?.MaterialClass,
                    hasAsset, hasAsset ? StructuralAssetClassOf(doc, assetId) : null);
                // The version gate is checked before the method lookup, so an older version
                // reports api_version_gate even when the method exists.
                if (!WallAssemblyWire.HasLayerPriority(apiVersion))
                    row.Unread("layerPriority", "api_version_gate");
                else if (layerPri is null)
                    row.Unread("layerPriority", "not_read");
                else
                    row.Set("layerPriority", Convert.ToInt32(layerPri.Invoke(cs, new object[] { i })));
                layers.Add(row.Finish(WallAssemblyWire.LayerFields, WallAssemblyWire.LayerEmptyAllowed));
            }

            // A negative core index is written as null.
            int first = cs.GetFirstCoreLayerIndex();
            int last = cs.GetLastCoreLayerIndex();
            o.Set("layers", layers)
                .Set("firstCoreIndex", first >= 0 ? first : (int?)null)
                .Set("lastCoreIndex", last >= 0 ? last : (int?)null)
                .Set("exteriorShellCount", cs.GetNumberOfShellLayers(ShellLayerType.Exterior))
                .Set("interiorShellCount", cs.GetNumberOfShellLayers(ShellLayerType.Interior))
                .Set("endCapCode", (int)cs.EndCap)
                .Set("openingWrappingCode", (int)cs.OpeningWrapping)
                .Set("structuralMaterialIndex", cs.StructuralMaterialIndex)
                .Set("variableLayerIndex", cs.VariableLayerIndex)
                .Set("isVerticallyCompound", cs.IsVerticallyCompound)
                .Set("isVerticallyHomogeneous", cs.IsVerticallyHomogeneous())
                .Set("regionCount", cs.GetRegionIds().Count)
                .Set("sweepRevealCount",
                    cs.GetWallSweepsInfo(WallSweepType.Sweep).Count +
                    cs.GetWallSweepsInfo(WallSweepType.Reveal).Count)
                .Set("widthFt", cs.GetWidth());
        }

        // The fire rating is read from the type, not from the instance.
        ReadText(o, type, "fireRatingText", BuiltInParameter.FIRE_RATING);
        // The parameter names depend on the API version; a name that does not parse is not_read.
        if (Enum.TryParse(WallAssemblyWire.AssemblyCodeParam(apiVersion), out BuiltInParameter assemblyCode))
            ReadText(o, type, "assemblyCode", assemblyCode);
        else
            o.Unread("assemblyCode", "not_read");
        if (Enum.TryParse(WallAssemblyWire.ClassificationCodeParam(apiVersion), out BuiltInParameter classificationCode))
            ReadText(o, type, "classificationCode", classificationCode);
        else
            o.Unread("classificationCode", "not_read");

        return o.Finish(WallAssemblyWire.WallTypeFields, WallAssemblyWire.WallTypeEmptyAllowed);
    }

    /// <summary>
    /// A layer's structural asset class by its name, or null when the asset, its structural asset
    /// or a defined class value is missing.
    /// </summary>
    private static string? StructuralAssetClassOf(Document doc, ElementId assetId)
    {
        // The asset id must resolve to a PropertySetElement carrying a structural asset, or the
        // class is null.
        if (doc.GetElement(assetId) is not PropertySetElement pse) return null;
        StructuralAsset? asset = pse.GetStructuralAsset();
        if (asset is null) return null;
        StructuralAssetClass c = asset.StructuralAssetClass;
        // A class value outside the enum's defined names is reported as null rather than as a
        // number.
        return Enum.IsDefined(c) ? c.ToString() : null;
    }

    private static Level? LevelOf(Document doc, Parameter? p)
    {
        ElementId? id = p?.AsElementId();
        // A missing parameter and an invalid id both give null, as does an element that is not a
        // Level.
        return id is null || id == ElementId.InvalidElementId ? null : doc.GetElement(id) as Level;
    }

    private static void Flag(WallAssemblyWire.Obj o, string name, Parameter? p)
    {
        if (p is null) { o.Unread(name, "not_read"); return; }
        // For example, 1 gives true, while 0 or any other integer such as 2 gives false.
        o.Set(name, p.AsInteger() == 1);
    }

    private static void ReadText(WallAssemblyWire.Obj o, ElementType type, string field,
        BuiltInParameter parameter)
    {
        Parameter? p = type.get_Parameter(parameter);
        string? value = p?.AsString();
        // The trace records whether the parameter exists and whether its text is blank, never the
        // text itself.
        Trace.TraceInformation($"[Dralelor.WallAssembly] evt=type_text_param type={type.Id.Value} field={field} " +
            $"parameter={parameter} present={(p is null ? "false" : "true")} " +
            $"blank={(string.IsNullOrEmpty(value) ? "true" : "false")}");
        // Presence is passed separately from the value, so a missing parameter and an empty string
        // can be written differently.
        WallAssemblyWire.TextParameter(o, field, p is not null, value);
    }

    /// <summary>The elements joined at one end of the wall, the wall itself left out.</summary>
    private static IEnumerable<long> JoinedAt(LocationCurve lc, int end, ElementId self)
    {
        // The wall appears among its own join elements and is filtered out. The sequence is lazy,
        // so the join query runs only when Ids enumerates it.
        foreach (Element e in lc.get_ElementsAtJoin(end))
            if (e.Id != self) yield return e.Id.Value;
    }
}
