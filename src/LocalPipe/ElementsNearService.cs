using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.DB;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// Revit surface of proximity/category-scoped element discovery —
/// <c>get_elements_near</c>. The tool asks "what is near this"; the answer:
/// element ids.
/// </summary>
/// <remarks>
/// A GENERIC <c>ElementId[]</c> tool that makes no assumption about how the
/// source set is produced.
///
/// The radius interval test runs on MODEL bounding boxes; candidates come from a
/// spatial collector (<see cref="BoundingBoxIntersectsFilter"/>) then the interval
/// test filters. Radius conversion: validate-then-convert to internal feet through
/// the shared <see cref="BenchQueryService.ResolveUnit"/> — the tool has no
/// length-unit validator of its own.
/// </remarks>
internal static class ElementsNearService
{
    /// <summary>Validate-then-convert through the shared <see cref="BenchQueryService.ResolveUnit"/> path; a valid non-length unit is refused, not silently run.</summary>
    /// <exception cref="PredicateRefusal">Unknown unit token (via ResolveUnit) or a registry-known unit that is not length-spec (<c>UnitSpecMismatch</c>).</exception>
    internal static double RadiusFeet(double value, string unit)
    {
        // The value is checked before the unit is resolved, so a bad radius is refused as
        // NotPositive even when the unit is also bad.
        string reason = ElementsNearPlan.ValueReason(value);
        if (reason != null)
        {
            throw PredicateRefusal.RadiusInvalid(reason);
        }

        ForgeTypeId id = BenchQueryService.ResolveUnit(unit);
        ForgeTypeId spec = SpecTypeId.Length;
        // Without this check, a registry-known unit of another spec, such as an angle, would
        // convert into a number that is not feet.
        if (!UnitUtils.IsValidUnit(spec, id))
        {
            throw PredicateRefusal.UnitSpecMismatch(
                "radius", spec.TypeId, unit, BenchQueryService.ValidTokens(spec));
        }

        double radiusFt = UnitUtils.ConvertToInternalUnits(value, id);
        // OverCap after conversion to internal feet (never a raw unit-value
        // compare — the threshold is meaningful in exactly one number system).
        string overCap = ElementsNearPlan.OverCapFor(radiusFt);
        // The check runs on the converted value. The cap is 328.08 ft (100 m), so 400 ft is
        // refused while 300 ft or 90 m pass.
        if (overCap != null)
        {
            throw PredicateRefusal.RadiusInvalid(overCap);
        }

        return radiusFt;
    }

    /// <summary>
    /// Category tokens → BuiltInCategory, each through the shared
    /// <see cref="CategoryResolver.Resolve"/>.
    /// </summary>
    /// <exception cref="PredicateRefusal">A token the shared resolver does not know.</exception>
    internal static List<(string Token, BuiltInCategory Cat)> ResolveCategories(
        IReadOnlyList<string> names) =>
        names.Select(CategoryResolver.Resolve).ToList();

    /// <summary>
    /// Per the file remarks; returns the full reply via the
    /// <see cref="ElementsNearPlan"/> seam.
    /// <paramref name="radiusValue"/>/<paramref name="radiusUnit"/> are the INPUT
    /// unit (what the agent sent) echoed alongside <paramref name="radiusFt"/>
    /// (the authoritative internal value).
    /// </summary>
    internal static Dictionary<string, object> Near(Document doc,
        IReadOnlyList<long> sourceIds,
        double radiusValue,
        string radiusUnit,
        double radiusFt,
        IReadOnlyList<(string Token, BuiltInCategory Cat)> categories,
        int offset,
        int limit)
    {
        // The cap applies to the raw id count, before duplicates or unknown ids are removed. It is
        // returned as a reply payload, not thrown.
        if (sourceIds.Count > ElementsNearPlan.SourceCap)
        {
            return ElementsNearPlan.TooManySources(sourceIds.Count);
        }

        List<ElementsNearPlan.Box> sources = [];
        List<Dictionary<string, object>> skipped = [];
        HashSet<long> sourceSet = [];
        // Repeated source ids each add a box. The reported sourceCount covers measured boxes only;
        // unresolved or unmeasurable ids are listed in skipped instead.
        foreach (long raw in sourceIds)
        {
            Element el = doc.GetElement(new ElementId(raw));
            if (el == null)
            {
                skipped.Add(ElementsNearPlan.Skipped(raw, ElementsNearPlan.SkipNotFound));
                continue;
            }

            ElementsNearPlan.Box? box = BoxOf(el);
            if (!box.HasValue)
            {
                skipped.Add(ElementsNearPlan.Skipped(raw, ElementsNearPlan.SkipNoBoundingBox));
                continue;
            }

            sources.Add(box.Value);
            // A source never appears in its own result ids.
            sourceSet.Add(raw);
        }

        // A set, so a candidate found through several sources' collectors counts once.
        HashSet<long> matches = [];
        foreach (ElementsNearPlan.Box s in sources)
        {
            ElementsNearPlan.Box grown = s.Grow(radiusFt);
            // The collector only narrows candidates. IsNear below decides with the plan's
            // closed-overlap rule against every source, not just the one that found the candidate.
            Outline outline = new(
                new XYZ(grown.MinX, grown.MinY, grown.MinZ),
                new XYZ(grown.MaxX, grown.MaxY, grown.MaxZ));
            // Element types are excluded, so only placed instances are considered.
            FilteredElementCollector fec = new FilteredElementCollector(doc)
                .WhereElementIsNotElementType()
                .WherePasses(new BoundingBoxIntersectsFilter(outline));
            // A null or empty list applies no category filter. One category uses the single filter
            // and several use the multicategory one.
            if (categories is { Count: > 0 })
            {
                fec = fec.WherePasses(categories.Count == 1
                    ? new ElementCategoryFilter(categories[0].Cat)
                    : new ElementMulticategoryFilter(categories.Select(c => c.Cat).ToList()));
            }

            foreach (Element candidate in fec)
            {
                long cid = candidate.Id.Value;
                // Every source is excluded, even one that lies near another source.
                if (sourceSet.Contains(cid))
                {
                    continue;
                }

                ElementsNearPlan.Box? cb = BoxOf(candidate);
                if (!cb.HasValue)
                {
                    // A candidate without a model box is dropped silently; skipped lists sources
                    // only.
                    continue;
                }

                if (ElementsNearPlan.IsNear(sources, cb.Value, radiusFt))
                {
                    matches.Add(cid);
                }
            }
        }

        (List<long> ids, int total, int _, bool truncated) = ElementsNearPlan.Page(matches, offset, limit);
        // With no measurable sources the loop never runs, and the reply is a success with total 0.
        return ElementsNearPlan.Reply(
            sources.Count, radiusValue, radiusUnit, radiusFt, skipped,
            categories?.Select(c => c.Token).ToList(), ids, total, offset, limit, truncated);
    }

    /// <summary>
    /// An element's model bounding box as the plan seam's Revit-free box,
    /// or null where Revit has none. View-null = the model frame.
    /// </summary>
    private static ElementsNearPlan.Box? BoxOf(Element el)
    {
        BoundingBoxXYZ bb = el.get_BoundingBox(null);
        return bb == null
            ? (ElementsNearPlan.Box?)null
            : new ElementsNearPlan.Box(bb.Min.X, bb.Min.Y, bb.Min.Z, bb.Max.X, bb.Max.Y, bb.Max.Z);
    }
}
