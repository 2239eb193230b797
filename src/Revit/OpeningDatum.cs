namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Where a world height lands over a host wall: an opening's levels arrive as
/// world elevations and are measured here from the wall's base, so the
/// opening's span can be compared with, and clamped to, the wall's height.
/// </summary>
internal static class OpeningDatum
{
    /// The height of a world elevation above the wall base.
    internal static double V(double worldElevationFt, double wallBaseElevationFt) =>
        worldElevationFt - wallBaseElevationFt;

    /// <summary>
    /// The opening's span above the wall base, clamped to the wall's height
    /// when one is known; <c>Clamped</c> is set exactly when the head arrived
    /// above <paramref name="wallHeightFt"/>.
    /// </summary>
    internal static Span? Of(
        double sillWorldFt, double heightFt, double wallBaseElevationFt, double? wallHeightFt)
    {
        // Any non-finite input gives null; a null wall height is allowed and means no clamp.
        if (!double.IsFinite(sillWorldFt) || !double.IsFinite(heightFt) ||
            !double.IsFinite(wallBaseElevationFt) ||
            (wallHeightFt is { } wallHeight && !double.IsFinite(wallHeight)))
            return null;

        // Sill 110 ft over a base of 100 ft, height 7 ft: VStart 10, ideal head 17; with a 15 ft
        // wall, VEnd is 15 and Clamped is true.
        var vs = V(sillWorldFt, wallBaseElevationFt);
        var ideal = vs + heightFt;
        // The comparison is strict, so a head exactly at the wall height is not clamped; VStart
        // itself is never clamped.
        return wallHeightFt is not { } wh
            ? new Span(vs, ideal, Clamped: false)
            : ideal > wh
                ? new Span(vs, wh, Clamped: true)
                : new Span(vs, ideal, Clamped: false);
    }

    internal readonly record struct Span(double VStart, double VEnd, bool Clamped);
}
