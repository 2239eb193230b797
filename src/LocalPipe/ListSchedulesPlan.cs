using System.Text.Json.Nodes;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// The `list_schedules` verb: the schedule read half
/// `build_schedule` needed. `build_schedule` accepts an existing schedule as a
/// `specs[]` entry's `name` but nothing could ENUMERATE which schedules a model already
/// has; with the enumeration, the agent picks real targets by listing instead of
/// guessing a name.
///
/// Enumerating needs none of the reasoning an execute needs, which is exactly why this
/// is a listing verb and not a plan: the whole request is two optional paging fields.
///
/// Paging is `offset`/`limit`: `limit` must lie in `[1, MaxLimit]` and `offset` must be
/// non-negative; either out of range is a shape defect. `total` is the model's full
/// schedule count, independent of the page shown—the agent's signal that another page
/// exists.
/// </summary>
internal static class ListSchedulesPlan
{
    internal const string Verb = "list_schedules";

    /// <summary>
    /// Paging example: with 250 schedules, offset 200 and limit 100 give count 50. Offset 300 gives
    /// count 0 and empty rows, while total stays 250.
    /// </summary>
    internal const int DefaultLimit = 100;
    internal const int MaxLimit = 500;

    /// <summary>Throws ArgumentException on a shape defect (wrong JSON-RPC error code):
    /// a negative `offset` or a `limit` outside `[1, MaxLimit]`.</summary>
    internal static Request Parse(JsonNode node)
    {
        // Both fields are already clamped to the int range when checked. An offset of 3000000000
        // becomes int.MaxValue, passes, and yields an empty page.
        var offset = ReadInt(node["offset"], "offset") ?? 0;
        var limit = ReadInt(node["limit"], "limit") ?? DefaultLimit;

        if (offset < 0)
        {
            throw new ArgumentException(
                $"{Verb}: offset must be 0 or more (got {offset}).");
        }

        // Limit 0 and limit 501 are both refused. A huge limit clamps to int.MaxValue and is
        // refused too, rather than wrapping.
        if (limit < 1 || limit > MaxLimit)
        {
            throw new ArgumentException(
                $"{Verb}: limit must be between 1 and {MaxLimit} (got {limit}).");
        }

        // These casts cannot overflow, because ReadInt has already clamped both values to the int
        // range.
        return new Request((int)offset, (int)limit);
    }

    /// <summary>An absent field reads as `null` (caller substitutes the default); any
    /// present-but-not-an-integer value is a shape defect, named for the field. Values
    /// beyond the `int` range are clamped to it.</summary>
    private static long? ReadInt(JsonNode? value, string name)
    {
        if (value is null)
        {
            return null;
        }

        // Quoted numbers such as "10" and fractions such as 1.5 fail TryGetValue<long> and are
        // refused.
        if (value is not JsonValue jv || !jv.TryGetValue<long>(out var raw))
        {
            throw new ArgumentException($"list_schedules: '{name}' must be an integer.");
        }

        // Example: 3000000000 becomes 2147483647 and -3000000000 becomes int.MinValue, so the
        // range checks in Parse still see the sign.
        return raw > int.MaxValue
            ? (int?)int.MaxValue
            : raw < int.MinValue
                ? int.MinValue
                : (int)raw;
    }

    /// <summary>The result value: `{ total, count, offset, rows }`. `total` is
    /// `all.Count` (the model's whole, possibly-templates-included list); `rows` is the
    /// page, ordered by rising `revitId` for a stable cross-call read—Revit
    /// returns schedules in an arbitrary collector order, and an unstable order would
    /// make page `offset+limit` overlap page `offset` between calls.</summary>
    internal static Dictionary<string, object?> Result(
        IReadOnlyCollection<Row> all,
        Request request) =>
        new()
        {
            ["total"] = all.Count,
            ["count"] = all
                .OrderBy(r => r.RevitId)
                .Skip(request.Offset)
                .Take(request.Limit)
                .Select(RowJson)
                .ToList()
                .Count,
            ["offset"] = request.Offset,
            ["rows"] = all
                .OrderBy(r => r.RevitId)
                .Skip(request.Offset)
                .Take(request.Limit)
                .Select(RowJson)
                .ToList(),
        };

    internal static Dictionary<string, object?> RowJson(Row row)
    {
        var d = new Dictionary<string, object?>
        {
            ["revitId"] = row.RevitId,
            ["uniqueId"] = row.UniqueId,
            ["name"] = row.Name,
        };
        // The key is omitted when the category is null or empty, never written as null.
        if (row.Category is { Length: > 0 } cat)
        {
            d["category"] = cat;
        }

        // Templates are included in the listing and in total, so this flag is how a caller tells
        // them apart.
        d["isTemplate"] = row.IsTemplate;
        d["itemized"] = row.Itemized;
        return d;
    }

    /// <summary>Parsed request fields.</summary>
    internal sealed record Request(int Offset, int Limit);

    /// <summary>One schedule's enumeration row. `Category` is null when the schedule's
    /// category cannot be resolved (`CategoryId` is an invalid id, or the id resolves
    /// to no category in this document).</summary>
    internal sealed record Row(
        long RevitId,
        string UniqueId,
        string Name,
        string? Category,
        bool IsTemplate,
        bool Itemized);
}
