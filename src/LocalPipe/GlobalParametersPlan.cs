using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// Pure logic for <c>list_global_parameters</c>: the verb's stored-value kinds and
/// the request/response shapes.
///
/// <para>A Global Parameter's value is stored directly as
/// <c>double</c>/<c>integer</c>/<c>string</c>/<c>ElementId</c>. A double is kept in
/// internal units, so where the parameter's spec is measurable the row also carries a
/// project-unit <c>display</c> (plus the unit for it) next to the unambiguous
/// <c>stored</c> value; otherwise only <c>stored</c> answers. Revit types stay out of
/// this file.</para>
/// </summary>
internal static class GlobalParametersPlan
{
    internal const string Verb = "list_global_parameters";
    internal const string KindDouble = "double";
    internal const string KindInteger = "integer";
    internal const string KindText = "text";
    internal const string KindElementId = "elementId";

    /// <summary>
    /// Parse the request's optional <c>names</c> filter.
    /// Absent or null means "every Global Parameter";
    /// present must be an array of non-empty strings.
    /// </summary>
    internal static Request Parse(JsonNode node)
    {
        // The indexer yields null both for a missing key and for an explicit JSON null, so either
        // one means every Global Parameter.
        if (node["names"] == null)
        {
            return new Request(Names: null);
        }

        // A lone string, a number or an object is rejected rather than read as a single name.
        if (node["names"] is not JsonArray array)
        {
            throw new System.ArgumentException(
                $"{Verb}: 'names' must be an array of parameter names.");
        }

        var names = new System.Collections.Generic.List<string>(array.Count);
        foreach (JsonNode item in array)
        {
            // TryGetValue fails for numbers and booleans. Whitespace-only names are rejected too,
            // so a lookup never gets a blank name. Duplicates are kept as given.
            if (item is not JsonValue v || !v.TryGetValue<string>(out string? name)
                || string.IsNullOrWhiteSpace(name))
            {
                throw new System.ArgumentException(
                    $"{Verb}: every 'names' entry must be a non-empty string.");
            }

            names.Add(name);
        }

        return new Request(names);
    }

    /// <summary>
    /// One parameter's row. <c>value</c> is absent for a stored value the
    /// vocabulary has no kind for.
    /// </summary>
    internal static Dictionary<string, object?> RowJson(Row row)
    {
        var r = new Dictionary<string, object?>
        {
            ["id"] = row.Id,
            ["name"] = row.Name,
            ["dataType"] = row.DataType,
        };
        // A blank formula is left out rather than sent as an empty string.
        if (!string.IsNullOrWhiteSpace(row.Formula))
        {
            r["formula"] = row.Formula!;
        }

        if (row.Value is { } value)
        {
            var v = new Dictionary<string, object?>
            {
                ["kind"] = value.Kind,
                ["stored"] = value.Stored,
            };
            if (value.Display is { } display)
            {
                v["display"] = display;
            }

            // A null or empty unit leaves the key out, so callers never see an empty unit.
            if (value.Unit is { Length: > 0 } u)
            {
                v["unit"] = u;
            }

            r["value"] = v;
        }

        return r;
    }

    /// <summary>
    /// The whole response. <c>notFound</c> is present only on a request naming
    /// parameters, so a name that does not resolve is never silently absent
    /// from the answer.
    /// </summary>
    internal static Dictionary<string, object?> Result(
        bool allowed, System.Collections.Generic.IEnumerable<Row> rows, System.Collections.Generic.IReadOnlyList<string>? notFound)
    {
        // The ordinal, case-insensitive sort makes the row order independent of how rows were
        // enumerated. When not allowed, rows is never enumerated.
        var list = allowed
            ? rows.OrderBy(r => r.Name, System.StringComparer.OrdinalIgnoreCase)
                .Select(RowJson).ToList()
            : new System.Collections.Generic.List<Dictionary<string, object?>>();
        var result = new Dictionary<string, object?>
        {
            ["allowed"] = allowed,
            ["count"] = list.Count,
            ["rows"] = list,
        };
        // An empty list is still emitted for a names request where every name resolved. Absent
        // means no filter was given; empty means all names were found.
        if (notFound != null)
        {
            result["notFound"] = notFound;
        }

        return result;
    }

    internal sealed record Request(System.Collections.Generic.IReadOnlyList<string>? Names);

    /// <summary>
    /// Stored is a double, long, string or long element id, matching Kind.
    /// </summary>
    internal sealed record Value(string Kind, object? Stored, double? Display, string? Unit);

    internal sealed record Row(long Id, string Name, string DataType, string? Formula, Value? Value);
}
