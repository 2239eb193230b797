/*
 * Holds the per-verb effect signature table and two rule checkers. FootprintSignatures builds its
 * rows once during static initialisation and indexes them by verb with ordinal comparison; For
 * looks a verb up in that index, and its Violations checks one row against the legal value lists.
 * PlanFootprintRules.Violations checks a PlanFootprint's fields, target links and reads, then uses
 * For to judge each creates and createsBound entry by its verb's creates kind. Both checkers
 * collect every broken rule as a message rather than stopping at the first, so an empty list means
 * the input passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models;

/// <summary>The declared effect of one edit verb.</summary>
public sealed class FootprintEffectSignature
{
    /// <summary>The edit verb this signature covers.</summary>
    [JsonPropertyName("verb")]
    public string Verb { get; set; } = "";

    /// <summary>Identity of this signature, written as verb@n.</summary>
    [JsonPropertyName("signatureId")]
    public string SignatureId { get; set; } = "";

    /// <summary>How many elements the verb may create.</summary>
    [JsonPropertyName("creates")]
    public string Creates { get; set; } = "";

    /// <summary>What the verb does to the element it names.</summary>
    [JsonPropertyName("named")]
    public string Named { get; set; } = "";

    /// <summary>Whether the verb removes more than it is asked to remove.</summary>
    [JsonPropertyName("deletes")]
    public string Deletes { get; set; } = "";

    /// <summary>Whether the verb, on a type, expands to its instances.</summary>
    [JsonPropertyName("typeScopeExpands")]
    public bool TypeScopeExpands { get; set; }
}

/// <summary>The signature table: one named effect per edit verb.</summary>
public static class FootprintSignatures
{
    /// <summary>The legal value lists.</summary>
    public static readonly string[] CreatesValues =
        { "none", "one", "one_per_layer", "bounded", "type" };
    /// <summary>
    /// Three entries equal the FootprintRole constants, and Violations tests Named against the
    /// literals DELETE and MODIFY, so these spellings must stay in step.
    /// </summary>
    public static readonly string[] NamedValues =
        { "none", "read", "CONVERT", "MODIFY", "MODIFY_IF_USER", "DELETE" };
    public static readonly string[] DeletesValues =
        { "none", "previous_division", "named_and_cascade" };

    /// <summary>The table, one row per verb. Separate fields, never fused strings.</summary>
    public static readonly IReadOnlyList<FootprintEffectSignature> All = Build();

    /// <summary>
    /// Must stay below All: static initialisers run in textual order, so above it All would still
    /// be null. ToDictionary throws on a repeated verb, so a duplicate row in Build fails type
    /// initialisation.
    /// </summary>
    private static readonly Dictionary<string, FootprintEffectSignature> ByVerb =
        All.ToDictionary(r => r.Verb, StringComparer.Ordinal);

    /// <summary>
    /// Every row gets revision 1, so its signatureId prefix equals its verb and passes Violations
    /// when the verb uses only ASCII letters and underscores.
    /// </summary>
    private static FootprintEffectSignature Row(string verb, string creates, string named,
        string deletes = "none", bool typeScope = false) => new()
        {
            Verb = verb,
            SignatureId = verb + "@1",
            Creates = creates,
            Named = named,
            Deletes = deletes,
            TypeScopeExpands = typeScope,
        };

    /// <summary>Every edit verb, in table order.</summary>
    private static List<FootprintEffectSignature> Build()
    {
        var rows = new List<FootprintEffectSignature>();
        foreach (var verb in new[]
        {
            "create_wall", "place_column", "create_floor", "create_ceiling",
            "create_room", "create_footing", "create_pile", "create_framing",
            "place_air_terminal", "place_lighting_fixture", "place_sprinkler",
        }) rows.Add(Row(verb, "one", "none"));

        foreach (var verb in new[]
        {
            "place_framing_in_host", "place_framing", "place_insulation_batt",
            "place_wall_layer", "place_wall_layer_outline",
        }) rows.Add(Row(verb, "one", "read"));

        foreach (var verb in new[] { "place_door", "place_window", "place_in_host" })
            rows.Add(Row(verb, "one", "MODIFY"));

        rows.Add(Row("create_wall_parts", "one_per_layer", "CONVERT"));
        // Its count is only a bound, so a footprint must give it 0 in creates and the bound itself
        // in createsBound.
        rows.Add(Row("divide_wall_layer", "bounded", "MODIFY_IF_USER", "previous_division"));
        rows.Add(Row("offset_part_face", "none", "MODIFY_IF_USER"));

        foreach (var verb in new[] { "update_wall", "update_door", "update_window", "update_column" })
            rows.Add(Row(verb, "none", "MODIFY"));

        // Kind type is not none, so duplicate_type may appear in a footprint's creates.
        rows.Add(Row("duplicate_type", "type", "read"));
        // The only rows with TypeScopeExpands set, which Violations permits because their Named is
        // MODIFY.
        foreach (var verb in new[] { "set_param", "set_params" })
            rows.Add(Row(verb, "none", "MODIFY", typeScope: true));
        foreach (var verb in new[] { "delete_element", "replaceIds" })
            rows.Add(Row(verb, "none", "DELETE", "named_and_cascade"));
        // Returns 31 rows in the order they were added, and All keeps that order.
        return rows;
    }

    /// <summary>The signature for a verb name, or null.</summary>
    public static FootprintEffectSignature? For(string? verb) =>
        verb != null && ByVerb.TryGetValue(verb, out var sig) ? sig : null;

    /// <summary>Self-consistency violations of a signature row; empty when the row is sound.</summary>
    public static IReadOnlyList<string> Violations(FootprintEffectSignature row)
    {
        var v = new List<string>();
        if (string.IsNullOrEmpty(row.Verb)) v.Add("verb is empty");

        // Splits at the first '@': create_wall@1 gives prefix create_wall and affix 1 and passes,
        // while create_wall@01, create_wall@ and a@2@3 all fail the shape test.
        var at = row.SignatureId.IndexOf('@');
        var affix = at < 0 ? "" : row.SignatureId[(at + 1)..];
        var prefix = at < 0 ? row.SignatureId : row.SignatureId[..at];
        // The verb mismatch is tested only when the shape is valid, so a row yields at most one
        // signatureId message.
        if (at < 0 || prefix.Length == 0
            || !prefix.All(c => c == '_' || char.IsAsciiLetter(c))
            || affix.Length == 0 || affix[0] == '0' || !affix.All(char.IsAsciiDigit))
            v.Add($"signatureId '{row.SignatureId}' is not <verb>@<n> with n >= 1");
        else if (prefix != row.Verb)
            v.Add($"signatureId '{row.SignatureId}' names another verb than '{row.Verb}'");

        // LINQ Contains uses default string equality, so matching is exact and case-sensitive:
        // Modify does not match MODIFY.
        if (!CreatesValues.Contains(row.Creates)) v.Add($"creates '{row.Creates}' is not a known value");
        if (!NamedValues.Contains(row.Named)) v.Add($"named '{row.Named}' is not a known value");
        if (!DeletesValues.Contains(row.Deletes)) v.Add($"deletes '{row.Deletes}' is not a known value");
        if (row.Named == "DELETE" && row.Deletes != "named_and_cascade")
            v.Add("a row that deletes the element it names deletes what Revit takes with it");
        if (row.TypeScopeExpands && row.Named != "MODIFY")
            v.Add("only a MODIFY edit expands from a type to its instances");
        return v;
    }
}

/// <summary>
/// The declared footprint rules — structural and context-free.
/// </summary>
public static class PlanFootprintRules
{
    /// <summary>True for sha256:+64 lower hex; any other shape is a structure error.</summary>
    private static bool IsSha256(string? hash) =>
        hash is not null && hash.Length == 7 + 64
        && hash.StartsWith("sha256:", StringComparison.Ordinal)
        && hash.AsSpan(7).IndexOfAnyExcept("0123456789abcdef") < 0;

    /// <summary>Each structural rule the footprint breaks, as a message.</summary>
    public static IReadOnlyList<string> Violations(PlanFootprint footprint)
    {
        var v = new List<string>();
        if (string.IsNullOrEmpty(footprint.PlanId)) v.Add("planId is empty");
        // IsSha256 requires 71 characters, the 7-character prefix plus 64 digits; an upper-case
        // hex digit fails because IndexOfAnyExcept finds it.
        if (!IsSha256(footprint.FootprintHash))
            v.Add("footprintHash is not sha256: followed by 64 lower-case hex digits");
        // A null ScopeText gives null == 0, which is false and passes; only an empty string is
        // reported.
        if (footprint.ScopeText?.Length == 0)
            v.Add("scopeText is empty (absent when there is none)");

        // Ends up holding every target id; the reads checks below reuse it for disjointness.
        var seen = new HashSet<long>();
        foreach (var target in footprint.Targets)
        {
            if (target.Id <= 0) v.Add($"target id {target.Id} is not an ElementId (> 0)");
            // Add returns false on a repeat, so an id listed three times is reported twice.
            if (!seen.Add(target.Id)) v.Add($"target {target.Id} appears more than once");
            if (string.IsNullOrEmpty(target.UniqueId)) v.Add($"target {target.Id} has an empty uniqueId");
            if (!FootprintRole.IsKnown(target.Role)) v.Add($"target {target.Id} has unknown role '{target.Role}'");
            if (!FootprintOrigin.IsKnown(target.Origin)) v.Add($"target {target.Id} has unknown origin '{target.Origin}'");
        }

        // GroupBy before ToDictionary keeps duplicate ids, already reported, from throwing; the
        // first target with an id answers the serves lookups.
        var byId = footprint.Targets.GroupBy(t => t.Id).ToDictionary(g => g.Key, g => g.First());
        foreach (var target in footprint.Targets)
        {
            if (target.Origin == FootprintOrigin.Derived)
            {
                // Matches when Serves is null, so a missing link is reported here and the range
                // checks are skipped.
                if (target.Serves is not long served) v.Add($"derived target {target.Id} names no target it serves");
                else
                {
                    if (served <= 0) v.Add($"derived target {target.Id} serves {served}, which is not an ElementId (> 0)");
                    // Self-service is tested before the lookup, so target 12 serving 12 gets only
                    // this message, not also the named-target one.
                    if (served == target.Id) v.Add($"derived target {target.Id} serves itself");
                    else if (!byId.TryGetValue(served, out var server) || server.Origin != FootprintOrigin.Named)
                        v.Add($"derived target {target.Id} serves {served}, which is not a named target");
                }
                if (string.IsNullOrEmpty(target.Reason)) v.Add($"derived target {target.Id} states no reason");
            }
            else if (target.Origin == FootprintOrigin.Named && (target.Serves is not null || target.Reason is not null))
                v.Add($"named target {target.Id} carries serves or reason");
        }

        if (footprint.Reads.Any(r => r <= 0)) v.Add("reads holds an id that is not an ElementId (> 0)");
        if (footprint.Reads.Any(r => seen.Contains(r))) v.Add("reads and targets are not disjoint");
        if (footprint.Reads.Distinct().Count() != footprint.Reads.Count) v.Add("reads repeats an id");
        // OrderBy is a stable ascending sort, so [3, 3] counts as sorted and draws only the repeat
        // message, while [5, 2] fails here; an empty reads passes all four checks.
        if (!footprint.Reads.SequenceEqual(footprint.Reads.OrderBy(r => r))) v.Add("reads is not sorted");

        var bound = footprint.CreatesBound;
        // Each creates key needs a signature whose kind is not none; counts have no upper limit,
        // so create_wall 2 passes, while divide_wall_layer 2 fails the bounded rule.
        foreach (var (verb, count) in footprint.Creates)
        {
            var sig = FootprintSignatures.For(verb);
            if (sig is null || sig.Creates == "none") v.Add($"creates names '{verb}', which has no creating signature");
            if (count < 0) v.Add($"creates.{verb} is negative");
            if (sig is not null && sig.Creates == "bounded"
                && (count != 0 || bound is null || !bound.ContainsKey(verb)))
                v.Add($"'{verb}' creates a count known only when it runs: 0 in creates, its bound in createsBound");
        }
        // Null means absent and passes; a present map must be non-empty, and each key must be a
        // bounded verb also listed in creates, with a bound of at least 1.
        if (bound is not null)
        {
            if (bound.Count == 0) v.Add("createsBound is present but empty (absent when there is none)");
            foreach (var (verb, count) in bound)
            {
                var sig = FootprintSignatures.For(verb);
                if (sig is null || sig.Creates != "bounded" || !footprint.Creates.ContainsKey(verb))
                    v.Add($"createsBound names '{verb}', which is not a bounded verb in creates");
                if (count < 1) v.Add($"createsBound.{verb} bounds at least one element");
            }
        }

        if (footprint.UserDeletes < 0) v.Add("userDeletes is negative");
        // Two DELETE targets with userDeletes 1 report 1 below 2; userDeletes -1 with no DELETE
        // targets draws both this and the negative message.
        var declaredDeletes = footprint.Targets.Count(t => t.Role == FootprintRole.Delete);
        if (footprint.UserDeletes < declaredDeletes)
            v.Add($"userDeletes {footprint.UserDeletes} is below the {declaredDeletes} DELETE target(s)");
        return v;
    }
}
