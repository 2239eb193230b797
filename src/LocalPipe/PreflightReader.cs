using Autodesk.Revit.DB;
using Dralelor.RevitPlugin.LocalPipe;
using Dralelor.RevitPlugin.Models;
using Dralelor.RevitPlugin.Support;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// The only place the dry run reads the document. It builds one <see cref="Revit.UpdateTargetResolver.Preflight"/>,
/// maps its synchIds to element ids, and classifies each entry against the elements that exist in the document.
/// </summary>
internal static class PreflightReader
{
    internal static Dictionary<string, object> Read(
        Document doc,
        IReadOnlyList<PreflightPlan.Item> items,
        string orgId,
        string projectId)
    {
        // The cap is checked before the registry is built, so an oversized draft never reaches the
        // document.
        var refusal = PreflightPlan.TooMany(items);
        if (refusal is not null)
        {
            return refusal;
        }

        // Every entry goes to the resolver, not only the updates.
        var commands = items.Select(i => new ElementCommand
        {
            Action = i.Action,
            BimElementId = i.BimElementId,
            RevitElementId = i.RevitElementId,
        }).ToList();

        var registry = Revit.UpdateTargetResolver.Build(doc, commands, orgId, projectId);
        // Ordinal keys match the ordinal stale set in Classify, so case differences are not
        // merged.
        var syncMap = registry.BySyncId.ToDictionary(
            kv => kv.Key,
            kv => kv.Value.Value,
            StringComparer.Ordinal);

        // An id is live only if GetElement finds it in this document.
        var result = PreflightPlan.Classify(items,
            id => doc.GetElement(new ElementId(id)) is not null,
            syncMap);

        // The read's stale and rehoming counts must agree with the apply's pre-flight; a disagreement is refused
        // rather than reported.
        if (result.TryGetValue("staleCount", out var staleCount)
            && result.TryGetValue("rehomingCount", out var rehomingCount))
        {
            var writerStale = registry.StaleUpdateBimIds.Count;
            var writerRehoming = registry.RehomingCount;
            // The counts come back boxed as int, so the casts unbox them.
            if ((int)staleCount != writerStale || (int)rehomingCount != writerRehoming)
            {
                throw new InvalidOperationException(
                    $"{PreflightPlan.Verb}: the read's stale/rehoming counts ({staleCount}/{rehomingCount}) differ from " +
                    $"the apply's pre-flight ({writerStale}/{writerRehoming}); refusing to predict.");
            }
        }

        return result;
    }
}
