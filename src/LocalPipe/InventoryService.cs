using Autodesk.Revit.DB;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// `model_inventory` — a typed "what is in this model" map: for each
/// category, how many elements and which types.
///
/// Read-only; bound to the live Revit session.
/// </summary>
internal static class InventoryService
{
    /// <summary>
    /// For each known category, the count of model elements and a tally of
    /// element types (typically family+type). topN caps how many distinct
    /// types are echoed per category — sorted by descending count so the
    /// agent sees the dominant types first; the full distinct count still
    /// reports so a cap is legible, not silent.
    /// </summary>
    public static Dictionary<string, object?> ModelInventory(Document doc,
        IReadOnlyList<string> categories, int topN)
    {
        // For example, 0 or a negative value becomes 1, and 100 becomes 50.
        var cap = Math.Clamp(topN, 1, 50);
        var result = new List<Dictionary<string, object?>>();
        // The sum of the per-category element counts.
        int totalElements = 0;

        foreach (var cat in categories)
        {
            // Unknown category names are skipped silently here, whereas interference checks throw
            // on them.
            var bic = BenchQueryService.ResolveCategory(cat);
            if (bic == null)
            {
                continue;
            }

            IList<Element> elements = new FilteredElementCollector(doc)
                .OfCategory(bic.Value)
                .WhereElementIsNotElementType()
                .ToElements();

            // Empty categories get no row, so categoryCount counts only categories that have
            // elements.
            if (elements.Count == 0)
            {
                continue;
            }

            // A category listed twice, or two names resolving to the same category, is collected
            // and added here twice.
            totalElements += elements.Count;
            // Names differing only in case share one entry, labelled with the first-seen spelling.
            var tally = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in elements)
            {
                var typeName = TypeName(doc, e);
                tally[typeName] = tally.TryGetValue(typeName, out var n) ? n + 1 : 1;
            }

            // Ties are broken by name so equal counts always come back in the same order.
            var top = tally.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key)
                .Take(cap)
                .Select(kv => new Dictionary<string, object?>
                {
                    ["type"] = kv.Key,
                    ["count"] = kv.Value,
                })
                .ToList();

            result.Add(new Dictionary<string, object?>
            {
                ["category"] = cat,
                ["count"] = elements.Count,
                ["distinctTypes"] = tally.Count,
                ["topTypes"] = top,
            });
        }

        // The cast holds because every row's count is an int. LINQ ordering is stable, so equal
        // counts keep request order.
        result = result.OrderByDescending(r => (int)r["count"]!).ToList();

        return new Dictionary<string, object?>
        {
            ["totalElements"] = totalElements,
            ["categoryCount"] = result.Count,
            ["categories"] = result,
        };
    }

    private static string TypeName(Document doc, Element e)
    {
        var typeId = e.GetTypeId();
        // If the type is missing or unnamed, the element's own name is used instead.
        if (typeId != ElementId.InvalidElementId)
        {
            var type = doc.GetElement(typeId);
            if (type != null && !string.IsNullOrEmpty(type.Name))
            {
                return type.Name;
            }
        }

        // Some categories have no type element (a room, a grid) — fall back to
        // the element's own name so the tally still has a distinct label.
        return string.IsNullOrEmpty(e.Name) ? "(unnamed)" : e.Name;
    }
}
