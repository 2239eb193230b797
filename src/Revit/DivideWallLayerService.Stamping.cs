using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;

namespace Dralelor.RevitPlugin.Revit
{
    /// <summary>
    /// Runs the plan <see cref="DivideWallLayerPlan"/> made.
    /// </summary>
    internal static partial class DivideWallLayerService
    {
        /// <summary>
        /// Finds the layers whose recorded division was lost since the last divide, and logs one line
        /// for each of them.
        /// </summary>
        /// <remarks>
        /// A refused Revit call or an invalid operation answers that nothing was lost.
        /// </remarks>
        private static Dictionary<int, string> FindLostDivisions(
            Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.Wall wall, WallDivisionRecord.Record record,
            IReadOnlyDictionary<int, IReadOnlySet<long>> layerPartIds)
        {
            try
            {
                // A wall with no record has no division to lose.
                if (record is null) return new Dictionary<int, string>();

                // A maker uid counts as still present only when it is non-empty and resolves to a
                // PartMaker that is still valid.
                var lost = WallDivisionRecord.Lost(
                    record, wall.UniqueId,
                    uid => !string.IsNullOrEmpty(uid) && doc.GetElement(uid) is Autodesk.Revit.DB.PartMaker { IsValidObject: true },
                    HostFingerprint.Of(wall),
                    entry => LossCauseCapture.ReferencesMovedProved(doc, wall, entry, layerPartIds.GetValueOrDefault(entry.Layer)));

                // The first entry recorded for the layer names the makers and the time it was taken.
                foreach (var (layer, id) in lost)
                {
                    // First throws InvalidOperationException when no recorded entry has the layer;
                    // the catch below then answers that nothing was lost, even after lines for
                    // earlier layers were logged.
                    var entry = record.Entries.First(e => e.Layer == layer);
                    Trace.TraceInformation("[ReadLayerParts] "
                        + WallDivisionRecord.DroppedLine(wall.Id.Value, layer, id, entry.MakerUids.Count,
                            LossCauseCapture.CoverageStartOf(doc), entry.TakenUtc));
                }
                return lost;
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException) { return new Dictionary<int, string>(); }
            catch (InvalidOperationException) { return new Dictionary<int, string>(); }
        }

        /// <summary>
        /// Reads the host fingerprint stored on a leaf, or null when it cannot be read.
        /// </summary>
        private static string ReadStoredHostFingerprint(Autodesk.Revit.DB.Part part)
        {
            try { return PartLayerStampStorage.ReadHostFingerprint(part); }
            catch (Autodesk.Revit.Exceptions.ApplicationException) { return null; }
            catch (InvalidOperationException) { return null; }   // Schema registration race.
        }

        /// <summary>
        /// Extent of the leaf in the wall's own frame, plus the leaf's offset from the wall's exterior
        /// face and its orientation.
        /// </summary>
        internal static (DivideWallLayerPlan.Extent extent, double offsetFt, double normalSign) MeasureLeaf(Autodesk.Revit.DB.Part p, WallLocalFrame frame)
        {
            // Vertices are taken into the wall's local frame, so the extent is independent of
            // where the wall sits in the model.
            var uv = Vertices(p).Select(v =>
            {
                var l = frame.ToLocal(new Autodesk.Revit.DB.XYZ(v.X, v.Y, v.Z));
                return new DivideWallLayerPlan.Uv(l.U, l.V);
            }).ToList();

            // A leaf without vertices gets an extent with no sides.
            var extent = uv.Count == 0
                ? new DivideWallLayerPlan.Extent(null, null, null, null)
                : new DivideWallLayerPlan.Extent(
                    uv.Min(u => u.U), uv.Max(u => u.U), uv.Min(u => u.V), uv.Max(u => u.V));

            // A leaf without these parameters reads 0 for offset and orientation rather than
            // failing the measure.
            var off = p.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.DPART_OFFSET_FROM_WALL_FACE_EXTERIOR)?.AsDouble() ?? 0;
            var ort = p.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.DPART_ORIENTATION)?.AsDouble() ?? 0;

            return (extent, off, ort);
        }

        /// <summary>
        /// Writes the layer stamp and the wall's host fingerprint onto a leaf that is not yet excluded.
        /// </summary>
        private static void StampBeforeExclude(
            Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.Wall wall, Autodesk.Revit.DB.Part leaf,
            int layerIndex, string planId, string pieceId)
        {
            // The mark is taken before the leaf is excluded. An already-excluded leaf keeps the mark
            // it carries.
            if (leaf.Excluded) return;

            // The leaf is measured while it is still included, so the mark records where it lay
            // before exclusion.
            var (extent, offsetFt, normalSign) = MeasureLeaf(leaf, WallLocalFrame.Of(doc, wall));
            var snapshot = PartLayerStamp.SnapshotOf(
                layerIndex, planId, pieceId, DateTime.UtcNow, extent, offsetFt, normalSign);
            // A null snapshot means the leaf could not be measured. Only the stamp is skipped, and
            // the caller still excludes the leaf.
            if (snapshot is null)
            {
                Trace.TraceWarning($"[DivideWallLayer] evt=layer_part_stamp_skipped wall={wall.Id.Value} part={leaf.Id.Value} layer={layerIndex} reason=not_measurable");
                return;
            }

            try
            {
                // The stamp goes first. If it is refused, no fingerprint is written. If only the
                // fingerprint is refused, the leaf keeps a stamp without a fingerprint.
                PartLayerStampStorage.Write(leaf, snapshot);
                PartLayerStampStorage.WriteHostFingerprint(leaf, HostFingerprint.Of(wall));
            }
            catch (Exception ex) when (ex
                is Autodesk.Revit.Exceptions.ArgumentException
                or Autodesk.Revit.Exceptions.InvalidOperationException)  // Schema registration race.
            {
                // The leaf is left without a stamp; nothing else depends on the write landing.
                Trace.TraceWarning($"[DivideWallLayer] evt=layer_part_stamp_skipped wall={wall.Id.Value} part={leaf.Id.Value} layer={layerIndex} reason=write_refused {ex.GetType().Name}");
                return;
            }

            Trace.TraceInformation($"[DivideWallLayer] evt=layer_part_stamped wall={wall.Id.Value} part={leaf.Id.Value} {PartLayerStamp.Facts(snapshot)}");
        }

        /// <summary>
        /// One line per leaf that stayed unmatched, up to <see cref="UnmatchedLogCap"/>, with what the
        /// leaf measured and where it lies along the wall's normal.
        /// </summary>
        private static void LogUnmatched(
            Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.Wall wall,
            IReadOnlyList<double> layerWidths, IReadOnlyList<PartInstrument.PartInfo> unmatched)
        {
            if (unmatched.Count == 0) return;
            try
            {
                // The wall's normal, which the ranges are measured along.
                var normal = wall.Orientation;
                // A wall with a near-zero orientation vector has no normal. Both ranges are then
                // left out of the line rather than measured along a meaningless axis.
                var hasNormal = normal.GetLength() > 1e-9;
                var hostRange = hasNormal ? UnmatchedPartLog.RangeOf(AlongNormal(wall, normal)) : null;

                // The lines are chosen by the seam; `more` names the rest.
                var (shown, more) = UnmatchedPartLog.Select(unmatched, UnmatchedLogCap);
                foreach (var p in shown)
                {
                    // The leaf may no longer resolve to a Part. It is then logged with no range
                    // and as not excluded.
                    var leaf = doc.GetElement(new Autodesk.Revit.DB.ElementId(p.ElementId)) as Autodesk.Revit.DB.Part;
                    var leafRange = leaf is not null && hasNormal
                        ? UnmatchedPartLog.RangeOf(AlongNormal(leaf, normal))
                        : null;

                    Trace.TraceInformation("[ReadLayerParts] " + UnmatchedPartLog.Line(
                        wall.Id.Value, p.ElementId, p.NormalWidthFt, p.OffsetFromExteriorFt,
                        leaf?.Excluded ?? false, p.LayerFunction, layerWidths, hostRange, leafRange));
                }

                if (more > 0)
                    Trace.TraceInformation($"[ReadLayerParts] evt=layer_parts_unmatched wall={wall.Id.Value} more={more}");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Trace.TraceWarning($"[ReadLayerParts] evt=layer_parts_unmatched wall={wall.Id.Value} log_failed={ex.GetType().Name}");
            }
        }

        /// <summary>
        /// Excludes every leaf of the layer, stamping each one before it is excluded, and clears any
        /// stock size left on the leaves.
        /// </summary>
        private static StampOutcome ExcludeEveryLeaf(
            Autodesk.Revit.DB.Document doc, DivideWallLayerRow row, Found found)
        {
            // Only the leaves this run excludes get a fresh mark — a leaf already excluded keeps the one
            // it carries.
            foreach (var index in DivideWallLayerPlan.LeavesToExclude(found.Leaves.Select(p => p.Excluded).ToList()))
            {
                // A piece id is stamped only when the row plans exactly one piece. With several
                // pieces no single id describes the leaf, so null is passed.
                StampBeforeExclude(doc, found.Wall, found.Leaves[index], row.LayerIndex, row.GenerationId,
                    row.Pieces.Count == 1 ? row.Pieces[0].PieceId : null);
                // The leaf is set Excluded even when its stamp was skipped or refused; stamping
                // never blocks the exclusion.
                found.Leaves[index].Excluded = true;
            }

            // A leaf could still carry a stock size from an earlier run; it is cleared.
            foreach (var part in found.Leaves)
            {
                // The parameter is cleared only when it holds text, which avoids a write on leaves
                // already empty.
                if (!string.IsNullOrEmpty(part.get_Parameter(StockSizeParam.Item2)?.AsString()))
                    WriteStockSize(part, "");
            }

            // Exclusion is read back. One leaf that did not take it fails the whole layer, and the
            // message lists at most five ids.
            var unset = found.Leaves.Where(p => !p.Excluded).Select(p => p.Id.Value).ToList();
            if (unset.Count > 0)
            {
                throw new InvalidOperationException(
                    $"divide_wall_layer: {unset.Count} leaf Part(s) did not take Excluded ({string.Join(", ", unset.Take(5))}). Nothing was changed.");
            }

            // Excluding every leaf reports a count only, with no new elements, boundary extents or
            // skipped pieces.
            return new StampOutcome(found.Leaves.Count, new List<Models.DividePieceElement>(), new List<Models.DivideBoundaryExtent>(), null);
        }

        /// <summary>
        /// Pairs the layer's leaves with the planned pieces and stamps each pair; a piece planned as
        /// excluded excludes its leaf.
        /// </summary>
        private static StampOutcome Stamp(
            Autodesk.Revit.DB.Document doc, DivideWallLayerRow row, Found found, ISet<long> idsBefore)
        {
            var leaves = found.Leaves.Select(p => new DivideWallLayerPlan.Leaf(
                p.Id.Value, row.Frame.ExtentOf(Vertices(p)))).ToList();
            var match = DivideWallLayerPlan.Match(leaves, row.Pieces);

            // A failed match throws before any leaf is written, so a partial pairing never leaves
            // stamps behind.
            if (!match.Ok)
            {
                // Ids only, with the hull of what the leaves measured.
                var actualHull = DivideWallLayerPlan.HullOf(leaves.Select(l => l.Actual));
                throw new BatchElementException("parts_match_failed",
                    $"divide_wall_layer: layer {row.LayerIndex}: {leaves.Count} leaf Part(s) and {row.Pieces.Count} planned piece(s) did not pair one to one.",
                    DivideWallLayerRow.PartsMatchDetail(row.LayerIndex, match, actualHull));
            }

            // Part ids are unique, but a piece id appearing twice in the row makes ToDictionary
            // throw ArgumentException before any leaf is written.
            var leafById = found.Leaves.ToDictionary(p => p.Id.Value);
            var pieceById = row.Pieces.ToDictionary(p => p.PieceId, StringComparer.Ordinal);
            var skippedSelected = new List<string>();
            var wanted = new List<Models.DividePieceElement>();
            var stamped = 0;

            foreach (var (ownerId, pieceId) in match.Pairs)
            {
                var leaf = leafById[ownerId];
                var piece = pieceById[pieceId];

                // A leaf an earlier run already excluded, whose piece this plan keeps, is left as it is
                // and reported as skipped.
                if (leaf.Excluded && !piece.Excluded)
                {
                    skippedSelected.Add(pieceId);
                    continue;
                }

                // All parameters are written before a planned exclusion, so an excluded leaf still
                // carries its ids, label and stock size.
                SharedParameterHelper.WriteSyncId(leaf, piece.PieceId);
                SharedParameterHelper.WriteText(leaf, InsulationBattPlacer.FillIdParam.Item2, piece.FillId);
                SharedParameterHelper.WriteText(leaf, InsulationBattPlacer.GenerationIdParam.Item2, row.GenerationId);
                SharedParameterHelper.WriteText(leaf, InsulationBattPlacer.LabelParam.Item2, piece.Label);
                WriteStockSize(leaf, DivideWallLayerPlan.StockSizeToStamp(piece));

                // The mark is taken before the leaf is excluded.
                if (piece.Excluded && !leaf.Excluded)
                {
                    StampBeforeExclude(doc, found.Wall, leaf, row.LayerIndex, row.GenerationId, piece.PieceId);
                    leaf.Excluded = true;
                }

                stamped++;
                // Only leaves whose ids did not exist before this run are reported as new
                // elements. Leaves reused from an earlier divide are stamped but not listed.
                if (!idsBefore.Contains(ownerId))
                    wanted.Add(new Models.DividePieceElement(pieceId, ownerId));
            }

            // Two leaves of one layer carrying the same Sync ID is a corrupt earlier apply and must not
            // pass as converged.
            var duplicate = DivideWallLayerPlan.DuplicateSyncIdOf(found.Leaves.Select(SharedParameterHelper.ReadSyncId));
            // Every leaf is checked, skipped ones too, because a skipped leaf still carries the
            // Sync ID an earlier run wrote.
            if (duplicate is not null)
            {
                throw new BatchElementException("duplicate_sync_id",
                    $"divide_wall_layer: two leaves of layer {row.LayerIndex} carry DRALELOR - Sync ID '{duplicate}'.",
                    DivideWallLayerRow.DuplicateSyncIdDetail(row.LayerIndex, duplicate));
            }

            // The Parts category must bind these parameters, so each stamped leaf must read its Sync ID
            // back. A leaf skipped above keeps the Sync ID an earlier run wrote.
            var notStamped = new List<string>();
            foreach (var (ownerId, pieceId) in match.Pairs)
            {
                var leaf = leafById[ownerId];
                // This skip must match the skip in the stamping loop. A leaf this run excluded has
                // an excluded piece, so only leaves skipped there are passed over.
                if (leaf.Excluded && !pieceById[pieceId].Excluded) continue;
                // Ordinal comparison, since Sync IDs are matched exactly and culture rules must
                // not fold them.
                if (!string.Equals(SharedParameterHelper.ReadSyncId(leaf), pieceId, StringComparison.Ordinal))
                    notStamped.Add(pieceId);
            }

            if (notStamped.Count > 0)
            {
                throw new InvalidOperationException(
                    $"divide_wall_layer: {notStamped.Count} Part(s) did not keep their DRALELOR - Sync ID " +
                    $"({string.Join(", ", notStamped.Take(5))}); the Parts category may not be bound. Nothing was changed.");
            }

            // Skipped pieces are returned as null when there are none, not as an empty list.
            return new StampOutcome(stamped, wanted,
                match.BoundaryExtents.Select(b => new Models.DivideBoundaryExtent(b.PieceId, b.Side, b.Actual)).ToList(),
                skippedSelected.Count > 0 ? skippedSelected : null);
        }

        /// <summary>
        /// Writes the stock size onto a part, when the part carries a writable parameter for it.
        /// </summary>
        private static void WriteStockSize(Autodesk.Revit.DB.Part part, string value)
        {
            var p = part.get_Parameter(StockSizeParam.Item2);
            // A missing or read-only parameter is passed over without a warning.
            if (p is not null && !p.IsReadOnly) p.Set(value);
        }

        /// <summary>
        /// The shared parameter a leaf's stock size is written to.
        /// </summary>
        internal static readonly (string, Guid) StockSizeParam =
            ("DRALELOR Stock Size", new("56dc4fe6-fa58-42c8-b70a-11170284e939"));

        internal static readonly Guid JointMapSchemaGuid = new("c29cedae-c2a8-4592-bb02-3f4bb865e1a8");

        /// <summary>
        /// The parameters a split Part is stamped with.
        /// </summary>
        internal static readonly (string, Guid)[] PartStampParams =
        [
            ("DRALELOR - Sync ID", DralelorGuid("DRALELOR - Sync ID")),
            (InsulationBattPlacer.FillIdParam.Item1, InsulationBattPlacer.FillIdParam.Item2),
            (InsulationBattPlacer.GenerationIdParam.Item1, InsulationBattPlacer.GenerationIdParam.Item2),
            (InsulationBattPlacer.LabelParam.Item1, InsulationBattPlacer.LabelParam.Item2),
            StockSizeParam
        ];

        // -- geometry accumulators (ref ⇒ static methods) --

        /// <summary>CollectAlong's state: the signed distances gathered and the normal they run along.</summary>
        private struct AlongAccumulator
        {
            public List<double> along;
            public Autodesk.Revit.DB.XYZ normal;
        }

        /// <summary>TallyGeometry's census of solids, their volume and edges, and instances.</summary>
        private struct GeometryTally
        {
            public int solids;
            public double volume;
            public int withEdges;
            public int edges;
            public int instances;
        }

        private static void CollectAlong(Autodesk.Revit.DB.GeometryElement g, ref AlongAccumulator a)
        {
            // Where each edge endpoint of the solids lies along the accumulator's normal, descending
            // into instances.
            foreach (var o in g)
            {
                // A solid without edges adds no points.
                if (o is Autodesk.Revit.DB.Solid s && s.Edges is { IsEmpty: false } edges)
                    foreach (Autodesk.Revit.DB.Edge ed in s.Edges)
                    {
                        var curve = ed.AsCurve();
                        // Both endpoints of every edge are added, so shared corners repeat. That
                        // does not matter for a minimum and maximum along the normal.
                        foreach (var pt in new[] { curve.GetEndPoint(0), curve.GetEndPoint(1) })
                            a.along.Add(PartInstrument.Along(pt.X, pt.Y, pt.Z, a.normal.X, a.normal.Y, a.normal.Z));
                    }
                else if (o is Autodesk.Revit.DB.GeometryInstance gi) CollectAlong(gi.GetInstanceGeometry(), ref a);
            }
        }

        private static void TallyGeometry(Autodesk.Revit.DB.GeometryElement g, ref GeometryTally a)
        {
            // Counts solids, their volume and edges, and the instances descended into.
            foreach (var o in g)
            {
                if (o is Autodesk.Revit.DB.Solid s)
                {
                    a.solids++; a.volume += s.Volume;
                    if (!s.Edges.IsEmpty) { a.withEdges++; a.edges += s.Edges.Size; }
                }
                else if (o is Autodesk.Revit.DB.GeometryInstance gi)
                {
                    // Nested instances are counted and tallied into the same totals as top-level
                    // solids.
                    a.instances++; TallyGeometry(gi.GetInstanceGeometry(), ref a);
                }
            }
        }

        /// <summary>
        /// What the reads of a wall's layer produced: the wall, its leaves, the makers, the joints and
        /// the layer's facts.
        /// </summary>
        internal sealed partial record Found(
            Autodesk.Revit.DB.Wall Wall, IReadOnlyList<Autodesk.Revit.DB.Part> Leaves,
            IReadOnlyList<Autodesk.Revit.DB.PartMaker> Makers, IReadOnlyList<DivideWallLayerPlan.Joint> StoredOurs,
            IReadOnlyDictionary<string, Autodesk.Revit.DB.ElementId> CurveByJointId, int ForeignJoints,
            DivideWallLayerPlan.LayerFacts Actual)
        {
            /// <summary>The first of the makers, or null when there is none.</summary>
            internal Autodesk.Revit.DB.PartMaker Maker => Makers.Count > 0 ? Makers[0] : null;
        }
    }
}
