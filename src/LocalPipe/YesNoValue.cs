using System.Globalization;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// The values a Yes/No parameter takes: 0 (No) and 1 (Yes), nothing else.
/// </summary>
internal static class YesNoValue
{
    /// <summary>The value as 0 or 1; null for anything else.</summary>
    internal static int? Parse(string value) =>
        int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && IsValid(n) ? n : null;

    /// <summary>Whether the integer is a Yes/No value.</summary>
    internal static bool IsValid(int n) => n is 0 or 1;

    /// <summary>The refusal for a value a Yes/No parameter does not take.</summary>
    internal static string Refusal(string parameter, string value) =>
        $"'{parameter}' is a Yes/No parameter: it takes 0 (No) or 1 (Yes), not '{value}'.";
}
