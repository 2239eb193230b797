using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using Dralelor.RevitPlugin.LocalPipe;
using Dralelor.RevitPlugin.Support;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Reads the framing under one host wall, everything in the host's own frame.
/// The members, the envelope's joined walls, the layer elements and the
/// copy/paste carriers in that file. Reads only.
/// </summary>
internal static class HostFramingReader
{
    /// <summary>
    /// Padding around the host's bounding box when looking for walls that are
    /// joined to it.
    /// </summary>
    private const double TeeSearchPadFt = 1.0;

    /// <summary>
    /// Read the framing under the host wall, discarding whether the cached
    /// scan was reused.
    /// </summary>
    internal static Dictionary<string, object> Read(Document doc, long hostId) =>
        Read(doc, hostId, out _);

    /// <summary>
    /// Read the framing under the host wall, in its own frame. Assemble is the
    /// pure half this delegates the output to.
    /// </summary>
    /// <remarks>
    /// The collect-and-project work is cached as a <see cref="HostFramingScan"/>:
    /// reads that run between two edits reuse one collect pass instead of doing
    /// it per request. The key follows the document and the open worksets,
    /// whose changes do not show in the model's edit stamp. The host outline is
    /// still resolved live. scanHit reports whether the scan was reused.
    /// </remarks>
    internal static Dictionary<string, object> Read(Document doc, long hostId, out bool scanHit)
    {
        var t0 = Stopwatch.GetTimestamp();

        // The host, its frame and its extent are resolved on every call and are never taken from
        // the cache.
        var wall = FramingHostResolver.Resolve(doc, hostId);

        // The host wall's own frame: the local coordinates of every member
        // and the host's extent come from one transform.
        var frame = WallLocalFrame.Of(doc, wall);
        var envelope = frame.ReadExtent();

        // The key is the document key plus the open-workset stamp, so opening or closing a workset
        // misses the cache even when no edit was committed. In a non-workshared file the stamp is
        // empty and the key is the document key alone.
        var scan = HostFramingScanCache.Shared.Get(
            CacheKey(doc) + OpenWorksetsStamp(doc), ModelChange.Commits,
            () => Scan(doc), out bool hit) ;
        scanHit = hit;

        // The cached scan holds model-frame coordinates only, so it can serve any host. Each
        // request pays just this per-point transform into the current host's frame.
        var (members, carriers, pieces) = scan.Project(w => frame.ToLocal(new XYZ(w.X, w.Y, w.Z)));

        var result = HostFramingRead.Assemble(
            new HostFramingRead.Host(
                hostId, wall.UniqueId, SharedParameterHelper.ReadSyncId(wall), envelope),
            SharedParameterHelper.FramingBinding(doc), SharedParameterHelper.LayerBinding(doc),
            SharedParameterHelper.CurrentOrigin(doc),
            scan.Carriers,
            JoinedWalls(doc, wall), members, carriers, pieces,
            SharedParameterHelper.PieceBinding(doc),
            DivideWallLayerService.ReadLayerParts(doc, wall, frame));

        // The time includes the full collect pass when the scan was not reused.
        var wallMs = Stopwatch.GetElapsedTime(t0).TotalMilliseconds;
        Trace.TraceInformation(
            $"[HostFramingReader] evt=host_framing_read host={hostId} scan_hit={(hit ? 1 : 0)} " +
            $"members={scan.Members.Count} carriers={scan.Carriers.Count} ms={wallMs:F1}");
        return result;
    }

    /// <summary>The model's document key: the scan's cheap-stamp identity.</summary>
    internal static string CacheKey(Document doc) =>
        $"{doc.CreationGUID}|{DocumentKey.For(doc.PathName) ?? "unsaved:" + doc.Title}";

    /// <summary>
    /// The workset portion of the cheap stamp: the open workset ids, sorted
    /// and comma-joined. Empty in a non-workshared file. This stamp is what
    /// makes the scan key catch a workset toggle the model stamp misses.
    /// </summary>
    internal static string OpenWorksetsStamp(Document doc)
    {
        if (!doc.IsWorkshared)
            return "";
        // Sorting makes the stamp independent of collector order. For example, open worksets 7 and
        // 3 always give "#ws:3,7".
        var open = new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset)
            .Where(ws => ws.IsOpen).Select(ws => ws.Id.IntegerValue).OrderBy(id => id);
        return "#ws:" + string.Join(",", open);
    }

    /// <summary>
    /// The host-independent half of the read: every framing element in the
    /// doc as plain model-frame data, computed once and cached. Projecting into
    /// the host frame afterwards is a pure transform per request. Includes the
    /// copy/paste carriers.
    /// </summary>
    private static HostFramingScan Scan(Document doc) => new(Carriers(doc),
        Candidates(doc), LayerCandidates(doc), LayerPieces(doc));

    /// <summary>
    /// Every element in the scanned categories carrying a filled SyncId, plus
    /// the layer instances that carry one, as (id, syncId) pairs.
    /// </summary>
    internal static List<HostFramingRead.Carrier> Carriers(Document doc)
    {
        var list = new List<HostFramingRead.Carrier>();
        foreach (var cat in ModelQueryService.SyncScanCategories)
        {
            foreach (var el in new FilteredElementCollector(doc).OfCategory(cat)
                                   .WhereElementIsNotElementType())
            {
                var sid = SharedParameterHelper.ReadSyncId(el);
                // Elements with a null or empty SyncId are not carriers.
                if (!string.IsNullOrEmpty(sid))
                    list.Add(new(el.Id.Value, sid));
            }
        }
        // And the layer instances, which carry the container's SyncId: a
        // layer-only copy carries it too.
        foreach (var batt in ModelQueryService.ScanBatts(doc).Where(
            FramingIdentityFacts.IsLayerInstance))
        {
            var sid = SharedParameterHelper.ReadSyncId(batt);
            if (!string.IsNullOrEmpty(sid))
                list.Add(new(batt.Id.Value, sid));
        }
        return list;
    }

    /// <summary>
    /// The walls joined to this host: those at the host's own end-joins, both
    /// ends, and those near the host whose own end-joins name the host. Only
    /// this Document is queried.
    /// </summary>
    private static List<HostFramingEnvelope.JoinedWall> JoinedWalls(Document doc, Wall wall)
    {
        var joined = new List<HostFramingEnvelope.JoinedWall>();
        if (wall.Location is not LocationCurve loc)
            return joined;

        // The walls at the host's own joins, with the end they meet.
        var candidate = new Dictionary<long, int>(); // id -> end (0 start, 1 end)
        // Ends are walked end 1 first, then end 0, so a wall joined at both ends of the host keeps
        // end 0: the later write to the dictionary wins.
        for (int end = 1; end >= 0; --end)
        {
            var set = loc.get_ElementsAtJoin(end);
            foreach (Element other in set)
            {
                if (other is Wall && other.Id != wall.Id)
                    candidate[other.Id.Value] = end;
            }
        }

        // Walls near the host whose own end-joins list the host.
        var softParallel = new HashSet<long>();
        // Without a bounding box there is no near search, and only the host's own end-joins are
        // reported.
        var ownOutline = wall.get_BoundingBox(null);
        if (ownOutline != null)
        {
            // The one-foot pad grows the box on every axis, so a wall meeting the host at a tee is
            // still caught when its box only touches the host's. For example, a box from (0,0,0)
            // to (10,1,8) is searched from (-1,-1,-1) to (11,2,9).
            var pad = new XYZ(TeeSearchPadFt, TeeSearchPadFt, TeeSearchPadFt);
            var filter = new BoundingBoxIntersectsFilter(new Outline(
                ownOutline.Min - pad, ownOutline.Max + pad));
            foreach (var candidateWall in new FilteredElementCollector(doc).OfClass(typeof(Wall))
                                             .WherePasses(filter).Cast<Wall>())
            {
                if (candidateWall.Id == wall.Id)
                    continue;
                if (candidateWall.Location is not LocationCurve candidateLoc)
                    continue;
                for (var end = 0; end <= 1; ++end)
                    foreach (Element other in candidateLoc.get_ElementsAtJoin(end))
                        if (other.Id == wall.Id)
                            softParallel.Add(candidateWall.Id.Value);
            }
        }

        // The union lists a wall only once, even when it both sits at a host end-join and names
        // the host at its own ends. Such a wall gets both an end index and the near-wall flag.
        foreach (long id in candidate.Keys.Union(softParallel))
        {
            var otherWall = doc.GetElement(new ElementId(id));
            // Only walls at the host's own joins have an end index. Walls found only by the near
            // search pass null.
            var endIndex = candidate.TryGetValue(id, out var idx) ? (int?)idx : null;
            var joinedWall = HostFramingEnvelope.Join(
                id, otherWall == null ? null : SharedParameterHelper.ReadSyncId(otherWall),
                endIndex, softParallel.Contains(id), false);
            // Join may decline a wall, and a declined wall is left out of the result.
            if (joinedWall is not null)
                joined.Add(joinedWall);
        }
        return joined;
    }

    /// <summary>The categories whose family instances are framing members.</summary>
    private static readonly BuiltInCategory[] Framing =
    {
        BuiltInCategory.OST_StructuralFraming,
        BuiltInCategory.OST_StructuralColumns,
    };

    /// <summary>
    /// The framing members this host could own: the family instances of the
    /// framing categories, with their endpoints as model XYZ. Identity, SyncId,
    /// authored origin, plan fingerprint and owner are read per member.
    /// </summary>
    private static List<HostFramingScan.ScanMember> Candidates(Document doc)
    {
        var list = new List<HostFramingScan.ScanMember>();
        foreach (var cat in Framing)
        {
            foreach (FamilyInstance fi in new FilteredElementCollector(doc).OfCategory(cat)
                                             .OfClass(typeof(FamilyInstance)))
            {
                var endpoints = Endpoints(doc, fi);
                // Members with neither a curve nor a point location are logged and skipped, not
                // failed.
                if (endpoints is not (XYZ a, XYZ b))
                {
                    Trace.TraceWarning(
                        $"[HostFramingReader] {fi.Id.Value} has no location; not read.");
                    continue;
                }
                // The level offset and level UniqueId are filled only for layer instances, so
                // framing members pass null for both.
                list.Add(new(
                    fi.Id.Value, fi.UniqueId, cat.ToString(), fi.Symbol?.FamilyName,
                    fi.Symbol?.Name, World(a), World(b),
                    SharedParameterHelper.ReadSyncId(fi), SharedParameterHelper.ReadOrigin(fi),
                    SharedParameterHelper.ReadPlanFingerprint(fi), SharedParameterHelper.ReadOwnerRef(fi),
                    null, null));
            }
        }
        return list;
    }

    /// <summary>
    /// The layer instances: the scanned batts that are layer instances, with
    /// their curve ends, their offset from level and their level's UniqueId.
    /// Reads only.
    /// </summary>
    private static List<HostFramingScan.ScanMember> LayerCandidates(Document doc)
    {
        var list = new List<HostFramingScan.ScanMember>();
        foreach (FamilyInstance fi in ModelQueryService.ScanBatts(doc)
                     .Where(FramingIdentityFacts.IsLayerInstance))
        {
            var curve = (fi.Location as LocationCurve)?.Curve;
            if (curve == null)
            {
                Trace.TraceWarning(
                    $"[HostFramingReader] layer element {fi.Id.Value} has no location curve; not read.");
                continue;
            }
            var (a, b) = (curve.GetEndPoint(0), curve.GetEndPoint(1));
            double? offsetFromLevelFt = OffsetFromLevelFt(fi);
            // A level id that does not resolve to a Level leaves levelGuid null.
            string? levelGuid = (doc.GetElement(fi.LevelId) as Level)?.UniqueId;
            // Layer instances are always recorded under the generic-model category, whatever their
            // own category.
            list.Add(new(fi.Id.Value, fi.UniqueId,
                BuiltInCategory.OST_GenericModel.ToString(),
                fi.Symbol?.FamilyName, fi.Symbol?.Name, World(a), World(b),
                SharedParameterHelper.ReadSyncId(fi), SharedParameterHelper.ReadOrigin(fi),
                SharedParameterHelper.ReadPlanFingerprint(fi),
                SharedParameterHelper.ReadOwnerRef(fi),
                offsetFromLevelFt, levelGuid));
        }
        return list;
    }

    /// <summary>
    /// The level-relative elevation of one layer FamilyInstance, read from its
    /// built-in elevation parameter. Null when the parameter is missing or has
    /// no value.
    /// </summary>
    private static double? OffsetFromLevelFt(FamilyInstance fi)
    {
        var param = fi.get_Parameter(BuiltInParameter.INSTANCE_ELEVATION_PARAM);
        // AsDouble returns Revit internal units, so the value is in feet.
        return (param is { HasValue: true }) ? param.AsDouble() : null;
    }

    /// <summary>
    /// The layer pieces: the scanned DirectShapes that are layer pieces, with
    /// their bounding box, its centre, their first material's name and their
    /// fill and generation ids.
    /// </summary>
    private static List<HostFramingScan.ScanPiece> LayerPieces(Document doc)
    {
        var list = new List<HostFramingScan.ScanPiece>();
        foreach (DirectShape ds in ModelQueryService.ScanDirectShapes(doc)
                     .Where(FramingIdentityFacts.IsLayerPiece))
        {
            var bb = ds.get_BoundingBox(null);
            if (bb == null)
            {
                Trace.TraceWarning(
                    $"[HostFramingReader] layer piece {ds.Id.Value} has no bounding box; not read.");
                continue;
            }
            // The centre is the box midpoint. For example, a box from (0,0,0) to (2,4,6) has
            // centre (1,2,3).
            var c = (bb.Min + bb.Max) / 2.0;
            // Only the first non-paint material is named. With no materials the name is null.
            var mid = ds.GetMaterialIds(false).FirstOrDefault();
            list.Add(new(ds.Id.Value, ds.UniqueId,
                BuiltInCategory.OST_GenericModel.ToString(), ds.ApplicationDataId,
                ds.Name, mid == null ? null : doc.GetElement(mid)?.Name,
                World(bb.Min), World(bb.Max), World(c),
                SharedParameterHelper.ReadSyncId(ds),
                SharedParameterHelper.ReadOrigin(ds),
                SharedParameterHelper.ReadPlanFingerprint(ds),
                SharedParameterHelper.ReadOwnerRef(ds),
                SharedParameterHelper.ReadText(ds, InsulationBattPlacer.FillIdParam.Item2),
                SharedParameterHelper.ReadText(ds, InsulationBattPlacer.GenerationIdParam.Item2)));
        }
        return list;
    }

    /// <summary>
    /// The two endpoints in model coordinates: curve ends, else a point
    /// member's vertical line from its base and top levels and their offsets.
    /// </summary>
    private static (XYZ A, XYZ B)? Endpoints(Document doc, FamilyInstance fi)
    {
        var loc = fi.Location;
        if (loc is LocationCurve lc && lc.Curve is { } c)
            return (c.GetEndPoint(0), c.GetEndPoint(1));
        // A point member becomes a vertical segment from base level plus offset to top level plus
        // offset. For example, base 10 with offset 0.5 and top 20 with offset -1 gives z 10.5 to
        // 19. With no base, the point's own Z is used. With no top, the segment has zero length at
        // the base.
        if (loc is LocationPoint lp && lp.Point is { } p)
        {
            var start = LevelZ(doc, fi, BuiltInParameter.FAMILY_BASE_LEVEL_PARAM,
                                        BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM) ?? p.Z;
            var end = LevelZ(doc, fi, BuiltInParameter.FAMILY_TOP_LEVEL_PARAM,
                                      BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM) ?? start;
            return (new(p.X, p.Y, start), new(p.X, p.Y, end));
        }
        return null;
    }

    private static double? LevelZ(Document doc, Element e,
                                  BuiltInParameter levelParam, BuiltInParameter offsetParam)
    {
        var levelId = e.get_Parameter(levelParam)?.AsElementId();
        // A missing level, a non-level element or a missing offset each give null, so the caller's
        // fallback applies.
        if (levelId is null || doc.GetElement(levelId) is not Level level)
            return null;
        var offset = e.get_Parameter(offsetParam);
        return offset is null ? null : level.Elevation + offset.AsDouble();
    }

    /// <summary>
    /// Copies the coordinates into plain values so the cached scan holds no Revit XYZ.
    /// </summary>
    private static HostFramingRead.World World(XYZ p) => new(p.X, p.Y, p.Z);
}
