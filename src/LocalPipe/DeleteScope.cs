using System.Collections.Generic;
using System.Linq;

namespace Dralelor.RevitPlugin.LocalPipe
{
    /// <summary>
    /// Pure blast-radius math for delete_elements' confirm/dryRun preview.
    /// No Revit references, so this stays host-independent and unit-testable.
    /// </summary>
    internal static class DeleteScope
    {
        /// <summary>Dependent count above which the preview is reported as truncated.</summary>
        internal const int DependentsSample = 50;

        /// <summary>Preview keys copied onto the dryRun reply, in this order.</summary>
        internal static readonly IReadOnlyList<string> Keys = ["dependentsTruncated", "owned", "level", "byCategory"];

        /// <summary>dryRun overlay — preview keys replace handler echoes. confirmed stays false.</summary>
        internal static Dictionary<string, object?> DryRunReply(IReadOnlyDictionary<string, object?> preview)
        {
            var reply = new Dictionary<string, object?>();
            foreach (var (k, v) in preview)
            {
                // Preview keys are skipped here so they are written only in the second pass, after
                // the fixed flags.
                if (!Keys.Contains(k))
                    reply[k] = v;
            }
            // These are set after the echo copy, so a preview carrying its own confirmed or dryRun
            // value never overrides them.
            reply["confirmed"] = false;
            reply["dryRun"] = true;
            // Preview keys are written last, in Keys order. A key absent from the preview is left
            // out rather than set to null.
            foreach (var k in Keys)
            {
                if (preview.TryGetValue(k, out var v))
                    reply[k] = v;
            }
            return reply;
        }

        internal readonly record struct Fact(string? CategoryId, string? Category, string? Level);

        /// <summary>byCategory: group by (categoryId, category, level). Ordered ordinally on categoryId → category → level; a null categoryId sorts last, a null category or level sorts first.</summary>
        internal static List<Dictionary<string, object?>> ByCategory(IEnumerable<Fact> facts)
        {
            // Items with the same null fields share one group. Example: categoryIds "B", null, "A"
            // sort as "A", "B", null.
            return facts
                .GroupBy(f => (f.CategoryId, f.Category, f.Level))
                .OrderBy(g => g.Key.CategoryId == null ? 1 : 0).ThenBy(g => g.Key.CategoryId, System.StringComparer.Ordinal)
                .ThenBy(g => g.Key.Category != null ? 1 : 0).ThenBy(g => g.Key.Category, System.StringComparer.Ordinal)
                .ThenBy(g => g.Key.Level != null ? 1 : 0).ThenBy(g => g.Key.Level, System.StringComparer.Ordinal)
                .Select(g => new Dictionary<string, object?>
                {
                    ["categoryId"] = g.Key.CategoryId,
                    ["category"] = g.Key.Category,
                    ["level"] = g.Key.Level,
                    ["count"] = g.Count(),
                })
                .ToList();
        }

        /// <summary>
        /// The test is strictly greater, so 50 dependents gives false and 51 gives true.
        /// </summary>
        internal static bool Truncated(int dependentCount) => dependentCount > DependentsSample;
    }
}
