using System.Text.Json.Nodes;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// Pure, in-process model of one <c>edit_family</c> call: the structured op list, its validation, the scoped
/// preview/confirm card line. Nothing here references the Revit API, so a test project compiles it via the
/// compile-glob namespace trick and exercises every rule without a Revit host. The Revit side lives in
/// <see cref="FamilyEditLocalHandler"/>.
/// </summary>
internal static class FamilyEditPlan
{
    /// <summary>Where a failing op is named. Echoed back verbatim as the pipe's <c>stage</c>.</summary>
    internal const string StageOp = "op";
    internal const string StageSave = "save";

    /// <summary>What happened to the open family document, reported verbatim as the pipe's <c>docState</c>.</summary>
    internal const string DocUnchanged = "unchanged";
    /// <summary>The family document was closed without saving; the file on disk is byte-for-byte untouched.</summary>
    internal const string DocDiscarded = "discarded";
    /// <summary>The family document was left open in the editor with unsaved changes.</summary>
    internal const string DocUnsavedInEditor = "unsaved_in_editor";

    /// <summary>Ceiling on ops per call; a family is dozens of parameters, not hundreds.</summary>
    public const int MaxOps = 50;

    /// <summary><c>flex_family_param</c> ceiling: distinct parameters stepped per call.</summary>
    public const int MaxFlexSteps = 20;
    /// <summary>Ceiling on values per step.</summary>
    public const int MaxFlexValuesPerStep = 10;
    /// <summary>Ceiling on the total number of values across all steps; each is a full regenerate.</summary>
    public const int MaxFlexTotalValues = 60;

    /// <summary>A create-follows-geometry sweep op, built only by <see cref="SweepPlan.Build"/>.</summary>
    internal static FamilyOp SweepOp(SweepPlan.Spec sweep) =>
        // Only Kind and Sweep mean anything on this op; every FamilyOp field is nullable by design (each op
        // uses a different subset) so the rest are stated as their own defaults, not left ambiguous.
        new("create_sweep", Name: null, Param: null, Formula: null, Value: null, Units: null, Type: null,
            Spec: null, Group: null, Instance: false, Guid: null, Sweep: sweep, Extrusion: null);

    /// <summary>
    /// A read-only view of the unit tokens, so callers can list them without being able to modify
    /// the array.
    /// </summary>
    internal static IReadOnlyList<string> UnitTokenList => UnitTokens;

    internal sealed record FamilyOp(
        string Kind,
        string? Name,                 // add_param / add_type: the new parameter or family type
        string? Param,                // remove_param / set_formula / set_value / make_*: existing member
        string? Formula,              // set_formula: null clears it
        JsonNode? Value,              // set_value: real number (mm under Units), or string for text params
        string? Units,                // set_value numeric: length unit token, mm default
        string? Type,                 // set_value: family-type name; null writes the type currently open
        string? Spec,                 // add_param: UnitTypeId/SpecTypeId token (length, angle, text, ...)
        string? Group,                // add_param: BuiltInParameterGroup token; null lands in "other"
        bool Instance,                // add_param / add_shared_param: instance vs type parameter
        string? Guid = null,          // add_shared_param: the bundled file's GUID column
        SweepPlan.Spec? Sweep = null, // create_sweep: a create-follows-geometry sweep (built by SweepPlan)
        FamilyAuthoringPlan.ExtrusionSpec? Extrusion = null, // add_extrusion: a solid box/cylinder/profile
        FamilyAuthoringPlan.NestedSpec? Nested = null        // add_nested_family: a loaded .rfa as an instance
    );

    /// <summary>
    /// create_sweep is absent from this list, so ParseOps rejects it. Only SweepOp produces that
    /// kind.
    /// </summary>
    private static readonly string[] OpKinds =
    {
        "add_param", "remove_param", "set_formula", "set_value",
        "make_instance", "make_type", "add_type", "add_shared_param",
        "add_extrusion", "add_nested_family"
    };

    // The token sets accepted for add_param specs, parameter groups and set_value units.
    private static readonly string[] SpecTokens =
        { "length", "area", "volume", "angle", "number", "integer", "text", "yesno", "material" };

    private static readonly string[] GroupTokens =
    {
        "dimensions", "identity_data", "materials", "structural", "constraints",
        "construction", "data", "general", "visibility", "other"
    };

    /// <summary>
    /// Factors run from each token to feet. For example, 600 mm × 1/304.8 ≈ 1.9685 ft. "internal"
    /// passes values through unscaled, the same as ft.
    /// </summary>
    private static readonly string[] UnitTokens = { "mm", "cm", "m", "in", "ft", "internal" };

    /// <summary><c>edit_family</c> factor into the family document's internal feet for a length token, or
    /// <c>null</c> for an unknown token. Module scope so the Revit-free test project can pin the factors
    /// without a host.</summary>
    public static double? UnitFactor(string? units) =>
        (units ?? "mm") switch
        {
            "mm" => 1.0 / 304.8,
            "cm" => 1.0 / 30.48,
            "m" => 1.0 / 0.3048,
            "in" => 1.0 / 12.0,
            "ft" => 1.0,
            "internal" => 1.0,
            _ => null
        };

    /// <summary>
    /// Validate and normalize the raw op list. Throws <see cref="ArgumentException"/> with a message that
    /// names the offending op and the valid tokens, because the agent corrects from the message.
    /// </summary>
    public static List<FamilyOp> ParseOps(JsonNode? node)
    {
        // `ops` is accepted as an alias of the canonical `edits`. Both keys present is a conflict, named
        // plainly rather than one silently winning.
        if (node?["edits"] != null && node?["ops"] != null)
        {
            // The null-conditional only guards a null node. An explicit JSON null under either key
            // counts as absent.
            throw new ArgumentException("edit_family takes 'edits' (or its local alias 'ops'), not both.");
        }
        var raw = node?["edits"] ?? node?["ops"];
        // A missing key, a non-array and an empty array all get the same message, which lists the
        // valid ops.
        if (raw is not JsonArray arr || arr.Count == 0)
        {
            throw new ArgumentException("edit_family requires a non-empty 'edits' array ('ops' is accepted as an alias). "
                                        + $"Valid ops: {string.Join(", ", OpKinds)}.");
        }
        // Exactly 50 ops is accepted; 51 is rejected before any op is parsed.
        if (arr.Count > MaxOps)
        {
            throw new ArgumentException($"edit_family accepts at most {MaxOps} ops per call (got {arr.Count}).");
        }

        var ops = new List<FamilyOp>(arr.Count);
        for (int i = 0; i < arr.Count; i++)
        {
            var o = arr[i];
            // The op name is read from the "op" field, the same string as StageOp. It is compared
            // case-sensitively, unlike spec, group and units, which are lowercased first. A
            // numeric op comes back from Str as its JSON spelling and is rejected as an unknown
            // op.
            var kind = Str(o?[StageOp])
                       ?? throw new ArgumentException($"ops[{i}] is missing 'op'. Valid ops: {string.Join(", ", OpKinds)}.");
            if (!OpKinds.Contains(kind))
            {
                throw new ArgumentException($"ops[{i}]: unknown op '{kind}'. Valid ops: {string.Join(", ", OpKinds)}.");
            }

            switch (kind)
            {
                case "add_param":
                    {
                        // Req throws on a missing or blank spec before lowercasing, so "Length"
                        // and "length" are equivalent.
                        var spec = Req("spec", i, kind, o).ToLowerInvariant();
                        if (!SpecTokens.Contains(spec))
                        {
                            throw new ArgumentException($"ops[{i}] (add_param): unknown spec '{spec}'. Valid: {string.Join(", ", SpecTokens)}.");
                        }
                        // Group is optional. A null group is kept as null instead of being written
                        // as "other".
                        var group = Str(o?["group"])?.ToLowerInvariant();
                        if (group != null && !GroupTokens.Contains(group))
                        {
                            throw new ArgumentException($"ops[{i}] (add_param): unknown group '{group}'. Valid: {string.Join(", ", GroupTokens)}.");
                        }
                        ops.Add(new FamilyOp(kind, Name: Req("name", i, kind, o), Param: null, Formula: null,
                            Value: null, Units: null, Type: null, Spec: spec, Group: group,
                            Instance: o?["instance"]?.GetValue<bool>() ?? false));
                        break;
                    }
                case "add_shared_param":
                    {
                        // The locator is (GUID, name) and nothing else: a file/path/type override would
                        // quietly point the op at a different file and break the contract that
                        // the plugin's bundled DRALELOR_SharedParams.txt is the only source of these.
                        foreach (var refused in new[] { "definitionFile", "file", "path", "spec", "type" })
                        {
                            if (o?[refused] != null)
                            {
                                throw new ArgumentException(
                                    $"ops[{i}] (add_shared_param): '{refused}' is not a field of this op; the definition "
                                    + "comes from the plugin's bundled DRALELOR_SharedParams.txt, named by 'guid' and 'name'.");
                            }
                        }
                        // instance is REQUIRED rather than defaulted: guessing type here would hand a caller
                        // the wrong kind of parameter.
                        if (o?["instance"] is not JsonValue instFlag || !instFlag.TryGetValue<bool>(out var instance))
                        {
                            // instance must be a JSON boolean. A quoted "true" fails TryGetValue
                            // and lands here.
                            throw new ArgumentException(
                                $"ops[{i}] (add_shared_param) requires 'instance' (true for an instance parameter, "
                                + "false for a type parameter).");
                        }
                        // Group is an optional override, validated as for add_param.
                        var group = Str(o?["group"])?.ToLowerInvariant();
                        // The checks run in a fixed order: refused fields, then instance, then
                        // group, then name and guid. The first failure in that order is the one
                        // reported.
                        if (group != null && !GroupTokens.Contains(group))
                        {
                            throw new ArgumentException($"ops[{i}] (add_shared_param): unknown group '{group}'. Valid: {string.Join(", ", GroupTokens)}.");
                        }
                        // Both name and guid are required, and the guid is passed through as given
                        // without format checking.
                        ops.Add(new FamilyOp(kind, Name: Req("name", i, kind, o), Param: null, Formula: null,
                            Value: null, Units: null, Type: null, Spec: null, Group: group,
                            Instance: instance, Guid: Req("guid", i, kind, o)));
                        break;
                    }
                // These three kinds need only an existing parameter name, so they share one
                // construction.
                case "remove_param":
                case "make_instance":
                case "make_type":
                    ops.Add(new FamilyOp(kind, Name: null, Param: Req("param", i, kind, o), Formula: null,
                        Value: null, Units: null, Type: null, Spec: null, Group: null, Instance: false));
                    break;
                case "set_formula":
                    {
                        // The object check is needed for ContainsKey. The indexer returns null
                        // both for an absent key and for an explicit JSON null, and only an
                        // explicit null or "" may clear a formula.
                        if (!(o is JsonObject formulaObj))
                        {
                            throw new ArgumentException($"ops[{i}] (set_formula) must be an object.");
                        }
                        if (!formulaObj.ContainsKey("formula"))
                        {
                            throw new ArgumentException($"ops[{i}] (set_formula) requires 'formula' (use null or \"\" to clear it).");
                        }
                        // A JSON null becomes a null Formula and "" stays "". Describe treats both
                        // as a clear.
                        ops.Add(new FamilyOp(kind, Name: null, Param: Req("param", i, kind, o), Formula: Str(formulaObj["formula"]),
                            Value: null, Units: null, Type: null, Spec: null, Group: null, Instance: false));
                        break;
                    }
                case "set_value":
                    {
                        // An explicit "value": null reads the same as an absent key, so it is
                        // rejected as missing.
                        var v = o?["value"]
                                ?? throw new ArgumentException($"ops[{i}] (set_value) requires 'value'.");
                        // Unknown units fail here. Null is kept and later defaults to mm in
                        // UnitFactor.
                        var units = Str(o?["units"])?.ToLowerInvariant();
                        if (units != null && !UnitTokens.Contains(units))
                        {
                            throw new ArgumentException($"ops[{i}] (set_value): unknown units '{units}'. Valid: {string.Join(", ", UnitTokens)}.");
                        }
                        ops.Add(new FamilyOp(kind, Name: null, Param: Req("param", i, kind, o), Formula: null,
                            Value: v, Units: units, Type: Str(o?["type"]), Spec: null, Group: null, Instance: false));
                        break;
                    }
                // Extrusion and nested-family fields are validated by FamilyAuthoringPlan, so
                // their error text comes from there.
                case "add_extrusion":
                    ops.Add(new FamilyOp(kind, Name: null, Param: null, Formula: null, Value: null, Units: null,
                        Type: null, Spec: null, Group: null, Instance: false,
                        Guid: null, Sweep: null, Extrusion: FamilyAuthoringPlan.ParseExtrusion(o, i)));
                    break;
                case "add_nested_family":
                    ops.Add(new FamilyOp(kind, Name: null, Param: null, Formula: null, Value: null, Units: null,
                        Type: null, Spec: null, Group: null, Instance: false,
                        Guid: null, Sweep: null, Extrusion: null, Nested: FamilyAuthoringPlan.ParseNested(o, i)));
                    break;
                case "add_type":
                    ops.Add(new FamilyOp(kind, Name: Req("name", i, kind, o), Param: null, Formula: null,
                        Value: null, Units: null, Type: null, Spec: null, Group: null, Instance: false));
                    break;
            }
        }

        // Ops keep their input order.
        return ops;
    }

    /// <summary>A required, non-blank scalar field of op <paramref name="i"/>.</summary>
    private static string Req(string field, int i, string kind, JsonNode? o)
    {
        // Because of Str, a numeric name like 5 is accepted as "5". Blank or whitespace-only
        // values count as missing, and a value with text is not trimmed.
        var s = Str(o?[field]);
        if (string.IsNullOrWhiteSpace(s))
        {
            throw new ArgumentException($"ops[{i}] ({kind}) requires '{field}'.");
        }
        return s;
    }

    /// <summary>
    /// Parsed <c>flex_family_param</c> arguments. Kept here, the same reason <c>FamilyOp</c> is: the
    /// Revit-free test project sees no host types, but it can see this, so the wire parse is pinned without a
    /// live session.
    /// </summary>
    internal sealed record FlexStep(string Param, double[] Values);

    /// <summary>
    /// Field is a path such as "steps[2].values[0]", so the exact element that failed can be
    /// located.
    /// </summary>
    public sealed record FlexArgFailure(
        string Field,
        string Reason,
        string Message,
        // The ceilings and the expected shape, carried structurally rather than spliced into Message, so a
        // reader does not have to decompose prose.
        int? Limit = null,
        int? Count = null,
        IReadOnlyList<string>? ValidUnits = null,
        int? Expected = null);
    /// <summary>
    /// Result of <see cref="ParseFlexSteps"/>: the parsed steps and units, or a <c>Failure</c> describing the
    /// first invalid argument. Arguments arrive as a JSON blob, so a wrong shape here is a recoverable agent
    /// error, not a programming fault.
    /// </summary>
    public sealed record FlexGrid(System.Collections.Generic.List<FlexStep> Steps, string Units, FlexArgFailure? Failure)
    {
        /// <summary>
        /// A failed grid still carries an empty step list and "mm", so callers never meet null
        /// Steps or Units.
        /// </summary>
        internal static FlexGrid Fail(FlexArgFailure failure) =>
            new(new System.Collections.Generic.List<FlexStep>(), "mm", failure);
    }

    public static FlexGrid ParseFlexSteps(JsonNode? node)
    {
        // Units are lowercased before the lookup because UnitFactor matches tokens
        // case-sensitively. A missing units field means mm.
        var units = (Str(node?["units"]) ?? "mm").ToLowerInvariant();
        if (UnitFactor(units) is null)
        {
            return FlexGrid.Fail(new FlexArgFailure(
                Field: "units",
                Reason: "unknown_token",
                Message: $"flex_family_param: unknown units '{units}'.",
                ValidUnits: UnitTokens));
        }
        // Units are checked before steps, so a bad token is the first failure reported even when
        // steps are also malformed.
        if (node?["steps"] is not JsonArray arr)
        {
            return FlexGrid.Fail(new FlexArgFailure(
                "steps", "missing", "flex_family_param requires a 'steps' array: [{\"param\": \"b\", \"values\": [200, 300, 600]}, ...]."));
        }
        if (arr.Count == 0)
        {
            return FlexGrid.Fail(new FlexArgFailure("steps", "empty", "flex_family_param: 'steps' is empty."));
        }
        if (arr.Count > MaxFlexSteps)
        {
            return FlexGrid.Fail(new FlexArgFailure(
                "steps", "too_many", $"flex_family_param accepts at most {MaxFlexSteps} steps per call.",
                Limit: MaxFlexSteps, Count: arr.Count));
        }
        var steps = new System.Collections.Generic.List<FlexStep>(arr.Count);
        // The grand total is checked only after every step has parsed, so a per-step error is
        // reported ahead of an overflow. Example: 7 steps of 10 values each pass the per-step
        // limit, but 70 exceeds 60; 6 steps of 10 is exactly allowed.
        var total = 0;
        for (int i = 0; i < arr.Count; i++)
        {
            var st = arr[i];
            var param = Str(st?["param"]);
            if (string.IsNullOrWhiteSpace(param))
            {
                return FlexGrid.Fail(new FlexArgFailure($"steps[{i}].param", "missing", $"steps[{i}] requires 'param'."));
            }
            if (st?["values"] is not JsonArray values)
            {
                return FlexGrid.Fail(new FlexArgFailure(
                    $"steps[{i}].values", "missing", $"steps[{i}] ('{param}') requires a 'values' array."));
            }
            if (values.Count == 0)
            {
                return FlexGrid.Fail(new FlexArgFailure(
                    $"steps[{i}].values", "empty", $"steps[{i}] ('{param}'): 'values' is empty."));
            }
            if (values.Count > MaxFlexValuesPerStep)
            {
                return FlexGrid.Fail(new FlexArgFailure(
                    $"steps[{i}].values", "too_many", $"steps[{i}] ('{param}'): at most {MaxFlexValuesPerStep} values per step.",
                    Limit: MaxFlexValuesPerStep, Count: values.Count));
            }
            total += values.Count;
            var vs = new double[values.Count];
            for (int j = 0; j < values.Count; j++)
            {
                // Only a JSON number passes here. A quoted "200" is refused as not_a_number
                // instead of being coerced.
                if (values[j] is not JsonValue jv || !jv.TryGetValue(out double d))
                {
                    return FlexGrid.Fail(new FlexArgFailure(
                        $"steps[{i}].values[{j}]", "not_a_number", $"steps[{i}] ('{param}'): values[{j}] is not a number."));
                }
                vs[j] = d;
            }
            steps.Add(new FlexStep(param, vs));
        }
        if (total > MaxFlexTotalValues)
        {
            return FlexGrid.Fail(new FlexArgFailure(
                "steps", "too_many_values",
                $"flex_family_param accepts at most {MaxFlexTotalValues} values in total per call: each is a full regenerate. Split into several calls.",
                Limit: MaxFlexTotalValues, Count: total));
        }
        // Units are returned lowercased and already known to UnitFactor, so callers can pass them
        // straight on.
        return new FlexGrid(steps, units, null);
    }

    /// <summary>
    /// The <c>create_sweep</c> arguments as the single sweep op. Throws
    /// <see cref="FamilyOpArgumentException"/> for a malformed argument and for curves that do not join.
    /// </summary>
    public static List<FamilyOp> ParseSweepOps(JsonNode node)
    {
        var parsed = SweepPlan.Parse(node);
        // A malformed argument is reported before a gap in the path.
        if (parsed.Failure is { } failure)
        {
            throw new FamilyOpArgumentException(failure);
        }
        if (parsed.Break is { } gap)
        {
            throw new FamilyOpArgumentException(new FlexArgFailure(
                $"sweepPath.{SweepPlan.SourceCurves}[{gap.Segment + 1}]", "path_not_continuous",
                $"the sweep path is not continuous: segment {gap.Segment} does not meet segment {gap.Segment + 1} "
                + $"(gap {Math.Round(gap.OffFt, 4)} ft). Segments must join end to start within 1/32 in, in order."));
        }
        return new List<FamilyOp> { SweepOp(parsed.Spec!) };
    }

    /// <summary>
    /// One readable line per op for the confirm card. Names and formulas are user data, so they are clipped.
    /// </summary>
    public static string Summarize(IReadOnlyList<FamilyOp> ops, string targetDesc, string persistClause)
    {
        // At most six ops are spelled out. For example, 9 ops give 6 lines plus "+3 more".
        var lines = ops.Take(6).Select(Describe).ToList();
        if (ops.Count > 6)
        {
            lines.Add($"+{ops.Count - 6} more");
        }

        // An empty persistClause adds no leading space.
        var lead = string.IsNullOrEmpty(persistClause) ? "" : persistClause + " ";
        return $"{lead}Edit family {targetDesc}: {string.Join("; ", lines)}.";
    }

    private static string Clip(string? s, int cap = 48)
    {
        if (string.IsNullOrEmpty(s))
        {
            return "";
        }
        // The result can be cap + 1 characters long because of the appended ellipsis.
        return s.Length <= cap ? s : s[..cap] + "…";
    }

    /// <summary>
    /// Explicit curves take precedence over model-line ids. A profile with no name is shown by its
    /// symbol id.
    /// </summary>
    private static string DescribeSweep(SweepPlan.Spec s) =>
        $"create {(s.Solid ? "solid" : "void")} sweep along "
        + $"{(s.Curves is { } segs ? $"{segs.Count} path segment{(segs.Count == 1 ? "" : "s")}" : $"{s.ModelLineIds.Count} model line{(s.ModelLineIds.Count == 1 ? "" : "s")}")}"
        + $" with profile '{Clip(s.ProfileName ?? "id " + s.ProfileSymbolId)}' at the {s.ProfilePlane} of the path";

    /// <summary>
    /// The ! operators rely on each kind carrying its spec. SweepOp sets Sweep, and ParseOps fills
    /// Extrusion and Nested from their parsers.
    /// </summary>
    private static string Describe(FamilyOp o) =>
        o.Kind switch
        {
            "add_param" => $"add {(o.Instance ? "instance" : "type")} param '{Clip(o.Name)}' ({o.Spec})",
            "remove_param" => $"REMOVE param '{Clip(o.Param)}'",
            "set_formula" => string.IsNullOrEmpty(o.Formula)
                ? $"clear formula on '{Clip(o.Param)}'"
                : $"set formula '{Clip(o.Param)}' = {Clip(o.Formula)}",
            "set_value" => $"set '{Clip(o.Param)}' = {Clip(o.Value?.ToJsonString() ?? "")}{(o.Units is null ? "" : " " + o.Units)}"
                           + $"{(o.Type is null ? "" : " (type '" + Clip(o.Type) + "')")}",
            "make_instance" => $"make '{Clip(o.Param)}' an instance param",
            "make_type" => $"make '{Clip(o.Param)}' a type param",
            "add_type" => $"add family type '{Clip(o.Name)}'",
            "add_shared_param" => $"add shared {(o.Instance ? "instance" : "type")} param '{Clip(o.Name)}' ({Clip(o.Guid)})",
            "create_sweep" => DescribeSweep(o.Sweep!),
            "add_extrusion" => Clip(o.Extrusion!.Description, 120),
            "add_nested_family" => Clip(o.Nested!.Description, 120),
            _ => o.Kind
        };

    /// <summary>A scalar JSON value as text: strings as-is, numbers/bools by their JSON spelling.</summary>
    private static string? Str(JsonNode? n)
    {
        if (n is not JsonValue v)
        {
            return null;
        }
        // Objects and arrays are not JsonValue and yield null, so Req treats them as missing.
        // Non-strings use their JSON spelling, such as 300 or true.
        return v.TryGetValue<string>(out var s) ? s : v.ToJsonString();
    }
}
