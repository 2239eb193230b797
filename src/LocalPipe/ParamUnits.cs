namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
///     The display-unit vocabulary: short tokens ('mm', 'm'…) and the versionless unit-type ids they stand for.
/// </summary>
internal static class ParamUnits
{
    /// <summary>
    /// For a spec of this value, AddTo emits only specTypeId and no display unit.
    /// </summary>
    internal const string Mixed = "Mixed";

    /// <summary>
    /// UnitIdFor also accepts any full id carrying this prefix, even one missing from the table.
    /// </summary>
    private const string UnitPrefix = "autodesk.unit.unit:";

    /// <summary>
    ///     Versionless UnitTypeId → token. THE one list: UnitByToken is derived from it, so the two can't drift.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> TokenByUnit =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["autodesk.unit.unit:millimeters"] = "mm",
            ["autodesk.unit.unit:centimeters"] = "cm",
            ["autodesk.unit.unit:meters"] = "m",
            ["autodesk.unit.unit:inches"] = "in",
            ["autodesk.unit.unit:fractionalInches"] = "in",
            ["autodesk.unit.unit:feet"] = "ft",
            ["autodesk.unit.unit:feetFractionalInches"] = "ft",
            ["autodesk.unit.unit:squareMillimeters"] = "mm2",
            ["autodesk.unit.unit:squareCentimeters"] = "cm2",
            ["autodesk.unit.unit:squareMeters"] = "m2",
            ["autodesk.unit.unit:squareInches"] = "in2",
            ["autodesk.unit.unit:squareFeet"] = "ft2",
            ["autodesk.unit.unit:cubicMillimeters"] = "mm3",
            ["autodesk.unit.unit:cubicCentimeters"] = "cm3",
            ["autodesk.unit.unit:cubicMeters"] = "m3",
            ["autodesk.unit.unit:cubicInches"] = "in3",
            ["autodesk.unit.unit:cubicFeet"] = "ft3",
            ["autodesk.unit.unit:degrees"] = "deg",
            ["autodesk.unit.unit:radians"] = "rad",
        };

    /// Generated one-way so the two can't drift apart. Fractional-inch ids are left out, so each token maps to one id.
    private static readonly IReadOnlyDictionary<string, string> UnitByToken =
        TokenByUnit.Where(kv => !kv.Key.EndsWith("FractionalInches", StringComparison.Ordinal)
                                && !kv.Key.EndsWith("fractionalInches", StringComparison.Ordinal))
            .ToDictionary(kv => kv.Value, kv => kv.Key, StringComparer.Ordinal);

    /// <summary>Every token UnitIdFor accepts by name, sorted.</summary>
    internal static IReadOnlyList<string> Tokens { get; } = UnitByToken.Keys.OrderBy(t => t, StringComparer.Ordinal).ToList();

    /// <summary>Display-unit id → token, or null when the id isn't one this vocabulary names.</summary>
    internal static string? Token(string? unitTypeId) =>
        string.IsNullOrEmpty(unitTypeId) ? null : TokenByUnit.GetValueOrDefault(Versionless(unitTypeId)!);

    /// <summary>Token → unit-type id (a bare or an already-versioned one), or null when the token is unknown.</summary>
    internal static string? UnitIdFor(string? unit)
    {
        if (string.IsNullOrEmpty(unit)) return null;
        // Lookup is case-sensitive, so "MM" is not a token. "in" and "ft" give plain inches and
        // feet because fractional ids are left out of UnitByToken.
        if (UnitByToken.TryGetValue(unit, out var known)) return known;
        // The bare prefix alone returns null. A full id comes back versionless, e.g.
        // "autodesk.unit.unit:meters-1.0.1" becomes "autodesk.unit.unit:meters".
        return unit.StartsWith(UnitPrefix, StringComparison.Ordinal) && unit.Length > UnitPrefix.Length
            ? Versionless(unit)
            : null;
    }

    /// <summary>displayUnit accepts a forge id WITH its version suffix ("-2.0.1"); query hands out versionless. Cut it.</summary>
    internal static string Versionless(string typeId) =>
        typeId.LastIndexOf('-') is >= 1 and var i ? typeId[..i] : typeId;

    /// <summary>
    ///     The unit fields a Double parameter carries — ONLY Double: <c>specTypeId</c> always, then
    ///     <c>displayUnitId</c> and its <c>displayUnit</c> token unless the spec is mixed or no display unit is known.
    /// </summary>
    internal static void AddTo(IDictionary<string, object?> row, string storageType, string specTypeId, string? displayUnitId)
    {
        // Non-Double storage or an empty spec leaves the row untouched.
        if (storageType != "Double" || string.IsNullOrEmpty(specTypeId)) return;
        row["specTypeId"] = specTypeId;
        // A mixed spec or an unknown display unit stops after specTypeId.
        if (specTypeId == Mixed || string.IsNullOrEmpty(displayUnitId)) return;
        row["displayUnitId"] = displayUnitId;
        // An id the vocabulary doesn't name still gets displayUnitId, but no displayUnit token.
        if (Token(displayUnitId) is { } token) row["displayUnit"] = token;
    }
}
