using Autodesk.Revit.DB;

namespace Dralelor.RevitPlugin.Revit;

internal static class SplitWallPlan
{
    /// <summary>
    /// This is 1/32 in (12 * 32 = 384), the value the refusal messages quote.
    /// </summary>
    internal const double ToleranceFt = 1.0 / 384.0;     // 0.0026041666666666665

    internal const string SplitPointOffWall     = "split_point_off_wall";       // u not in (tol, L - tol)
    internal const string SplitPointOffThrough  = "split_point_off_through";    // off-line > tol, or |sin θ| < 0.1
    internal const string SplitThroughOpening   = "split_through_opening";      // insert straddle / unmeasurable
    internal const string SplitHostHasParts     = "split_host_has_parts";
    internal const string SplitWallNotFound     = "split_wall_not_found";
    internal const string SplitWallNotStraight  = "split_wall_not_straight";
    internal const string SplitSameWall         = "split_same_wall";
    internal const string SplitFarEndMoved      = "split_far_end_moved";
    internal const string SplitWallInGroup      = "split_wall_in_group";
    internal const string SplitWallPinned       = "split_wall_pinned";
    internal const string SplitWallInDesignOption = "split_wall_in_design_option";
    internal const string SplitWallNotEditable  = "split_wall_not_editable";
    internal const string SplitWallKindUnsupported = "split_wall_kind_unsupported";
    internal const string SplitHostHasEmbedded    = "split_host_has_embedded";

    /// <summary>min |sin| of the angle between the two location lines for a through crossing.</summary>
    internal const double MinCrossingSin = 0.1;

    private static Dictionary<string, object> Detail(params (string Key, object Value)[] pairs) =>
        pairs.ToDictionary(p => p.Key, p => p.Value);

    /// <summary>Refuses unless the split point is inside the wall by more than the tolerance at both ends.</summary>
    internal static Refusal? CheckSplitPoint(double wallLengthFt, double splitUFt)
    {
        // The comparisons are negated so that NaN lengths are refused too. A wall of 2 *
        // ToleranceFt or shorter can never pass.
        if (!double.IsFinite(splitUFt) || !(splitUFt > ToleranceFt) || !(splitUFt < wallLengthFt - ToleranceFt))
            return new Refusal(SplitPointOffWall,
                "split_wall: splitUFt is not inside the wall by more than 1/32 in at either end",
                Detail(("splitUFt", splitUFt), ("lengthFt", wallLengthFt), ("minInsideFt", ToleranceFt)));
        return null;
    }

    /// <summary>Refuses unless the split point lies on the through wall's location line within ToleranceFt.</summary>
    internal static Refusal? CheckOnThroughLine(
        double px, double py, double ax, double ay, double bx, double by, double pz = 0.0)
    {
        double d = DistanceToSegment(px, py, ax, ay, bx, by);
        // Written as !(d <= tol) so that a NaN distance is refused rather than accepted.
        if (!(d <= ToleranceFt))
            return new Refusal(SplitPointOffThrough,
                "split_wall: the split point is not on the through wall's location line (tolerance 1/32 in)",
                Detail(("cutPoint", new Dictionary<string, object> { ["x"] = px, ["y"] = py, ["z"] = pz }),
                       ("distanceFt", d), ("limitFt", ToleranceFt)));
        return null;
    }

    /// <summary>Half-thickness of the cut along the split wall: width / (2 * sin θ) where θ is the angle between the
    /// two location lines; refuses when the two walls are too nearly parallel.</summary>
    internal static (double? HalfThicknessFt, Refusal? Refusal) BandHalf(
        double throughWidthFt, double ax, double ay, double bx, double by, double cutX, double cutY, double cutZ, double distanceFt)
    {
        double aLen = Math.Sqrt(ax * ax + ay * ay);
        double bLen = Math.Sqrt(bx * bx + by * by);
        // This is the cross product divided by both lengths, which gives |sin θ|. A zero-length
        // direction yields 0, so it is refused. Example: a 0.5 ft wall crossing at 30° has sin
        // 0.5, giving a half-band of 0.5 ft; at 90° the half-band is 0.25 ft.
        double sin = aLen <= 0 || bLen <= 0 ? 0 : Math.Abs(ax * by - ay * bx) / (aLen * bLen);
        if (sin >= MinCrossingSin)
            return (throughWidthFt / (2.0 * sin), null);

        // Near-parallel walls reuse the off-through code. The caller supplies the distance, and
        // the limit reported is the line tolerance, not MinCrossingSin.
        return (null, new Refusal(SplitPointOffThrough,
            "split_wall: the two walls are too nearly parallel for a crossing (|sin| of the angle is below 0.1)",
            Detail(("cutPoint", new Dictionary<string, object> { ["x"] = cutX, ["y"] = cutY, ["z"] = cutZ }),
                   ("distanceFt", distanceFt), ("limitFt", ToleranceFt))));
    }

    /// <summary>Refuses when a hosted insert has no extent that can be measured.</summary>
    internal static Refusal? CheckInsertsMeasurable(
        IReadOnlyList<long> unmeasurableIds, double splitUFt, double halfThroughThicknessFt)
    {
        // Any single unmeasurable insert is enough to refuse; only the first id is reported.
        if (unmeasurableIds.Count > 0)
            return new Refusal(SplitThroughOpening,
                "split_wall: a hosted insert has no measurable extent, so it cannot be placed on one half",
                Detail(("insertId", unmeasurableIds[0]),
                       ("bandUFt", new double[] { splitUFt - halfThroughThicknessFt, splitUFt + halfThroughThicknessFt })));
        return null;
    }

    /// <summary>Refuses when a hosted insert's extent meets the cut band — it cannot survive intact on one half.</summary>
    internal static Refusal? CheckNoInsertStraddles(IEnumerable<Insert> inserts, double splitUFt, double halfThroughThicknessFt)
    {
        double bandLo = splitUFt - halfThroughThicknessFt;
        double bandHi = splitUFt + halfThroughThicknessFt;
        // Both edges are inclusive, so an insert that only touches the band still counts as
        // meeting it.
        var bad = inserts.Where(i => i.UMax >= bandLo && i.UMin <= bandHi).Select(i => i.Id).ToList();
        if (bad.Count > 0)
            return new Refusal(SplitThroughOpening,
                "split_wall: a hosted insert meets the cut band, so the through wall or the split would cut it",
                Detail(("insertId", bad[0]), ("bandUFt", new double[] { bandLo, bandHi })));
        return null;
    }

    /// <summary>Reads back the two far ends after the split; any that changed or whose curve drifted beyond the
    /// tolerance becomes the report.</summary>
    internal static IReadOnlyList<string> FarEndsMoved(IEnumerable<(string End, bool Changed, double CurveDrift)> ends) =>
        ends.Where(e => e.Changed || !(e.CurveDrift <= ToleranceFt)).Select(e => e.End).ToList();

    /// <summary>Partitions hosted inserts strictly below / above the cut band.</summary>
    internal static Partition PartitionInserts(IEnumerable<Insert> inserts, double splitUFt, double halfThroughThicknessFt)
    {
        var list = inserts.ToList();
        double bandLo = splitUFt - halfThroughThicknessFt;
        double bandHi = splitUFt + halfThroughThicknessFt;
        var keepsLow = list.Where(i => i.UMax < bandLo).Select(i => i.Id).ToList();
        var keepsHigh = list.Where(i => i.UMin > bandHi).Select(i => i.Id).ToList();
        // The band is closed, so an insert that only touches an edge is in neither list and causes
        // this exception. CheckNoInsertStraddles refuses exactly these inserts, so it has to run
        // first.
        if (keepsLow.Count + keepsHigh.Count != list.Count)
            throw new ArgumentException("an insert straddles the cut band; refuse split_through_opening before partitioning");
        // The original half keeps the inserts below the band and drops those above, and the copy
        // does the reverse. Each list therefore appears twice, in swapped roles.
        return new Partition(keepsLow, keepsHigh, keepsHigh, keepsLow);
    }

    /// <summary>Matches each deleted insert to the closest unclaimed kept insert whose extent agrees within the
    /// tolerance at both ends.</summary>
    internal static Pairing Pair(IReadOnlyList<Insert> deleted, IReadOnlyList<Insert> kept)
    {
        var unclaimed = kept.ToList();
        var pairs = new List<(long PreInsertId, long PostInsertId)>();
        var unpairedPre = new List<long>();

        // Matching is greedy in order of UMin. An earlier deleted insert takes its closest match
        // first, and each kept insert can be claimed only once.
        foreach (var pre in deleted.OrderBy(i => i.UMin))
        {
            var match = unclaimed
                .Where(k => Math.Abs(k.UMin - pre.UMin) <= ToleranceFt && Math.Abs(k.UMax - pre.UMax) <= ToleranceFt)
                .OrderBy(k => Math.Abs(k.UMin - pre.UMin) + Math.Abs(k.UMax - pre.UMax))
                .FirstOrDefault();
            if (match is null)
            {
                unpairedPre.Add(pre.Id);
                continue;
            }
            pairs.Add((pre.Id, match.Id));
            unclaimed.Remove(match);
        }

        // Kept inserts left unclaimed here are reported separately from deleted ones that found no
        // match.
        return new Pairing(pairs, unpairedPre, unclaimed.Select(k => k.Id).ToList());
    }

    /// <summary>Ends whose join allowance differs before and after.</summary>
    internal static IReadOnlyList<string> ChangedFarEnds(IEnumerable<EndJoin> farEnds) =>
        farEnds.Where(e => e.PreAllowed != e.PostAllowed).Select(e => e.End).ToList();

    private static double DistanceToSegment(double px, double py, double ax, double ay, double bx, double by)
    {
        double dx = bx - ax, dy = by - ay;
        double len2 = dx * dx + dy * dy;
        // A zero-length segment falls back to the distance from the single point.
        if (len2 <= 0)
            return Math.Sqrt((px - ax) * (px - ax) + (py - ay) * (py - ay));
        // Clamping t measures the distance to the nearest point of the finite segment, not the
        // infinite line. A point beyond either end is measured to that endpoint.
        double t = Math.Clamp(((px - ax) * dx + (py - ay) * dy) / len2, 0.0, 1.0);
        double qx = ax + t * dx, qy = ay + t * dy;
        return Math.Sqrt((px - qx) * (px - qx) + (py - qy) * (py - qy));
    }

    internal sealed record Insert(long Id, double UMin, double UMax);

    internal sealed record Refusal(string Code, string Message, IReadOnlyDictionary<string, object>? Detail = null);

    internal sealed record Partition(
        IReadOnlyList<long> OriginalKeeps,
        IReadOnlyList<long> OriginalDeletes,
        IReadOnlyList<long> CopyKeeps,
        IReadOnlyList<long> CopyDeletes);

    internal sealed record Pairing(
        IReadOnlyList<(long PreInsertId, long PostInsertId)> Pairs,
        IReadOnlyList<long> UnpairedDeleted,
        IReadOnlyList<long> UnpairedKept);

    internal sealed record EndJoin(string End, bool PreAllowed, bool PostAllowed);
}
