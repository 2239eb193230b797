using System.Collections.Generic;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// The create_wall wire's report rules, kept off Revit: the note on the
/// wall's location curve and the locationLine entry.
/// </summary>
internal static class CreateWallReport
{
    /// <summary>The notes, one for a wall whose location matches the request
    /// and one for a wall whose location differs.</summary>
    internal const string CurveMatchesNote = // The location curve is the wall's location line: its centerline for every value, the faces sit half the thickness off (Revit API: LocationCurve).
        "'start'/'end' are the wall's location curve, which is its CENTERLINE for every Location Line value; the faces sit half the wall's thickness to either side. The wall's Location Line parameter is reported in locationLine and is metadata only: it says nothing about where a face is.";

    /// <summary>
    /// Used when the built location departs from the request; the capitals put the mismatch ahead
    /// of the centerline rule both notes share.
    /// </summary>
    internal const string CurveDiffersNote =
        "WALL LOCATION DIFFERS FROM THE REQUEST (a wall join trimmed or extended an endpoint) — verify with get_element_geometry before building on it. The location curve is the CENTERLINE; faces sit half the thickness to either side.";

    /// <summary>
    /// The caller decides the match; this only picks the text, so both notes must keep stating the
    /// centerline rule.
    /// </summary>
    internal static string Note(bool locationMatches) => locationMatches ? CurveMatchesNote : CurveDiffersNote;

    /// <summary>locationLine when Revit reports one; the value is the parameter it already is.</summary>
    internal static Dictionary<string, object?>? LocationLine(int? value, string label) =>
        value is { } read ? new Dictionary<string, object?> { ["value"] = read, ["label"] = label } : null;
}
