using System.Text.Json.Nodes;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// Revit-free plan for the OPTIONAL <c>units</c> argument on <c>write_set_param</c>.
///
/// <para>
/// <c>write_set_param</c> takes a FlexString <c>value</c> that ASSUMES the parameter's
/// display units. Assuming the display units stops working the moment the unit is not the
/// project's chosen one, so this adds an EXPLICIT mode:
/// <code>
/// { "units": "autodesk.unit.unit.celsius-280205", "value": 30 }
/// </code>
/// means "30 °C". <c>units</c> is a unit token or a full <c>autodesk.unit.unit.*</c> id;
/// <c>value</c> must be a JSON NUMBER, never a string — the string form is "assume the
/// display units", the exact ambiguity this mode refuses. Absent <c>units</c> is the
/// ordinary display-units path, unchanged.
/// </para>
/// </summary>
internal static class SetParamUnitsPlan
{
    /// <summary>
    /// The explicit unit mode, when <c>units</c> is present and well-formed.
    /// <see cref="Token"/> is the resolver's input verbatim (a unit token or a full unit id);
    /// <see cref="Number"/> is the JSON number read as a double.
    /// </summary>
    internal readonly record struct Units(string Token, double Number);

    /// <summary>
    /// Reads the optional <c>units</c> argument off a <c>write_set_param</c> request.
    /// <para>
    /// <b>Returns</b> <c>null</c> when the argument is ABSENT — the ordinary display-units
    /// path, completely unchanged — and otherwise a human-facing refusal reason when it is
    /// present but wrong. <paramref name="units"/> is non-null only on success.
    /// </para>
    /// <para>
    /// The refusals, all BEFORE anything is transacted — a bad unit must never silently
    /// degrade to an assumed-display-units write:
    /// </para>
    /// <list type="bullet">
    /// <item><c>units</c> is not a non-empty string;</item>
    /// <item>no <c>value</c> beside it;</item>
    /// <item><c>value</c> is not a JSON number (a string is the "assume" form — exactly what
    /// this mode exists to refuse).</item>
    /// </list>
    /// </summary>
    internal static string? Parse(JsonNode node, out Units? units)
    {
        units = null;

        JsonNode? unitsNode = node["units"];
        // An explicit JSON null is treated like an absent 'units' and takes the ordinary
        // display-units path.
        if (unitsNode is null || unitsNode.GetValueKind() == System.Text.Json.JsonValueKind.Null)
        {
            return null; // ordinary path, untouched
        }
        // The kind is checked first, so GetValue<string> is only reached on a real string and
        // cannot throw here.
        if (unitsNode.GetValueKind() != System.Text.Json.JsonValueKind.String
            || string.IsNullOrWhiteSpace(unitsNode.GetValue<string>()))
        {
            return "write_set_param: 'units' must be a non-empty string (a unit token or a full "
                 + "autodesk.unit id). Nothing was attempted.";
        }

        JsonNode? valueNode = node["value"];
        // A missing value, a bool, or a quoted number such as "30" is refused. A bare 30 is a
        // Number and is accepted.
        if (valueNode is null || valueNode.GetValueKind() != System.Text.Json.JsonValueKind.Number)
        {
            return "write_set_param: 'units' needs 'value' to be a JSON number, not a string or a "
                 + "bool: a value is never written in display units beside 'units'. Nothing was attempted.";
        }

        // The token is kept as sent, untrimmed, for the resolver. An integer value is read as a
        // double, so 30 arrives as 30.0.
        units = new Units(unitsNode.GetValue<string>(), valueNode.GetValue<double>());
        return null;
    }
}
