using Dralelor.RevitPlugin.Models;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Pure bar-type matching for rebar (Revit-API-free, unit-testable).
/// </summary>
/// <remarks>
/// <para>Each element is matched by designation first (exact normalized name, then
/// whole-token containment), considering only types whose diameter lies within
/// <see cref="DiameterTolerance"/>; only when no name matches does the nearest
/// diameter decide. Minting creates one type per distinct designation.</para>
/// <para>The matched index is reported as the decision result (no silent correction);
/// the caller chooses mint-or-fail from the decision flags.</para>
/// </remarks>
public static partial class BarTypeResolution
{
    /// <summary>Pick existing type only when within 20% of target.</summary>
    public const double DiameterTolerance = 0.2;

    /// <summary>Revit-free view of a rebar bar type.</summary>
    public readonly record struct AvailableBarType(string Name, double DiameterFt);

    /// <summary>
    /// Result of <see cref="Resolve"/>: the index of the picked type (-1 = none), whether
    /// it matched by name, whether a type should be minted and whether minting is required.
    /// </summary>
    public readonly record struct Decision(
        int PickIndex, bool MatchedByName, bool NeedsMint, bool MintIsRequired, string? Error);

    /// <summary>
    /// Picks the type matching the designation within diameter tolerance, otherwise the
    /// BEST diameter match (nearest, not first-within-tolerance).
    /// </summary>
    /// <param name="available">Types visible right now.</param>
    /// <param name="designation">Source-of-truth name; may be empty.</param>
    /// <param name="targetFt">Bar diameter in feet.</param>
    public static Decision Resolve(
        IReadOnlyList<AvailableBarType> available,
        string designation,
        double targetFt)
    {
        // Malformed inputs before any matching.
        if (targetFt <= 0)
            return new Decision(-1, MatchedByName: false, NeedsMint: false, MintIsRequired: false,
                $"Requested bar diameter is {targetFt:F4} ft — the plan carries no usable diameter");
        if (available.Count == 0)
            // No types is NOT an error at this layer (generic projects have zero
            // rebar types) -> mint, mintRequired.
            return new Decision(-1, false, NeedsMint: true, MintIsRequired: true, null);
        // An empty normalized designation skips name matching and goes straight to the
        // nearest-diameter fallback.
        var wanted = DefinitionKey(designation);
        if (wanted.Length > 0)
        {
            // Name matching is WHOLE-TOKEN containment on NON-ALPHANUMERIC
            // boundaries; an exact normalized name wins outright.
            int exact = -1;                  // exact normalized name within tolerance
            int contained = -1;              // whole-token containment
            for (int i = 0; i < available.Count; i++)
            {
                // The tolerance filter runs before any name test, so a type with the right name
                // but a diameter outside tolerance is never picked by name.
                if (!WithinTolerance(available[i].DiameterFt, targetFt)) continue;
                var name = DefinitionKey(available[i].Name);
                if (name == wanted)
                {
                    // The first exact normalized match in list order wins, so the scan stops here.
                    exact = i;
                    break;
                }
                if (ContainsWholeToken(name, wanted))
                {
                    // Shortest (most generic) containing phrase wins: 'A' is a
                    // whole token of 'A B' while 'A B' is not of 'A'.
                    if (contained >= 0 &&
                        available[i].Name.Length >= available[contained].Name.Length) continue;
                    contained = i;
                }
            }

            // An exact match beats a containment match even when the containment match comes
            // earlier in the list.
            var matched = exact >= 0 ? exact : contained;
            if (matched >= 0)
                return new Decision(matched, true, false,
                    false, null);
            // No name match within tolerance: fall back to the nearest diameter.
        }

        var nearest = -1;
        var nearestRel = double.MaxValue;
        for (int i = 0; i < available.Count; i++)
        {
            // Absolute difference in feet; it is made relative to the target only at the tolerance
            // check below. A tie keeps the earlier index.
            var rel = Math.Abs(available[i].DiameterFt - targetFt);
            if (rel < nearestRel)
            {
                nearestRel = rel;
                nearest = i;
            }
        }

        // Example: target 0.05 ft, nearest 0.058 ft gives 0.008/0.05 = 0.16, which is within 0.2.
        // Nearest 0.062 ft gives 0.24, so a mint is required, and PickIndex still reports that
        // out-of-tolerance nearest index.
        if (nearest < 0 || nearestRel / targetFt > DiameterTolerance)
        {
            // Nothing within tolerance: a new type must be minted.
            return new Decision(nearest, false, NeedsMint: true, MintIsRequired: true, null);
        }

        // nearest >= 0 guaranteed — the within-tolerance diameter wins.
        return new Decision(nearest, false,
            NeedsMint: wanted.Length > 0, MintIsRequired: false, null);
    }

    /// <summary>
    /// Whole-token containment on NON-ALPHANUMERIC boundaries: 'a x' is in
    /// 'grouped a x section' and 'ab-a x-cd' but NOT in 'a xy'.
    /// </summary>
    private static bool ContainsWholeToken(string name, string wanted)
    {
        // Retrying from at + 1 also finds overlapping occurrences past a first hit that failed its
        // boundary check.
        var start = 0;
        while (true)
        {
            var at = name.IndexOf(wanted, start, StringComparison.Ordinal);
            if (at < 0) return false;
            // The left boundary is only enforced when the designation itself starts with a letter
            // or digit. Callers pass a non-empty wanted, so wanted[0] is valid.
            var leftOk = at == 0 || !char.IsLetterOrDigit(wanted[0]) || !char.IsLetterOrDigit(name[at - 1]);
            var end = at + wanted.Length;
            var rightOk = end >= name.Length || !char.IsLetterOrDigit(name[end]);
            if (leftOk && rightOk) return true;
            start = at + 1;
        }
    }

    /// <summary>
    /// Relies on targetFt &gt; 0, which Resolve checks first. Example: 0.06 against 0.05 gives 0.2,
    /// which is accepted because the bound is inclusive.
    /// </summary>
    private static bool WithinTolerance(double diameterFt, double targetFt) =>
        Math.Abs(diameterFt - targetFt) / targetFt <= DiameterTolerance;

    /// <summary>
    /// Designation-keyed type minting names: ONE type per DISTINCT DESIGNATION. The
    /// designation IS the Revit type name first (try as-is); on a collision, the
    /// designation is disambiguated with the diameter, and the diameter-keyed name
    /// comes last.
    /// </summary>
    public static IReadOnlyList<string> MintNameCandidates(string designation, double diameterMm)
    {
        // The "0.#" format gives one decimal at most: 16.0 becomes "16" and 12.5 stays "12.5".
        var d = $"CAI Ø{diameterMm:0.#} mm";
        var sanitized = WallLayerOutlinePlan.SanitizeShapeName(designation);
        if (sanitized.Length == 0)
            // No usable designation: fall back to the diameter-keyed name.
            return new[] { d };
        // Candidates are listed in order of preference: the bare designation, then the designation
        // with the diameter appended, then the diameter-only name.
        return new[] { sanitized, $"{sanitized} ({d})", d };
    }

    /// <summary>
    /// Indexes definitions by designation. Duplicate designations: first wins,
    /// matching the source-of-truth row order.
    /// </summary>
    public static IReadOnlyDictionary<string, BarTypeDefinitionDto> IndexDefinitions(
        IReadOnlyList<BarTypeDefinitionDto>? definitions)
    {
        var indexed = new Dictionary<string, BarTypeDefinitionDto>();
        foreach (var definition in definitions ?? Array.Empty<BarTypeDefinitionDto>())
        {
            var key = DefinitionKey(definition.Designation);
            // Keys are trimmed and lower-cased, so "N12" and " n12 " collide and the first one
            // kept wins. Blank designations are dropped.
            if (key.Length > 0 && !indexed.ContainsKey(key)) indexed[key] = definition;
        }

        return indexed;
    }

    /// <summary>
    /// A null designation yields the empty key, which IndexDefinitions never stores.
    /// </summary>
    public static string DefinitionKey(string? designation) =>
        (designation ?? "").Trim().ToLowerInvariant();

}
