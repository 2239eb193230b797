using System.Text.Json.Nodes;
using Dralelor.RevitPlugin.Revit;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// The `list_by_stamp` verb—the PLAN-ID RECOVERY half the "no ids to recover" gap
/// needed. A deferred batch that lost its `elementIds`—a signed-out gap, a tool restart,
/// a session swap mid-batch—has nothing but the `ownerRef` **stamp** it placed on every
/// target (`dralelor_owner_ref`) and the plan fingerprint it ran under (`dralelor.planFingerprint`).
/// The resume contract's own answer was "list the project by filter to recover the ids"
/// (`dralelor.*.begin`'s doc, `tools/dralelor-preflight.mjs`), and no tool could. This IS that
/// filter: every element carrying a named plan's fingerprint, `Cap`-capped,
/// pagination-ready.
///
/// The mirror image of `GetAdoptablePlan`: that one tells a NEW plan what belongs to no
/// plan; this one tells an INTERRUPTED plan what it owns—the ids to resume from. Together
/// they cover a plan's whole life—adopt, interrupt, list, resume.
///
/// The id list is the whole point: `dralelor.*.begin` accepts a `preflightId` **OR an explicit
/// `targetElementIds` list** (`tools/dralelor-preflight.mjs`) to resume from, so this verb's
/// `rows[].elementId` feeds straight into that resume call.
/// </summary>
internal static class ListByStampPlan
{
    internal const string Verb = "list_by_stamp";

    /// <summary>
    /// A recovery result carries every owned id up to this many, else a structured
    /// refusal—never a silently truncated id list, which anything resuming from it would
    /// act on as if it were the whole plan.
    /// </summary>
    internal const int Cap = 500;

    internal const string TooManyTargets = "too_many_targets";

    /// <summary>Throws ArgumentException on a shape defect—`plan` is required here:
    /// unlike `list_by_owner` there is no useful "whatever the session stamps" default
    /// for RECOVERY, which only ever means a specific named plan's work.</summary>
    internal static Request Parse(JsonNode node)
    {
        // A non-string value (number, object, array) is read as null, so it gets the same
        // "requires 'plan'" refusal as a missing field.
        var plan = node["plan"] is JsonValue p && p.TryGetValue<string>(out var s)
            ? s
            : null;
        // Whitespace-only counts as missing, so a blank plan is never passed on as a fingerprint
        // to match.
        if (string.IsNullOrWhiteSpace(plan))
        {
            throw new ArgumentException(
                "list_by_stamp requires 'plan', the plan fingerprint to list (a non-empty string).");
        }

        long? levelId = null;
        // An explicit JSON null parses to no node and reads as absent. A present value must be an
        // integer: "123" or 12.5 is refused, not coerced.
        if (node["levelId"] is { } lvl)
        {
            if (lvl is not JsonValue jv || !jv.TryGetValue<long>(out var raw))
            {
                throw new ArgumentException(
                    "list_by_stamp: 'levelId' must be an integer element id.");
            }

            levelId = raw;
        }

        string? category = null;
        if (node["category"] is { } cat)
        {
            // Only the shape is checked here. Whether the token names a known category is decided
            // by the reader, which throws on an unknown one.
            if (cat is not JsonValue jv ||
                !jv.TryGetValue<string>(out var raw) ||
                string.IsNullOrWhiteSpace(raw))
            {
                throw new ArgumentException(
                    "list_by_stamp: 'category' must be a non-empty category token.");
            }

            category = raw;
        }

        return new Request(plan, levelId, category);
    }

    /// <summary>The result value: `{ count, rows }` capped, else `{ count, cap,
    /// rejected }`. Ordered by rising element id for a stable read; `planFingerprint` is
    /// always present per row (it is the query's own echo-back, in the same shape
    /// `scan-*` rows carry it), `ownerRef` only when the element actually carries one.</summary>
    internal static Dictionary<string, object?> Result(IReadOnlyCollection<Row> rows)
    {
        // The refusal happens only above Cap. Exactly 500 rows still return in full, and 501 gives
        // { count: 501, cap: 500, rejected }, so the caller learns the true size.
        if (rows.Count > Cap)
        {
            return new Dictionary<string, object?>
            {
                ["count"] = rows.Count,
                ["cap"] = Cap,
                ["rejected"] = TooManyTargets,
            };
        }

        return new Dictionary<string, object?>
        {
            ["count"] = rows.Count,
            ["rows"] = rows
                .OrderBy(r => r.ElementId)
                .Select(RowJson)
                .ToList(),
        };
    }

    internal static Dictionary<string, object?> RowJson(Row row)
    {
        var d = new Dictionary<string, object?>
        {
            ["elementId"] = row.ElementId,
            ["category"] = row.Category,
            ["name"] = row.Name,
            ["uniqueId"] = row.UniqueId,
        };
        // The key is omitted rather than written as null, so a consumer tests for presence, not
        // for null.
        if (row.LevelId is { } lvl)
        {
            d["levelId"] = lvl;
        }

        d["planFingerprint"] = row.PlanFingerprint;
        var owner = row.OwnerRef;
        // An empty stamp string is treated the same as no stamp, and the key is left out.
        if (owner is not null && owner.Length > 0)
        {
            d["ownerRef"] = owner;
        }

        return d;
    }

    /// <summary>One matching element. `LevelId` is its OWN placement level (absent when
    /// it is not level-hosted); `PlanFingerprint` is the query's own echo-back (always
    /// present—it IS the match criterion); `OwnerRef` is absent when the element carries
    /// no `ownerRef` stamp.</summary>
    internal sealed record Row(
        long ElementId,
        string Category,
        string Name,
        string UniqueId,
        long? LevelId,
        string PlanFingerprint,
        string? OwnerRef);

    /// <summary>Parsed request fields.</summary>
    internal sealed record Request(string Plan, long? LevelId, string? Category);
}
