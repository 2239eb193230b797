using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// The <c>create_area_or_space</c> verb's parsed request and its named rejections, factored out of the pipe dispatcher so the
/// dispatcher stays one readable pipeline.
/// </summary>
/// <remarks>
/// <c>create_area_or_space</c> carries both Revit concepts over one contract: <c>kind:"space"</c> is a space placed at a
/// point on a level; <c>kind:"area"</c> is an area, optionally bounded by a profile and against a named area scheme.
/// <para>
/// Supplying an argument on the wrong kind is an explicit <c>argument_not_allowed</c> naming why, never a silent ignore.
/// </para>
/// </remarks>
internal static class AreaSpacePlan
{
    /// <summary>Verb name, used by every rejection's <c>verb</c> field.</summary>
    internal const string VerbName = "create_area_or_space";

    /// <summary>The <c>kind</c> value that selects a space.</summary>
    internal const string KindSpace = "space";

    /// <summary>The <c>kind</c> value that selects an area.</summary>
    internal const string KindArea = "area";

    /// <summary>
    /// Parses <c>create_area_or_space</c>'s payload, with the kind-coupling invariants validated up front so the
    /// handler never has to anticipate a rejection mid-write.
    /// </summary>
    /// <remarks>
    /// Coupling invariants:
    /// <list type="bullet">
    /// <item><c>areaScheme</c> only with <c>kind:"area"</c>.</item>
    /// <item>a <c>boundary</c> only with <c>kind:"area"</c>; it is a single closed loop that must enclose <c>at</c>.</item>
    /// </list>
    /// A <c>level</c> name is required.
    /// </remarks>
    internal static Request Parse(JsonNode node)
    {
        // Trimmed and lower-cased, so " Space " and "AREA" both pass; a missing kind becomes empty
        // and is reported as "nothing".
        var kind = (PipeDispatcher.FlexString(node["kind"]) ?? "").Trim().ToLowerInvariant();
        // Kind is checked first, so a bad kind is reported before any unit, point or level error.
        if (kind != KindSpace && kind != KindArea)
            throw PredicateRefusal.Refused("kind_invalid",
                "create_area_or_space requires 'kind' to be \"space\" or \"area\" (got "
                + (kind.Length == 0 ? "nothing" : $"\"{kind}\"") + "). A room is create_room. Nothing was written.",
                MepCurvePlan.DropNulls(new Dictionary<string, object?>
                {
                    ["kind"] = kind.Length == 0 ? null : kind,
                    ["validKinds"] = new[] { KindSpace, KindArea },
                }));

        // Units are parsed before 'at' because the point is read through the returned scale.
        var (userUnits, scale) = GeometryWritePlan.ParseUnits(node);
        var at = GeometryWritePlan.ParseXY(node, "at", scale);

        var level = GeometryWritePlan.RequireName(node, "level", VerbName);

        var name = PipeDispatcher.FlexString(node["name"]);
        var number = PipeDispatcher.FlexString(node["number"]);
        var areaScheme = PipeDispatcher.FlexString(node["areaScheme"]);
        // Only presence counts: a missing or JSON-null boundary is absent, while any other value,
        // even an empty array, counts as sent.
        var hasBoundary = node["boundary"] is not null;

        // These refusals run before the profile is parsed, so a space sent with a malformed
        // boundary is refused as argument_not_allowed rather than as a profile error.
        if (kind == KindSpace)
        {
            if (areaScheme is not null)
                throw PredicateRefusal.ArgumentNotAllowed("areaScheme",
                    "'areaScheme' applies to kind \"area\" only.");
            if (hasBoundary)
                throw PredicateRefusal.ArgumentNotAllowed("boundary",
                    "'boundary' applies to kind \"area\" only; a space is bounded by walls and other room-bounding elements.");
        }

        GeometryWritePlan.ParsedProfile? boundary = null;
        if (hasBoundary)
        {
            var parsed = GeometryWritePlan.ParseProfile(node, VerbName).Item1;
            if (parsed.Holes.Count > 0)
                throw PredicateRefusal.ArgumentNotAllowed("holes",
                    "create_area_or_space: a boundary is a single closed loop, pass only 'boundary'.");
            // An area without a boundary skips this test; with one, 'at' must fall inside the
            // outer loop.
            if (!GeometryWritePlan.PointInPolygon(at, parsed.Outer))
                throw new ArgumentException(
                    "create_area_or_space: 'at' lies outside 'boundary'; the area would not be enclosed. Nothing was written.");
            boundary = parsed;
        }

        // Kind goes out already lower-cased; Boundary stays null for a space and for an area sent
        // without one.
        return new Request(kind, level, at, name, number, areaScheme, boundary, userUnits);
    }

    /// <summary>
    /// The parsed request: every <c>*Ref</c> is the caller's name string, resolved later on the API thread.
    /// </summary>
    internal sealed record Request(
        string Kind,
        string LevelRef,
        GeometryWritePlan.Pt At,
        string? Name,
        string? Number,
        string? AreaSchemeRef,
        GeometryWritePlan.ParsedProfile? Boundary,
        string Units);
}
