using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// Pure (Revit-free) contract for ws verb <c>write_set_params</c>:
/// SEVERAL named parameters on ONE element in ONE atomic
/// transaction, looped in-process on the Revit thread. This removes the last per-parameter
/// cost inside the element-parameter contract: after this, setting things directly is ~β
/// per element (pick the element, prepare one op per field, one OpenAndActivate, one
/// Execute) — not β per parameter.
/// <para>
/// No Autodesk.Revit reference and no side effects, so the validation and the outcome shape
/// are testable by the in-repo .NET test harness without Revit (see <c>tests/DralelorPlugin.Tests</c>).
/// The Revit seam (resolve the element + its parameters, set values, roll the transaction
/// back on any refusal) stays in <see cref="PipeDispatcher"/>.
/// </para>
/// <para>
/// Posture — local Revit's rule, the same one <c>write_set_param</c> keeps:
/// ALL-APPLY-OR-NOTHING. A parameter that cannot be set (not found, read-only) or whose value
/// would not take promotes the WHOLE batch to a refusal — no document change, no dirty state,
/// nothing to walk back. Partial application is exactly what this verb exists to avoid: a
/// model set field by field could otherwise land half-specified with no record that it ever
/// happened.
/// </para>
/// </summary>
internal static class SetParamsPlan
{
    /// <summary>The verb this plan parses arguments for.</summary>
    public const string Verb = "write_set_params";

    /// <summary>Most parameters one call may carry.</summary>
    public const int MaxParams = 50;

    /// <summary>One wanted parameter: its name and the FlexString value the engine will set.</summary>
    public readonly record struct Entry(string Parameter, string Value);

    /// <summary>
    /// Read the SetParams arguments from a parsed command line.
    /// Throws <see cref="System.ArgumentException"/> for malformed input so the pipe answers
    /// with a corrective error rather than an internal crash.
    /// </summary>
    public static (long ElementId, IReadOnlyList<Entry> Entries) Parse(JsonNode node)
    {
        // The id must read as a whole number greater than zero. Zero, negatives and values that do
        // not fit a long are all refused before the params are looked at.
        if (node["elementId"] is not JsonValue idValue
            || !idValue.TryGetValue(out long elementId)
            || elementId <= 0)
        {
            throw new System.ArgumentException($"{Verb} requires a positive 'elementId'.");
        }

        // A missing, non-array or empty 'params' is refused, so a call always names at least one
        // write.
        if (node["params"] is not JsonArray paramsArray || paramsArray.Count == 0)
        {
            throw new System.ArgumentException(
                $"{Verb} requires 'params': a non-empty array of {{\"parameter\", \"value\"}}.");
        }

        // The cap is checked before any entry is read, so an oversized call fails on its count
        // alone and not on some entry inside it.
        if (paramsArray.Count > MaxParams)
        {
            throw new System.ArgumentException(
                $"{Verb} takes at most {MaxParams} parameters per call; got {paramsArray.Count}.");
        }

        var entries = new List<Entry>(paramsArray.Count);
        // Names are compared ignoring case, so "Mark" and "mark" count as the same parameter and
        // the second is refused as a repeat.
        var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < paramsArray.Count; i++)
        {
            // Each error names the entry's index, so the caller can find the bad row in a long
            // list.
            if (paramsArray[i] is not JsonObject obj)
            {
                throw new System.ArgumentException($"{Verb}: params[{i}] must be an object {{\"parameter\", \"value\"}}.");
            }

            // A 'parameter' that is not a JSON string reads as null and gets the same refusal as a
            // missing, empty or whitespace-only name.
            string? parameter = obj["parameter"] is JsonValue pv && pv.TryGetValue(out string? p) ? p : null;
            if (string.IsNullOrWhiteSpace(parameter))
            {
                throw new System.ArgumentException($"{Verb}: params[{i}] needs a 'parameter' name.");
            }

            // A value that FlexString returns null for is refused. Nothing in this batch falls
            // back to a default.
            string value = PipeDispatcher.FlexString(obj["value"])
                           ?? throw new System.ArgumentException($"{Verb}: params[{i}] ('{parameter}') needs a 'value'.");

            // One write per field: a parameter named twice would make the second silently
            // win, and the model could not say which value was intended. Refused, not folded:
            // the caller's list is wrong and they should be told so.
            if (!seen.Add(parameter))
            {
                throw new System.ArgumentException($"write_set_params: '{parameter}' is named twice; each parameter may appear once.");
            }

            // Entries keep request order, and the dispatcher works from this list.
            entries.Add(new Entry(parameter, value));
        }

        // Reaching here means the id is positive, there are 1 to MaxParams entries, and every name
        // is non-blank and unique ignoring case.
        return (elementId, entries);
    }

    /// <summary>Why no parameter of the batch could be set — the compact reason the batch was refused.</summary>
    public enum FailureKind
    {
        /// <summary>No parameter with that name on the element.</summary>
        NotFound,

        /// <summary>Found, but its storage refuses writes (e.g. a computed element id, some shared parameters).</summary>
        ReadOnly,

        /// <summary>The value would not take (not parseable for the type, out of range, enum value not resolvable). Carries the engine's own reason.</summary>
        BadValue,
    }

    /// <summary>One parameter that refused the batch: which one, why compactly, and the engine's own reason.</summary>
    public readonly record struct Failure(string Parameter, FailureKind Kind, string Detail);

    /// <summary>The compact <c>rejected</c> slug a refused batch answers with.</summary>
    public static string Rejected(IReadOnlyList<Failure> failures)
        => failures.Any(f => f.Kind == FailureKind.NotFound) ? "parameter_not_found"
         : failures.Any(f => f.Kind == FailureKind.ReadOnly) ? "parameter_read_only"
         : "precondition_failed";

    /// <summary>The wire token for a failure reason — one place, so the slug and the per-param row cannot drift.</summary>
    public static string Wire(FailureKind kind) => kind switch
    {
        FailureKind.NotFound => "not_found",
        FailureKind.ReadOnly => "read_only",
        _ => "bad_value",
    };

    /// <summary>Per-parameter <c>failedParams</c> rows for a refusal — the truthful antecedent the next batch revises.</summary>
    public static System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>> FailureRows(
        IReadOnlyList<Failure> failures)
        => failures
            .Select(f => new System.Collections.Generic.Dictionary<string, object>
            {
                ["parameter"] = f.Parameter,
                ["reason"] = Wire(f.Kind),
                ["detail"] = f.Detail,
            })
            .ToList();

    /// <summary>
    /// The refused-outcome payload: nothing changed, the next attempt revises, and the
    /// per-parameter reasons travel in detail keys. <c>changed</c> is 0 — this verb's unit
    /// is ONE element, so the count can only be right: on a refusal nothing was applied
    /// (no PARTIAL — that is the whole point of the verb). The caller writes refusal truth
    /// as changed=0 and carries the evidence in these keys, not by faking a count.
    /// </summary>
    public static System.Collections.Generic.Dictionary<string, object> RefusedPayload(
        IReadOnlyList<Failure> failures, string summary)
        => new()
        {
            ["confirmed"] = false,
            ["changed"] = 0,
            ["rejected"] = Rejected(failures),
            ["summary"] = summary,
            ["failedParams"] = FailureRows(failures),
        };

    /// <summary>
    /// One row of the applied truth's <c>params</c>: the parameter, whether its value
    /// truly changed, and — only when the display value, the internal value and the unit
    /// label are all known — the stored value in display units, in internal units, and its
    /// unit label. No values are invented: a parameter the engine could not display carries none.
    /// </summary>
    public static System.Collections.Generic.Dictionary<string, object> AppliedRow(
        string parameter, bool changed, double? valueDisplay, double? valueInternal, string? valueUnit)
    {
        // Every row carries the name and a changed/unchanged outcome, even when no value can be
        // reported.
        var row = new System.Collections.Generic.Dictionary<string, object>
        {
            ["parameter"] = parameter,
            ["outcome"] = changed ? "changed" : "unchanged",
        };
        // All three value fields or none: a row never carries a display value without its internal
        // value and unit label.
        if (valueDisplay is { } d && valueInternal is { } v && valueUnit is not null)
        {
            row["valueDisplay"] = d;                       // the exact stored value, in the label's own units
            // Only the internal value is rounded. For example, 3.2808398950131235 becomes 3.28084,
            // while valueDisplay passes through as given.
            row["valueInternal"] = System.Math.Round(v, 6);     // internal units, rounded to 6 places
            row["valueUnit"] = valueUnit;
        }
        return row;
    }

    /// <summary>
    /// The applied outcome payload — the ONE shape <c>writeResult</c>/<c>outcome</c>
    /// round-trip: aggregate counts, the element in the id lists that match its outcome
    /// (changed XOR unchanged — a partially-changed element is unchanged with the per-row
    /// detail, never both), the exact per-row truth under <c>params</c>, and the
    /// parameter-level count. Every value is engine truth from the commit.
    /// </summary>
    public static System.Collections.Generic.Dictionary<string, object> AppliedPayload(
        long elementId, int paramsChanged,
        System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>> rows)
    {
        // The element counts as changed when at least one parameter changed. For example, 2 of 5
        // changed gives changed=1, unchanged=0 and changedIds=[elementId]. Exactly one of changed
        // and unchanged is 1.
        bool anyChanged = paramsChanged > 0;
        // skipped is always 0 here, because a refused batch takes the RefusedPayload path and
        // never reaches this shape.
        var payload = new System.Collections.Generic.Dictionary<string, object>
        {
            ["changed"] = anyChanged ? 1 : 0,
            ["unchanged"] = anyChanged ? 0 : 1,
            ["skipped"] = 0,
            ["changedIds"] = anyChanged ? new System.Collections.Generic.List<long> { elementId } : new(),
            ["unchangedIds"] = anyChanged ? new System.Collections.Generic.List<long>() : new System.Collections.Generic.List<long> { elementId },
            ["paramsChanged"] = paramsChanged,
            ["params"] = rows,
        };
        // paramsChanged keeps the parameter-level count that the 0/1 element counts hide.
        return payload;
    }

    /// <summary>
    /// The compact <c>summary</c> for the atomic refusal — names the element and every
    /// refusing parameter, because nothing applied and the caller's next attempt revises
    /// ALL of them (never just the first).
    /// </summary>
    public static string FailureSummary(string elementLabel, int requested, IReadOnlyList<Failure> failures)
        => $"Nothing set on {elementLabel}: {failures.Count} of {requested} parameter(s) would not set — "
           + string.Join("; ", failures.Select(f => $"'{f.Parameter}' {f.Detail}"))
           + ".";
}
