using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dralelor.RevitPlugin.LocalPipe;

// Reads, for many categories in one request, whether each may carry a bound parameter.
// The Revit-independent half: argument parsing and the shape of the reply.
internal static class BindableCategoriesPlan
{
    internal const string VerbName = "read_bindable_categories";

    // Upper bound on names per call, checked once before any work.
    internal const int MaxCategories = 200;

    // Structural pre-filter: a category name must carry the OST_ prefix.
    private static readonly Regex NameShape = new(@"^OST_[A-Za-z0-9_]+\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// The \z anchor matches only at the very end, so a name with a trailing newline fails the
    /// shape check.
    /// </summary>
    internal static bool IsNameShape(string name) => NameShape.IsMatch(name);

    // A missing or non-array 'categories' argument is refused before the array checks run.
    internal static Parsed Parse(JsonNode node)
    {
        if (node["categories"] is not JsonArray arg)
        {
            return Fail(new FamilyEditPlan.FlexArgFailure("categories", "missing",
                $"{VerbName} requires 'categories': an array of BuiltInCategory names (OST_...).",
                null, null, null, null));
        }

        if (arg.Count == 0)
        {
            return Fail(new FamilyEditPlan.FlexArgFailure("categories", "empty",
                $"{VerbName}: 'categories' is empty.",
                null, null, null, null));
        }

        // The limit counts raw entries before duplicates are removed, so 201 copies of one name
        // are still refused.
        if (arg.Count > MaxCategories)
        {
            return Fail(new FamilyEditPlan.FlexArgFailure("categories", "too_many",
                $"{VerbName} accepts at most {MaxCategories} categories per call.",
                MaxCategories,
                arg.Count,
                null, null));
        }

        // Duplicates are dropped by ordinal comparison, keeping first-seen order:
        // ["OST_Walls","OST_Doors","OST_Walls"] yields two names. Names that differ only in case
        // both stay.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var names = new List<string>(arg.Count);
        for (var ii = 0; ii < arg.Count; ii++)
        {
            // `arg[ii] as JsonValue`, never `.GetValue<string>()` — a JSON null or number there is a
            // caller failure (not_a_string), not a crash deep in the JSON library.
            if (arg[ii] is not JsonValue value
                || !value.TryGetValue(out string? raw)
                || string.IsNullOrWhiteSpace(raw))
            {
                return Fail(new FamilyEditPlan.FlexArgFailure($"categories[{ii}]", "not_a_string",
                    $"categories[{ii}] must be a BuiltInCategory name, such as \"OST_PipeCurves\".",
                    null, null, null, null));
            }

            if (seen.Add(raw))
            {
                names.Add(raw);
            }
        }

        // Parse sets exactly one of Names and Failure. Any bad element refuses the whole call,
        // even when earlier elements were valid.
        return new Parsed(names, Failure: null);
    }

    // Names that fail the shape check or are not a BuiltInCategory go to "unknown"; every other name
    // reports whether the document has the category ("present") and, if so, its answer.
    internal static Dictionary<string, object?> Read(
        IReadOnlyList<string> names,
        Func<string, bool> isCategoryName,
        Func<string, bool?> allowsBoundParameters)
    {
        var categories = new List<Dictionary<string, object?>>(names.Count);
        var unknown = new List<string>();
        foreach (var name in names)
        {
            // The shape check runs first, so the category lookup only ever sees OST_-prefixed
            // names. Both kinds of failure land in the same "unknown" list.
            if (!IsNameShape(name) || !isCategoryName(name))
            {
                unknown.Add(name);
                continue;
            }

            // Null when the document has no category for a known BuiltInCategory.
            var boundable = allowsBoundParameters(name);
            // An unknown category goes to "unknown" and is never listed here. A known one the
            // document lacks is listed with "present" false and "allowsBoundParameters" null.
            categories.Add(new Dictionary<string, object?>
            {
                ["category"] = name,
                ["present"] = boundable.HasValue,
                ["allowsBoundParameters"] = boundable,
            });
        }

        return new Dictionary<string, object?>
        {
            ["categories"] = categories,
            ["unknown"] = unknown,
        };
    }

    private static Parsed Fail(FamilyEditPlan.FlexArgFailure failure) => new(Names: null, Failure: failure);

    internal sealed record Parsed(List<string>? Names, FamilyEditPlan.FlexArgFailure? Failure);
}
