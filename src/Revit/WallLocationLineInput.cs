using System.Text.Json;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// The <c>locationLine</c> wire field, named once.
/// <para>
/// Absent or null resolves to <c>null</c> — "Revit's own declared line": the caller
/// changes behaviour only by explicit request. A string matching one of the enum's names
/// takes that line, <b>case-sensitively and only</b>: the canon is <c>CoreCenterline</c>
/// and every other case is rejected, so no misspelling and no invented alias reaches the
/// assembly. Anything else throws <see cref="ArgumentException"/> naming the accepted values.
/// </para>
/// </summary>
internal static class WallLocationLineInput
{
    /// <summary>null = not supplied (Revit's declared line), else the enum value.</summary>
    internal static int? Parse(JsonElement? raw)
    {
        // An omitted field and an explicit JSON null both mean Revit's declared line.
        if (raw is not { } element || element.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            return null;

        // Only JSON strings are matched; a number, even a valid enum code, falls through to the
        // error.
        if (element.ValueKind == JsonValueKind.String &&
            element.GetString() is { } name &&
            NamedLine(name) is { } named)
            return named;

        throw new ArgumentException(
            $"locationLine must be one of {string.Join(", ", Enum.GetNames<WallCoreDatum.LocationLine>())}; " +
            $"got {Truncate(element.GetRawText())}");
    }

    /// <summary>Case-sensitive: "CoreCenterline" only.</summary>
    private static int? NamedLine(string raw)
    {
        foreach (var value in Enum.GetValues<WallCoreDatum.LocationLine>())
        {
            // Ordinal comparison: "corecenterline" is rejected.
            if (string.Equals(value.ToString(), raw, StringComparison.Ordinal))
                return (int)value;
        }
        return null;
    }

    /// <summary>
    /// Keeps the error message bounded: at most 40 characters of the raw value plus an ellipsis.
    /// </summary>
    private static string Truncate(string text) => text.Length <= 40 ? text : text[..40] + "…";
}
