using System;
using System.Collections.Generic;
using System.Linq;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// The pure contract of <c>ListTypes</c>, the element-type (family-type) side of the family
/// registry. It fixes the argument clamps, the paging meta, the row shape and the reply
/// shape.
///
/// Pure static: no Revit types and no Revit API reference of any kind. The Revit-typed half
/// (FilteredElementCollector over ElementType, the used-type scan, the width and parameter
/// reads) lives in ListTypesService. That half calls back in here for the numbers that must
/// not drift: the limit policy, the clamped paging meta, the wall width, and the words
/// Revit's WallKind enum names.
/// </summary>
internal static class ListTypesPlan {

    /// <summary>Default page size — max(params.int('limit', 200), 1).</summary>
    internal const int DefaultLimit = 200;

    /// <summary>The ceiling: a larger ask clamps here and says so.</summary>
    internal const int MaxLimit = 500;

    /// <summary>widthDecimals — Round(value, 9).</summary>
    internal const int WidthDecimals = 9;

    // ─── clamps ──────────────────────────────────────────────────

    /// <summary>
    /// limitClamped carries exactly one meaning: the caller asked for more than Dralelor allows.
    /// An in-range value, or no value at all, passes through (Max of 1 with the default).
    /// </summary>
    internal static (int Limit, bool Clamped) Limit(int? requested) {
        // A missing limit means 200. Anything above 500 clamps to (500, true). Zero or a negative
        // value becomes 1 without the clamp flag, so limitClamped only ever signals an ask that
        // was too large.
        var asked = requested ?? DefaultLimit;
        return asked > MaxLimit
            ? (MaxLimit, true)
            : (Math.Max(asked, 1), false);
    }

    /// <summary>offset — Max of params.int('offset', 0) and 0 (a null offset counts as 0).</summary>
    internal static int Offset(int? requested) {
        // A negative offset such as -5 becomes 0. An offset past the end is kept, and Page then
        // returns an empty page.
        return Math.Max(requested ?? 0, 0);
    }

    // ─── the page window ─────────────────────────────────────────

    /// <summary>
    /// Order by id ascending, then take [offset, offset + limit). <c>truncated</c> means
    /// “more matched than this page shows”, so it counts the complete matched set.
    /// </summary>
    internal static (List<T> Rows, int Total, bool Truncated) Page<T>(
        IEnumerable<T> items, Func<T, long> id, int offset, int limit) {
        // The whole matched set is ordered and counted before the slice, so total and truncated
        // describe every match and not just this page.
        var ordered = items.OrderBy(id).ToList();
        var rows = ordered.Skip(offset).Take(limit).ToList();
        // Example with 12 matches: offset 0 and limit 5 give 5 rows, and 5 < 12 makes truncated
        // true. Offset 10 gives 2 rows, and 12 < 12 is false. Offset 20 gives 0 rows, and
        // truncated is false.
        return (rows, ordered.Count, offset + rows.Count < ordered.Count);
    }

    // ─── the wall parts ──────────────────────────────────────────

    /// <summary>
    /// The <c>kind</c> word Revit names its own WallKind members with ("Basic", "Curtain",
    /// "Stacked"). Null for a kind this plan has no word for.
    /// </summary>
    internal static string? KindWord(string? revitKind) {
        return revitKind switch {
            "Basic" => "Basic",
            "Curtain" => "Curtain",
            "Stacked" => "Stacked",
            _ => null,
        };
    }

    /// <summary>
    /// The width record, or null where there is none: null on a Curtain, and null where no
    /// finite width was read.
    /// </summary>
    internal static Dictionary<string, object?>? Width(string? kind, double? widthFeet) {
        // Curtain is tested first, so a curtain type with a readable width still gets no width
        // record. A null, NaN or infinite read also gives null.
        if (kind == "Curtain" || widthFeet is not { } width || double.IsNaN(width)
            || double.IsInfinity(width)) {
            return null;
        }
        return new Dictionary<string, object?> {
            ["value"] = Math.Round(width, WidthDecimals),
            ["unit"] = "ft",
        };
    }

    // ─── the rows ────────────────────────────────────────────────

    /// <summary>
    /// One element-type row. A wall type adds its kind word (where one is known) and its
    /// width record; the parameter list is added only when it was asked for.
    /// </summary>
    internal static Dictionary<string, object?> Row(long typeId, string name, string familyName,
        string category, bool isActive, bool inUse, bool isWall, string? kind, double? widthFeet,
        List<Dictionary<string, object?>>? parameters) {
        var row = new Dictionary<string, object?> {
            ["typeId"] = typeId,
            ["name"] = name,
            ["familyName"] = familyName,
            ["category"] = category,
            ["isActive"] = isActive,
            ["inUse"] = inUse,
        };
        if (isWall) {
            // An unknown kind leaves the "kind" key out, while "width" below is always present on
            // a wall row, even as null.
            var word = KindWord(kind);
            if (word is not null) {
                row["kind"] = word;
            }
            // Non-wall rows carry no "width" key at all, which is how a reader tells "not a wall"
            // from "wall without width".
            row["width"] = Width(kind, widthFeet);
        }
        if (parameters is not null) {
            row["parameters"] = parameters;
        }
        return row;
    }

    /// <summary>
    /// One parameter of a type when the caller asked for values (include_parameter_values):
    /// its definition name, its storage class as Revit names it, a raw JSON-typed value,
    /// and the display string next to it.
    /// </summary>
    internal static Dictionary<string, object?> ParameterRow(string name, string storageType,
        object? value, string? valueString) {
        return new Dictionary<string, object?> {
            ["name"] = name,
            ["storageType"] = storageType,
            ["value"] = value,              // "no value" is null — it rides the wire as null
            ["valueString"] = valueString ?? "",   // null → ''
        };
    }

    /// <summary>
    /// The ListTypes payload: element-type rows plus the paging meta. limitClamped appears
    /// only when the limit was clamped.
    /// </summary>
    internal static Dictionary<string, object?> Reply(string? category, int total, int offset,
        int limit, int count, bool truncated, int uncategorized, bool limitClamped,
        List<Dictionary<string, object?>>? rows) {
        var reply = new Dictionary<string, object?> {
            ["category"] = category,
            ["total"] = total,
            ["offset"] = offset,
            ["limit"] = limit,
            ["count"] = count,
            ["truncated"] = truncated,
            ["uncategorized"] = uncategorized,
        };
        if (limitClamped) {
            reply["limitClamped"] = true;
        }
        // The "rows" key is always present, even when the list passed in is null.
        reply["rows"] = rows;
        return reply;
    }
}
