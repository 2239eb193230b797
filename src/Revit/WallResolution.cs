using System.Globalization;
using System.Text.RegularExpressions;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Pure naming/parsing helpers for wall resolution, kept apart so the name and unit
/// conventions are unit-testable:
/// <list type="bullet">
///   <item><description>requested clones are NAMED, by convention <i>Base</i> + " - " + <i>N</i> + "mm"</description></item>
///   <item><description>thickness is parseable from the type name</description></item>
/// </list>
/// </summary>
public static class WallResolution
{
    /// <summary>
    /// Case-insensitive with a word boundary after "mm": "345MM" matches, "90mmx" does not.
    /// </summary>
    private static readonly Regex MmPattern =
        new(@"(\d+(?:\.\d+)?)\s*mm\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// A bare number is never taken as inches; it needs a double quote, "in" or "inch".
    /// </summary>
    private static readonly Regex InchPattern =
        new(@"(\d+(?:\.\d+)?)\s*(?:""|in\b|inch\b)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Exact mm-per-foot factor. Example: 345mm gives 345 / 304.8 ≈ 1.1319 ft, 90mm ≈ 0.2953 ft.
    /// </summary>
    private const double MmPerFoot = 304.8;
    private const double InchesPerFoot = 12.0;

    /// <summary>
    /// The thickness a structural host's type name states, in feet. Null when the host
    /// is not structural or its name states no thickness.
    /// </summary>
    public static double? ExactThicknessFt(string? wallTypeName, bool structural) =>
        structural ? ParseThicknessFtFromName(wallTypeName) : null;

    /// <summary>
    /// Thickness in model units (feet) parsed from a wall type name's own figure —
    /// "...345MM", "... Interior - 90mm" (inches require a quote or an 'in'/'inch'
    /// unit). Null when the name carries no parseable thickness: the caller must treat
    /// that as an open question, never a default.
    /// </summary>
    public static double? ParseThicknessFtFromName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return null;

        // Millimetres win over inches when a name states both, and only the first match of each
        // pattern is used.
        var mm = MmPattern.Match(name);
        // Invariant culture makes "12.5" parse with a decimal point under any locale; a zero value
        // falls through to the inch check.
        if (mm.Success &&
            double.TryParse(mm.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var mmValue) &&
            mmValue > 0)
            return mmValue / MmPerFoot;

        var inch = InchPattern.Match(name);
        if (inch.Success &&
            double.TryParse(inch.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var inValue) &&
            inValue > 0)
            return inValue / InchesPerFoot;

        return null;
    }

    /// <summary>
    /// Name of the requested clone in wire format: <paramref name="requestedName"/> when
    /// the caller gave one, otherwise Base + " - " + N + "mm" (duplicate collisions
    /// surface at creation, never are pre-empted).
    /// </summary>
    public static string SizedWallTypeName(string? requestedName, string baseName, int mm)
    {
        // A blank or whitespace-only request counts as absent. Example: base "Generic", 200 gives
        // "Generic - 200mm".
        var requested = (requestedName ?? "").Trim();
        return !string.IsNullOrEmpty(requested) ? requested : $"{baseName} - {mm}mm";
    }
}
