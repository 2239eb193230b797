using Autodesk.Revit.DB;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// True geometric interference via Revit's own solid arbiter.
///
/// `ElementIntersectsElementFilter` answers "do these two elements' actual 3-D
/// solids overlap?" — solid-solid, NOT mere bbox overlap. It is linear in the
/// target count (one filtered pass per target), bounded by the category +
/// bbox-intersection pre-filter.
/// </summary>
internal static class InterferenceService
{
    /// <summary>Hard cap on targets examined per call.</summary>
    private const int MaxTargets = 200;

    /// <summary>Hard cap on the pairs echoed back (a dense cluster could echo thousands; the count + truncated flag tell the caller).</summary>
    private const int MaxPairs = 500;

    /// <summary>
    /// For each target element id, find the elements (optionally scoped to an
    /// "against" category) whose solids actually overlap it, and return the
    /// undirected interference pairs.
    ///
    /// `ElementIntersectsElementFilter` takes a single query element, so one
    /// collector is built per target. The target itself is excluded from its
    /// collector to avoid a self-pair; both directions of an overlap between
    /// two targets collapse to one pair in the dedup below.
    /// </summary>
    public static Dictionary<string, object?> CheckInterference(
        Document doc, IReadOnlyList<long> targetIds, string? againstCategory)
    {
        // Without a category, every non-type element is a candidate. An unknown name throws
        // instead of quietly widening the scan to all categories.
        BuiltInCategory? againstBuiltIn = null;
        if (!string.IsNullOrWhiteSpace(againstCategory))
        {
            var resolved = BenchQueryService.ResolveCategory(againstCategory!);
            if (resolved == null)
            {
                throw new ArgumentException(
                    $"Unknown againstCategory '{againstCategory}'. Known: " +
                    $"{string.Join(", ", BenchQueryService.KnownCategories)}.");
            }

            againstBuiltIn = resolved.Value;
        }

        // The flag is taken before Take. Ids past the 200th, in input order, are never looked up.
        var truncatedTargets = targetIds.Count > MaxTargets;
        var targets = targetIds.Take(MaxTargets).ToList();

        var pairs = new List<(long A, long B)>();
        var targetsChecked = 0;
        var targetsSkipped = 0;

        foreach (var id in targets)
        {
            // Ids with no element count as skipped, not as an error. A repeated id is checked
            // again and counted again in targetsChecked; its pairs collapse in Dedup.
            var target = doc.GetElement(new ElementId(id));
            if (target == null)
            {
                targetsSkipped++;
                continue;
            }

            FilteredElementCollector collector = new FilteredElementCollector(doc)
                .WhereElementIsNotElementType()
                .Excluding(new List<ElementId> { target.Id });

            if (againstBuiltIn is { } bic)
            {
                collector = collector.OfCategory(bic);
            }

            // Bounding-box pre-filter first (cheap AABB cull), then the true
            // solid test.
            BoundingBoxXYZ? bb = target.get_BoundingBox(null);

            // With no bounding box there is no cheap cull, and the solid test runs over the whole
            // collector.
            if (bb != null)
            {
                collector = collector.WherePasses(
                    new BoundingBoxIntersectsFilter(new Outline(bb.Min, bb.Max)));
            }

            try
            {
                collector = collector.WherePasses(new ElementIntersectsElementFilter(target));
            }
            catch
            {
                // A target with no solid (e.g. an annotation) can make the
                // intersection filter throw — count it skipped, don't fail.
                targetsSkipped++;
                continue;
            }
            targetsChecked++;

            foreach (var other in collector)
            {
                // Pairs are stored with the target first; Dedup later reorders each pair so the
                // smaller id comes first.
                pairs.Add((id, other.Id.Value));
            }
        }

        // Echo-dedup to unordered pairs: two targets that overlap each other
        // are each reported from both sides.
        var deduped = InterferencePairs.Dedup(pairs);

        // pairCount is the full deduplicated total even when only 500 pairs are echoed.
        var truncatedPairs = deduped.Count > MaxPairs;
        // Category names are looked up only for the pairs shown, so at most 1000 GetElement calls.
        var shown = deduped.Take(MaxPairs).Select(p => new Dictionary<string, object?>
        {
            ["aId"] = p.A,
            ["aCategory"] = doc.GetElement(new ElementId(p.A))?.Category?.Name,
            ["bId"] = p.B,
            ["bCategory"] = doc.GetElement(new ElementId(p.B))?.Category?.Name,
        }).ToList();

        // 'truncated' is set when either cap is hit; 'targetsTruncated' tells the caller whether
        // the target cap was the cause.
        return new Dictionary<string, object?>
        {
            ["pairs"] = shown,
            ["pairCount"] = deduped.Count,
            ["truncated"] = truncatedPairs || truncatedTargets,
            ["targetsChecked"] = targetsChecked,
            ["targetsSkipped"] = targetsSkipped,
            ["targetsTruncated"] = truncatedTargets,
            ["note"] = "Pairs report SOLID-SOLID intersection (ElementIntersectsElementFilter): elements whose 3-D solids actually overlap, not merely touching faces or near-misses. " +
                       $"Targets are capped at {MaxTargets} and echoed pairs at {MaxPairs} (truncated " +
                       "flags either). Elements with no solid geometry (annotations, rooms, empty families) are skipped, not tested. " +
                       "TWO BLIND SPOTS: JOINED elements are tested on their post-join (cut) geometry — Revit subtracts the shared volume before the solid exists — so a join-hidden overlap (e.g. a column joined to its wall) reports NO pair; " +
                       "and elements inside LINKED models are not candidates (only this document is scanned). A 'no interferences' result does not clear either case.",
        };
    }
}
