namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Decides which way a structural beam or column run leans, from its two ends.
/// Pure, so the rule is tested in one place.
/// </summary>
internal static class MemberAxis
{
    /// <summary>
    /// True for a column: the run rises more than it runs.
    /// </summary>
    internal static bool IsVertical(double startX, double startY, double startZ,
        double endX, double endY, double endZ)
    {
        var (vertical, horizontal) = Extents(startX, startY, startZ, endX, endY, endZ);
        // Strictly greater, so an exact 45° run is a beam. From (0,0,0) to (3,4,5), rise 5 equals
        // run 5, which gives false.
        return vertical > horizontal;
    }

    /// <summary>How far the run rises, and how far it runs along the level.</summary>
    internal static (double Vertical, double Horizontal) Extents(double startX, double startY, double startZ,
        double endX, double endY, double endZ)
    {
        // Taken as an absolute value, so swapping the ends gives the same answer.
        var vertical = Math.Abs(endZ - startZ);
        // The run is the plan distance in X and Y only. Height never adds to it.
        var horizontal = Math.Sqrt(Math.Pow(endX - startX, 2) + Math.Pow(endY - startY, 2));
        return (vertical, horizontal);
    }
}
