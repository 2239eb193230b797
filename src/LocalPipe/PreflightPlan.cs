using System.Text.Json.Nodes;
using Dralelor.RevitPlugin.LocalPipe;
using Dralelor.RevitPlugin.Support;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// The dry run of <c>apply_element_edits</c>: it reads the draft's <c>elements</c> array and predicts, for each entry
/// that updates an element, whether its target resolves, rehomes or is stale.
/// <para>
/// A live id resolves, a stale id whose synchId is in the registry rehomes, otherwise the entry is stale. An update
/// entry without a BIM id is counted as unanchored. Entries that do not update an element are not classified.
/// </para>
/// </summary>
internal static class PreflightPlan
{
    /// <summary>
    /// This name prefixes every parse refusal, so the caller can tell which verb refused.
    /// </summary>
    internal const string Verb = "preflight_update_targets";

    /// <summary>
    /// The most update entries one dry run classifies.
    /// </summary>
    internal const int Cap = 500;

    /// <summary>
    /// These strings are the values the caller sees in the rejected and decision keys.
    /// </summary>
    internal const string TooManyTargets = "too_many_targets";
    internal const string Resolves = "resolves";
    internal const string Rehomes = "rehomes";
    internal const string Stale = "stale";
    internal const string Unanchored = "unanchored";

    /// <summary>
    /// Parses an entry's <c>elements</c> array into indexed entries, refusing any entry whose fields have the wrong
    /// shape.
    /// </summary>
    internal static List<Item> Parse(JsonNode node)
    {
        // A missing key and a non-array value are refused alike.
        var elements = node["elements"] as JsonArray;
        if (elements is null)
        {
            throw new ArgumentException(
                "preflight_update_targets: 'elements' must be an array of {action, bimElementId?, revitElementId?}.");
        }

        // Index is the position in the draft's array, counting non-update entries. Rows therefore
        // point back to the draft's own positions.
        var items = new List<Item>(elements.Count);
        for (var index = 0; index < elements.Count; index++)
        {
            var entry = elements[index] as JsonObject;
            if (entry is null)
            {
                throw new ArgumentException($"{Verb}: elements[{index}] must be an object.");
            }

            // TryGetValue<string> fails on a number or a bool, so only a JSON string is accepted.
            var action = entry["action"] as JsonValue;
            if (action is null || !action.TryGetValue<string>(out var actionValue) || string.IsNullOrWhiteSpace(actionValue))
            {
                throw new ArgumentException($"{Verb}: elements[{index}].action must be a non-empty string.");
            }

            string? bimElementId = null;
            // The indexer returns null both for an absent key and for an explicit JSON null, so
            // both mean "no BIM id".
            var bimNode = entry["bimElementId"];
            if (bimNode is not null)
            {
                // A non-string, such as a number, is refused. An empty string is accepted as an
                // id.
                if (bimNode is not JsonValue bimValue || !bimValue.TryGetValue<string>(out bimElementId))
                {
                    throw new ArgumentException(
                        $"{Verb}: elements[{index}].bimElementId must be a string (got {bimNode.ToJsonString()}).");
                }
            }

            long? revitElementId = null;
            var revitNode = entry["revitElementId"];
            if (revitNode is not null)
            {
                // Only a JSON integer that fits a long passes. For example, 12.5 is refused.
                if (revitNode is not JsonValue numberValue ||
                    !numberValue.TryGetValue<long>(out var numberResult))
                {
                    throw new ArgumentException(
                        $"{Verb}: elements[{index}].revitElementId must be an integer (got {revitNode.ToJsonString()}).");
                }

                revitElementId = numberResult;
            }

            items.Add(new Item(index, actionValue, bimElementId, revitElementId));
        }

        return items;
    }

    /// <summary>
    /// How many entries update an element, as <c>BatchActionClassifier</c> counts them.
    /// </summary>
    internal static int UpdateCount(IReadOnlyList<Item> items)
        => items.Count(i => Revit.BatchActionClassifier.IsUpdateAction(i.Action));

    /// <summary>The cap refusal payload, or <c>null</c> when the update count is within it.</summary>
    internal static Dictionary<string, object>? TooMany(IReadOnlyList<Item> items)
    {
        // Only update entries count. A draft of 600 entries with 500 updates is within the cap.
        var count = UpdateCount(items);
        if (count <= Cap)
        {
            return null;
        }

        // The cap is returned as a result, not thrown. The caller sees rejected =
        // too_many_targets.
        return new Dictionary<string, object>
        {
            ["updateCount"] = count,
            ["cap"] = Cap,
            ["rejected"] = TooManyTargets,
        };
    }

    /// <summary>
    /// Whether <paramref name="orgId"/> passes the shared origin rule.
    /// </summary>
    internal static bool HasOrigin(string? orgId) => OriginRule.HasOrigin(orgId);

    /// <summary>
    /// Classifies every update entry against what is live and what the sync registry can resolve.
    /// <paramref name="isLive"/> answers "does this Revit element id resolve in THIS document now".
    /// </summary>
    internal static Dictionary<string, object> Classify(
        IReadOnlyList<Item> items,
        Func<long, bool> isLive,
        IReadOnlyDictionary<string, long> syncMap)
    {
        // The cap is checked here too, so Classify never builds rows past it, whoever calls it.
        var refusal = TooMany(items);
        if (refusal is not null)
        {
            return refusal;
        }

        var rows = new List<Dictionary<string, object>>();
        // This is a set with ordinal comparison. Two entries naming the same stale BIM id count
        // once in staleCount, but each still gets its own row.
        var staleIds = new HashSet<string>(StringComparer.Ordinal);
        var rehoming = 0;
        var unanchored = 0;

        foreach (var item in items)
        {
            if (!Revit.BatchActionClassifier.IsUpdateAction(item.Action))
            {
                continue;
            }

            var row = new Dictionary<string, object>
            {
                ["index"] = item.Index,
                ["action"] = item.Action,
            };
            if (item.BimElementId is not null)
            {
                row["bimElementId"] = item.BimElementId;
            }

            // isLive is asked only when a revit id is given. An entry without one can only rehome
            // or be stale.
            var live = item.RevitElementId is { } idValue && isLive(idValue);
            var syncKnown = item.BimElementId is not null && syncMap.ContainsKey(item.BimElementId);
            // The order decides. An entry with no BIM id is unanchored even when its revit id is
            // live, and a live id wins over the registry.
            if (item.BimElementId is null)
            {
                unanchored++;
                row["decision"] = Unanchored;
            }
            else if (live)
            {
                row["decision"] = Resolves;
                row["revitElementId"] = item.RevitElementId!;
            }
            else if (syncKnown)
            {
                rehoming++;
                row["decision"] = Rehomes;
                // A rehomed row reports the registry's element id, not the stale one from the
                // draft.
                row["revitElementId"] = syncMap[item.BimElementId];
            }
            else
            {
                staleIds.Add(item.BimElementId);
                row["decision"] = Stale;
            }

            rows.Add(row);
        }

        // Each update entry adds exactly one row, so this equals UpdateCount(items).
        var updateCount = rows.Count;

        // batchSize counts every entry, including those that were not classified.
        return new Dictionary<string, object>
        {
            ["batchSize"] = items.Count,
            ["updateCount"] = updateCount,
            ["staleCount"] = staleIds.Count,
            ["rehomingCount"] = rehoming,
            ["unanchoredCount"] = unanchored,
            ["verdict"] = Revit.PreflightVerdict.Decide(updateCount, staleIds.Count, rehoming, items.Count),
            ["rows"] = rows,
        };
    }

    /// <summary>One parsed entry of the draft's <c>elements</c> array, with its position in it.</summary>
    internal sealed record Item(int Index, string Action, string? BimElementId, long? RevitElementId);
}
