namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
///     Parameter spec tokens, resolved against an explicit allow-list.
///
///     An unknown token is refused with a typed error naming every valid token, so a refused create never
///     reads as a create that ran.
///
///     Pure, no Revit dependency — the unit-testable half.
/// </summary>
static class ParameterTypePlan
{
    /// <summary>
    ///     The tokens create accepts, sorted ordinally. This is the list validTypes advertises; it must match the
    ///     tokens ParameterCreateService.ResolveSpec maps.
    /// </summary>
    internal static readonly IReadOnlyList<string> ValidTypes = new[]
    {
        "angle", "area", "bool", "boolean", "currency", "int", "integer", "length", "number", "text", "volume", "yesno"
    }.OrderBy(t => t, StringComparer.Ordinal).ToArray();

    /// <summary>The tokens that carry an OPTIONAL display unit (every other spec is unit-less).</summary>
    private static readonly HashSet<string> UnitTaking = new(StringComparer.Ordinal)
        { "length", "area", "volume", "angle" };

    /// <summary>
    /// Null counts as known because ResolveSpec maps it to text. Trimming and lower-casing match
    /// ResolveSpec, so " Length " is accepted.
    /// </summary>
    internal static bool IsKnown(string? type) => type is null || ValidTypes.Contains(type.Trim().ToLowerInvariant(), StringComparer.Ordinal);

    /// <summary>Whether THIS token takes a display unit; unknown tokens don't (they refuse, and silence about units is right then).</summary>
    internal static bool TakesUnits(string? type) => type is not null && UnitTaking.Contains(type.Trim().ToLowerInvariant());

    /// <summary>Null when the token is known; otherwise the refusal telling the truth (nothing created) and naming every valid token.</summary>
    internal static Dictionary<string, object?>? Refusal(string? requestId, string? type)
    {
        // A null result means the token is valid and the caller may go on.
        if (IsKnown(type)) return null;
        string message =
            $"Unknown parameter type '{type}'. Use one of: {string.Join(", ", ValidTypes)}. " + "Nothing was created.";
        return new()
        {
            ["type"] = "error_response",
            ["requestId"] = requestId,
            ["message"] = message,
            ["code"] = "parameter_type_unknown",
            ["typeToken"] = type,
            ["validTypes"] = ValidTypes,
        };
    }
}
