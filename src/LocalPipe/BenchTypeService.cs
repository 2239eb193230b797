using Autodesk.Revit.DB;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// Element types a target may take, and the type change itself (<c>list_type_options</c>,
/// <c>write_change_type</c>). A type fits a target when it is of the target's category and, for a
/// loadable family, of the same family as the target's current type.
/// </summary>
internal static class BenchTypeService
{
    /// <summary>The decline text when <c>typeId</c> names no element type.</summary>
    internal static string NotATypeSummary(long typeId) =>
        $"Element {typeId} is not an element type in this document; pass a typeId that list_type_options or list_types answered.";

    /// <summary>Per target: its current type and every type it may switch to.</summary>
    internal static Dictionary<string, object?> ListTypeOptions(Document doc, IReadOnlyList<ElementId> ids)
    {
        var types = new FilteredElementCollector(doc).WhereElementIsElementType().Cast<ElementType>().ToList();
        var rows = new List<Dictionary<string, object?>>();
        foreach (var id in ids)
        {
            if (doc.GetElement(id) is not { } el || el is ElementType) continue;
            var current = doc.GetElement(el.GetTypeId()) as ElementType;
            rows.Add(new Dictionary<string, object?>
            {
                ["elementId"] = id.Value,
                ["category"] = el.Category?.Name,
                ["currentTypeId"] = current?.Id.Value,
                ["currentType"] = current is null ? null : Label(current),
                ["options"] = types.Where(t => Fits(el, current, t))
                    .OrderBy(t => t.FamilyName, StringComparer.OrdinalIgnoreCase).ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(t => new Dictionary<string, object?> { ["typeId"] = t.Id.Value, ["family"] = t.FamilyName, ["name"] = t.Name })
                    .ToList(),
            });
        }
        return new Dictionary<string, object?> { ["count"] = rows.Count, ["targets"] = rows };
    }

    /// <summary>
    /// The targets the type can be given (live, not types themselves, not already of it, and of a
    /// fitting category and family) and the preview line.
    /// </summary>
    internal static (List<ElementId> MatchIds, string Action) PreviewChangeType(
        Document doc, IReadOnlyList<ElementId> ids, long typeId, string scopedTo)
    {
        var type = doc.GetElement(new ElementId(typeId)) as ElementType;
        var match = new List<ElementId>();
        int already = 0;
        foreach (var id in ids)
        {
            if (type is null || doc.GetElement(id) is not { } el || el is ElementType) continue;
            if (el.GetTypeId().Value == typeId) { already++; continue; }
            if (Fits(el, doc.GetElement(el.GetTypeId()) as ElementType, type)) match.Add(id);
        }
        int skipped = ids.Count - match.Count;
        string label = type is null ? $"type {typeId}" : $"“{Label(type)}”";
        string action = $"Change {match.Count} of {ids.Count} {scopedTo} to type {label}."
            + (skipped > 0 ? $" {skipped} skipped ({already} already of that type, {skipped - already} cannot take it)." : "");
        return (match, action);
    }

    /// <summary>Gives each id the type; an id Revit refuses is counted as skipped.</summary>
    internal static Dictionary<string, object?> ApplyChangeType(Document doc, IReadOnlyList<ElementId> ids, long typeId)
    {
        var typeElementId = new ElementId(typeId);
        var changed = new List<long>();
        int skipped = 0;
        foreach (var id in ids)
        {
            try
            {
                if (doc.GetElement(id) is not { } el) { skipped++; continue; }
                el.ChangeTypeId(typeElementId);
                changed.Add(id.Value);
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException)
            {
                skipped++;
            }
        }
        return new Dictionary<string, object?>
        {
            ["changed"] = changed.Count, ["skipped"] = skipped, ["typeId"] = typeId, ["changedIds"] = changed,
        };
    }

    private static bool Fits(Element el, ElementType? current, ElementType candidate)
    {
        var cat = el.Category?.BuiltInCategory;
        if (cat is null || candidate.Category?.BuiltInCategory != cat) return false;
        // A loadable family's instance switches only within its family.
        return current is not FamilySymbol || candidate is FamilySymbol && candidate.FamilyName == current.FamilyName;
    }

    private static string Label(ElementType type) =>
        string.IsNullOrEmpty(type.FamilyName) ? type.Name : $"{type.FamilyName} : {type.Name}";
}
