using System.Collections.Generic;
using System.Linq;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// Matching a family's category against the <c>searchFamilies</c>/<c>loadFamily</c> filter.
///
/// A filter starting with <c>OST_</c> must equal the category's built-in name, which is the same
/// on every language build; any other filter is a substring of the category's display name,
/// which is translated. Both are compared case-insensitively.
///
/// This type also builds the available-categories listing the loadFamily refusal carries, and
/// the refusal hint.
/// </summary>
internal static class FamilyCategoryFilter
{
    /// <param name="filter">What the caller asked for; null or blank matches everything.</param>
    /// <param name="displayName">The category's Name as Revit currently shows it.</param>
    /// <param name="builtInName">GetBuiltInCategory().ToString(), or null if unknown.</param>
    internal static bool Matches(string? filter, string? displayName, string? builtInName)
    {
        // A null, empty or whitespace-only filter matches every category.
        if (string.IsNullOrWhiteSpace(filter)) return true;
        // Trimming first means " OST_Doors " is still treated as a built-in name.
        var f = filter.Trim();
        if (f.StartsWith("OST_", System.StringComparison.OrdinalIgnoreCase))
            return builtInName is not null && string.Equals(builtInName, f, System.StringComparison.OrdinalIgnoreCase);
        // Substring match: "door" matches "Doors" and any other display name containing it.
        return displayName is not null && displayName.IndexOf(f, System.StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Group a document's family categories into the listing exposed in the loadFamily refusal, so a
    /// caller can correct the filter. Most frequent categories come first.
    /// </summary>
    internal static List<Dictionary<string, object?>> Available(IEnumerable<(string? Name, string? BuiltIn)> categories) =>
        categories.Where(c => c.Name is not null || c.BuiltIn is not null)
            .GroupBy(c => (c.Name, c.BuiltIn))
            .OrderByDescending(g => g.Count()).ThenBy(g => g.Key.Name, System.StringComparer.OrdinalIgnoreCase)
            .Select(g => new Dictionary<string, object?>
            {
                ["name"] = g.Key.Name,
                ["builtInCategory"] = g.Key.BuiltIn,
                ["familyCount"] = g.Count(),
            })
            .ToList();

    /// <summary>
    /// The hint returned with a refusal that names the available categories, so a caller can
    /// correct the filter.
    /// </summary>
    internal static string Hint(string filter) =>
        "No loaded family's category matches '" + filter.Trim() + "'. Filter by a substring of the category's display name (as the model shows it, which depends on its language) or by the exact built-in name (OST_…, the same in every language). availableCategories lists what IS loaded.";
}
