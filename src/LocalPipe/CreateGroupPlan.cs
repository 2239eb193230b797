using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// The create_group wire shape's value rules, kept off Revit: the optional
/// group type name, the summary, the refusal texts and the result shape.
/// </summary>
internal static class CreateGroupPlan
{
    /// <summary>Per-call ceiling on element ids.</summary>
    internal const int MaxElements = 500;

    /// <summary>The optional new group type name; absent (or explicit null)
    /// means Revit names it. A non-string or a blank string is a wire
    /// error.</summary>
    internal static string? OptionalName(JsonNode? node)
    {
        var value = node?["name"];
        // A missing key and an explicit JSON null both read as null here, so either leaves the
        // naming to Revit.
        if (value == null) return null;
        // TryGetValue<string> fails for numbers and booleans, and arrays and objects fail the
        // JsonValue test, so none is converted to a name.
        if (value is not JsonValue scalar ||
            !scalar.TryGetValue<string>(out var name) || name is null)
            throw new ArgumentException("create_group's 'name', when given, must be a non-empty string.");
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("create_group's 'name', when given, must be a non-empty string.");
        // Surrounding whitespace is dropped, so "  Lobby " becomes "Lobby" in the summary and the
        // result.
        return name.Trim();
    }

    /// <summary>The frame's summary.</summary>
    internal static string Summary(int elementCount, string? name) =>
        (elementCount == 1 ? "Group 1 element" : $"Group {elementCount} elements")
        + (name == null ? " into a new group." : $" into a new group named “{name}”.");

    /// <summary>The whole-call refusal text, naming each id that cannot be
    /// grouped and why: missing, a type, or already in a group.</summary>
    internal static string NotGroupable(IReadOnlyList<long> missing,
        IReadOnlyList<(long Id, string Category)> types,
        IReadOnlyList<(long Id, long GroupId)> grouped)
    {
        var problems = new List<string>();
        // Each list adds a clause only when non-empty; missing [5, 6] with grouped [(7, 40)] gives
        // "no element with id 5, 6; already in a group: 7 (group 40)".
        if (missing.Count > 0)
            problems.Add("no element with id " + string.Join(", ", missing));
        if (types.Count > 0)
            problems.Add("a type, not a placed element: " + string.Join(", ", types.Select(t => $"{t.Id} ({t.Category})")));
        if (grouped.Count > 0)
            problems.Add("already in a group: " + string.Join(", ", grouped.Select(g => $"{g.Id} (group {g.GroupId})")));
        return "create_group groups placed elements only; nothing was grouped. "
            + string.Join("; ", problems) + ".";
    }

    /// <summary>The refusal text for a requested group type name that is
    /// already taken; it states the requested name.</summary>
    internal static string NameTaken(string name) =>
        $"A group type named '{name}' already exists. Pick another name, or omit 'name' for Revit's default.";

    /// <summary>The frame's result. extraMemberIds names members Revit
    /// included beyond the requested ids.</summary>
    internal static Dictionary<string, object?> Result(long groupId, long groupTypeId,
        string? groupTypeName, IReadOnlyList<long> requestedIds, IReadOnlyList<long> memberIds)
    {
        // A set, so repeated requested ids are harmless; requested [1, 2] with members [1, 2, 3]
        // gives extraMemberIds [3].
        var requested = new HashSet<long>(requestedIds);
        // The change is reported as the one new group; member ids are not listed in changedIds.
        return new Dictionary<string, object?>
        {
            ["changed"] = 1,
            ["groupId"] = groupId,
            ["groupTypeId"] = groupTypeId,
            ["groupTypeName"] = groupTypeName,
            ["memberIds"] = memberIds.ToList(),
            ["extraMemberIds"] = memberIds.Where(id => !requested.Contains(id)).ToList(),
            ["changedIds"] = new List<long> { groupId },
        };
    }
}
