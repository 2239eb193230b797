using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Dralelor.RevitPlugin.Revit;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// The project-wide live read behind `list_by_stamp`: every element carrying the exact
/// `dralelor.planFingerprint` the caller names, via the SAME project-wide parameter filter
/// `GetAdoptablePlanReader` uses (`SharedParameterHelper.WithPlanFingerprint`—one
/// parameter invariant resolved through THIS session's document, never ported, never
/// cached).
///
/// Execution needs no transaction (the filter itself is the whole cost;
/// `SharedParameterHelper.ReadPlanFingerprint` has always been a bare ambient lookup)—the bound
/// document's own executor queues this behind in-flight writes, which is exactly the
/// "which elements still carry stamp X" state a resuming plan reads.
/// </summary>
internal static class ListByStampReader
{
    /// <summary>
    /// Reads every element carrying the `Request`'s exact fingerprint &mdash; the
    /// parameter value is NOT wildcard-matched, so `ps00001` never matches a query for
    /// `ps0001`. An `ArgumentException` (an unknown category token) propagates to the
    /// server's existing catch-all, exactly as every other local verb's reader does.
    /// </summary>
    internal static Dictionary<string, object?> Read(Document doc, ListByStampPlan.Request request)
    {
        // The category is resolved once, before the walk. An unknown token throws with the known
        // list before any element is read.
        var categoryId = request.Category is { } token
            ? BenchQueryService.ResolveCategory(token)
                ?? throw new ArgumentException(
                    $"list_by_stamp: unknown category '{token}'. Known: " +
                    string.Join(", ", BenchQueryService.KnownCategories))
            : (BuiltInCategory?)null;

        var rows = new List<ListByStampPlan.Row>();
        foreach (var element in SharedParameterHelper.WithPlanFingerprint(doc, request.Plan))
        {
            // Independent recheck—the shared primitive is the documented performance
            // short-circuit, this is the contract itself.
            if (!string.Equals(
                    SharedParameterHelper.ReadPlanFingerprint(element),
                    request.Plan,
                    StringComparison.Ordinal))
            {
                continue;
            }

            // When a category filter is set, an element with no category never matches.
            if (categoryId.HasValue && element.Category?.Id.Value != (long)categoryId.Value)
            {
                continue;
            }

            // A level-hosted element's OWN `LevelId`; `null` when the element sits off
            // every level.
            long? levelId = element.LevelId is { } l &&
                            l != ElementId.InvalidElementId
                ? l.Value
                : null;
            // When a level filter is set, an element off every level (null levelId) never matches.
            if (request.LevelId is { } filterLevel && levelId != filterLevel)
            {
                continue;
            }

            // PlanFingerprint echoes the request, which the recheck above proved equal. Category
            // falls back to "" when the element has none.
            rows.Add(new ListByStampPlan.Row(
                ElementId: element.Id.Value,
                Category: element.Category?.Name ?? "",
                Name: element.Name,
                UniqueId: element.UniqueId,
                LevelId: levelId,
                PlanFingerprint: request.Plan,
                OwnerRef: SharedParameterHelper.ReadOwnerRef(element)));
        }

        // The cap is applied after the full walk, so the count in a refusal is the real total, not
        // one that stopped at Cap.
        return ListByStampPlan.Result(rows);
    }
}
