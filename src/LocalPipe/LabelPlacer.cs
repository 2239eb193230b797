using System.Collections.Generic;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// Chooses a free spot for each tag (anchor sits on the element). In offset mode it sweeps a grid of
/// perpendicular and along-direction offsets on the allowed side(s); otherwise it tries the ideal spot and
/// two rings of spots around it. Candidates are tried cheapest first until one clears every obstacle (and,
/// in `PlaceAll`, every other tag); if none is free, the one with the smallest penalised cost is kept, with
/// the tag on its own element as the final fallback. Works in plan-local `(u,v)` coordinates.
/// </summary>
internal static class LabelPlacer
{
    /// <summary>
    /// OnElement mode, and Offset mode without a direction or a positive offset, both use the ideal
    /// spot plus the two rings.
    /// </summary>
    public enum Mode { OnElement, Offset }

    /// <summary>Per-instance request: the ideal (leader) anchor base, the component's dominant direction and
    /// half-length, the tag's planar half-extents (distinct — the tag OBB aligns to plan-local +x), and mode +
    /// side + offset.</summary>
    public readonly record struct Request(
        double IdealU, double IdealV,
        double DirU, double DirV,
        double HalfLen,
        double TagHalfW, double TagHalfH,
        Mode Mode, int SideSign, double Offset);

    /// <summary>The chosen spot: the tag body centre, whether it's off its element and the leader length.
    /// `LeaderLen` is the distance from the tag to the ANCHOR (the element point); `Leader` is false when the
    /// tag stays on its element or the leader is (near) zero.</summary>
    public readonly record struct Result(double U, double V, bool Leader, double LeaderLen, double AnchorU, double AnchorV);

    // Offset-placement geometry: the perpendicular distance sweep runs from the offset to `PerpReachMul`×
    // offset and the along range's half-extent is the component half-length plus `AlongReachMul`× offset.
    private const double PerpReachMul = 8.0;      // perpendicular sweep reaches ×offset
    private const double AlongReachMul = 3.0;     // along-direction extra half-extent in ×offset
    private const double GridStepMul = 0.5;       // sweep step in ×text height (the offset clamps it farther out)
    private const int MaxPerpSteps = 14;
    private const int MaxAlongHalfSteps = 12;
    private const double AlongDriftPenalty = 0.05; // small lean toward the ideal spot along the component, good to break ties

    private const double OnElementCost = 1e6;     // keeps "tag on its element" the last resort (plan tries it last anyway)

    /// <summary>Maximum number of cross-instance relocation passes in `PlaceAll`.</summary>
    private const int MaxRelocationPasses = 10;

    /// <summary>Cost of colliding a fixed obstacle: a colliding candidate always loses to any free one.</summary>
    private const double ObstaclePenalty = 1e6;          // relocation cost of crossing a fixed obstacle
    /// <summary>Per-pair (tag,tag) overlap cost in leader units — outranks leader lengths yet below a single fixed obstacle.</summary>
    private const double OverlapPenaltyMul = 3.0;        // per overlap cost: ob·(mul·leaderUnit)
    /// <summary>Relocation-cost bias that keeps a tag on its element (the last resort, as a tiebreak — a real leader always wins).</summary>
    private const double OnElementBiasMul = 1.0;
    /// <summary>Penalty, in leader units, for a candidate outside the footprint (must stay below `ObstaclePenalty`).</summary>
    private const double OutsidePenaltyMul = 1.0;

    /// <summary>
    /// Single-request placement (no cross-instance step): picks the sweep candidate that clears `field`
    /// with the smallest leader, else falls back to the least-cost candidate, else on its element. Does not
    /// avoid other tags — use `PlaceAll` for the high-count build.
    /// </summary>
    public static Result Place(in Request r, CollisionField field, double clearance, long ignoreOwner = 0,
        LabelPlacer.Footprint? footprint = null)
    {
        // With no boxes and self −1, only fixed obstacles are checked, so overlaps stay zero.
        var pick = ChooseFree(Candidates(in r, footprint), field, clearance, ignoreOwner, boxes: null, self: -1, leaderUnit: LeaderUnit(in r));
        return ToResult(in pick.Cand);
    }

    // Per-leader unit (overlap and footprint cost): the request's own offset, or, with no offset (e.g. a
    // dimension), the tag's larger full extent.
    private static double LeaderUnit(in Request r) => r.Offset > 1e-6
        ? r.Offset                                         // a real leader is at least its own offset
        : System.Math.Max(r.TagHalfW, r.TagHalfH) * 2.0;   // no offset: one full text height

    /// <summary>Plans several requests together: places them by candidate availability (fewest free candidates
    /// first), then relocates them to minimise tag-tag and tag-obstacle overlaps and leader lengths.
    /// Single-request behaviour is the `Place` sweep.</summary>
    /// <remarks>
    /// One candidate list per request (`Candidates`), picked in order under a list of already chosen boxes (`ChooseFree`);
    /// each relocation pass re-picks every tag against the others' current boxes and keeps a new pick only if it is
    /// strictly cheaper. Returns one `Result` per request, in order.
    /// </remarks>
    public static List<Result> PlaceAll(
        IReadOnlyList<Request> reqs, CollisionField obstacles, double clearance, IReadOnlyList<long> owners,
        LabelPlacer.Footprint? footprint = null)
    {
        // With no requests the result is an empty list.
        int n = reqs.Count;

        // 1) candidate list per request (footprint-penalised).
        var cands = new List<Cand>[n];
        for (int i = 0; i < n; i++) cands[i] = Candidates(reqs[i], footprint);

        var boxes = new Shape?[n];
        var current = new Cand[n];
        var bad = new double[n];
        var order = new int[n];
        var freeCount = new int[n];
        for (int i = 0; i < n; i++)
        {
            order[i] = i;
            int free = 0;
            foreach (var c in cands[i])
                if (!c.OnElement && !obstacles.Collides(in c.Box, clearance, owners[i])) free++;
            freeCount[i] = free;
        }
        // Array.Sort is not stable, so requests with the same free count may come out in any
        // order. Requests with zero obstacle-free candidates go first.
        System.Array.Sort(order, (a, b) => freeCount[a].CompareTo(freeCount[b]));

        // 2) greedy phase: pick each, fewest free candidates first, against the boxes chosen so far.
        foreach (int i in order)
        {
            var pick = ChooseFree(cands[i], obstacles, clearance, owners[i], boxes, i, LeaderUnit(reqs[i]));
            current[i] = pick.Cand;
            bad[i] = pick.Bad;
            boxes[i] = pick.Cand.Box;
        }

        // 3) relocation: re-pick each tag against the OTHERS' current boxes, but only accept a strictly better
        //    cost. Repeat until a full pass changes nothing.
        for (int pass = 0; pass < MaxRelocationPasses; pass++)
        {
            bool changed = false;
            for (int i = 0; i < n; i++)
            {
                // Clearing the tag's own slot lets the re-pick see only the other tags. The slot
                // is restored below, changed or not, before the next tag is re-picked.
                boxes[i] = null;
                var pick = ChooseFree(cands[i], obstacles, clearance, owners[i], boxes, i, LeaderUnit(reqs[i]));
                // The 1e-6 margin stops equal-cost picks from swapping back and forth, so passes
                // end once nothing strictly improves. bad[i] holds the cost recorded when the
                // current pick was made and is not re-evaluated when neighbours move.
                if (pick.Bad < bad[i] - 1e-6) { current[i] = pick.Cand; bad[i] = pick.Bad; changed = true; }
                boxes[i] = current[i].Box;
            }
            if (!changed) break;
        }

        var results = new List<Result>(n);
        for (int i = 0; i < n; i++) results.Add(ToResult(in current[i]));
        return results;
    }

    // Choice among a tag's candidates (cheapest-first): the first box that clashes with no fixed obstacle and
    // no other tag in `boxes` (skipping `self`; `boxes` may be null) is the spot; otherwise the fallback keeps
    // the cheapest under obstacle and overlap prices (a clashing candidate always loses to a free one); the
    // on-element candidate competes last with its own overlap cost plus `OnElementBiasMul` leader units.
    private static Pick ChooseFree(List<Cand> cands, CollisionField obstacles, double clearance,
                                   long ignoreOwner, Shape?[] boxes, int self, double leaderUnit)
    {
        double overlapCost = OverlapPenaltyMul * leaderUnit;
        var best = default(Cand); double bestScore = double.PositiveInfinity; bool any = false;
        var onEl = default(Cand); bool hasOnEl = false;   // the on-element candidate, kept as the terminal fallback
        foreach (var c in cands)
        {
            if (c.OnElement) { onEl = c; hasOnEl = true; continue; }     // only place on its element as the last resort
            bool obstacle = obstacles.Collides(in c.Box, clearance, ignoreOwner);
            int overlaps = boxes != null ? CountTagOverlaps(in c.Box, boxes, self, clearance) : 0;
            // The list is sorted by Score, so the first free candidate is also the cheapest free
            // one. The fallback below runs only when every off-element candidate clashes.
            if (!obstacle && overlaps == 0) return new Pick(c, c.Score);   // first (cheapest) free candidate
            // Each tag overlap adds three leader units. For example, leaderUnit 1, score 2.5 and
            // two overlaps give 8.5.
            double s = (obstacle ? ObstaclePenalty : 0.0) + c.Score + overlaps * overlapCost;
            if (s < bestScore) { bestScore = s; best = c; any = true; }
        }
        if (hasOnEl)
        {
            // The on-element cost ignores fixed obstacles and its own Score. It pays only its tag
            // overlaps plus one leader unit. An offset candidate's leader is at least the offset,
            // so with leaderUnit 2, one tag overlap costs at least 2 + 6 = 8 against 2 here, and
            // the tag goes back onto its element.
            double s = (boxes != null ? CountTagOverlaps(in onEl.Box, boxes, self, clearance) : 0) * overlapCost + OnElementBiasMul * leaderUnit;
            // Strict less-than means a tie keeps the off-element candidate.
            if (!any || s < bestScore) { best = onEl; bestScore = s; any = true; }
        }
        // Candidates always ends with an on-element entry, so a list from it never returns the
        // default Cand with infinite cost.
        return new Pick(best, bestScore);
    }

    /// <summary>Counts the claims (the other tags' boxes, skipping `self`) the inflated box overlaps — the placer's own tag-tag check (fixed obstacles are the `Collides` pass in `ChooseFree`).</summary>
    private static int CountTagOverlaps(in Shape box, Shape?[] boxes, int self, double clearance)
    {
        // Only the query box is inflated, so the clearance is applied once per pair, not on both
        // sides.
        var query = clearance > 0 ? box.Inflate(clearance) : box;
        var qa = query.Bounds();
        int n = 0;
        for (int j = 0; j < boxes.Length; j++)
        {
            if (j == self) continue;
            // During the greedy phase, tags not yet placed have null slots and are ignored.
            if (boxes[j] is not Shape b) continue;     // empty slot: no box chosen there
            var ba = b.Bounds();
            // The bounds test is a cheap reject before the exact shape test.
            if (qa.Overlaps(in ba) && Collision2D.Overlap(in query, in b)) n++;
        }
        return n;
    }

    // Candidate (tag head-box) centres, cheapest first: in offset mode (with a direction and a positive
    // offset) a grid sweeping perpendicular from the offset to `PerpReachMul`× offset on the allowed side(s)
    // and along the component; otherwise the ideal spot itself plus two rings of eight spots around it. The
    // on-element candidate is always appended last as the fallback.
    private static List<Cand> Candidates(in Request r, LabelPlacer.Footprint? footprint = null)
    {
        var midBase = new V2(r.IdealU, r.IdealV);
        var upV = new V2(1, 0);
        var list = new List<Cand>();

        bool hasDir = r.DirU * r.DirU + r.DirV * r.DirV > 1e-12;
        double leaderUnit = LeaderUnit(in r);

        if (r.Mode == Mode.Offset && hasDir && r.Offset > 0)
        {
            // The canonical sign makes a direction and its negation give the same axes, so
            // SideSign picks the same side whichever way the element runs.
            var travelAxis = Canonical(r.DirU, r.DirV);
            var normalAxis = travelAxis.Perp();
            double halfGeom = System.Math.Max(0, r.HalfLen);

            // The perpendicular distance sweep starts at the offset and spans to `PerpReachMul`× offset.
            double perpStep = System.Math.Max(r.TagHalfH * 2.0 * GridStepMul, r.Offset * 0.3);
            // The along step is based on the tag's full width, as along is the tag's length axis.
            double alongStep = System.Math.Max(r.TagHalfW * 2.0 * GridStepMul, r.Offset * 0.3);

            double perpMax = r.Offset * PerpReachMul;
            double alongMax = halfGeom + r.Offset * AlongReachMul;
            // For example, offset 1 and TagHalfH 0.5 give perpStep 0.5 and perpMax 8.
            // ceil(7/0.5)+1 = 15 is capped to 14, so perpDelta = 7/13 ≈ 0.54. perpMax − offset is
            // 7× offset > 0, so perpSteps is at least 2.
            int perpSteps = System.Math.Min(MaxPerpSteps, (int)System.Math.Ceiling((perpMax - r.Offset) / perpStep) + 1);
            double perpDelta = perpSteps > 1 ? (perpMax - r.Offset) / (perpSteps - 1) : 0;
            // alongMax is at least 3× offset, so there is at least one half-step. For example,
            // HalfLen 2, offset 1 and TagHalfW 1 give alongMax 5 and alongStep 1. That makes five
            // half-steps of 1, or 11 along positions per perpendicular step. The caps allow at
            // most 14 × 25 candidates per side.
            int alongHalfSteps = System.Math.Min(MaxAlongHalfSteps, (int)System.Math.Ceiling(alongMax / alongStep));
            double alongHd = alongHalfSteps > 0 ? alongMax / alongHalfSteps : 0;

            foreach (int side in Sides(r.SideSign))                 // ±n along the perpendicular
            {
                for (int i = 0; i < perpSteps; i++)
                {
                    double perpMag = r.Offset + i * perpDelta;       // r.Offset when perpSteps == 1
                    for (int j = -alongHalfSteps; j <= alongHalfSteps; j++)
                    {
                        double alongMag = j * alongHd;
                        // Head centre = anchor + perp·side (the offset past the element, off its flank) + the along shift.
                        var headCenter = midBase + normalAxis * (side * perpMag) + travelAxis * alongMag;
                        var bodyCenter = headCenter;                // head centre = tag body centre (plan-local, no yaw)

                        // The leader runs to the nearest point on the component's segment.
                        var lineCenter = NearestOnSegment(midBase, travelAxis, halfGeom, headCenter);
                        var box = Shape.Obb(bodyCenter, upV, r.TagHalfW, r.TagHalfH);
                        // The leader runs to the nearest segment point, so sliding along the
                        // element within its half-length adds no leader. The along-drift term
                        // breaks those ties toward the ideal spot (0.05 per unit, e.g. +0.1 at 2
                        // units).
                        double leaderLen = (headCenter - lineCenter).Len;

                        // A candidate outside the footprint pays `OutsidePenaltyMul` leader units.
                        double inFootprint = footprint?.Contains(headCenter) != false ? 0 : OutsidePenaltyMul * leaderUnit;
                        double score = leaderLen + System.Math.Abs(alongMag) * AlongDriftPenalty + inFootprint;
                        list.Add(new Cand(headCenter, lineCenter, box, leaderLen, score, onEl: false));
                    }
                }
            }
        }
        else
        {
            // 1) The ideal base spot itself, no leader.
            list.Add(new Cand(midBase, midBase,
                Shape.Obb(midBase, upV, r.TagHalfW, r.TagHalfH), 0, 0, onEl: false));

            // 2) Two rings of angular candidates around the ideal spot.
            for (int ring = 1; ring <= 2; ring++)
            for (int k = 0; k < 8; k++)
            {
                // Each ring is turned by 0.4 rad per ring (0.4 and 0.8), so ring-2 spots don't
                // line up behind ring-1 spots. Ring 1 sits one full larger extent away, ring 2
                // two.
                double angle = k * (System.Math.PI / 4.0) + ring * 0.4;
                double dist = System.Math.Max(r.TagHalfW, r.TagHalfH) * 2.0 * ring;
                var headOffset = new V2(System.Math.Cos(angle), System.Math.Sin(angle)) * dist;
                var lineCenter = midBase;
                var box = Shape.Obb(midBase + headOffset, upV, r.TagHalfW, r.TagHalfH);
                double leaderLen = headOffset.Len;
                list.Add(new Cand(midBase + headOffset, lineCenter, box, leaderLen,
                    leaderLen + 0.5, onEl: false));
            }
        }

        // List.Sort is not stable. Equal-score candidates, such as the eight spots of one ring,
        // can come out in any order, and that order decides which one the first-free rule takes.
        list.Sort((x, y) => x.Score.CompareTo(y.Score));
        // Always keep a worst-cost on-element candidate as the non-empty fallback (degenerate anchor, zero candidates).
        list.Add(new Cand(midBase, midBase, Shape.Obb(midBase, upV, r.TagHalfW, r.TagHalfH), 0, OnElementCost, onEl: true));
        return list;
    }

    // Nearest point on the segment {mid + dir·t, |t| ≤ half} to p.
    private static V2 NearestOnSegment(V2 mid, V2 dir, double half, V2 p)
    {
        // A zero-length component collapses the segment to its midpoint, so leaders run to the
        // anchor.
        if (half <= 1e-9) return mid;
        double t = System.Math.Clamp((p - mid).Dot(dir), -half, half);
        return mid + dir * t;
    }

    /// <summary>
    /// Leader is also false for the ring-mode ideal spot: its leader length is zero though it is
    /// not on its element.
    /// </summary>
    private static Result ToResult(in Cand c) => new(c.Pos.X, c.Pos.Y, !c.OnElement && c.LeaderLen > 1e-9, c.LeaderLen, c.Anchor.X, c.Anchor.Y);

    /// <summary>The tag's axis-aligned head box for a result.</summary>
    public static Shape ShapeFor(in Request r, in Result res)
        => Shape.Obb(new V2(res.U, res.V), new V2(1, 0), r.TagHalfW, r.TagHalfH);

    // Normalises (dirU, dirV) to a unit direction with a canonical sign (u > 0, or v ≥ 0 when u ≈ 0).
    public static V2 Canonical(double dirU, double dirV)
    {
        // For example, (−1, 0) and (1, 0) both give (1, 0); (0, −2) gives (0, 1).
        if (dirU < -1e-12 || (System.Math.Abs(dirU) <= 1e-12 && dirV < 0)) { dirU = -dirU; dirV = -dirV; }
        return new V2(dirU, dirV).Norm();
    }

    // `SideSign`'s three cases: pos → +1 only, neg → -1 only, else both signs.
    private static readonly int[] BothSides  = [ 1, -1 ];
    private static readonly int[] PlusOnly   = [ 1 ];
    private static readonly int[] MinusOnly  = [ -1 ];
    /// <summary>
    /// Only the sign of SideSign matters. 0 sweeps both sides, +1 first.
    /// </summary>
    private static int[] Sides(int sideSign) => sideSign > 0 ? PlusOnly : sideSign < 0 ? MinusOnly : BothSides;

    /// <summary>Immutable rectangle in the plan-local `(u,v)` frame. A candidate centre outside this rect
    /// pays `OutsidePenaltyMul · LeaderUnit`; `ChooseFree`'s fallback keeps the cheapest box otherwise.</summary>
    public readonly record struct Footprint(double UMin, double UMax, double VMin, double VMax)
    {
        /// <summary>
        /// Bounds are inclusive, so a centre on the edge counts as inside.
        /// </summary>
        public bool Contains(in V2 p) => p.X >= UMin && p.X <= UMax && p.Y >= VMin && p.Y <= VMax;
    }

    // Per-instance candidate as placed.
    private readonly struct Cand
    {
        public readonly V2      Pos;        // tag body centre (plan-local)
        public readonly V2      Anchor;     // anchor point on the element (equal to `Pos` when `OnElement`)
        public readonly Shape   Box;        // tag body OBB footprint (plan-local, axis-aligned)
        public readonly double  LeaderLen;
        public readonly double  Score;      // eval cost (leader-len + `AlongDriftPenalty·|alongMag|` + footprint penalty)
        public readonly bool    OnElement;
        public Cand(V2 pos, V2 anchor, Shape box, double leaderLen, double score, bool onEl)
        { Pos = pos; Anchor = anchor; Box = box; LeaderLen = leaderLen; Score = score; OnElement = onEl; }
    }

    private readonly struct Pick(Cand cand, double bad) { public readonly Cand Cand = cand; public readonly double Bad = bad; }
}
