using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Dralelor.RevitPlugin.LocalPipe;
using Dralelor.RevitPlugin.Models;
using Dralelor.RevitPlugin.Support;

namespace Dralelor.RevitPlugin.Revit;

internal static partial class DivideWallLayerService
{
    /// <summary>
    /// Resolves the row to one wall and layer, then divides that layer inside a single Transaction.
    /// The returned Applied carries the ids of Parts and makers that did not exist before the pass,
    /// and any failure rolls the model back and rethrows.
    /// </summary>
    internal static Applied Apply(Document doc, ElementCommand cmd)
    {
        var row = DivideWallLayerRow.Parse(cmd);

        // Everything up to the Transaction is pure reads of the model: no writes, no regenerate. A row that
        // targets no wall, or a bad layer, is rejected here, before a Transaction exists, so a bad batch
        // never starts a division.
        var ppxRead = Profile.Mark();
        var wall = ResolveHost(doc, row.OwnerRef);
        var actual = ReadLayer(doc, wall, row.LayerIndex);
        CheckLayer(row, actual);
        // Leaf Parts only (no Parts that have been divided further), captured before any write so
        // MadeIds can be taken as the difference after the division.
        var partsBefore = PartUtils.GetAssociatedParts(doc, wall.Id, false, true)
            .Select((ElementId id) => id.Value)
            .ToList();
        var makersBefore = DivisionMakerIds(doc, wall);
        var measured = MeasuredDeletes.Current;
        // Marks the delete tally so that deletes counted during a rolled-back pass can be taken
        // off again. With no tally the mark is null and the restore below is skipped.
        var mark = measured?.Mark();

        var tx = new Transaction(doc, "Dralelor: Divide Wall Layer");
        try
        {
            var failureOptions = tx.GetFailureHandlingOptions();
            failureOptions.SetFailuresPreprocessor(new BatchFailureHandler(null, false));
            // After a rollback the failures are cleared rather than kept for reporting.
            failureOptions.SetClearAfterRollback(true);
            tx.SetFailureHandlingOptions(failureOptions);
            tx.Start();
            try
            {
                // MadeIds and MadeMakerIds are read inside the Transaction, after ApplyInside's
                // last regenerate. After a rollback these ids would not describe the model.
                var applied = ApplyInside(doc, cmd, row, wall, actual) with
                {
                    MadeIds = AgentStampPlan.NewIds(
                        partsBefore,
                        PartUtils.GetAssociatedParts(doc, wall.Id, false, true).Select((ElementId id) => id.Value)),
                    MadeMakerIds = AgentStampPlan.NewIds(
                        makersBefore,
                        DivisionMakerIds(doc, wall)),
                };
                // Closes the last step's timing here so the commit is not counted against it. The
                // second EndSteps in the finally then finds no open mark and logs nothing.
                EndSteps();
                var failuresPre = Profile.TicksOf("failures.preprocess");
                var tCommit = Profile.Mark();
                var status = tx.Commit();
                // A zero mark means nothing is being timed, so no commit timing is recorded.
                if (tCommit != 0)
                {
                    Profile.Commit("divide", tCommit, BatchTiming.Now(), failuresPre);
                }

                // The failure handler can end the commit as rolled back rather than committed.
                // Throwing here sends that case through the catch below, so the caller never
                // receives an Applied for a division that was undone.
                if (status != TransactionStatus.Committed)
                {
                    throw new InvalidOperationException(
                        $"divide_wall_layer: Revit rolled back the division of layer {row.LayerIndex}. Nothing was changed.");
                }

                return applied;
            }
            catch (Exception ex)
            {
                // Logged here with the row and the last step entered, before the finally below clears it.
                Trace.TraceError(
                    "[DivideWallLayer] " +
                    $"{cmd.BimElementId}: layer {row.LayerIndex} failed at step '{_step}': {ex}");
                // A commit that failed has already ended the Transaction. Only a Transaction still
                // open is rolled back.
                if (tx.GetStatus() == TransactionStatus.Started)
                {
                    tx.RollBack();
                }

                if (measured != null && mark.HasValue)
                {
                    // Takes back the deletes counted during this pass, since the rollback undid
                    // them.
                    measured.Restore(mark.Value);
                }

                throw;
            }
            finally
            {
                EndSteps();
                // The step fields are static and shared by every call, so they are cleared to keep
                // this row's step out of the next row's log.
                _step = null;
                // Times the whole row from the first read, on success and on failure alike.
                Profile.Since($"divide.layer_{row.LayerIndex.ToString(CultureInfo.InvariantCulture)}", ppxRead);
            }
        }
        finally
        {
            // Disposed in the outer finally so the Transaction is released even when setting its
            // options or starting it throws.
            tx.Dispose();
        }
    }

    /// <summary>
    /// Closes the current step's timing under the current _step name and opens a new mark. Callers
    /// must call this before assigning the next _step, or the elapsed time is logged under the
    /// wrong step.
    /// </summary>
    private static void MarkStep()
    {
        EndSteps();
        _stepMark = Profile.Mark();
    }

    private static void EndSteps()
    {
        // A mark of zero means no step is open.
        if (_stepMark != 0)
        {
            Profile.Since($"divide.step.{_step}", _stepMark);
        }

        _stepMark = 0;
    }

    // Each Part on the wall with the value it resolves to, from the Part's own geometry and stamp, in one
    // pass over the wall's Parts, together with the stamps read.
    private static (List<(PartInstrument.PartInfo Part, PartLayerStamp.Resolved Value)> Parts,
            Dictionary<long, PartLayerStamp.Snapshot> Snapshots) ResolveParts(
        Document doc, Wall wall, IReadOnlyList<double> layerWidths)
    {
        var infos = ReadPartInfos(doc, wall);
        var snapshots = new Dictionary<long, PartLayerStamp.Snapshot>();
        foreach (var info in infos)
        {
            if (doc.GetElement(new ElementId(info.ElementId)) is not Part part)
            {
                continue;
            }

            // A Part without a stamp passes a null layer index to Resolve, so its value comes from
            // its geometry alone.
            if (PartLayerStampStorage.Read(part) is { } snapshot)
            {
                snapshots[info.ElementId] = snapshot;
            }
        }

        var parts = infos.Select(
                (PartInstrument.PartInfo Part) => (
                    Part,
                    Value: PartLayerStamp.Resolve(
                        Part.NormalWidthFt,
                        Part.OffsetFromExteriorFt,
                        snapshots.TryGetValue(Part.ElementId, out var existing) ? existing.LayerIndex : null,
                        layerWidths)))
            .ToList();
        return (parts, snapshots);
    }

    // The leaf Parts still carrying the target layer, found from their own stamp and geometry rather than a
    // joint plan's record. Empty while the layer's Parts carry no value.
    internal static List<Element> LeafPartsOfLayer(Document doc, Wall wall, int layerIndex)
    {
        if (!PartUtils.HasAssociatedParts(doc, wall.Id))
        {
            return [];
        }

        // A wall type with no compound structure gives no layer widths.
        var layerWidths = wall.WallType.GetCompoundStructure()?.GetLayers()
            .Select((CompoundStructureLayer layer) => layer.Width)
            .ToList() ?? [];
        var onLayer = ResolveParts(doc, wall, layerWidths).Parts
            .Where((value) => value.Value.Layer == layerIndex)
            .Select((value) => value.Part.ElementId)
            .ToHashSet();
        var leaves = new List<Element>();
        foreach (var id in PartUtils.GetAssociatedParts(doc, wall.Id, false, true))
        {
            if (onLayer.Contains(id.Value) && doc.GetElement(id) is Part part)
            {
                leaves.Add(part);
            }
        }

        return leaves;
    }

    // Every leaf Part on the wall with what stamping reads: its layer index, width, material and source,
    // and its extents as distances along the wall's normal, read from the Part's own geometry.
    internal static IReadOnlyList<PartInstrument.PartInfo> ReadPartInfos(Document doc, Wall wall)
    {
        var normal = wall.Orientation;
        // A zero-length orientation gives no normal. Then no distances are measured, and Extents
        // receives empty lists.
        var hasNormal = normal.GetLength() > 1e-9;
        var wallAlong = hasNormal ? AlongNormal(wall, normal) : new List<double>();
        var infos = new List<PartInstrument.PartInfo>();
        foreach (var id in PartUtils.GetAssociatedParts(doc, wall.Id, false, true))
        {
            if (doc.GetElement(id) is not Part part)
            {
                continue;
            }

            var (extentMin, extentMax) = PartInstrument.Extents(wallAlong, hasNormal ? AlongNormal(part, normal) : []);
            var widthParam = part.get_Parameter(BuiltInParameter.DPART_OFFSET_FROM_EXTERIOR);
            var intentParam = part.get_Parameter(BuiltInParameter.DPART_LAYER_INDEX);
            var sourceParam = part.get_Parameter(BuiltInParameter.HOST_ID_PARAM);
            var materialParam = part.get_Parameter(BuiltInParameter.DPART_MATERIAL_ID_PARAM);
            double? width = widthParam?.StorageType == StorageType.Double ? widthParam.AsDouble() : null;
            // The material reads as an ElementId or an integer depending on the parameter's
            // storage. A Part without the parameter gets -1.
            var materialId = materialParam is null
                ? -1
                : materialParam.StorageType == StorageType.ElementId
                    ? (int)materialParam.AsElementId().Value
                    : materialParam.AsInteger();
            // The display string is preferred, then the raw string; an empty string counts as
            // none.
            var materialName = materialParam is null
                ? null
                : PartInstrument.NullIfEmpty(materialParam.AsValueString())
                    ?? PartInstrument.NullIfEmpty(materialParam.AsString());
            var sourceId = sourceParam?.AsElementId();
            // An invalid host id reads as no source.
            var source = sourceId is { } && sourceId != ElementId.InvalidElementId ? sourceId.Value : (long?)null;
            infos.Add(new(
                part.Id.Value,
                intentParam?.AsInteger(),
                width,
                materialId,
                materialName,
                source,
                extentMin,
                extentMax));
        }

        return infos;
    }

    // Signed distances along the normal of every edge end point of the element's solids.
    private static List<double> AlongNormal(Element element, XYZ normal)
    {
        var along = new List<double>();
        // Fine detail, so every solid a Part has is included; references are not needed for
        // reading points.
        var geometry = element.get_Geometry(new Options { ComputeReferences = false, DetailLevel = ViewDetailLevel.Fine });
        if (geometry is null)
        {
            return along;
        }

        // Solids under a GeometryInstance are read through its instance geometry.
        void Walk(GeometryElement g)
        {
            foreach (var obj in g)
            {
                // Solids with no edges add no points.
                if (obj is Solid solid && solid.Edges is { IsEmpty: false })
                {
                    foreach (Edge edge in solid.Edges)
                    {
                        var curve = edge.AsCurve();
                        foreach (var point in new[] { curve.GetEndPoint(0), curve.GetEndPoint(1) })
                        {
                            along.Add(PartInstrument.Along(point.X, point.Y, point.Z, normal.X, normal.Y, normal.Z));
                        }
                    }

                    continue;
                }

                if (obj is GeometryInstance instance)
                {
                    Walk(instance.GetInstanceGeometry());
                }
            }
        }

        Walk(geometry);
        return along;
    }

    private static Applied ApplyInside(
        Document doc, ElementCommand cmd, DivideWallLayerRow row, Wall wall, DivideWallLayerPlan.LayerFacts actual)
    {
        MarkStep();
        _step = "ensure-binding";
        // The parameters this pass stamps, bound to the Parts category.
        var ensured = SharedParameterHelper.EnsureCategoryBinding(
            doc,
            PartStampParams,
            BuiltInCategory.OST_Parts);
        // Any parameter that could not be bound stops the pass. The throw rolls back whatever
        // binding was done.
        if (ensured.failed.Count > 0)
        {
            throw new InvalidOperationException(
                "divide_wall_layer: could not bind to Parts: "
                + string.Join(", ", ensured.failed) + ". Nothing was changed.");
        }

        // One regenerate per undivided wall, so a rerun creates nothing and costs nothing.
        MarkStep();
        _step = "create-parts";
        // Parts are created only for a wall that has none. The regenerate gives the new Parts
        // geometry before Read looks for the layer.
        if (!PartUtils.HasAssociatedParts(doc, wall.Id))
        {
            PartUtils.CreateParts(doc, [wall.Id]);
            using var span = Regen.Time("DivideWallLayerService.create_parts");
            doc.Regenerate();
        }

        MarkStep();
        _step = "read-before-divide";
        var found = Read(doc, row, wall, actual);
        var leavesBefore = found.Leaves.Select((Part part) => part.Id.Value).ToHashSet();
        if (found.Leaves.Count == 0)
        {
            throw PartNotFoundFailure(doc, wall, row, "has no Part for layer");
        }

        // With no maker yet the layer is divided for the first time. Otherwise the existing makers are
        // either deleted and the layer recreated around the row's joints, or reconciled with them.
        bool recreated = false;
        int foreignRemoved = 0;
        DivideWallLayerPlan.Counts counts;
        if (found.Makers.Count == 0)
        {
            MarkStep();
            _step = "divide";
            // A row with no joints divides nothing, but its counts are still computed.
            if (row.Joints.Count > 0)
            {
                DivideLayer(doc, row, found.Leaves, found.Wall);
            }

            counts = DivideWallLayerPlan.CountsFor(null, row.Joints, 0, 0, row.ReplaceForeign, false, row.Pieces.Count);
        }
        else
        {
            var plan = PlanCounts(row, found);
            counts = plan.Counts;
            recreated = plan.Recreate;
            foreignRemoved = counts.ForeignJointsRemoved;
            var diff = plan.Diff;
            if (plan.Recreate)
            {
                MarkStep();
                _step = "recreate";
                // The number of elements the recreate is expected to remove is computed before
                // deleting. If the deletes then remove more than that, the throw rolls back the
                // whole pass.
                int classified = DivideRowClass.RedividePreCount(
                    found.Makers.Count, found.Leaves.Count, OwnedByMakers(doc, wall, found), CascadeSizeOf(found));
                int deleted = 0;
                foreach (var maker in found.Makers)
                {
                    deleted += MeasuredDeletes.Delete(doc, [maker.Id], "divide_recreate").Count;
                }

                Trace.TraceInformation(
                    "[DivideWallLayer] " +
                    DivideRowClass.RecreateDeletesLine(
                        wall.Id.Value, row.LayerIndex, classified, deleted));
                if (DivideRowClass.ExceedsPreCount(classified, deleted))
                {
                    throw new InvalidOperationException(
                        $"divide_wall_layer: recreating layer {row.LayerIndex} deleted {deleted} elements, " +
                        $"more than the {classified} it was classified with. Nothing was changed.");
                }

                using (var span = Regen.Time("DivideWallLayerService.recreate"))
                {
                    // Regenerates so the reread finds the layer's Parts undivided before the
                    // joints are applied again.
                    doc.Regenerate();
                }

                var remade = Read(doc, row, wall, actual);
                // With no leaves after the recreate, the layer is left undivided here rather than
                // failing.
                if (row.Joints.Count > 0 && remade.Leaves.Count > 0)
                {
                    DivideLayer(doc, row, remade.Leaves, wall);
                }
            }
            else
            {
                MarkStep();
                _step = "reconcile";
                Reconcile(doc, row, found, diff);

                // Each surviving maker is noted as a candidate for the refresh that follows.
                foreach (var maker in found.Makers)
                {
                    // Tally may be null, in which case nothing is noted.
                    AgentWriteScope.Tally?.NoteRefreshCandidate(maker.Id.Value);
                }
            }
        }

        MarkStep();
        _step = "read-after-divide";
        using (var span = Regen.Time("DivideWallLayerService.read_after"))
        {
            // Regenerates so the final read sees the divisions just made.
            doc.Regenerate();
        }

        var after = Read(doc, row, wall, actual);

        // The division gap is written on each maker once the makers exist. An already-equal value is left
        // unwritten so a rerun leaves the wall clean.
        if (after.Makers.Count > 0)
        {
            var gapTouched = false;
            foreach (var maker in after.Makers)
            {
                var method = PartUtils.GetPartMakerMethodToDivideVolumeFW(maker)!;
                // Gaps within 1e-9 ft count as equal and are not rewritten.
                if (Math.Abs(method.DivisionGap - row.GapFt) > 1e-9)
                {
                    method.DivisionGap = row.GapFt;
                    gapTouched = true;
                }
            }

            // A changed gap needs another regenerate and read; with the divide_gap_early switch off the
            // read is always repeated.
            if (gapTouched || !SpeedSwitches.On("divide_gap_early"))
            {
                using (var span = Regen.Time("DivideWallLayerService.gap"))
                {
                    doc.Regenerate();
                }

                after = Read(doc, row, wall, actual);
            }
        }

        return Conclude(
            doc, cmd, row, wall, after, leavesBefore, counts, foreignRemoved, recreated);
    }

    // The pass's decisions once the wall reads back with its makers: the division is recorded, the Parts
    // it produced are stamped, and the result names the maker, or the first leaf when there is none.
    private static Applied Conclude(
        Document doc,
        ElementCommand cmd,
        DivideWallLayerRow row,
        Wall wall,
        Found after,
        ISet<long> before,
        DivideWallLayerPlan.Counts counts,
        int foreignRemoved,
        bool recreated)
    {
        MarkStep();
        _step = "division-record";
        RecordDivision(doc, wall, row.LayerIndex, after.Makers);

        MarkStep();
        _step = "stamp";
        // An excluded span excludes every leaf. A parts-only pass stamps nothing and reports zero.
        // Otherwise stamping uses the leaves from before the division to tell new Parts from old
        // ones.
        var stamped = DivideWallLayerPlan.IsExcludedSpan(row.Joints.Count, row.Pieces, after.Makers.Count, after.Leaves.Count)
            ? ExcludeEveryLeaf(doc, row, after)
            : DivideWallLayerPlan.IsPartsOnlyPass(row.Joints.Count, row.Pieces.Count, after.Makers.Count, after.Leaves.Count)
                ? new(0, new List<DividePieceElement>(), new List<DivideBoundaryExtent>(), null)
                : Stamp(doc, row, after, before);

        // This expects at least one leaf when there is no maker.
        var representative = after.Maker?.Id.Value ?? after.Leaves[0].Id.Value;
        var result = new DivideWallLayerResult(
            row.OwnerRef,
            row.LayerIndex,
            counts.JointsMoved,
            counts.JointsAdded,
            counts.JointsRemoved,
            foreignRemoved,
            recreated,
            stamped.Stamped,
            stamped.Changed,
            stamped.Boundary,
            stamped.Kept,
            null);
        Trace.TraceInformation(
            "[DivideWallLayer] " +
            $"{cmd.BimElementId}: layer {row.LayerIndex} moved={counts.JointsMoved} added={counts.JointsAdded} " +
            $"removed={counts.JointsRemoved} foreign={foreignRemoved} recreated={recreated} stamped={stamped.Stamped}");

        return new(representative, result, null, null);
    }

    // The offset along the host frame's normal halfway between the Part's nearest and farthest vertices.
    private static double MidPlaneOffset(Part part, DivideWallLayerPlan.HostFrame frame)
    {
        // U × V is the frame's normal. It has unit length only when U and V are unit vectors at
        // right angles, and only then are the offsets true distances.
        var normal = Cross(frame.UAxis, frame.VAxis);
        var offsets = Vertices(part).Select((DivideWallLayerPlan.V3 vertex) => vertex.Dot(normal)).ToList();
        if (offsets.Count == 0)
        {
            throw new InvalidOperationException(
                $"divide_wall_layer: Part {part.Id.Value} has no solid geometry to place the joints on.");
        }

        // For example, vertex offsets running from 0.1 to 0.6 give a mid-plane at 0.35.
        return (offsets.Min() + offsets.Max()) / 2;
    }

    private static DivideWallLayerPlan.V3 Cross(DivideWallLayerPlan.V3 a, DivideWallLayerPlan.V3 b)
    {
        return new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    }

    // The world point at the host-frame u,v, moved along the frame's normal onto the plane at midOffset.
    private static XYZ JointPoint(
        DivideWallLayerPlan.HostFrame frame, DivideWallLayerPlan.Uv uv, double midOffset)
    {
        var normal = Cross(frame.UAxis, frame.VAxis);
        var projected = frame.ToWorld(uv);
        // For example, a midOffset of 0.5 and a projected offset of 0.2 move the point 0.3 along
        // the normal.
        var perpendicular = midOffset - projected.Dot(normal);
        var point = projected + (perpendicular * normal);
        return new(point.X, point.Y, point.Z);
    }

    // The ids of the wall's excluded leaf Parts that carry no stamp.
    private static List<long> ExcludedUnstampedIds(Document doc, Wall wall)
    {
        var ids = new List<long>();
        foreach (var id in PartUtils.GetAssociatedParts(doc, wall.Id, false, true))
        {
            if (doc.GetElement(id) is Part part && part.Excluded && PartLayerStampStorage.Read(part) is null)
            {
                ids.Add(id.Value);
            }
        }

        return ids;
    }

    // The not-found failure for a layer that resolves to no Part, carrying what the wall's Parts read back
    // as. The parts instrument is omitted when a Part reads back without its layer index.
    private static BatchElementException PartNotFoundFailure(
        Document doc, Wall wall, DivideWallLayerRow row, string what)
    {
        var infos = ReadPartInfos(doc, wall);
        // Logged before the exception is built, so the geometry of Parts with no extents is
        // recorded with the failure.
        LogNullExtentGeometry(doc, wall, infos);
        var layerCount = wall.WallType.GetCompoundStructure().GetLayers().Count;
        return new BatchElementException(
            "part_not_found",
            $"divide_wall_layer: wall {wall.Id.Value} {what} {row.LayerIndex} after CreateParts." +
            (PartInstrument.CanReport(infos)
                ? ""
                : " At least one Part carries no DPART_LAYER_INDEX, so the parts instrument is omitted.") +
            PartLayerStamp.UnstampedExcludedNote(ExcludedUnstampedIds(doc, wall)),
            DivideWallLayerRow.PartNotFoundDetail(wall.Id.Value, row.LayerIndex, infos, layerCount));
    }

    // One line per Part the read found with no extents, describing its geometry, logged when the failure is
    // already on its way. A failure of this diagnostic is logged and leaves the failure unaffected.
    private static void LogNullExtentGeometry(Document doc, Wall wall, IReadOnlyList<PartInstrument.PartInfo> carried)
    {
        // Only Revit application exceptions and InvalidOperationException are caught here; any
        // other exception still escapes.
        try
        {
            foreach (var info in PartInstrument.NullExtentParts(carried))
            {
                if (doc.GetElement(new ElementId(info.ElementId)) is not Part part)
                {
                    continue;
                }

                var geometry = part.get_Geometry(new Options { ComputeReferences = false, DetailLevel = ViewDetailLevel.Fine });
                var solids = 0;
                var withEdges = 0;
                var instances = 0;
                var edges = 0;
                var volume = 0.0;

                // Solids under a GeometryInstance are counted through its instance geometry.
                void Walk(GeometryElement g)
                {
                    foreach (var obj in g)
                    {
                        if (obj is Solid solid)
                        {
                            solids++;
                            volume += solid.Volume;
                            if (!solid.Edges.IsEmpty)
                            {
                                withEdges++;
                                edges += solid.Edges.Size;
                            }

                            continue;
                        }

                        if (obj is GeometryInstance instance)
                        {
                            instances++;
                            Walk(instance.GetInstanceGeometry());
                        }
                    }
                }

                if (geometry is not null)
                {
                    Walk(geometry);
                }

                Trace.TraceInformation(
                    "[PartNotFound] " +
                    PartInstrument.GeometryLine(
                        wall.Id.Value, info.ElementId, geometry is null, solids, withEdges,
                        instances, edges, volume, part.Excluded));
            }
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException ex)
        {
            Trace.TraceWarning("[PartNotFound] evt=part_geometry_diag failed, the failure is unaffected: " + ex.Message);
        }
        catch (InvalidOperationException ex)
        {
            Trace.TraceWarning("[PartNotFound] evt=part_geometry_diag failed, the failure is unaffected: " + ex.Message);
        }
    }
}
