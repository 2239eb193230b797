using Dralelor.RevitPlugin.LocalPipe;
using Autodesk.Revit.DB;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// The Revit half of split_wall: classify and gate the id pair first, then copy the base wall,
/// cut the original to [start, cut] and the copy to [cut, end], delete each side's inserts that
/// belong to the other side, and let TransformService re-identify the copy. The write happens
/// in the caller's Transaction.
/// </summary>
internal static class SplitWallService
{
    /// <summary>
    /// A far-end join moved during the split; names the far ends that did not stay put.
    /// </summary>
    internal sealed class FarEndMovedException : InvalidOperationException
    {
        public FarEndMovedException(IReadOnlyList<string> ends)
            : base("split_far_end_moved: a far end join permission changed") => Ends = ends;

        internal IReadOnlyList<string> Ends { get; }
    }

    /// <summary>
    /// Gate then snapshot. The gate reads Revit; a refusal becomes the wrapper's detail object.
    /// </summary>
    internal static (Prepared? Snapshot, SplitWallPlan.Refusal? Refusal) Prepare(
        Document doc, long wallId, long throughWallId, double splitUFt)
    {
        // The same id in both arguments is refused before any lookup, so it never reaches the
        // straight or topology checks.
        if (wallId == throughWallId)
        {
            return (null, new SplitWallPlan.Refusal("split_same_wall",
                "split_wall: wallId and throughWallId name the same wall",
                Detail(("wallId", wallId))));
        }

        // Each id is resolved as its own kind - a non-wall id refuses (split_wall_not_found),
        // it is never substituted with a nearby wall.
        if (doc.GetElement(new ElementId(wallId)) is not Wall wall)
        {
            return (null, new SplitWallPlan.Refusal("split_wall_not_found",
                "split_wall: the id is not a wall in this document",
                Detail(("id", wallId), ("arg", "wallId"))));
        }
        if (doc.GetElement(new ElementId(throughWallId)) is not Wall through)
        {
            return (null, new SplitWallPlan.Refusal("split_wall_not_found",
                "split_wall: the id is not a wall in this document",
                Detail(("id", throughWallId), ("arg", "throughWallId"))));
        }

        // The straight gate is Revit geometry (a Line location curve), not a thickness test.
        if (wall.Location is not LocationCurve { Curve: Line baseLine })
        {
            return (null, new SplitWallPlan.Refusal("split_wall_not_straight",
                "split_wall: the wall has no straight location line",
                Detail(("id", wallId), ("arg", "wallId"))));
        }
        if (through.Location is not LocationCurve { Curve: Line throughLine })
        {
            return (null, new SplitWallPlan.Refusal("split_wall_not_straight",
                "split_wall: the wall has no straight location line",
                Detail(("id", throughWallId), ("arg", "throughWallId"))));
        }
        if (EditRefusal(doc, wall, through) is { } editRefusal)
        {
            return (null, editRefusal);
        }

        double length = baseLine.Length;
        if (SplitWallPlan.CheckSplitPoint(length, splitUFt) is { } pointRefusal)
        {
            return (null, pointRefusal);
        }

        XYZ baseStart = baseLine.GetEndPoint(0);
        XYZ baseEnd = baseLine.GetEndPoint(1);
        XYZ direction = baseLine.Direction;
        // The cut is splitUFt feet along the unit direction from the start. For example, start
        // (0,0,0), direction (1,0,0) and splitUFt 4 give a cut at (4,0,0).
        XYZ cut = baseStart + direction * splitUFt;

        XYZ otherA = throughLine.GetEndPoint(0);
        XYZ otherB = throughLine.GetEndPoint(1);
        // The cut must lie on the through wall's plan line. Only X and Y of its endpoints are
        // passed, and the cut's Z is passed separately.
        if (SplitWallPlan.CheckOnThroughLine(
                cut.X, cut.Y, otherA.X, otherA.Y, otherB.X, otherB.Y, cut.Z)
            is { } topologyRefusal)
        {
            return (null, topologyRefusal);
        }

        // Revit owns geometry-derived Parts (divided layers); split is refused, never guessed.
        if (PartUtils.HasAssociatedParts(doc, wall.Id))
        {
            return (null, new SplitWallPlan.Refusal("split_host_has_parts",
                "split_wall: the wall has Parts (divided layers); split is refused",
                Detail(("wallId", wallId))));
        }
        // An embedded wall (a wall inside another wall) is refused at the source too.
        // FindInserts with searchEmbedded true returns plain inserts AND the embedded walls,
        // so the embed ids are the difference.
        HashSet<ElementId> plain = wall.FindInserts(true, false, false, false).ToHashSet();
        // Only ids found with searchEmbedded true and absent from the plain set count as embedded
        // walls, so ordinary doors and windows never trigger this refusal.
        IReadOnlyList<long> embeddedIds = wall.FindInserts(true, false, true, false)
            .Where(i => !plain.Contains(i)).Select(i => i.Value).ToList();
        if (embeddedIds.Count > 0)
        {
            return (null, new SplitWallPlan.Refusal("split_host_has_embedded",
                "split_wall: the wall hosts an embedded wall; split is refused",
                Detail(("wallId", wallId), ("embeddedIds", embeddedIds))));
        }

        // The through wall's half band at the cut, from its width and both directions.
        XYZ di = throughLine.Direction;
        (double? halfThrough, SplitWallPlan.Refusal? bandRefusal) = SplitWallPlan.BandHalf(
            through.Width,
            direction.X, direction.Y,
            di.X, di.Y,
            cut.X, cut.Y, cut.Z,
            DistanceToLine(cut, otherA, otherB));
        if (bandRefusal is not null)
        {
            return (null, bandRefusal);
        }

        (List<SplitWallPlan.Insert> inserts, List<long> unmeasurable) =
            InsertsOf(doc, wall, baseStart, direction);
        if (SplitWallPlan.CheckInsertsMeasurable(unmeasurable, splitUFt, halfThrough!.Value)
            is { } measureRefusal)
        {
            return (null, measureRefusal);
        }
        // Inserts are checked against the band of half the through wall's width on either side of
        // the cut. Partitioning later assumes none of them spans the cut.
        if (SplitWallPlan.CheckNoInsertStraddles(inserts, splitUFt, halfThrough!.Value)
            is { } straddleRefusal)
        {
            return (null, straddleRefusal);
        }

        // The snapshot keeps the wall objects themselves, and Apply writes to them directly.
        return (new Prepared(
                wall, through, baseStart, baseEnd, direction, length,
                splitUFt, halfThrough.Value, inserts),
            null);
    }

    /// <summary>
    /// Keys must be distinct within one call, because ToDictionary throws on a duplicate key.
    /// </summary>
    private static Dictionary<string, object> Detail(
        params (string Key, object Value)[] pairs) => pairs.ToDictionary(p => p.Key, p => p.Value);

    /// <summary>Group, design option, pinned, checkout holder, wall kind.</summary>
    private static SplitWallPlan.Refusal? EditRefusal(Document doc, Wall wall, Wall through)
    {
        // Group and design option membership refuse for either wall. The pin, checkout and kind
        // checks below apply to the written wall only.
        foreach (Wall element in new[] { wall, through })
        {
            if (element.GroupId != ElementId.InvalidElementId)
            {
                return new SplitWallPlan.Refusal("split_wall_in_group", "split_wall: a wall is in a group",
                    Detail(("wallId", element.Id.Value), ("groupId", element.GroupId.Value)));
            }

            if (element.DesignOption is { } option)
            {
                return new SplitWallPlan.Refusal("split_wall_in_design_option",
                    "split_wall: a wall is in a design option",
                    Detail(("wallId", element.Id.Value), ("designOptionId", option.Id.Value)));
            }
        }

        if (wall.Pinned)
        {
            return new SplitWallPlan.Refusal("split_wall_pinned",
                "split_wall: the wall is pinned; the plugin never unpins",
                Detail(("wallId", wall.Id.Value)));
        }
        // Only a checkout of the written wall by another user refuses.
        if (doc.IsWorkshared
            && WorksharingUtils.GetCheckoutStatus(doc, wall.Id, out string owner)
            == CheckoutStatus.OwnedByOtherUser)
        {
            return new SplitWallPlan.Refusal("split_wall_not_editable",
                "split_wall: the wall is checked out by another user",
                Detail(("wallId", wall.Id.Value), ("owner", owner)));
        }

        // Kind is Basic AND not a stacked member.
        if (wall.WallType.Kind != WallKind.Basic || wall.IsStackedWallMember)
        {
            return new SplitWallPlan.Refusal("split_wall_kind_unsupported",
                "split_wall: only a basic, non-stacked wall can be split",
                Detail(("wallId", wall.Id.Value),
                    ("kind", wall.IsStackedWallMember ? "StackedMember" : wall.WallType.Kind.ToString())));
        }
        return null;
    }

    /// <summary>
    /// The multi-step write, to run inside the caller's Transaction: record the original's
    /// far-end join permissions, copy the wall in place (CopyElement then MoveElements back),
    /// delete each side's inserts that lie on the other side, straighten the original to
    /// [start, cut] and the copy to [cut, end], allow joins at the cut ends, refuse with a
    /// movement detail if a far end moved, then let TransformService re-identify the copies.
    /// Never LocationCurve.Move - it translates both ends.
    /// </summary>
    internal static Dictionary<string, object?> Apply(
        Document doc, Prepared p, out List<long> copies)
    {
        Wall wall = p.Wall;
        // Join permissions are read before anything changes. The original's end 1 is recorded as
        // "copy-end" because, once both walls are straightened, that far end belongs to the copy.
        Wall through = p.Through;
        (string End, bool Before)[] joinBefore =
        [
            ("original-start", WallUtils.IsWallJoinAllowedAtEnd(wall, 0)),
            ("copy-end", WallUtils.IsWallJoinAllowedAtEnd(wall, 1)),
        ];

        // The copy is placed one foot along X and moved straight back, so it lands on the original.
        XYZ footDirection = new(1, 0, 0);
        ICollection<ElementId> copiedOut = ElementTransformUtils.CopyElement(doc, wall.Id, footDirection);
        ElementTransformUtils.MoveElements(doc, copiedOut, -footDirection);
        // CopyElement can return more than one id, so the copy is the first returned wall that is
        // not the original.
        if (copiedOut.Select(id => doc.GetElement(id)).OfType<Wall>().FirstOrDefault(w => w.Id != wall.Id)
            is not { } far)
        {
            throw new InvalidOperationException("split_wall: CopyElement returned no wall");
        }

        // Partition the snapshot inserts over the split line (straddlers were refused at prepare).
        SplitWallPlan.Partition original = SplitWallPlan.PartitionInserts(p.Inserts, p.SplitUFt, p.HalfThroughFt);

        // The copy's hosted inserts, measured from the COPY's own geometry in the same originating
        // frame: partition from both.
        (List<SplitWallPlan.Insert> farInserts, List<long> farUnmeasurable) =
            InsertsOf(doc, far, p.Start, p.Direction);
        // The copy must host the same number of measurable inserts as the snapshot. Otherwise the
        // two partitions could not cover the same openings, so the write throws and the caller's
        // Transaction rolls back.
        if (farUnmeasurable.Count > 0 || farInserts.Count != p.Inserts.Count)
        {
            throw new InvalidOperationException(
                "split_wall: the copy hosted inserts do not match the original, so the write is rolled back");
        }

        // Each wall is partitioned from its own measured inserts. The original deletes what lies
        // past the cut, the copy deletes what lies before it, and each opening survives on one
        // side only.
        SplitWallPlan.Partition copyPartition = SplitWallPlan.PartitionInserts(farInserts, p.SplitUFt, p.HalfThroughFt);
        List<ElementId> removable = original.OriginalDeletes.Concat(copyPartition.CopyDeletes)
            .Select(i => new ElementId(i)).ToList();
        // Delete is skipped when neither side has anything to remove.
        if (removable.Count > 0)
        {
            doc.Delete(removable);
        }

        // Straighten: the original keeps [start, cut], the far part takes [cut, end].
        XYZ cutPoint = p.Start + p.Direction * p.SplitUFt;
        ((LocationCurve)wall.Location).Curve = Line.CreateBound(p.Start, cutPoint);
        ((LocationCurve)far.Location).Curve = Line.CreateBound(cutPoint, p.End);

        // Allow joins at the new cut ends, then compare the far ends' join permissions and
        // positions with before; a moved far end throws and the caller's Transaction rolls back.
        WallUtils.AllowWallJoinAtEnd(wall, 1);
        // End 1 of the original and end 0 of the copy are the two ends that now sit on the cut
        // point.
        WallUtils.AllowWallJoinAtEnd(far, 0);

        (string End, bool After)[] joinAfter =
        [
            ("original-start", WallUtils.IsWallJoinAllowedAtEnd(wall, 0)),
            ("copy-end", WallUtils.IsWallJoinAllowedAtEnd(far, 1)),
        ];

        // The movement is measured from geometry: each far end's recorded endpoint against
        // where it ended up.
        var ends = SplitWallPlan.ChangedFarEnds(
            joinBefore.Zip(joinAfter, (b, a) => new SplitWallPlan.EndJoin(b.End, b.Before, a.After)));
        // Each far end is passed with whether its join permission changed and how far its endpoint
        // now lies from the point recorded at prepare.
        IReadOnlyList<string> moved = SplitWallPlan.FarEndsMoved(
        [
            ("original-start", ends.Contains("original-start"),
                ((LocationCurve)wall.Location).Curve.GetEndPoint(0).DistanceTo(p.Start)),
            ("copy-end", ends.Contains("copy-end"),
                ((LocationCurve)far.Location).Curve.GetEndPoint(1).DistanceTo(p.End)),
        ]);
        if (moved.Count > 0)
        {
            throw new FarEndMovedException(moved);
        }

        // Pair the original's deleted inserts with the copy's kept ones.
        List<SplitWallPlan.Insert> originalDeleted = p.Inserts.Where(i => original.OriginalDeletes.Contains(i.Id)).ToList();
        List<SplitWallPlan.Insert> farKept = farInserts.Where(i => copyPartition.CopyKeeps.Contains(i.Id)).ToList();
        SplitWallPlan.Pairing pairing = SplitWallPlan.Pair(originalDeleted, farKept);
        // The copy identities cover the new wall and only the inserts it kept. Its deleted inserts
        // no longer exist by this point.
        copies =
        [
            far.Id.Value,
            ..copyPartition.CopyKeeps,
        ];
        TransformService.ApplyCopyIdentity(doc, copies.Select(i => new ElementId(i)).ToList());

        // The original wall counts as changed because its location curve was shortened, even
        // though it keeps its id.
        IReadOnlyList<long> changed = [wall.Id.Value, .. copies];
        // splitUFt is echoed as given, and cutPoint is the same point that both new location lines
        // share.
        return new Dictionary<string, object?>
        {
            ["applied"] = true,
            ["changed"] = changed.Count,
            ["originalId"] = wall.Id.Value,
            ["newId"] = far.Id.Value,
            ["throughWallId"] = through.Id.Value,
            ["splitUFt"] = p.SplitUFt,
            ["cutPoint"] = new Dictionary<string, object?> { ["x"] = cutPoint.X, ["y"] = cutPoint.Y, ["z"] = cutPoint.Z },
            ["reidentified"] = pairing.Pairs
                .Select(x => new Dictionary<string, object?> { ["fromId"] = x.PreInsertId, ["toId"] = x.PostInsertId }).ToList(),
            ["unpaired"] = new Dictionary<string, object> { ["deleted"] = pairing.UnpairedDeleted, ["kept"] = pairing.UnpairedKept },
            ["originalKeeps"] = original.OriginalKeeps,
            ["originalDeletes"] = original.OriginalDeletes,
            ["copyKeeps"] = copyPartition.CopyKeeps,
            ["copyDeletes"] = copyPartition.CopyDeletes,
            // Always true here: a far-end move throws FarEndMovedException above and the whole
            // Transaction rolls back, so a returned success never had one.
            ["farEndsUnchanged"] = true,
            ["changedIds"] = changed,
        };
    }

    /// <summary>
    /// The wall's hosted inserts with their bounding-box corners projected onto the base
    /// direction (feet), kept as the min and max projection. An insert without a bounding box
    /// is returned among the unmeasurable ids so the caller can detail the refusal.
    /// </summary>
    private static (List<SplitWallPlan.Insert> Measured, List<long> Unmeasurable) InsertsOf(
        Document doc, Wall wall, XYZ start, XYZ direction)
    {
        var measured = new List<SplitWallPlan.Insert>();
        var unmeasurable = new List<long>();
        foreach (ElementId id in wall.FindInserts(true, false, false, false))
        {
            // A missing element and an element without a bounding box are both reported as
            // unmeasurable rather than skipped.
            BoundingBoxXYZ? box = doc.GetElement(id)?.get_BoundingBox(null);
            if (box is null)
            {
                unmeasurable.Add(id.Value);
                continue;
            }

            var projections = new List<double>();
            foreach (double x in new[] { box.Min.X, box.Max.X })
            {
                foreach (double y in new[] { box.Min.Y, box.Max.Y })
                {
                    foreach (double z in new[] { box.Min.Z, box.Max.Z })
                    {
                        // Each of the eight bounding-box corners is projected onto the unit base
                        // direction, measured from the base start. For example, with start
                        // (0,0,0), direction (1,0,0) and a box running from x 3 to 6, the insert
                        // spans 3 to 6 ft whatever its Y and Z.
                        projections.Add((new XYZ(x, y, z) - start).DotProduct(direction));
                    }
                }
            }

            measured.Add(new SplitWallPlan.Insert(id.Value, projections.Min(), projections.Max()));
        }

        return (measured, unmeasurable);
    }

    /// <summary>Unsigned plan distance from the point to line a-b (0 for a degenerate line).</summary>
    private static double DistanceToLine(XYZ point, XYZ a, XYZ b)
    {
        double dx = b.X - a.X;
        double dy = b.Y - a.Y;
        double norm = Math.Sqrt(dx * dx + dy * dy);
        // This is the cross product divided by the segment length. For example, a (0,0), b (10,0)
        // and point (3,2) give |3·0 − 2·10| / 10 = 2 ft.
        return norm <= 0
            ? 0
            : Math.Abs((point.X - a.X) * dy - (point.Y - a.Y) * dx) / norm;
    }

    /// <summary>Geometry captured by prepare for the Revit write; all distances are feet.</summary>
    internal sealed record Prepared(
        Wall Wall,
        Wall Through,
        XYZ Start,
        XYZ End,
        XYZ Direction,
        double LengthFt,
        double SplitUFt,
        double HalfThroughFt,
        IReadOnlyList<SplitWallPlan.Insert> Inserts);
}
