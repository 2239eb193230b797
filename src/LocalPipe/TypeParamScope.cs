namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// The confirmation text for a TYPE-SCOPED parameter write: the change is framed by how
/// many PLACED ELEMENTS will change. Wire-free, so it can be checked without a Revit session.
/// </summary>
internal static class TypeParamScope
{
    /// <summary>What one change will really touch: its instance count when counted (null
    /// when the count was not taken).</summary>
    internal readonly record struct Target(long Id, string TypeName, int? Instances);

    /// <summary>
    /// Each target counts once for the type itself plus its placed elements; an uncounted target
    /// adds only 1. For example, targets with 3 and null instances give 4 + 1 = 5.
    /// </summary>
    internal static int AffectedCount(IEnumerable<Target> targets) =>
        targets.Sum(t => (t.Instances ?? 0) + 1); // the type's properties + its placed elements

    /// <summary>The consequence clause for a confirm prompt. Empty when no target has an
    /// instance count.</summary>
    internal static string Clause(IReadOnlyList<Target> targets)
    {
        var typed = targets.Where(t => t.Instances != null).ToList();
        if (typed.Count == 0) return "";
        int placed = typed.Sum(t => t.Instances!.Value);
        string what = typed.Count == 1 ? $"type “{typed[0].TypeName}” is" : $"these {typed.Count} types are";
        // The total covers all targets, but the placed count above covers only counted ones, so
        // the two totals can disagree.
        int affected = AffectedCount(targets);
        return $" (a type parameter: {what} used by {placed} placed element{(placed == 1 ? "" : "s")}, " +
               $"so {affected} {(affected == 1 ? "element changes" : "elements change")})";
    }
}
