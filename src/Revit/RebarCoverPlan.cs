using Autodesk.Revit.DB.Structure;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// The decisions of the rebar-cover actions that need no
/// Revit — whether a requested cover is in range, whether a cover already in
/// place matches, and the type name for a new one.
/// </summary>
internal static class RebarCoverPlan
{
    /// <summary>
    /// The usable cover range, in millimetres (5mm–500mm).
    /// </summary>
    internal const double MinMm = 5;
    internal const double MaxMm = 500;

    /// <summary>
    /// Half a millimetre, in feet: two covers within it are the same cover.
    /// </summary>
    internal static readonly double ToleranceFt = 0.5 / 304.8;

    /// <summary>
    /// Both ends are inclusive: 5 and 500 are usable. NaN is never usable.
    /// </summary>
    internal static bool IsUsable(double mm) => mm is >= MinMm and <= MaxMm;

    /// <summary>
    /// The tolerance is 0.5/304.8, about 0.00164ft, so covers of 25mm and 25.4mm match.
    /// </summary>
    internal static bool Matches(double haveFt, double wantFt) =>
        Math.Abs(haveFt - wantFt) <= ToleranceFt;

    /// <summary>
    /// The type name for a cover, deduplicated (case-insensitively) against the
    /// names the document already holds by a numbered suffix.
    /// </summary>
    internal static string TypeName(double mm, IEnumerable<string> taken)
    {
        // Comparison ignores case, so "cover 25 mm" already held blocks "Cover 25 mm".
        var used = new HashSet<string>(taken, StringComparer.OrdinalIgnoreCase);
        // Invariant culture with up to three decimals: 25 gives "Cover 25 mm", 12.5 gives "Cover
        // 12.5 mm", and 12.3456 gives "Cover 12.346 mm".
        var root = "Cover " + mm.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " mm";
        if (!used.Contains(root))
        {
            return root;
        }

        // Suffixes run from (2) to (999); the root name itself counts as the first.
        for (var n = 2; n < 1000; n++)
        {
            var candidate = $"{root} ({n})";
            if (!used.Contains(candidate))
            {
                return candidate;
            }
        }

        // More than a thousand same-cover types is not a document anyone made
        // by hand; a guid is merely unreadable if it ever happens.
        return $"{root} ({Guid.NewGuid():N})";
    }
}
