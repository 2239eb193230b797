namespace Dralelor.RevitPlugin.Revit;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The pure half of dividing a wall layer into Parts: what the joint plan
/// does and states, with no Revit in it.
///
/// Everything is in whole feet. Revit's API is in feet already, so the command
/// hands this plain value records and this class hands back verdicts.
/// </summary>
internal static class DivideWallLayerPlan {
    // ---------------------------------------------------------------------
    //  Tolerances
    // ---------------------------------------------------------------------

    private const double Inch = 1.0 / 12.0;

    /// <summary>1/32", in whole feet. Used to compare joint endpoints and extent sides.</summary>
    internal const double ToleranceFt = (1.0 / 32.0) / 12.0;

    /// <summary>1/256", in whole feet. How far a layer's thickness may differ from the
    /// planned one in <see cref="LayerMismatches" />.</summary>
    internal const double ThicknessToleranceFt = (1.0 / 256.0) / 12.0;

    // ---------------------------------------------------------------------
    //  Naming -- the strings a person and a script match against.
    // ---------------------------------------------------------------------

    /// <summary>The host layer is not the layer the plan was drawn on.</summary>
    internal const string LayerMismatch = "layer_mismatch";

    internal const string PartsMatchFailed = "parts_match_failed";

    internal const string DuplicateSyncId = "duplicate_sync_id";

    /// <summary>A joint was drawn in Revit rather than in the model.</summary>
    internal const string DivisionEditedByUser = "division_edited_by_user";

    internal const string PartNotFound = "part_not_found";

    /// <summary>Parts are shown only in views configured to show them. The report must say
    /// this rather than imply a Part was deleted.</summary>
    internal const string PartsVisibilityNote =
        "Parts show only in views whose Parts Visibility is set to Show Parts. " +
        "This apply changed no view's setting.";

    // ---------------------------------------------------------------------
    //  Values
    // ---------------------------------------------------------------------

    /// <summary>A point in a leaf's own face plane.</summary>
    internal readonly record struct Uv(double U, double V);

    internal sealed record Joint(string JointId, Uv Start, Uv End);

    /// <remarks>
    /// Undefined sides are read as "leaf extends past the piece" and are simply
    /// not tested. See <see cref="Fits" />.
    /// </remarks>
    internal sealed record Extent(
        double? UMin, double? UMax, double? VMin, double? VMax
    ) {
        /// <summary>
        /// Fits tests sides in this order and Match reports boundaries in it. Side throws for any
        /// other name.
        /// </summary>
        internal static readonly string[] Sides = { "uMin", "uMax", "vMin", "vMax" };

        internal double? Side(string side) => side switch {
            "uMin" => UMin,
            "uMax" => UMax,
            "vMin" => VMin,
            "vMax" => VMax,
            _ => throw new ArgumentOutOfRangeException(nameof(side), side, "not an extent side"),
        };
    }

    /// <remarks>
    /// A non-excluded piece must carry a stock size and an excluded one must not
    /// (see <see cref="Validate" /> and <see cref="StockSizeToStamp" />).
    /// </remarks>
    internal sealed record Piece(
        string PieceId,
        string FillId,
        string Label,
        Extent Extent,
        string? StockSize,
        bool Excluded
    );

    /// <summary>
    /// What a wall layer is: function exact, thickness within
    /// <see cref="ThicknessToleranceFt" />, material ordinal case-insensitive.
    /// </summary>
    internal sealed record LayerFacts(
        string Function,
        double ThicknessFt,
        string? MaterialName
    );

    // ---------------------------------------------------------------------
    //  The verdicts
    // ---------------------------------------------------------------------

    /// <summary>Which of function, thickness and material differ between the planned layer
    /// and the actual one. A planned material of null is not compared.</summary>
    internal static List<string> LayerMismatches(LayerFacts planned, LayerFacts actual) {
        var mismatches = new List<string>();
        if (!string.Equals(planned.Function, actual.Function, StringComparison.Ordinal)) {
            mismatches.Add("function");
        }

        // 1/256" is 1/3072 ft, about 0.00033 ft.
        if (Math.Abs(planned.ThicknessFt - actual.ThicknessFt) > ThicknessToleranceFt) {
            mismatches.Add("thickness");
        }

        // A null actual material never equals a non-null planned one, so it is reported as a
        // mismatch.
        if (planned.MaterialName is not null
            && !string.Equals(planned.MaterialName, actual.MaterialName, StringComparison.OrdinalIgnoreCase)) {
            mismatches.Add("material");
        }

        return mismatches;
    }

    /// <summary>The first thing wrong with a plan, or null when it is sound.</summary>
    internal static string? Validate(
        int layerIndex,
        double gapFt,
        IReadOnlyList<Joint> joints,
        IReadOnlyList<Piece> pieces
    ) {
        if (layerIndex < 0) {
            return "layerIndex must be >= 0";
        }

        // NaN fails every comparison, so the negated form rejects NaN along with negative values.
        // Infinity is rejected separately.
        if (!(gapFt >= 0) || double.IsInfinity(gapFt)) {
            return "gapFt must be a number >= 0";
        }

        if (pieces.Count == 0) {
            return "pieces needs at least one piece";
        }

        // Duplicates are checked before empty ids, so two pieces with an empty id are reported as
        // a duplicate. The id named is the first one in list order that repeats.
        var duplicatePiece = pieces
            .GroupBy(p => p.PieceId, StringComparer.Ordinal)
            .FirstOrDefault(g => g.Count() > 1);
        if (duplicatePiece is not null) {
            return "pieceId '" + duplicatePiece.Key + "' appears more than once";
        }

        var duplicateJoint = joints
            .GroupBy(j => j.JointId, StringComparer.Ordinal)
            .FirstOrDefault(g => g.Count() > 1);
        if (duplicateJoint is not null) {
            return "jointId '" + duplicateJoint.Key + "' appears more than once";
        }

        foreach (var piece in pieces) {
            if (string.IsNullOrEmpty(piece.PieceId)) {
                return "a piece has no pieceId";
            }

            // A lifted comparison involving a null is false, so a piece with an undrawn side
            // passes this check.
            if (piece.Extent.UMin >= piece.Extent.UMax) {
                return "piece '" + piece.PieceId + "': uMin must be below uMax";
            }

            if (piece.Extent.VMin >= piece.Extent.VMax) {
                return "piece '" + piece.PieceId + "': vMin must be below vMax";
            }

            // A whitespace-only stock size counts as none, here and in the next check.
            if (!piece.Excluded && string.IsNullOrWhiteSpace(piece.StockSize)) {
                return "piece '" + piece.PieceId + "' is not excluded and has no stockSize";
            }

            if (piece.Excluded && !string.IsNullOrWhiteSpace(piece.StockSize)) {
                return "piece '" + piece.PieceId + "' is excluded and must not carry a stockSize";
            }
        }

        foreach (var joint in joints) {
            if (string.IsNullOrEmpty(joint.JointId)) {
                return "a joint has no jointId";
            }
        }

        return null;
    }

    /// <summary>
    /// What is about to change on a wall that already has its parts.
    ///
    /// <para>
    /// A stored joint whose id is not planned but whose segment is the same as
    /// exactly one new planned joint is re-keyed rather than removed and added.
    /// A joint with the same id is unchanged when its segment matches, moved when
    /// it slid along its own line, and otherwise replaced.
    /// </para>
    /// </summary>
    internal sealed record JointDiff(
        IReadOnlyList<Rekey> Rekeys,
        IReadOnlyList<Moved> Moved,
        IReadOnlyList<string> Removed,
        IReadOnlyList<Joint> Added,
        int Unchanged
    ) {
        /// <summary>
        /// Rekeys and Unchanged are left out, so a diff that only re-keys is empty.
        /// </summary>
        internal bool IsEmpty => this.Moved.Count == 0 && this.Removed.Count == 0 && this.Added.Count == 0;
    }

    internal sealed record Rekey(string OldId, string NewId);

    internal sealed record Moved(string JointId, double DeltaU, double DeltaV);

    private static bool Near(Uv a, Uv b) =>
        Math.Abs(a.U - b.U) <= ToleranceFt && Math.Abs(a.V - b.V) <= ToleranceFt;

    /// <summary>The same segment, in either direction.</summary>
    private static bool SameSegment(Joint a, Joint b) =>
        (Near(a.Start, b.Start) && Near(a.End, b.End))
        || (Near(a.Start, b.End) && Near(a.End, b.Start));

    /// <summary>
    /// Math.Pow(x, 2) here is x * x.
    /// </summary>
    private static (double DU, double DV, double Length) Vec(Joint joint) {
        var du = joint.End.U - joint.Start.U;
        var dv = joint.End.V - joint.Start.V;
        return (du, dv, Math.Sqrt(Math.Pow(du, 2) + Math.Pow(dv, 2)));
    }

    /// <summary>Same length and parallel, within tolerance.</summary>
    private static bool Slid(Joint stored, Joint planned) {
        var (storedU, storedV, storedLength) = Vec(stored);
        var (plannedU, plannedV, plannedLength) = Vec(planned);
        if (Math.Abs(storedLength - plannedLength) > ToleranceFt) {
            return false;
        }

        // This check must come before the division below. Because it sits after the length
        // comparison, two zero-length joints pass that comparison and are still refused here.
        if (storedLength < 1e-9 || plannedLength < 1e-9) {
            return false;
        }

        // The cross product divided by both lengths is the sine of the angle between the segments.
        // Multiplied by the planned length, it is how far the planned far end strays sideways from
        // the stored direction. Stored (10, 0) against planned (10, 0.002) gives 0.02 / 100 * 10 =
        // 0.002 ft, which is inside the 1/384 ft tolerance, so the two count as parallel. Opposite
        // directions give the same zero cross product, so a reversed segment counts as parallel
        // too.
        return Math.Abs((storedU * plannedV) - (storedV * plannedU)) / (storedLength * plannedLength) * plannedLength
            <= ToleranceFt;
    }

    internal static JointDiff Diff(IReadOnlyList<Joint> stored, IReadOnlyList<Joint> planned) {
        var plannedIds = planned.Select(j => j.JointId).ToHashSet(StringComparer.Ordinal);
        var storedIds = stored.Select(j => j.JointId).ToHashSet(StringComparer.Ordinal);
        var rekeys = new List<Rekey>();
        var rekeyedStored = new HashSet<string>(StringComparer.Ordinal);
        var consumedPlanned = new HashSet<string>(StringComparer.Ordinal);

        // Only a stored joint whose id is no longer planned may be re-keyed. It may only go onto a
        // planned joint whose id is not stored and not yet taken. Exactly one candidate is
        // required; with none or several, the stored joint falls through to removed and the
        // planned ones to added. When two stored joints match the same planned joint, the one
        // earlier in stored order takes it.
        foreach (var s in stored.Where(j => !plannedIds.Contains(j.JointId))) {
            var candidates = planned
                .Where(p => !storedIds.Contains(p.JointId)
                    && !consumedPlanned.Contains(p.JointId)
                    && SameSegment(s, p))
                .ToList();
            if (candidates.Count == 1) {
                rekeys.Add(new Rekey(s.JointId, candidates[0].JointId));
                rekeyedStored.Add(s.JointId);
                consumedPlanned.Add(candidates[0].JointId);
            }
        }

        // ToDictionary throws on a repeated id, so planned ids must be unique, as Validate checks.
        var plannedById = planned.ToDictionary(j => j.JointId, StringComparer.Ordinal);
        var moved = new List<Moved>();
        var removed = new List<string>();
        var added = new List<Joint>();
        // Re-keyed joints count as unchanged, since only their id differs.
        var unchanged = rekeys.Count;

        foreach (var s in stored) {
            if (rekeyedStored.Contains(s.JointId)) {
                continue;
            }

            if (!plannedById.TryGetValue(s.JointId, out var p)) {
                removed.Add(s.JointId);
            } else if (SameSegment(s, p)) {
                unchanged++;
            } else if (Slid(s, p)) {
                // Slid accepts reversed segments, so the stored start may line up with the planned
                // end. The planned endpoint nearer the stored start, by summed U and V distance,
                // becomes its new place; a tie goes to the planned start.
                var target = Near(s.Start, p.Start)
                    || Math.Abs(s.Start.U - p.Start.U) + Math.Abs(s.Start.V - p.Start.V)
                        <= Math.Abs(s.Start.U - p.End.U) + Math.Abs(s.Start.V - p.End.V)
                    ? p.Start
                    : p.End;
                // The delta moves the whole stored joint. Its end lands on the other planned
                // endpoint within tolerance, because Slid made the lengths equal and the
                // directions parallel.
                moved.Add(new Moved(s.JointId, target.U - s.Start.U, target.V - s.Start.V));
            } else {
                // A replaced joint keeps its id, so that id appears in both Removed and Added.
                removed.Add(s.JointId);
                added.Add(p);
            }
        }

        // Planned joints sharing an id with a stored one were handled above. The rest are new
        // unless a re-key took them.
        foreach (var p in planned) {
            if (!storedIds.Contains(p.JointId) && !consumedPlanned.Contains(p.JointId)) {
                added.Add(p);
            }
        }

        return new JointDiff(rekeys, moved, removed, added, unchanged);
    }

    /// <summary>No joints, a single piece and several leaves: the apply only stamps Parts.</summary>
    internal static bool IsPartsOnlyPass(int jointCount, int pieceCount, int makerCount, int leafCount) =>
        jointCount == 0 && pieceCount == 1 && makerCount == 0 && leafCount > 1;

    /// <summary>
    /// This is the parts-only shape with its single piece excluded. Count == 1 is checked before
    /// pieces[0] is read.
    /// </summary>
    internal static bool IsExcludedSpan(int jointCount, IReadOnlyList<Piece> pieces, int makerCount, int leafCount) =>
        jointCount == 0 && pieces.Count == 1 && pieces[0].Excluded && makerCount == 0 && leafCount > 1;

    /// <summary>
    /// These are the indexes of leaves not yet excluded; an empty list means nothing is left to
    /// exclude.
    /// </summary>
    internal static IReadOnlyList<int> LeavesToExclude(IReadOnlyList<bool> alreadyExcluded) =>
        Enumerable.Range(0, alreadyExcluded.Count).Where(i => !alreadyExcluded[i]).ToList();

    // ---------------------------------------------------------------------
    //  Assigning joints to leaves
    // ---------------------------------------------------------------------

    /// <summary>A tooled face, reduced to what a joint can be asked of.</summary>
    internal sealed record Leaf(long ElementId, Extent Actual);

    internal sealed record LeafDivision(long ElementId, IReadOnlyList<Joint> Joints);

    internal sealed record LeafDivisionPlan(
        IReadOnlyList<LeafDivision> Divisions,
        IReadOnlyList<long> Undivided,
        IReadOnlyList<string> UnreachedJoints
    );

    /// <summary>How far inside a leaf a joint must run before it counts as crossing it: 1/8".</summary>
    internal const double EntryInsetFt = Inch / 8.0;

    /// <summary>
    /// Whether a joint crosses the interior of a leaf's face, with every side of
    /// the face pulled in by <see cref="EntryInsetFt" /> so a joint that only runs
    /// along or touches an edge does not count.
    /// </summary>
    internal static bool Enters(Joint joint, Extent extent) {
        // A leaf with an undrawn side is never entered.
        if (extent.UMin is not { } uMin || extent.UMax is not { } uMax
            || extent.VMin is not { } vMin || extent.VMax is not { } vMax) {
            return false;
        }

        // Each side moves in by 1/96 ft, so the face shrinks by 1/48 ft in each direction. A leaf
        // under 1/4" across in either direction is never entered.
        uMin += EntryInsetFt; uMax -= EntryInsetFt;
        vMin += EntryInsetFt; vMax -= EntryInsetFt;
        if (uMin >= uMax || vMin >= vMax) {
            return false;   // a leaf thinner than its own insets
        }

        var du = joint.End.U - joint.Start.U;
        var dv = joint.End.V - joint.Start.V;
        // A zero-length joint has no direction. Every Clip call would take the parallel branch,
        // and a point inside the face would then count as a crossing.
        if (Math.Abs(du) < 1e-12 && Math.Abs(dv) < 1e-12) {
            return false;
        }

        // Clip to the inset rectangle.
        var t0 = 0.0;
        var t1 = 1.0;
        bool Clip(double p, double q) {
            if (Math.Abs(p) < 1e-12) {
                return q >= 0;                 // parallel: inside iff origin satisfies it
            }
            var t = q / p;
            if (p < 0) {
                if (t > t1) { return false; }
                if (t > t0) { t0 = t; }
            } else {
                if (t < t0) { return false; }
                if (t < t1) { t1 = t; }
            }
            return true;
        }

        // Each Clip call narrows [t0, t1] to the part of the segment inside one inset side; a
        // false return means the segment lies wholly outside that side. Take a leaf of 0..10 by
        // 0..10 ft and a joint from (0, 2) to (0, 8) on the uMin edge: du is 0 and q is 0 - 1/96,
        // so the joint is refused.
        if (!Clip(-du, joint.Start.U - uMin) || !Clip(du, uMax - joint.Start.U)) {
            return false;
        }

        if (!Clip(-dv, joint.Start.V - vMin) || !Clip(dv, vMax - joint.Start.V)) {
            return false;
        }

        // A positive-length crossing; 1e-9 only so floating noise at the
        // endpoints cannot count as one.
        return t1 - t0 > 1e-9;
    }

    /// <summary>
    /// Which joints split which leaves. Leaves no joint enters are listed as
    /// undivided, and joints that enter no leaf as unreached.
    /// </summary>
    internal static LeafDivisionPlan AssignJoints(
        IReadOnlyList<Leaf> leaves,
        IReadOnlyList<Joint> joints
    ) {
        // Sorting by element id gives divisions and undivided leaves a fixed order, whatever order
        // the leaves arrive in.
        var orderedLeaves = leaves.OrderBy(l => l.ElementId).ToList();
        var divisions = new List<LeafDivision>();
        var undivided = new List<long>();
        var reached = new HashSet<string>(StringComparer.Ordinal);

        foreach (var leaf in orderedLeaves) {
            // A joint that enters several leaves is listed in each of their divisions.
            var inside = joints.Where(j => Enters(j, leaf.Actual)).ToList();
            if (inside.Count == 0) {
                undivided.Add(leaf.ElementId);
                continue;
            }

            foreach (var joint in inside) { reached.Add(joint.JointId); }
            divisions.Add(new LeafDivision(leaf.ElementId, inside));
        }

        // Unreached joints keep their input order.
        return new LeafDivisionPlan(
            divisions,
            undivided,
            joints.Where(j => !reached.Contains(j.JointId)).Select(j => j.JointId).ToList()
        );
    }

    // ---------------------------------------------------------------------
    //  Matching Parts to pieces
    // ---------------------------------------------------------------------

    internal sealed record PartExtent(long ElementId, Extent Extent);

    internal sealed record PieceExtent(string PieceId, Extent Extent);

    internal sealed record Ambiguity(
        IReadOnlyList<long> ElementIds,
        IReadOnlyList<string> PieceIds,
        IReadOnlyList<PartExtent>? PartExtents = null,
        IReadOnlyList<PieceExtent>? PieceExtents = null
    );

    /// <summary>A side a matched piece left undrawn, with where the leaf actually ends there.</summary>
    internal sealed record BoundaryExtent(string PieceId, string Side, double Actual);

    internal sealed record MatchResult(
        IReadOnlyList<(long, string)> Pairs,
        IReadOnlyList<long> UnmatchedParts,
        IReadOnlyList<string> UnmatchedPieces,
        IReadOnlyList<Ambiguity> Ambiguous,
        IReadOnlyList<BoundaryExtent> BoundaryExtents,
        IReadOnlyList<PartExtent>? UnmatchedPartExtents = null,
        IReadOnlyList<PieceExtent>? UnmatchedPieceExtents = null
    ) {
        internal bool Ok => UnmatchedParts.Count == 0 && UnmatchedPieces.Count == 0 && Ambiguous.Count == 0;
    }

    /// <summary>Whether a Part fits a piece: every drawn side of the piece lies within
    /// <see cref="ToleranceFt" /> of the leaf's.</summary>
    internal static bool Fits(
        Extent planned,
        Extent actual
    ) {
        // A drawn piece side fails against an undrawn leaf side. A piece with no drawn sides fits
        // every leaf, so with more than one leaf it lands in an ambiguous component.
        foreach (var side in Extent.Sides) {
            if (planned.Side(side) is not { } want) {
                continue;  // an undrawn piece side constrains nothing
            }

            if (actual.Side(side) is not { } at
                || Math.Abs(want - at) > ToleranceFt
            ) {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Group leaves and pieces into the connected components of the fit graph.
    /// A component of exactly one leaf and one piece is a pair; a lone leaf or a
    /// lone piece is unmatched; anything else is ambiguous and reported, never
    /// guessed. For every pair, each side the piece left undrawn is recorded with
    /// where the leaf actually ends.
    /// </summary>
    internal static MatchResult Match(
        IReadOnlyList<Leaf> leaves,
        IReadOnlyList<Piece> pieces
    ) {
        // Indexes 0 to leaves.Count - 1 are leaves; the rest are pieces, offset by leaves.Count.
        var parent = Enumerable.Range(0, leaves.Count + pieces.Count).ToArray();

        int Find(int x) {
            while (parent[x] != x) {
                // Each step points a node at its grandparent, which keeps later finds short.
                parent[x] = parent[parent[x]];
                x = parent[x];
            }
            return x;
        }

        void Union(int a, int b) => parent[Find(a)] = Find(b);

        for (var i = 0; i < leaves.Count; i++) {
            for (var j = 0; j < pieces.Count; j++) {
                if (Fits(pieces[j].Extent, leaves[i].Actual)) {
                    Union(i, leaves.Count + j);
                }
            }
        }

        var pairs = new List<(long, string)>();
        var unmatchedParts = new List<long>();
        var unmatchedPieces = new List<string>();
        var partExtents = new List<PartExtent>();
        var pieceExtents = new List<PieceExtent>();
        var ambiguous = new List<Ambiguity>();
        var boundary = new List<BoundaryExtent>();

        // Unions only join a leaf to a piece. Every component is therefore a single node or holds
        // at least one of each kind. The final else always has at least one leaf and one piece,
        // with two or more of one kind.
        foreach (var component in Enumerable.Range(0, leaves.Count + pieces.Count).GroupBy(Find)) {
            var leafIdx = component.Where(i => i < leaves.Count).ToList();
            var pieceIdx = component.Where(i => i >= leaves.Count)
                .Select(i => i - leaves.Count)
                .ToList();

            if (leafIdx.Count == 1 && pieceIdx.Count == 1) {
                var leaf = leaves[leafIdx[0]];
                var piece = pieces[pieceIdx[0]];
                pairs.Add((leaf.ElementId, piece.PieceId));
                foreach (var side in Extent.Sides) {
                    // For example, a piece with uMax undrawn, paired with a leaf ending at 12.5
                    // ft, records (pieceId, "uMax", 12.5).
                    if (piece.Extent.Side(side) is null
                        && leaf.Actual.Side(side) is { } sideValue) {
                        boundary.Add(new BoundaryExtent(piece.PieceId, side, sideValue));
                    }
                }
            } else if (leafIdx.Count == 1 && pieceIdx.Count == 0) {
                var leaf = leaves[leafIdx[0]];
                unmatchedParts.Add(leaf.ElementId);
                partExtents.Add(new PartExtent(leaf.ElementId, leaf.Actual));
            } else if (leafIdx.Count == 0 && pieceIdx.Count == 1) {
                var piece = pieces[pieceIdx[0]];
                unmatchedPieces.Add(piece.PieceId);
                pieceExtents.Add(new PieceExtent(piece.PieceId, piece.Extent));
            } else {
                ambiguous.Add(new Ambiguity(
                    leafIdx.Select(i => leaves[i].ElementId).OrderBy(x => x).ToList(),
                    pieceIdx.Select(j => pieces[j].PieceId).OrderBy(x => x, StringComparer.Ordinal).ToList(),
                    leafIdx.Select(i => new PartExtent(leaves[i].ElementId, leaves[i].Actual)).OrderBy(x => x.ElementId).ToList(),
                    pieceIdx.Select(j => new PieceExtent(pieces[j].PieceId, pieces[j].Extent)).OrderBy(x => x.PieceId, StringComparer.Ordinal).ToList()
                ));
            }
        }

        // Every list is sorted for a stable order. Ambiguities sort by their smallest element id,
        // and boundaries by piece, then by side in Sides order.
        return new MatchResult(
            pairs.OrderBy(p => p.Item1).ToList(),
            unmatchedParts.OrderBy(x => x).ToList(),
            unmatchedPieces.OrderBy(x => x, StringComparer.Ordinal).ToList(),
            ambiguous.OrderBy(a => a.ElementIds.FirstOrDefault()).ToList(),
            boundary
                .OrderBy(b => b.PieceId, StringComparer.Ordinal)
                .ThenBy(b => Array.IndexOf(Extent.Sides, b.Side))
                .ToList(),
            partExtents.OrderBy(x => x.ElementId).ToList(),
            pieceExtents.OrderBy(x => x.PieceId, StringComparer.Ordinal).ToList()
        );
    }

    /// <summary>The smallest extent holding every leaf, side by side over the drawn
    /// values only; null when no side is drawn at all.</summary>
    internal static Extent? HullOf(IEnumerable<Extent> leafExtents) {
        double? Lo(IEnumerable<double?> values) {
            var drawn = values.Where(d => d.HasValue).Select(d => d!.Value).ToList();
            return drawn.Count != 0 ? drawn.Min() : null;
        }

        double? Hi(IEnumerable<double?> values) {
            var drawn = values.Where(d => d.HasValue).Select(d => d!.Value).ToList();
            return drawn.Count != 0 ? drawn.Max() : null;
        }

        var extents = leafExtents.ToList();
        // Leaves with uMin 2, 5 and one undrawn give a hull uMin of 2. An empty input gives null.
        var hull = new Extent(
            Lo(extents.Select(e => e.UMin)),
            Hi(extents.Select(e => e.UMax)),
            Lo(extents.Select(e => e.VMin)),
            Hi(extents.Select(e => e.VMax))
        );
        if (hull.UMin.HasValue || hull.UMax.HasValue || hull.VMin.HasValue || hull.VMax.HasValue) {
            return hull;
        }

        return null;
    }

    /// <summary>The ordinally first sync id carried by more than one leaf, or null.</summary>
    internal static string? DuplicateSyncIdOf(IEnumerable<string> leafSyncIds) =>
        leafSyncIds
            .Where(s => !string.IsNullOrEmpty(s))
            .GroupBy(s => s, StringComparer.Ordinal)
            .Where(g => g.Count() > 1)
            .Select(g => g.Key)
            .OrderBy(s => s, StringComparer.Ordinal)
            .FirstOrDefault();

    /// <summary>Joints a person drew are only replaced when the caller asks for it.</summary>
    internal static bool RefusesForeign(int foreignJointCount, bool replaceForeignJoints) =>
        foreignJointCount > 0 && !replaceForeignJoints;

    /// <summary>An excluded piece stamps an empty stock size, and so does a piece without one.</summary>
    internal static string StockSizeToStamp(Piece piece) =>
        piece.Excluded ? "" : piece.StockSize ?? "";

    // ---------------------------------------------------------------------
    //  The preview
    // ---------------------------------------------------------------------

    internal sealed record Counts(
        int JointsMoved,
        int JointsAdded,
        int JointsRemoved,
        int ForeignJointsRemoved,
        int Recreated,
        int PiecesStamped
    ) {
        /// <summary>
        /// Positional record properties are init-only, so one shared zero instance is enough.
        /// </summary>
        internal static readonly Counts Zero = new(0, 0, 0, 0, 0, 0);
    }

    internal static Counts CountsFor(
        JointDiff? diff,
        IReadOnlyList<Joint> planned,
        int storedJointCount,
        int foreignJointCount,
        bool replaceForeign,
        bool recreate,
        int piecesToStamp
    ) {
        var foreignRemoved = replaceForeign ? foreignJointCount : 0;
        // With no diff, every planned joint counts as added and no stored joint as removed.
        if (diff is null) {
            return new Counts(0, planned.Count, 0, foreignRemoved, recreate ? 1 : 0, piecesToStamp);
        }

        // Recreating drops every stored joint and adds every planned one, so moves are zero and
        // the layer counts once as recreated.
        if (recreate) {
            return new Counts(0, planned.Count, storedJointCount, foreignRemoved, 1, piecesToStamp);
        }

        // Re-keys and unchanged joints are not counted.
        return new Counts(diff.Moved.Count, diff.Added.Count, diff.Removed.Count, foreignRemoved, 0, piecesToStamp);
    }

    /// <summary>The line a person reads before the transaction opens; empty when nothing changes.</summary>
    internal static string ModalLine(IReadOnlyList<Counts> rows) {
        if (rows.Count == 0) {
            return "";
        }

        // Each total sums over all rows; three rows adding 2, 0 and 1 joints report 3 joint(s)
        // added.
        var line = $". Divides {rows.Count} wall layer(s) into Parts: "
            + $"{rows.Sum(r => r.JointsAdded)} joint(s) added, "
            + $"{rows.Sum(r => r.JointsMoved)} moved, "
            + $"{rows.Sum(r => r.JointsRemoved)} removed, "
            + $"{rows.Sum(r => r.PiecesStamped)} piece(s) stamped";

        var foreign = rows.Sum(r => r.ForeignJointsRemoved);
        // This clause appears only when the total is nonzero, and so does the recreate clause
        // below.
        if (foreign > 0) {
            line += $"; {foreign} joint(s) a person drew will be DELETED";
        }

        var recreated = rows.Sum(r => r.Recreated);
        if (recreated > 0) {
            line += $"; {recreated} layer division(s) will be RECREATED (new Part ids)";
        }

        return line;
    }

    // ---------------------------------------------------------------------
    //  Geometry
    // ---------------------------------------------------------------------

    internal readonly record struct V3(double X, double Y, double Z) {
        internal double Dot(V3 o) => (X * o.X) + (Y * o.Y) + (Z * o.Z);
        public static V3 operator -(V3 a, V3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static V3 operator +(V3 a, V3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static V3 operator *(double k, V3 a) => new(k * a.X, k * a.Y, k * a.Z);
    }

    /// <summary>
    /// A local plane. The two axes are expected to be unit and orthogonal;
    /// <see cref="Problem" /> says when they are not.
    /// </summary>
    internal sealed record HostFrame(V3 Origin, V3 UAxis, V3 VAxis) {
        /// <summary>
        /// The dot products are plane coordinates only when the axes are unit and orthogonal. Any
        /// offset along the plane's normal is dropped.
        /// </summary>
        internal Uv Project(V3 world) => new(
            (world - Origin).Dot(UAxis),
            (world - Origin).Dot(VAxis)
        );

        /// <summary>
        /// This inverts Project only for points lying in the plane.
        /// </summary>
        internal V3 ToWorld(Uv uv) => Origin + (uv.U * UAxis) + (uv.V * VAxis);

        /// <summary>Non-null when the axes are not a unit, orthogonal pair.</summary>
        internal string? Problem() {
            // A vector's dot product with itself is its squared length, so this compares the
            // squared length with 1 to within 1e-6.
            if (Math.Abs(UAxis.Dot(UAxis) - 1.0) > 1e-6) { return "uAxis is not a unit vector"; }
            if (Math.Abs(VAxis.Dot(VAxis) - 1.0) > 1e-6) { return "vAxis is not a unit vector"; }
            if (Math.Abs(UAxis.Dot(VAxis)) > 1e-6) { return "uAxis and vAxis are not orthogonal"; }
            return null;
        }

        /// <summary>
        /// The extent of the vertices in this plane.
        /// </summary>
        internal Extent ExtentOf(IEnumerable<V3> vertices) {
            // The first vertex replaces these seeds.
            var umin = double.MaxValue;
            var umax = double.MinValue;
            var vmin = double.MaxValue;
            var vmax = double.MinValue;
            var any = false;
            foreach (var w in vertices) {
                var uv = Project(w);
                umin = Math.Min(umin, uv.U);
                umax = Math.Max(umax, uv.U);
                vmin = Math.Min(vmin, uv.V);
                vmax = Math.Max(vmax, uv.V);
                any = true;
            }
            // No vertices: an all-null extent rather than the seed values.
            if (!any) {
                return new Extent(null, null, null, null);
            }
            return new Extent(umin, umax, vmin, vmax);
        }
    }
}
