using System.Collections.Generic;
using System.Linq;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// The PURE decision + snapshot surface of proximity/category-scoped element
/// discovery (<c>NotPositive</c>, <c>OverCap</c>, <c>TooManyTargets</c>, the two skip
/// reasons, the interval test, the default/max paging bounds, the reply shape),
/// Revit-free — unit tests drive every branch without a Document.
/// </summary>
/// <remarks>
/// Radius refusals (NotPositive/OverCap) are raised through
/// <c>PredicateRefusal.RadiusInvalid</c>; map-unit failures reuse the shared
/// <c>PredicateRefusal.UnitSpecMismatch</c>. The no-match page is SUCCESS
/// (<c>total: 0</c>), not a refusal.
/// </remarks>
internal static class ElementsNearPlan
{
    /// <summary>
    /// The per-call source ceiling — a defence against an agent resolving e.g.
    /// every wall in a document into one call; not a performance cap on correct use.
    /// </summary>
    internal const int SourceCap = 200;

    /// <summary>Page size in absence: 200.</summary>
    internal const int DefaultLimit = 200;

    /// <summary>Client page bound clamped server-side.</summary>
    internal const int MaxLimit = 1000;

    /// <summary>
    /// The server radius ceiling, 100 m in feet = 100 / 0.3048 — a
    /// sanity ceiling, not a feature limit. <c>OverCap</c> refuses past this.
    /// </summary>
    internal const double MaxRadiusFt = 100.0 / 0.3048;

    /// <summary>Refusal kind — non-finite or non-positive radius.</summary>
    internal const string NotPositive = "not_positive";

    /// <summary>Refusal kind — radius above <see cref="MaxRadiusFt"/>.</summary>
    internal const string OverCap = "over_cap";

    /// <summary>Refusal kind — more sources than <see cref="SourceCap"/>.</summary>
    internal const string TooManyTargets = "too_many_targets";

    // ------------------------------------------------------------------
    // Per-element skip reasons — never refusals, always SUCCESS with a
    // visible count.
    // ------------------------------------------------------------------

    /// <summary>Reason string — id no longer resolves (element deleted, or the id came from a different document).</summary>
    internal const string SkipNotFound = "not_found";

    /// <summary>Reason string — element has no model bounding box.</summary>
    internal const string SkipNoBoundingBox = "no_bounding_box";

    /// <summary>
    /// Validation rule — not finite (NaN/±∞) OR not &gt; 0;
    /// a present radius that is zero or negative is <c>NotPositive</c>, never
    /// silently expanded to empty.
    /// </summary>
    internal static string ValueReason(double value)
    {
        // Strict > 0: zero (no discovery range at all) is refused just like a
        // negative radius.
        if (!double.IsFinite(value) || !(value > 0))
        {
            // Written as !(value > 0) so that NaN, which fails every comparison, is refused.
            // IsFinite also catches +∞, which would pass > 0.
            return NotPositive;
        }

        // Null means the value is valid.
        return null;
    }

    /// <summary>
    /// Validation rule — a valid positive but over the
    /// 100 m ceiling is <c>OverCap</c>.
    /// </summary>
    internal static string OverCapFor(double radiusFt) =>
        !double.IsFinite(radiusFt) || radiusFt <= 0
            ? NotPositive
            : (radiusFt > MaxRadiusFt ? OverCap : null);

    /// <summary>
    /// The interval test: the candidate's axis-aligned box
    /// OVERLAPS a source's box grown by the radius — AABB-vs-AABB proximity,
    /// not point distance. Overlap is closed: a candidate touching the grown box
    /// counts as a match. ANY source match is a near match.
    /// </summary>
    internal static bool IsNear(IReadOnlyList<Box> sources, Box candidate, double radiusFt)
    {
        // Grown-box overlap is looser than point distance. With r = 1 ft, a candidate off a
        // source's corner can be about 1.73 ft (r·√3) away and still match. An empty source list
        // never matches.
        return sources.Any(s => s.Grow(radiusFt).Meets(candidate));
    }

    /// <summary>Effective limit: absent → <see cref="DefaultLimit"/>, clamped to [1, <see cref="MaxLimit"/>].</summary>
    internal static int Limit(int? requested) =>
        System.Math.Clamp(requested ?? DefaultLimit, 1, MaxLimit);

    /// <summary>Effective offset: absent → 0, clamped to ≥ 0.</summary>
    internal static int Offset(int? requested) => System.Math.Max(requested ?? 0, 0);

    /// <summary>
    /// One page slice + total — distinct ids sorted ascending;
    /// <c>truncated</c> says more exist past this page.
    /// </summary>
    internal static (List<long> Ids, int Total, int Returned, bool Truncated) Page(
        IEnumerable<long> matches, int offset, int limit)
    {
        // Distinct before counting, so total counts each id once. Ascending order keeps pages
        // stable across calls with different offsets.
        List<long> sorted = matches.Distinct().Order().ToList();
        List<long> page = sorted.Skip(offset).Take(limit).ToList();
        // Example with 450 matches and limit 200: offset 200 returns 200 ids, and 450 > 400 gives
        // truncated. Offset 400 returns 50 ids, and 450 > 450 is false. An offset past the end
        // gives an empty page with truncated false.
        return (page, sorted.Count, page.Count, sorted.Count > offset + page.Count);
    }

    /// <summary>
    /// The TooManyTargets payload shape: the <see cref="SourceCap"/> defence is loud.
    /// </summary>
    internal static Dictionary<string, object> TooManySources(int count) =>
        new()
        {
            ["count"] = count,
            ["cap"] = SourceCap,
            ["rejected"] = TooManyTargets
        };

    /// <summary>One per-element skip entry: a source the tool could not measure.</summary>
    internal static Dictionary<string, object> Skipped(long elementId, string reason) =>
        new() { ["elementId"] = elementId, ["reason"] = reason };

    /// <summary>
    /// The reply dictionary of <c>get_elements_near</c>. The optional
    /// <c>categories</c> key is omitted when <paramref name="categories"/> is null
    /// (no category filter).
    /// </summary>
    internal static Dictionary<string, object> Reply(
        int sourceCount,
        double radiusValue,
        string radiusUnit,
        double radiusFt,
        IReadOnlyList<Dictionary<string, object>> skipped,
        IReadOnlyList<string> categories,
        List<long> ids,
        int total,
        int offset,
        int limit,
        bool truncated)
    {
        Dictionary<string, object> reply = new()
        {
            ["sourceCount"] = sourceCount,
            ["radius"] = new Dictionary<string, object> { ["value"] = radiusValue, ["unit"] = radiusUnit },
            ["radiusFt"] = radiusFt,
            ["skipped"] = skipped
        };
        // Only null omits the key. An empty list is still written as an empty categories array.
        if (categories != null)
        {
            reply["categories"] = categories;
        }

        reply["total"] = total;
        reply["offset"] = offset;
        reply["limit"] = limit;
        // Derived from ids, so returned always equals the length of the ids actually sent.
        reply["returned"] = ids.Count;
        reply["truncated"] = truncated;
        reply["ids"] = ids;

        return reply;
    }

    /// <summary>
    /// An axis-aligned box in Revit-free model-internal feet — the frame the
    /// service feeds it from (element model bounding box).
    /// </summary>
    internal readonly record struct Box(
        double MinX, double MinY, double MinZ, double MaxX, double MaxY, double MaxZ)
    {
        /// <summary>This box grown by <paramref name="by"/> in every direction.</summary>
        internal Box Grow(double by) =>
            new(MinX - by, MinY - by, MinZ - by, MaxX + by, MaxY + by, MaxZ + by);

        /// <summary>Closed AABB overlap: touching on every axis IS a match — contact counts.</summary>
        internal bool Meets(Box other) =>
            MinX <= other.MaxX && MaxX >= other.MinX &&
            MinY <= other.MaxY && MaxY >= other.MinY &&
            MinZ <= other.MaxZ && MaxZ >= other.MinZ;
    }
}
