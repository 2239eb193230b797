using System;
using System.Collections.Generic;
using System.Linq;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// The pure write-side datum carve-out statement. Given the labels of the
/// datum elements a write touched (levels, grids, reference planes, project
/// base points, survey points), it builds a short enumerative sentence such
/// as "2 Levels, 1 Grid". Order is deterministic: most-touched label first,
/// ties by label.
/// </summary>
internal static class DatumCarveOutPolicy
{
    /// <summary>
    /// The carve-out sentence for a set of carved-out datum-instance labels,
    /// or null when the set is empty (nothing carved out → the field is
    /// omitted).
    /// </summary>
    internal static string Describe(IReadOnlyCollection<string> datumLabels)
    {
        // Null and empty are treated alike, so the caller can omit the field in both cases.
        if (datumLabels == null || datumLabels.Count == 0)
        {
            return null;
        }

        // Comparison is ordinal, so labels differing only in case are counted separately.
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var label in datumLabels)
        {
            // For example, Level, Grid, Level gives {Level: 2, Grid: 1}.
            counts[label] = counts.TryGetValue(label, out var n) ? n + 1 : 1;
        }

        // Highest count first, with ties broken by ordinal label. {Level: 1, Grid: 1} gives "1
        // Grid, 1 Level".
        var ordered = counts
            .OrderByDescending(kv => kv.Value)
            .ThenBy(kv => kv.Key, StringComparer.Ordinal);

        // Only a count of 1 keeps the singular. "Survey Point" × 3 gives "3 Survey Points".
        var parts = ordered.Select(kv => $"{kv.Value} {(kv.Value == 1 ? kv.Key : Pluralize(kv.Key))}");
        return string.Join(", ", parts);
    }

    // A fixed "s", or "es" on an "x"/"s" ending, covers the fixed label set
    // without a grammar dependency.
    private static string Pluralize(string label) =>
        label.EndsWith("x", StringComparison.Ordinal) || label.EndsWith("s", StringComparison.Ordinal)
            ? label + "es"
            : label + "s";
}
