using Dralelor.RevitPlugin.Models;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// Which elements of a batch get the agent-provenance stamp: the elements the batch made, never the
/// ones it only updated or deleted, and never one twice.
/// </summary>
internal static class AgentStampPlan
{
    /// <summary>The ids present after a change that were absent before, in the order read after, each once.</summary>
    internal static List<long> NewIds(IEnumerable<long> before, IEnumerable<long> after)
    {
        var old = new HashSet<long>(before);
        var made = new List<long>();
        foreach (var id in after)
            if (old.Add(id)) made.Add(id);
        return made;
    }

    /// <summary>
    /// The (id, kind) pairs to stamp: each created row whose outcome is <c>created</c> or
    /// <c>replaced</c>, with its action as the kind, then the extra targets (division pieces,
    /// parts, framing types) with their own kinds. An id already listed is not listed again.
    /// </summary>
    internal static IReadOnlyList<(long Id, string Kind)> Targets(
        List<CreatedElement> created,
        Func<CreatedElement, string> outcomeOf,
        IReadOnlyList<(int Index, long Id, string Kind)>? extras)
    {
        var targets = new List<(long Id, string Kind)>();
        var seen = new HashSet<long>();
        foreach (var row in created)
        {
            if (row.RevitElementId <= 0) continue;
            var outcome = outcomeOf(row);
            if (outcome is not ("created" or "replaced")) continue;
            if (seen.Add(row.RevitElementId)) targets.Add((row.RevitElementId, row.Action));
        }
        if (extras is not null)
            foreach (var (_, id, kind) in extras)
                if (id > 0 && seen.Add(id)) targets.Add((id, kind));
        return targets;
    }
}
