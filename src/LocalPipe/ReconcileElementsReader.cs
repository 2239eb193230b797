using System.Linq;
using Autodesk.Revit.DB;
using Dralelor.RevitPlugin.Revit;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// The Revit half of "reconcile_elements": ONE vault-wide pass resolves
/// every requested target, then the plan shapes the snapshot. The pass is
/// what makes a 200-reference reconcile cheap — a per-reference revit-id
/// parameter filter would open the whole vault once PER id, while this walk
/// costs one collector for any number of ids.
///
/// Main thread only, like every Revit.*Reader (API enumeration is
/// main-thread-only). Revit 2024-2026 compatible: ElementId.Value, the
/// collector API — no Revit 2026-only surface.
/// </summary>
internal static class ReconcileElementsReader
{
    /// <summary>
    /// Resolves everything in one pass. Revit-id targets resolve directly
    /// (one element or nothing, never matches — types excluded, matching
    /// every reader's instance-only stance). Sync ID targets resolve AS A
    /// SET: instances carrying any non-empty Sync ID, grouped by value, and
    /// only the requested values look up — so the pass stays O(vault) for
    /// any number of requested IDs, and several carriers under one value
    /// come back as that value's match list (ambiguity reported, never
    /// eaten). A carrier stamped with an origin other than
    /// <paramref name="expectedOrigin"/> is skipped; one without an origin
    /// counts. Ids or IDs absent from the vault resolve to nothing — the
    /// plan says exists=false per target.
    /// </summary>
    internal static Dictionary<string, object?> Read(Document doc, ReconcileElementsPlan.Request request, string expectedOrigin)
    {
        // Ordinal, so Sync IDs match case-sensitively. Repeated references collapse into one set
        // entry, but each one still gets its own row from the plan.
        var wanted = new HashSet<string>(request.ElementRefs, StringComparer.Ordinal);
        var carriers = new Dictionary<string, List<Element>>(StringComparer.Ordinal);
        // A request with revit ids only never walks the Sync ID carriers.
        if (wanted.Count > 0)
        {
            foreach (var element in SharedParameterHelper.WithAnySyncId(doc))
            {
                var syncId = SharedParameterHelper.ReadSyncId(element);
                if (syncId is not null && wanted.Contains(syncId))
                {
                    var origin = SharedParameterHelper.ReadOrigin(element);
                    // Foreign-origin carriers are dropped before grouping. A value whose only
                    // carriers are foreign therefore resolves as missing, not as ambiguous.
                    if (origin is not null && !string.Equals(origin, expectedOrigin, StringComparison.Ordinal)) continue;
                    if (!carriers.TryGetValue(syncId, out var list)) carriers[syncId] = list = new List<Element>();
                    list.Add(element);
                }
            }
        }

        return ReconcileElementsPlan.Result(
            request,
            byRevitId: id =>
            {
                var element = doc.GetElement(new ElementId(id));
                // An id absent from the document, or one naming a type, comes back as
                // exists=false.
                if (element is null || element is ElementType) return ReconcileElementsPlan.Resolution.Missing;
                return new ReconcileElementsPlan.Resolution(Describe(element));
            },
            byElementRef: reference =>
            {
                if (!carriers.TryGetValue(reference, out var list) || list.Count == 0)
                {
                    return ReconcileElementsPlan.Resolution.Missing;
                }
                if (list.Count > 1)
                {
                    return new ReconcileElementsPlan.Resolution(
                        One: null,
                        Matches: list.Select(static e => e.Id.Value).ToList());
                }
                return new ReconcileElementsPlan.Resolution(Describe(list[0]));
            });
    }

    private static ReconcileElementsPlan.Found Describe(Element element)
    {
        var id = element.Id.Value;
        // An element without a category reports an empty string rather than null.
        var category = element.Category?.Name ?? "";
        var name = element.Name;
        var uniqueId = element.UniqueId;
        var levelId = element.LevelId;
        return new ReconcileElementsPlan.Found(
            RevitId: id,
            Category: category,
            Name: name,
            UniqueId: uniqueId,
            LevelId: levelId is null || levelId == ElementId.InvalidElementId ? null : levelId.Value,
            ElementRef: SharedParameterHelper.ReadSyncId(element));
    }
}
