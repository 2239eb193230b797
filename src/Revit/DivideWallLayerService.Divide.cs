using System.Diagnostics;
using Autodesk.Revit.DB;
using Dralelor.RevitPlugin.LocalPipe;
using Dralelor.RevitPlugin.Support;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Host redivision of a wall layer Part's joint field.
/// </summary>
internal static partial class DivideWallLayerService
{
    /// <summary>
    /// Splits one layer's Parts along its joints. A layer with a single leaf
    /// takes every joint; otherwise the joints are assigned to the leaves by
    /// <see cref="DivideWallLayerPlan.AssignJoints" /> and each leaf is divided
    /// once with the joints it received.
    /// </summary>
    private static void DivideLayer(
        Document doc,
        DivideWallLayerRow row,
        IReadOnlyList<Part> leaves,
        Wall wall)
    {
        // Un-cut layers: the single leaf takes every joint.
        if (leaves.Count == 1)
        {
            // A single leaf takes every joint directly, without a plan.
            Divide(doc, row, leaves[0], wall, row.Joints);
            return;
        }

        var plan = DivideWallLayerPlan.AssignJoints(
            leaves.Select(p => new DivideWallLayerPlan.Leaf(
                p.Id.Value, row.Frame.ExtentOf(PartVertices(p)))).ToList(),
            row.Joints);

        foreach (var division in plan.Divisions)
        {
            // Each Divide regenerates the document, so every leaf is fetched and checked again
            // before use. A missing leaf aborts the layer rather than being skipped.
            if (doc.GetElement(new ElementId(division.ElementId)) is not Part leaf
                || !leaf.IsValidObject)
                throw PartNotFoundFailure(
                    doc, wall, row,
                    $"lost leaf Part {division.ElementId} while dividing layer");
            Divide(doc, row, leaf, wall, division.Joints);
        }

        // Report how the joints were spread across the leaves.
        Trace.TraceInformation($"[DivideWallLayer] layer {row.LayerIndex}: {leaves.Count} leaves, {
            plan.Divisions.Count} divided ({string.Join(", ",
                plan.Divisions.Select(d => $"{d.ElementId}:{d.Joints.Count} joint(s)"))}), {
            plan.Undivided.Count} left undivided, {
            plan.UnreachedJoints.Count} joint(s) reached no leaf");
    }

    /// <summary>
    /// Divides one layer Part along the given joints and maps each output sketch
    /// curve back to its joint, regenerating the document in between.
    /// </summary>
    private static void Divide(
        Document doc,
        DivideWallLayerRow row,
        Part layerPart,
        Wall wall,
        IReadOnlyList<DivideWallLayerPlan.Joint> joints)
    {
        var pending = DivideStart(doc, row, layerPart, wall, joints);
        // Divide always regenerates before the maker is reacquired.
        DivideFinish(doc, pending, regenerate: true);
    }

    /// <summary>
    /// Sketches the joint plane and curves at the layer's mid plane and divides
    /// the layer Part with them. The returned token carries the state
    /// <see cref="DivideFinish"/> needs to reacquire the new maker afterwards.
    /// </summary>
    private static PendingDivide DivideStart(
        Document doc,
        DivideWallLayerRow row,
        Part layerPart,
        Wall wall,
        IReadOnlyList<DivideWallLayerPlan.Joint> joints)
    {
        MarkStep();
        _step = "divide:prepare";
        double midOffset = MidPlaneOffset(layerPart, row.Frame);
        // U × V gives the plane normal. The origin and every curve share midOffset, so all the
        // curves lie in this sketch plane.
        var v = Cross(row.Frame.UAxis, row.Frame.VAxis);
        var origin = JointPoint(row.Frame, new DivideWallLayerPlan.Uv(0, 0), midOffset);
        var plane = Plane.CreateByNormalAndOrigin(new XYZ(v.X, v.Y, v.Z), origin);
        var sketchPlane = SketchPlane.Create(doc, plane);
        List<Curve> curves = joints.Select(j => (Curve)Line.CreateBound(
            JointPoint(row.Frame, j.Start, midOffset),
            JointPoint(row.Frame, j.End, midOffset))).ToList();

        MarkStep();
        _step = "divide:DivideParts";
        // Taken before DivideParts so the new maker can be told apart from the makers the wall
        // already has when it is reacquired.
        var makersBefore = DivisionMakerIds(doc, wall);
        // DivideParts may return null, leaving makerId null; DivideFinish reacquires the maker
        // either way.
        ElementId? makerId = PartUtils.DivideParts(doc, [layerPart.Id], [], curves,
            sketchPlane.Id)?.Id;
        return new PendingDivide(row, wall,
            layerPart.Id.Value, joints, makerId, makersBefore);
    }

    /// <summary>
    /// The reconcile step: optionally regenerates, reacquires the new maker, maps
    /// each produced sketch curve to its joint, writes the joint map and, when
    /// the <c>divide_gap_early</c> switch is on, sets the maker's division gap
    /// to the row's gap.
    /// </summary>
    private static void DivideFinish(Document doc, PendingDivide pending, bool regenerate)
    {
        var (row, wall, leafIdHint, joints, makerId, makersBefore) = pending;
        if (regenerate)
        {
            MarkStep();
            _step = "divide:regenerate";
            using (Regen.Time(nameof(DivideWallLayerService) + ".divide")) doc.Regenerate();
        }
        MarkStep();
        _step = "divide:reacquire-maker";
        // The leaf id is passed as a hint only when regeneration was skipped; after a regenerate
        // it is null.
        var maker = ReacquireMaker(
            doc, wall, makerId, makersBefore,
            leafId: regenerate ? null : leafIdHint);

        MarkStep();
        _step = "divide:map-sketch-curves";
        var curveByJoint = new Dictionary<long, string>();
        // Matched joints are removed from this copy, so each joint maps to at most one curve, even
        // when two joints share endpoints.
        var unmatched = joints.ToList();
        foreach (var curveId in SketchCurveIds(
                     doc, maker).ToList())
        {
            // Elements that are not model curves, or that have no geometry, are skipped.
            if (doc.GetElement(curveId) is not ModelCurve curve
                || curve.GeometryCurve is not { } geometry) continue;
            var ends = row.Frame.Project(ToV3(geometry.GetEndPoint(0)));
            var other = row.Frame.Project(ToV3(geometry.GetEndPoint(1)));
            // Both entries carry the same id "x", so the comparison rests on the two endpoints; an
            // empty diff means this curve was drawn from joint j.
            var match = unmatched.FirstOrDefault(j =>
                DivideWallLayerPlan.Diff(
                    [new(
                        "x",
                        ends,
                        other)],
                    [new("x", j.Start, j.End)])
                   .IsEmpty);
            // A curve with no matching joint gets no map entry, and any joint left in unmatched
            // stays unmapped without an error.
            if (match is null) continue;
            curveByJoint[curveId.Value] = match.JointId;
            unmatched.Remove(match);
        }

        MarkStep();
        _step = "divide:write-joint-map";
        WriteJointMap(maker, curveByJoint);
        if (SpeedSwitches.On("divide_gap_early"))
        {
            MarkStep();
            _step = "divide:gap-early";
            var methodGap = PartUtils.GetPartMakerMethodToDivideVolumeFW(maker);
            // The gap is written only when it differs from the row's by more than 1e-9 ft.
            if (Math.Abs(methodGap.DivisionGap - row.GapFt) > 1e-9)
                methodGap.DivisionGap = row.GapFt;
        }
    }

    /// <summary>Rewrites a Part's joint map for the joints that moved, were rekeyed or vanished.</summary>
    private static void Reconcile(
        Document doc,
        DivideWallLayerRow row,
        Found found,
        DivideWallLayerPlan.JointDiff diff)
    {
        var map = ReadJointMap(found.Maker);

        // A rekey keeps the same curve and only renames its entry; a joint with no curve in this
        // Part is ignored.
        foreach (var rekey in diff.Rekeys)
            if (found.CurveByJointId.TryGetValue(rekey.OldId, out var kept))
                map[kept.Value] = rekey.NewId;

        foreach (var moved in diff.Moved)
        {
            if (!found.CurveByJointId.TryGetValue(moved.JointId, out var curve)) continue;
            var offset = moved.DeltaU * row.Frame.UAxis + moved.DeltaV * row.Frame.VAxis;
            // Only U and V are applied, so the curve stays in its sketch plane at the layer's mid
            // offset.
            ElementTransformUtils.MoveElement(doc, curve, new XYZ(offset.X, offset.Y, offset.Z));
        }

        foreach (var removed in diff.Removed)
        {
            if (!found.CurveByJointId.TryGetValue(removed, out var curve)) continue;
            // The entry is dropped from the map before its curve is deleted. The map is written
            // once, after every change.
            map.Remove(curve.Value);
            MeasuredDeletes.Delete(
                doc,
                [curve], "divide_joint_curve");
        }

        WriteJointMap(found.Maker, map);
    }

    internal static IEnumerable<DivideWallLayerPlan.V3> PartVertices(Part part) =>
        Vertices(part);

    /// <summary>
    /// Reads the wall's layer Parts, grouped by layer, with each layer's joints,
    /// leaves, lost-division vocabulary and drift from its recorded division.
    /// </summary>
    internal static List<Dictionary<string, object?>> ReadLayerParts(
        Document doc,
        Wall wall,
        WallLocalFrame frame)
    {
        // A wall with no Parts yields the rows for an empty layer list.
        if (!PartUtils.HasAssociatedParts(doc, wall.Id))
            return LayerPartsRead.Rows([]);

        List<double> layerWidths = wall.WallType.GetCompoundStructure()
            ?.GetLayers().Select(l => l.Width).ToList() ?? [];
        var (inputs, snapshots) = ResolveParts(doc, wall, layerWidths);
        LogUnmatched(doc, wall, layerWidths,
            inputs.Where(x => x.Value.Layer is null).Select(x => x.Part).ToList());

        // Every resolved layer Part, grouped by its layer.
        var resolved = inputs.Where(x => x.Value.Layer is not null)
            .ToDictionary(x => x.Part.ElementId, x => x.Value);
        var makersByLayer = new Dictionary<int, List<(Part Part, string Source)>>();
        // Only leaf Parts are listed: Parts that have their own Parts are excluded, and all
        // descendants are included.
        foreach (ElementId partId in PartUtils.GetAssociatedParts(doc, wall.Id, false, true))
        {
            if (doc.GetElement(partId) is not Part part) continue;
            if (!resolved.TryGetValue(partId.Value, out var field)) continue;
            int layerIndex = field.Layer.Value;
            if (!makersByLayer.TryGetValue(layerIndex, out var row))
                makersByLayer[layerIndex] = row = [];
            row.Add((part, field.Source));
        }
        string hostNow = makersByLayer.Values.SelectMany(r => r)
            .Any(e => e.Source == PartLayerStamp.SourceStamp)
            ? HostFingerprint.Of(wall) : "";
        // Each layer's maker ids are gathered before the lost divisions are looked for, because
        // that search compares against this set.
        var makersBefore = makersByLayer.ToDictionary(
            kv => kv.Key,
            kv => (IReadOnlySet<long>)kv.Value
                .SelectMany(e => DivisionMakersOf([e.Part]))
                .Select(m => m.Id.Value).ToHashSet());
        WallDivisionRecord.Record? divisionRecord = ReadRecordOrNull(wall);
        var lostByLayer = FindLostDivisions(doc, wall, divisionRecord, makersBefore);

        var layers = new List<LayerPartsRead.LayerIn>();
        foreach (var (layerIndex, parts) in makersByLayer)
        {
            List<PartMaker> makers = DivisionMakersOf(parts.Select(p => p.Part).ToList());
            LossCauseCapture.Observe(doc, makers);
            var jointInputs = new List<LayerPartsRead.JointIn>();
            foreach (PartMaker maker in makers)
            {
                Dictionary<long, string> jointMap = ReadJointMap(maker);
                foreach (ElementId curveId in SketchCurveIds(doc, maker))
                {
                    if (doc.GetElement(curveId) is not ModelCurve mc ||
                        mc.GeometryCurve is not { } gc) continue;

                    HostFramingEnvelope.Local a = frame.ToLocal(gc.GetEndPoint(0));
                    HostFramingEnvelope.Local b = frame.ToLocal(gc.GetEndPoint(1));
                    jointInputs.Add(new LayerPartsRead.JointIn(
                        jointMap.TryGetValue(curveId.Value, out string? jid) ? jid : null,
                        new DivideWallLayerPlan.Uv(a.U, a.V),
                        new DivideWallLayerPlan.Uv(b.U, b.V)));
                }
            }

            // Joints are collected across all of the layer's makers and then made distinct.
            List<LayerPartsRead.JointIn> jointList = LayerPartsRead.DistinctJoints(jointInputs);
            // A stamp-sourced leaf (its geometry gave no extent) is read from its stamp, whose
            // freshness is judged against the host as it is now; any other from its geometry.
            var leafInputs = parts.Select(p =>
            {
                var stamp = p.Source == PartLayerStamp.SourceStamp
                    ? snapshots.GetValueOrDefault(p.Part.Id.Value) : null;
                var tally = new GeometryTally();
                if (stamp is null && p.Part.get_Geometry(new Options()) is { } g) TallyGeometry(g, ref tally);
                return new LayerPartsRead.LeafIn(
                    p.Part.Id.Value,
                    SharedParameterHelper.ReadSyncId(p.Part),
                    SharedParameterHelper.ReadText(p.Part, InsulationBattPlacer.FillIdParam.Item2),
                    stamp is null ? MeasureLeaf(p.Part, frame).extent
                        : new DivideWallLayerPlan.Extent(stamp.UMin, stamp.UMax, stamp.VMin, stamp.VMax),
                    stamp?.AreaSqFt ?? p.Part.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED)?.AsDouble() ?? 0,
                    stamp?.VolumeCuFt ?? tally.volume,
                    p.Part.Excluded,
                    Source: p.Source,
                    StampFreshness: stamp is null ? null : HostFingerprint.Freshness(ReadStoredHostFingerprint(p.Part), hostNow),
                    StampTakenUtc: stamp is null ? null : HostFingerprint.StampTaken(stamp.TakenUtc));
            }).ToList();
            // Undivided layers and layers with a lost division carry no drift.
            double? drift = makers.Count <= 0
                   || lostByLayer.ContainsKey(layerIndex)
                ? null
                : ReadDivisionDrift(doc, wall, frame, divisionRecord, layerIndex, makers);
            // A layer counts as divided when any maker is found.
            layers.Add(new LayerPartsRead.LayerIn(layerIndex,
                Divided: makers.Count > 0,
                Joints: jointList,
                Leaves: leafInputs,
                DivisionLost: lostByLayer.GetValueOrDefault(layerIndex),
                DivisionDriftMaxFt: drift));
        }
        return LayerPartsRead.Rows(layers);
    }

    /// <summary>
    /// Records one layer's division: its makers' unique ids, the wall's host
    /// fingerprint and, when they can be read, the makers' sketch reference curves.
    /// </summary>
    private static void RecordDivision(
        Document doc,
        Wall wall,
        int layerIndex,
        IReadOnlyList<PartMaker> makers)
    {
        try
        {
            // Loss-cause capture is started before the makers are observed.
            LossCauseCapture.Begin(doc);
            LossCauseCapture.Observe(doc, makers);
            List<DivisionDrift.RefCurve>? refs = null;
            try
            {
                // The frame is rebuilt from the wall at the moment of recording, so the refs are
                // stored in that frame's local coordinates.
                refs = ReadRefCurves(
                    doc,
                    WallLocalFrame.Of(
                        doc,
                        wall),
                    makers)
                  .Values
                  .ToList();
            }
            catch (Exception ex) when (ex is BatchElementException or Autodesk.Revit.Exceptions.ApplicationException)
            {
                // The refs are optional; the maker list is still recorded without them.
                Trace.TraceWarning(
                    $"[DivideWallLayer] evt=division_record_refs_skipped wall={wall.Id.Value} layer={layerIndex} reason={ex.GetType().Name}: {ex.Message}");
            }

            // The makers are recorded by unique id together with the wall's current host
            // fingerprint and a UTC time.
            WallDivisionRecordStorage.Write(
                wall, layerIndex, makers.Select(m => m.UniqueId).ToList(),
                HostFingerprint.Of(wall), refs, DateTime.UtcNow);
        }
        // A record that cannot be written is skipped with a warning.
        catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ArgumentException or Autodesk.Revit.Exceptions.InvalidOperationException)
        {
            Trace.TraceWarning(
                $"[DivideWallLayer] evt=division_record_skipped wall={wall.Id.Value} layer={layerIndex} reason={ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// The reference mirror: every division maker's sketch curves, keyed by the
    /// curve's unique id — endpoints and the sketch plane's origin and normal in
    /// wall-local coordinates.
    /// </summary>
    internal static Dictionary<string, DivisionDrift.RefCurve> ReadRefCurves(
        Document doc,
        WallLocalFrame frame,
        IEnumerable<PartMaker> makers)
    {
        var refs = new Dictionary<string, DivisionDrift.RefCurve>(StringComparer.Ordinal);
        foreach (PartMaker maker in makers)
        {
            foreach (ElementId curveId in SketchCurveIds(doc, maker))
            {
                if (doc.GetElement(curveId) is not ModelCurve mc ||
                    mc.GeometryCurve is not { } gc) continue;
                // Curves without a sketch plane cannot supply an origin or normal, so they are
                // left out of the mirror.
                if (mc.SketchPlane is not { } sketch) continue;

                Plane p = sketch.GetPlane();
                HostFramingEnvelope.Local a = frame.ToLocal(gc.GetEndPoint(0));
                HostFramingEnvelope.Local b = frame.ToLocal(gc.GetEndPoint(1));
                HostFramingEnvelope.Local origin = frame.ToLocal(p.Origin);
                // The normal is stored as tip minus origin in local coordinates, so it is carried
                // as a direction. For example, origin (1,2,0) and tip (1,3,0) give a normal of
                // (0,1,0).
                HostFramingEnvelope.Local tip = frame.ToLocal(p.Origin + p.Normal);
                // A curve reached through more than one maker is keyed by its unique id, so the
                // last one read replaces the earlier entry.
                refs[mc.UniqueId] = new DivisionDrift.RefCurve(
                    mc.UniqueId,
                    new DivisionRefDigest.Seg(a.U, a.V, a.W, b.U, b.V, b.W),
                    new DivisionDrift.Vec(origin.U, origin.V, origin.W),
                    new DivisionDrift.Vec(tip.U - origin.U, tip.V - origin.V, tip.W - origin.W));
            }
        }

        return refs;
    }

    /// <summary>Max divergence (feet) of this layer's mirror from its recorded division, or <c>null</c> when unreadable.</summary>
    private static double? ReadDivisionDrift(
        Document doc,
        Wall wall,
        WallLocalFrame frame,
        WallDivisionRecord.Record? record,
        int layer,
        IReadOnlyList<PartMaker> makers)
    {
        try
        {
            // A record written for another wall says nothing about this one.
            if (record == null || record.WallUid != wall.UniqueId) return null;
            // Only the first entry recorded for this layer is compared.
            IReadOnlyList<DivisionDrift.RefCurve>? recordedRefs = record.Entries.FirstOrDefault(e => e.Layer == layer)?.Refs;
            // A layer with no recorded refs reports no drift (null) rather than zero.
            if (recordedRefs == null || recordedRefs.Count <= 0) return null;
            Dictionary<string, DivisionDrift.RefCurve> mirrors = ReadRefCurves(doc, frame, makers);
            return DivisionDrift.MaxDriftFt(recordedRefs, mirrors);
        }
        // A host refusal leaves the drift unknown.
        catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException or System.InvalidOperationException) { return null; }
    }

    /// <summary>Reads the durable division record, <c>null</c> on any host refusal.</summary>
    private static WallDivisionRecord.Record? ReadRecordOrNull(Wall wall)
    {
        try
        {
            return WallDivisionRecordStorage.Read(wall);
        }
        catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException or System.InvalidOperationException)
        {
            return null;
        }
    }
}
