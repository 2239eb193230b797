using System.Text.Json.Nodes;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// The wire-free part of <c>type.param.*</c> parameter writes: scope validation, target
/// segregation, and the result rows.
/// </summary>
internal static class TypeScopePlan
{
    internal const string Instance = "instance";
    internal const string Type = "type";

    /// <summary>Mismatched targets report at most this many ids.</summary>
    internal const int MismatchedIdCap = 50;

    /// <summary>
    /// The scope of a parameter write: "instance" (default when absent) or "type".
    /// Anything else is refused — never a silent ignore.
    /// </summary>
    internal static string Parse(JsonNode node)
    {
        JsonNode? scope = node["scope"];
        // An explicit JSON null reads as absent here and defaults to instance.
        if (scope == null) return Instance;
        // A non-string value becomes null and falls through to the refusal; matching is
        // case-sensitive, so "Type" is refused.
        string? received = scope is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
        return received switch
        {
            Instance => Instance,
            Type => Type,
            _ => throw new ArgumentException(
                $"scope must be '{Instance}' or '{Type}'."),
        };
    }

    /// <summary>
    /// The instance-matching fields of the pipe: category, setHandle/useCurrentSelection,
    /// and filterParam/filterEquals/filterEmpty. A type-scoped parameter write must carry
    /// none of them; the first offending field is returned, or null.
    /// </summary>
    internal static string? FirstForbiddenArg(JsonNode node)
    {
        foreach (string key in new[] { "category", "setHandle", "useCurrentSelection", "filterParam", "filterEquals", "filterEmpty" })
        {
            // A JSON null counts as absent and passes.
            JsonNode? v = node[key];
            if (v == null) continue;
            // Only a literal false passes; any other present value — true, a number, a string —
            // is refused, naming the field.
            if (v is not JsonValue jv || !jv.TryGetValue<bool>(out bool b)) return key;
            if (b) return key;
        }
        return null;
    }

    /// <summary>
    /// The targets of the OTHER scope, distinct and ordered, capped at
    /// <see cref="MismatchedIdCap"/> in the reported list, with a flag when more exist.
    /// </summary>
    internal static (List<long> ShownIds, bool More) Mismatched(string scope, IEnumerable<(long Id, bool IsType)> targets)
    {
        // Any scope other than "type" is treated as instance, since Parse allows only these two
        // values.
        bool wantType = scope == Type;
        // Ids are de-duplicated and sorted ascending before capping. With 60 mismatched ids, 50
        // are shown and More is true; with exactly 50, More is false.
        var all = targets.Where(t => t.IsType != wantType).Select(t => t.Id).Distinct().Order().ToList();
        return (all.Take(MismatchedIdCap).ToList(), all.Count > MismatchedIdCap);
    }

    /// <summary>
    /// The per-type result row of a type-scoped write.
    /// </summary>
    internal static Dictionary<string, object?> TypeWriteRow(long typeId, string typeName, string familyName, int instanceCount) =>
        new()
        {
            ["typeId"] = typeId, ["typeName"] = typeName, ["familyName"] = familyName,
            ["instanceCount"] = instanceCount,
        };
}
