namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// An engineered header - glulam, LVL, PSL or LSL - as the plan states it: the product,
/// the plies, the ply width and the depth. BIn is derived from plies and ply width.
/// </summary>
/// <param name="Product">lvl, psl, lsl, or glulam.</param>
/// <param name="Plies">Plies per the report; at least 1.</param>
/// <param name="PlyWidthIn">Inches; positive.</param>
/// <param name="DepthIn">Inches; positive.</param>
internal sealed record EngineeredHeaderSpec(string Product, int Plies, double PlyWidthIn, double DepthIn)
{
    /// <summary>Ply width times plies.</summary>
    public double BIn => Plies * PlyWidthIn;
}

/// <summary>
/// An engineered header's type parameters as the model reports them. Each is independently
/// nullable, because a parameter may be missing or unset on the type.
/// </summary>
internal sealed record EngineeredHeaderTypeValues(
    string? Product,
    int? Plies,
    double? PlyWidthIn,
    double? BIn,
    double? DepthIn);

/// <summary>
/// The engineered-header family's rules - which products count, what a stated spec must hold,
/// what parameter reads say has drifted, which seed to duplicate, and how a drift becomes a
/// refusal and its detail.
/// </summary>
internal static class EngineeredHeaderRules
{
    /// <summary>
    /// The closed vocabulary a product must be one of.
    /// </summary>
    internal static IReadOnlyList<string> Products { get; } = new[] { "lvl", "psl", "lsl", "glulam" };

    /// <summary>
    /// How far a read length may differ from the stated one, in inches.
    /// </summary>
    internal const double ToleranceIn = 1.0 / 256.0;

    /// <summary>Why a stated spec is invalid, or null if it is valid: a product off the closed list,
    /// plies below one, or a length that is not a positive finite number.</summary>
    internal static string? Invalid(EngineeredHeaderSpec spec)
    {
        // The match is exact and case-sensitive, so "LVL" or "Glulam" is invalid.
        if (!Products.Contains(spec.Product))
            return $"product '{spec.Product}' is not one of {string.Join(", ", Products)}";
        if (spec.Plies < 1)
            return $"plies {spec.Plies} is below 1";
        // Writing !(x > 0) also rejects NaN, which a plain x <= 0 test would let through.
        // IsInfinity then rejects positive infinity.
        if (!(spec.PlyWidthIn > 0) || double.IsInfinity(spec.PlyWidthIn))
            return $"plyWidthIn {spec.PlyWidthIn} is not a positive length";
        if (!(spec.DepthIn > 0) || double.IsInfinity(spec.DepthIn))
            return $"depthIn {spec.DepthIn} is not a positive length";
        return null;
    }

    /// <summary>The parameters whose reads disagree with the stated spec, sorted ordinally.
    /// Product and plies compare exactly, every length within ToleranceIn, and bIn is also
    /// compared against the read plies times the read ply width.</summary>
    internal static IReadOnlyList<string> Drift(EngineeredHeaderSpec spec, EngineeredHeaderTypeValues read)
    {
        var drifted = new List<string>();
        // A null read product never equals a stated one, so a missing parameter shows up as drift.
        if (!string.Equals(read.Product, spec.Product, StringComparison.Ordinal))
            drifted.Add("product");
        // A null read plies value is unequal to any int, so it also counts as drift.
        if (read.Plies != spec.Plies)
            drifted.Add("plies");
        if (!Close(read.PlyWidthIn, spec.PlyWidthIn))
            drifted.Add("plyWidthIn");
        // bIn has to agree with both the stated width and the read plies times the read ply width.
        // For example, read plies 3 and ply width 1.75 give 5.25, so a read bIn of 5.5 drifts. If
        // either read is missing this is null, and bIn drifts.
        double? readBded = read.Plies is { } p && read.PlyWidthIn is { } pw ? p * pw : (double?)null;
        if (!Close(read.BIn, spec.BIn) || !Close(read.BIn, readBded))
            drifted.Add("bIn");
        if (!Close(read.DepthIn, spec.DepthIn))
            drifted.Add("depthIn");
        // Sorting gives a stable order: bIn, depthIn, plies, plyWidthIn, product.
        drifted.Sort(StringComparer.Ordinal);
        return drifted;
    }

    /// <summary>
    /// A null on either side is never close. The bound is inclusive: 1/256 in = 0.00390625 in.
    /// </summary>
    private static bool Close(double? read, double? want) =>
        read is { } r && want is { } w && Math.Abs(r - w) <= ToleranceIn;

    /// <summary>The name of the seed type for this product, or null if there is none.
    /// Two seeds for one product throw.</summary>
    internal static string? SeedFor(string product, IReadOnlyDictionary<string, EngineeredHeaderSpec> seeds)
    {
        // Every entry is scanned, so a duplicate seed is found whatever the dictionary's order.
        // The two names in the message follow its enumeration order.
        string? first = null;
        foreach (var (typeName, s) in seeds)
        {
            if (!string.Equals(s.Product, product, StringComparison.Ordinal))
                continue;
            if (first is not null)
                throw new InvalidOperationException($"two seeds for product '{product}': '{first}' and '{typeName}'");
            first = typeName;
        }

        return first;
    }

    /// <summary>
    /// The structured detail for type_parameters_drifted, against reads.
    /// </summary>
    internal static IReadOnlyDictionary<string, object> DriftDetail(
        string typeName, long typeId, bool created,
        EngineeredHeaderSpec stated, EngineeredHeaderTypeValues read, IReadOnlyList<string> drifted)
    {
        // An empty drift list is refused, because the refusal would have nothing to name.
        if (drifted.Count == 0)
            throw new ArgumentException("type_parameters_drifted needs at least one drifted key", nameof(drifted));
        // The read values go into a dictionary that allows nulls, so all five keys are present
        // even when a parameter was missing.
        return new Dictionary<string, object>
        {
            ["typeName"] = typeName,
            ["typeId"] = typeId,
            ["created"] = created,
            ["stated"] = new Dictionary<string, object>
            {
                ["product"] = stated.Product,
                ["plies"] = stated.Plies,
                ["plyWidthIn"] = stated.PlyWidthIn,
                ["bIn"] = stated.BIn,
                ["depthIn"] = stated.DepthIn,
            },
            ["read"] = new Dictionary<string, object?>
            {
                ["product"] = read.Product,
                ["plies"] = read.Plies,
                ["plyWidthIn"] = read.PlyWidthIn,
                ["bIn"] = read.BIn,
                ["depthIn"] = read.DepthIn,
            },
            ["drifted"] = drifted.ToArray(),
        };
    }

    /// <summary>
    /// The structured detail for type_parameters_drifted when two stated specs disagree:
    /// the current one against an earlier one, with statedBy naming the earlier statement.
    /// </summary>
    internal static IReadOnlyDictionary<string, object> DriftDetailStatedBy(
        string typeName, int statedBy, EngineeredHeaderSpec stated,
        EngineeredHeaderSpec earlier, IReadOnlyList<string> drifted)
    {
        if (drifted.Count == 0)
            throw new ArgumentException("type_parameters_drifted needs at least one drifted key", nameof(drifted));
        // This has the same shape as DriftDetail: the earlier spec sits under "read", created is
        // always false, and statedBy takes the place of typeId.
        return new Dictionary<string, object>
        {
            ["typeName"] = typeName,
            ["statedBy"] = statedBy,
            ["created"] = false,
            ["stated"] = Map(stated),
            ["read"] = Map(earlier),
            ["drifted"] = drifted.ToArray(),
        };
    }

    /// <summary>
    /// These keys must stay identical to the "stated" keys in DriftDetail.
    /// </summary>
    internal static Dictionary<string, object> Map(EngineeredHeaderSpec s) => new()
    {
        ["product"] = s.Product,
        ["plies"] = s.Plies,
        ["plyWidthIn"] = s.PlyWidthIn,
        ["bIn"] = s.BIn,
        ["depthIn"] = s.DepthIn,
    };

    /// <summary>
    /// The stated spec's own values, shaped as a read for <see cref="Drift"/>.
    /// </summary>
    internal static EngineeredHeaderTypeValues AsRead(EngineeredHeaderSpec s) =>
        new(s.Product, s.Plies, s.PlyWidthIn, s.BIn, s.DepthIn);

    /// <summary>
    /// The drift keys with typeId added, deduplicated and sorted ordinally.
    /// </summary>
    internal static IReadOnlyList<string> WithTypeId(IReadOnlyList<string> drifted)
    {
        // Distinct keeps typeId from appearing twice. For example, [plies, bIn] becomes [bIn,
        // plies, typeId].
        List<string> keys = drifted.Append("typeId").Distinct().ToList();
        keys.Sort(StringComparer.Ordinal);
        return keys;
    }

    /// <summary>
    /// The refusal message for a type whose parameters drifted from the plan.
    /// </summary>
    internal static string DriftMessage(string typeName, IReadOnlyList<string> drifted) =>
        $"type '{typeName}' drifted from the plan: {string.Join(", ", drifted)}";

    /// <summary>
    /// The structured detail for type_family_seed_missing.
    /// </summary>
    internal static IReadOnlyDictionary<string, object> SeedMissingDetail(string family, string product, string seedType) => new Dictionary<string, object>
    {
        ["family"] = family,
        ["product"] = product,
        ["seedType"] = seedType,
    };

    /// <summary>
    /// The refusal message when the family has no seed type for a product to duplicate a named type from.
    /// </summary>
    internal static string SeedMissingMessage(string product, string typeName) =>
        $"the family has no {DisplayProduct(product)} seed type to duplicate '{typeName}' from";

    /// <summary>
    /// A product as displayed - "Glulam", else uppercase.
    /// </summary>
    internal static string DisplayProduct(string product) =>
        product == "glulam" ? "Glulam" : product.ToUpperInvariant();
}
