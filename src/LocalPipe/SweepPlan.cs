/*
 * Turns the JSON arguments of a sweep edit into a Spec holding the path, a profile reference, the
 * solid flag and the profile plane, without touching any document. Parse reads units first, so
 * that ReadPoint can scale every coordinate into feet. It then parses the path with ParseCurves or
 * ParseIds, and after that the profile and the options. A curves path is also checked with
 * IsDegenerate per segment and FirstBreak across segments. The returned Parsed has exactly one of
 * Spec, Failure or Break set.
 */
using System.Text.Json.Nodes;
using static Dralelor.RevitPlugin.LocalPipe.FamilyEditPlan;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// Pure arg parsing and structural checks for <c>create_sweep</c> — the sweep-solid family-edit
/// verb: a profile (a named or id'd type of a profile-based family) swept along one in-family
/// path of 1..MaxSegments connected lines and/or arcs, optionally switching kind to void.
/// </summary>
internal static class SweepPlan
{
    /// <summary>
    /// Caps both the curves array and the modelLineIds array: 50 entries pass, 51 fail with
    /// too_many and Limit 50.
    /// </summary>
    internal const int MaxSegments = 50;

    /// <summary>Path points within 1/32 inch (~0.8 mm) are read as connected.</summary>
    internal const double JoinToleranceFt = 0.0026041666666666665;

    /// <summary>Where the sketch plane sits along a reference line's direction.</summary>
    internal static readonly string[] ProfilePlanes = ["start", "end"];

    /// <summary>
    /// These two keys of sweepPath are mutually exclusive; Parse requires exactly one of them.
    /// </summary>
    internal const string SourceCurves = "curves";
    internal const string SourceModelLineIds = "modelLineIds";

    /// <summary>
    /// units?: a unit token (mm); sweepPath: ({curves: Segment[] 1..50} xor {modelLineIds: long[] 1..50});
    /// profile: ({name} xor {symbolId}) — a profile-based type of this family; solid?: bool (true);
    /// profilePlane?: start | end (start).
    /// </summary>
    internal static Parsed Parse(JsonNode node)
    {
        // When 'units' is absent, coordinates are read as millimetres.
        var units = node["units"] == null ? "mm" : FlexText(node["units"])!;
        // A null factor means the token is not recognised; otherwise ReadPoint multiplies each raw
        // coordinate by this factor.
        var factor = UnitFactor(units);
        if (factor is null) return Fail(new FlexArgFailure(
            Field: "units", Reason: "unknown_token", Message: $"unknown units '{units}'.", ValidUnits: UnitTokenList));
        double f = factor.Value;

        if (node["sweepPath"] is not JsonObject path) return Fail(new FlexArgFailure(
            Field: "sweepPath", Reason: "missing", Message: "'sweepPath' must be {curves} or {modelLineIds}."));
        // Presence is tested against null, so a key holding JSON null counts as absent.
        bool hasCurves = path[SourceCurves] != null;
        bool hasIds = path[SourceModelLineIds] != null;
        if (!hasCurves && !hasIds) return Fail(new FlexArgFailure(
            Field: "sweepPath", Reason: "missing", Message: "'sweepPath' needs exactly one of 'curves' or 'modelLineIds'."));
        if (hasCurves && hasIds) return Fail(new FlexArgFailure(
            Field: "sweepPath", Reason: "too_many", Message: "'sweepPath' takes exactly one of 'curves' or 'modelLineIds', not both.",
            Limit: 1, Count: 2));

        List<Segment>? curves = null;
        List<long>? ids = null;
        if (hasCurves)
        {
            var parsed = ParseCurves(path[SourceCurves], f);
            if (parsed.Failure is not null) return Fail(parsed.Failure);
            curves = parsed.Curves!;
            // Only a Curves spec can be checked here: model-line geometry is not in the plan.
            var firstBreak = FirstBreak(curves.Select(c => (c.Start, c.End)).ToList());
            // A gap is not an argument error. It comes back in Break with Spec and Failure both
            // null, and profile and options are not checked. For example, if segment 0 ends at
            // (1,0,0) and segment 1 starts at (1,0.01,0), Break is (0, 0.01).
            if (firstBreak is not null) return new Parsed(Spec: null, Failure: null, Break: firstBreak);
        }
        else
        {
            // Ids are only counted and checked as integers; whether the lines connect cannot be
            // known without the document.
            var parsed = ParseIds(path[SourceModelLineIds]);
            if (parsed.Failure is not null) return Fail(parsed.Failure);
            ids = parsed.Ids!;
        }

        if (node["profile"] is not JsonObject profile) return Fail(new FlexArgFailure(
            Field: "profile", Reason: "missing", Message: "'profile' must be {name} or {symbolId}: a profile family type."));
        string? profileName = profile["name"] is { } pn ? FlexText(pn) : null;
        long? profileSymbolId = null;
        if (profile["symbolId"] is { } sid)
        {
            // The id must be an integral, finite JSON number: 12.0 is accepted as 12, while 12.5,
            // NaN and non-numbers are rejected.
            if (sid is not JsonValue sv || !sv.TryGetValue<double>(out double d) || !double.IsFinite(d) || d % 1 != 0)
                return Fail(new FlexArgFailure(
                    Field: "profile.symbolId", Reason: "not_a_number",
                    Message: "'profile.symbolId' must be an element id (an integer)."));
            profileSymbolId = (long)d;
        }
        if (string.IsNullOrWhiteSpace(profileName)) profileName = null;
        // A blank name was turned into null above, so { name: " " } with no symbolId fails here as
        // missing.
        if (profileName is null && profileSymbolId is null) return Fail(new FlexArgFailure(
            Field: "profile", Reason: "missing", Message: "'profile' needs exactly one of 'name' or 'symbolId'."));
        if (profileName is not null && profileSymbolId is not null) return Fail(new FlexArgFailure(
            Field: "profile", Reason: "too_many", Message: "'profile' takes exactly one of 'name' or 'symbolId', not both.",
            Limit: 1, Count: 2));

        bool solid = true;
        // A missing or null 'solid' keeps the default true, which means a solid; false makes the
        // sweep a void.
        if (node["solid"] != null && !FamilyDoorPlan.TryReadBool(node["solid"], out solid)) return Fail(new FlexArgFailure(
            Field: "solid", Reason: "not_a_number", Message: "'solid' must be true or false."));

        // A present but blank or non-string value becomes an empty string. That fails the check
        // below, as does any casing other than exactly "start" or "end".
        string profilePlane = node["profilePlane"] is not null ? FlexText(node["profilePlane"]) ?? "" : "start";
        if (!ProfilePlanes.Contains(profilePlane)) return Fail(new FlexArgFailure(
            Field: "profilePlane", Reason: "unknown_token", Message: $"unknown profilePlane '{profilePlane}'. Valid: start, end."));

        return new Parsed(
            Spec: new Spec(
                Curves: curves,
                ModelLineIds: ids,
                Solid: solid,
                ProfileName: profileName?.Trim(),
                ProfileSymbolId: profileSymbolId,
                ProfilePlane: profilePlane),
            Failure: null,
            Break: null);
    }

    /// <summary>Parses the curves oneOf (type/start/end/through, feet), rejecting beyond-cap and degenerate segments.</summary>
    private static CurvesResult ParseCurves(JsonNode? node, double factor)
    {
        if (node is not JsonArray arr) return new CurvesResult(null, new FlexArgFailure(
            Field: "sweepPath.curves", Reason: "missing",
            Message: "'sweepPath.curves' must be an array of segments."));
        if (arr.Count == 0) return new CurvesResult(null, new FlexArgFailure(
            Field: "sweepPath.curves", Reason: "empty", Message: "'sweepPath.curves' is empty: at least one segment is required."));
        if (arr.Count > MaxSegments) return new CurvesResult(null, new FlexArgFailure(
            Field: "sweepPath.curves", Reason: "too_many", Limit: MaxSegments, Count: arr.Count,
            Message: $"create_sweep accepts at most {MaxSegments} segments per path."));

        var segments = new List<Segment>(arr.Count);
        for (int i = 0; i < arr.Count; i++)
        {
            // Every failure for this element uses this indexed path, so the error points at the
            // exact segment, for example sweepPath.curves[3].start.x.
            string field = $"sweepPath.curves[{i}]";
            if (arr[i] is not JsonObject obj) return new CurvesResult(null, new FlexArgFailure(
                Field: field, Reason: "missing", Message: $"{field} must be {{type, start, end, through?}}."));
            string? type = FlexText(obj["type"]);
            if (type is null) return new CurvesResult(null, new FlexArgFailure(
                Field: $"{field}.type", Reason: "missing", Message: $"{field}.type is required (line | arc)."));
            // The comparison is case-sensitive after trimming, so "Line" is rejected.
            if (type is not ("line" or "arc")) return new CurvesResult(null, new FlexArgFailure(
                Field: $"{field}.type", Reason: "unknown_token", Message: $"{field}.type '{type}' is not a segment type. Valid: line, arc."));

            var start = ReadPoint(obj["start"], $"{field}.start", factor, out var failure);
            if (failure is not null) return new CurvesResult(null, failure);
            var end = ReadPoint(obj["end"], $"{field}.end", factor, out failure);
            if (failure is not null) return new CurvesResult(null, failure);
            Pt? through = null;
            // A through-point is read only for arcs; one given on a line segment is ignored, and
            // the segment keeps Through null.
            if (type == "arc")
            {
                through = ReadPoint(obj["through"], $"{field}.through", factor, out failure);
                if (failure is not null) return new CurvesResult(null, failure);
            }

            // The degeneracy test runs on points already converted to feet, so the tolerance does
            // not depend on the input units.
            if (IsDegenerate(start, end, through)) return new CurvesResult(null, new FlexArgFailure(
                Field: field, Reason: "degenerate",
                Message: type == "line"
                    ? $"{field} has zero length."
                    : $"{field} is not an arc: zero length, or its through-point lies on the line between start and end."));
            segments.Add(new Segment(start, end, through));
        }
        return new CurvesResult(segments, null);
    }

    /// <summary>Parses <c>sweepPath.modelLineIds</c>; count bounds only — geometry needs the document.</summary>
    private static IdsResult ParseIds(JsonNode? node)
    {
        if (node is not JsonArray arr) return new IdsResult(null, new FlexArgFailure(
            Field: "sweepPath.modelLineIds", Reason: "missing",
            Message: "'sweepPath.modelLineIds' must be an array of element ids."));
        if (arr.Count == 0) return new IdsResult(null, new FlexArgFailure(
            Field: "sweepPath.modelLineIds", Reason: "empty",
            Message: "'sweepPath.modelLineIds' is empty: at least one model line is required."));
        if (arr.Count > MaxSegments) return new IdsResult(null, new FlexArgFailure(
            Field: "sweepPath.modelLineIds", Reason: "too_many", Limit: MaxSegments, Count: arr.Count,
            Message: $"create_sweep accepts at most {MaxSegments} segments per path."));
        var ids = new List<long>(arr.Count);
        for (int i = 0; i < arr.Count; i++)
        {
            if (arr[i] is not JsonValue v || !v.TryGetValue<double>(out double d) || !double.IsFinite(d) || d % 1 != 0)
                return new IdsResult(null, new FlexArgFailure(
                    Field: $"sweepPath.modelLineIds[{i}]", Reason: "not_a_number",
                    Message: $"modelLineIds[{i}] must be an element id (an integer)."));
            ids.Add((long)d);
        }
        return new IdsResult(ids, null);
    }

    /// <summary>
    /// On failure this returns default, which is (0,0,0). Callers must test the out failure before
    /// using the point.
    /// </summary>
    private static Pt ReadPoint(JsonNode? node, string field, double factor, out FlexArgFailure? failure)
    {
        failure = null;
        if (node is not JsonObject obj)
        {
            failure = new FlexArgFailure(
                Field: field, Reason: "missing", Message: $"{field} must be {{x, y, z}}.");
            return default;
        }
        var c = new double[3];
        string[] axes = ["x", "y", "z"];
        for (int a = 0; a < 3; a++)
        {
            // "missing" is reported when the axis key is absent or null; any other non-finite or
            // non-numeric value gets not_a_number.
            if (obj[axes[a]] is not JsonValue v || !v.TryGetValue<double>(out double d) || !double.IsFinite(d))
            {
                failure = new FlexArgFailure(
                    Field: $"{field}.{axes[a]}", Reason: obj[axes[a]] == null ? "missing" : "not_a_number",
                    Message: $"{field}.{axes[a]} must be a number.");
                return default;
            }
            // Each axis is scaled by the unit factor, so with factor f an input x of 100 becomes
            // 100·f feet.
            c[a] = d * factor;
        }
        return new Pt(c[0], c[1], c[2]);
    }

    /// <summary>
    /// Returns the trimmed string, or null for a non-string, an empty value or a whitespace-only
    /// value.
    /// </summary>
    private static string? FlexText(JsonNode? node) =>
        node is JsonValue v && v.TryGetValue<string>(out var s) && !string.IsNullOrWhiteSpace(s) ? s.Trim() : null;

    /// <summary>
    /// Structural degeneracy: a zero-length chord, or an arc whose through-point lies on the line
    /// between start and end within the join tolerance (collinear by distance, not a float angle).
    /// </summary>
    internal static bool IsDegenerate(Pt start, Pt end, Pt? through)
    {
        // A chord within the join tolerance is degenerate for lines and arcs alike.
        double chord = start.DistanceTo(end);
        if (chord <= JoinToleranceFt) return true;
        // Lines have no through-point, so only the chord length applies to them.
        if (through is not { } t) return false;
        // t is the vector from start to through, and e is the vector from start to end.
        double tx = t.X - start.X, ty = t.Y - start.Y, tz = t.Z - start.Z;
        double ex = end.X - start.X, ey = end.Y - start.Y, ez = end.Z - start.Z;
        // |through - start| x chord / |chord| = distance from through to the chord's line.
        double cross =
            System.Math.Sqrt(
                System.Math.Pow(ty * ez - tz * ey, 2) + System.Math.Pow(tz * ex - tx * ez, 2) + System.Math.Pow(tx * ey - ty * ex, 2));
        // Worked example: start (0,0,0), end (2,0,0), through (1,0.001,0). The cross product is
        // (0,0,-0.002), of length 0.002. Dividing by the chord of 2 gives 0.001 ft, which is
        // within the tolerance, so the arc is degenerate.
        return cross / chord <= JoinToleranceFt;
    }

    /// <summary>First in-family connection break over consecutive points, or null. Exposed for the self-test.</summary>
    internal static (int Segment, double OffFt)? FirstBreak(IReadOnlyList<(Pt Start, Pt End)> segments)
    {
        // Only the end of each segment is compared with the start of the next one. Reversed
        // segments count as breaks, a single segment never breaks, and the last end is never
        // compared with the first start.
        for (int i = 0; i + 1 < segments.Count; i++)
        {
            double off = segments[i].End.DistanceTo(segments[i + 1].Start);
            // The returned index names the segment whose end misses, and OffFt is the gap in feet.
            if (off > JoinToleranceFt) return (i, off);
        }
        return null;
    }

    /// <summary>
    /// Builds the failure-only shape of Parsed, with Spec and Break both null.
    /// </summary>
    private static Parsed Fail(FlexArgFailure failure) => new(Spec: null, Failure: failure, Break: null);
    private sealed record CurvesResult(List<Segment>? Curves, FlexArgFailure? Failure);
    private sealed record IdsResult(List<long>? Ids, FlexArgFailure? Failure);

    /// <summary>A point in feet (Revit's internal unit).</summary>
    internal readonly record struct Pt(double X, double Y, double Z)
    {
        /// <summary>
        /// Plain Euclidean distance in feet, used both for chord length and for gaps between
        /// segments.
        /// </summary>
        internal double DistanceTo(Pt o) =>
            Math.Sqrt((X - o.X) * (X - o.X) + (Y - o.Y) * (Y - o.Y) + (Z - o.Z) * (Z - o.Z));
    }

    /// <summary>One path segment, points in feet; Through set for arcs only.</summary>
    internal sealed record Segment(Pt Start, Pt End, Pt? Through);

    /// <summary>
    /// On success exactly one of Curves and ModelLineIds is non-null, and likewise exactly one of
    /// ProfileName and ProfileSymbolId; ProfilePlane is always "start" or "end".
    /// </summary>
    internal sealed record Spec(
        List<Segment>? Curves,
        List<long>? ModelLineIds,
        bool Solid,
        string? ProfileName,
        long? ProfileSymbolId,
        string ProfilePlane);

    /// <param name="Break">A Curves path that is not connected in-family, checked without the document.</param>
    internal sealed record Parsed(Spec? Spec, FlexArgFailure? Failure, (int Segment, double OffFt)? Break);
}
