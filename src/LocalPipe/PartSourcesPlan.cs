using System.Text.Json.Nodes;

namespace Dralelor.RevitPlugin.LocalPipe;

// Reads, for many parts in one request, the elements each was made from.
// The Revit-independent half: argument parsing.
internal static class PartSourcesPlan
{
    internal const string VerbName = "read_part_sources";

    // Upper bound on part ids per call, checked once before any work.
    internal const int MaxParts = 500;

    /// <summary>
    /// Reads <c>partIds</c>: a non-empty array of integer element ids, duplicates dropped in first-seen
    /// order. Any bad entry refuses the whole call.
    /// </summary>
    internal static Parsed Parse(JsonNode node)
    {
        if (node["partIds"] is not JsonArray arg)
            return Fail(new FamilyEditPlan.FlexArgFailure("partIds", "missing",
                $"{VerbName} requires 'partIds': an array of part element ids."));
        if (arg.Count == 0)
            return Fail(new FamilyEditPlan.FlexArgFailure("partIds", "empty", $"{VerbName}: 'partIds' is empty."));
        // The limit counts raw entries before duplicates are removed.
        if (arg.Count > MaxParts)
            return Fail(new FamilyEditPlan.FlexArgFailure("partIds", "too_many",
                $"{VerbName} accepts at most {MaxParts} part ids per call.", MaxParts, arg.Count));

        var seen = new HashSet<long>();
        var ids = new List<long>(arg.Count);
        for (var ii = 0; ii < arg.Count; ii++)
        {
            if (arg[ii] is not JsonValue value || !value.TryGetValue(out long id))
                return Fail(new FamilyEditPlan.FlexArgFailure($"partIds[{ii}]", "not_an_id",
                    $"partIds[{ii}] must be an integer element id."));
            if (seen.Add(id)) ids.Add(id);
        }
        return new Parsed(ids, Failure: null);
    }

    private static Parsed Fail(FamilyEditPlan.FlexArgFailure failure) => new(Array.Empty<long>(), failure);

    /// <summary>Exactly one of a non-empty <c>Ids</c> and <c>Failure</c> carries the answer.</summary>
    internal sealed record Parsed(IReadOnlyList<long> Ids, FamilyEditPlan.FlexArgFailure? Failure);
}
