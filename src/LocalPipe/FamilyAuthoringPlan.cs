/*
 * Turns the JSON arguments of the add_extrusion and add_nested_family edits into typed specs,
 * converting lengths with a units factor and rejecting bad input by throwing a
 * FamilyOpArgumentException that wraps a FlexArgFailure naming the field path, such as
 * edits[i].profile.polygon[2].x. ParseExtrusion and ParseNested each read units first, then
 * validate their fields in a fixed order, so the first problem found is the one reported. Both
 * build a Description string that converts lengths back to the caller's units. ParseExtrusion gets
 * its outline checks from PolygonProblem, which uses the Same, Cross, OnSegment and Crosses
 * helpers. ParseCategory instead returns its failure next to a default token, and the category
 * table maps wire tokens to OST names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dralelor.RevitPlugin.LocalPipe;

// The parse layer for the family-authoring ops that needs no Revit document: the op names,
// the category wire vocabulary, the unit converter, and the argument-shape parsers for
// add_extrusion and add_nested_family, which reject a malformed value with a FlexArgFailure.
internal static class FamilyAuthoringPlan
{
    // The wire tokens.
    internal const string OpAddExtrusion = "add_extrusion";
    internal const string OpAddNested = "add_nested_family";

    internal const string RefLevelName = "Ref. Level";

    // The extrusion bounds.
    internal const int MinPolygonPoints = 3;
    /// <summary>
    /// Checked after a duplicated closing vertex is dropped, so a 51-point list whose last point
    /// repeats the first still passes.
    /// </summary>
    internal const int MaxPolygonPoints = 50;

    /// Revit draws nothing below this length.
    internal const double MinEdgeFt = 0.0026041666666666665; // 1/32 inch

    internal const string RejectedCategoryNotSettable = "category_not_settable";

    // The wire vocabulary. A model is the default.
    internal const string DefaultCategory = "generic_models";

    // Which of an address's two fields the parse error names.
    internal const string LibraryRefWithFile = "with_file";

    // Token -> OST name.
    private static readonly (string Token, string Ost)[] Categories =
    [
        ("generic_models", "OST_GenericModel"),
        ("sprinklers", "OST_Sprinklers"),
        ("lighting_fixtures", "OST_LightingFixtures"),
        ("mep_ancillary_framing", "OST_MEPAncillaryFraming"),
        ("structural_truss", "OST_StructuralTruss"),
        ("structural_stiffener", "OST_StructuralStiffener"),
        ("bridge_framing", "OST_BridgeFraming"),
        ("bridge_girders", "OST_BridgeGirders"),
        ("bridge_cables", "OST_BridgeCables"),
        ("bridge_framing_cross_bracing", "OST_BridgeFramingCrossBracing"),
        ("bridge_framing_diaphragms", "OST_BridgeFramingDiaphragms"),
        ("bridge_framing_trusses", "OST_BridgeFramingTrusses"),
    ];

    /// <summary>
    /// Builds a new list on each read, in table order; ParseCategory joins it into the "Valid:"
    /// part of its message.
    /// </summary>
    internal static IReadOnlyList<string> CategoryTokens => [..Categories.Select(c => c.Token)];

    /// <summary>
    /// Matches the token exactly and case-sensitively, and returns the first OST name found or null
    /// when no row matches.
    /// </summary>
    internal static string? OstName(string token) => Categories.Where(c => c.Token == token).Select(c => c.Ost).FirstOrDefault();

    // ---------------------------------------------------------------------
    // fields and units
    // ---------------------------------------------------------------------

    /// Resolves 'category', which defaults to "generic_models" when absent. An unknown token
    /// is an argument failure rather than a guess.
    internal static (string Token, FamilyEditPlan.FlexArgFailure? Error) ParseCategory(JsonNode? raw)
    {
        // An absent property and an explicit JSON null both reach here as null, so both give the
        // default category without an error.
        if (raw is null)
            return (DefaultCategory, null);
        // A value that is not a string, such as a number, leaves token null, and the message then
        // quotes the raw JSON text instead.
        var token = raw is JsonValue jv && jv.TryGetValue<string>(out var s) ? s : null;
        if (token is not null && OstName(token) is not null)
            return (token, null);
        // On failure the default token is still returned next to the error, so the caller must
        // check Error before it uses Token.
        return (DefaultCategory, new FamilyEditPlan.FlexArgFailure("category", "unknown_token",
            $"new_family: unknown category '{token ?? raw.ToJsonString()}'. Valid: {string.Join(", ", CategoryTokens)}.", null, null, null));
    }

    /// <summary>
    /// Builds the exception rather than throwing it, so each call site can write throw Shape(...);
    /// limit and count go with too_many, and validUnits goes with an unknown units token.
    /// </summary>
    private static FamilyOpArgumentException Shape(string field, string reason, string message, int? limit = null, int? count = null,
        IReadOnlyList<string>? validUnits = null)
        => new(new FamilyEditPlan.FlexArgFailure(field, reason, message, limit, count, validUnits));

    private static bool TryNumber(JsonNode? n, out double d)
    {
        // The out value must be set before the pattern test, because the TryGetValue call runs
        // only when n is a JsonValue.
        d = 0;
        // Rejects NaN and the infinities as well as anything that is not a numeric JSON value.
        return n is JsonValue v && v.TryGetValue<double>(out d) && double.IsFinite(d);
    }

    private static bool TryBool(JsonNode? n, out bool b)
    {
        b = false;
        return n is JsonValue v && v.TryGetValue<bool>(out b);
    }

    /// 'units' defaults to mm, and an unknown token is a FlexArgFailure naming the full list
    /// so the caller can correct it rather than mis-scale.
    private static (string Token, double Factor) ParseUnits(JsonNode? o, int i, string op)
    {
        // A missing 'units' (or a null object) means "mm". A non-string value becomes "?", which
        // then appears in the error message. A string is lowercased, so "MM" behaves like "mm".
        var token = o?["units"] is { } u
            ? (u is JsonValue jv && jv.TryGetValue<string>(out var s) ? s.ToLowerInvariant() : "?")
            : "mm";
        if (FamilyEditPlan.UnitFactor(token) is { } factor)
            return (token, factor);
        throw Shape($"edits[{i}].units", "unknown_token", $"{op}: unknown units '{token}'.", validUnits: FamilyEditPlan.UnitTokenList);
    }

    /// A length must be finite, positive, and at least MinEdgeFt once converted.
    private static double Positive(JsonNode? o, string key, int i, string path, string op, double factor)
    {
        // The checks run in order: missing, then not a number, then too small, so a non-numeric
        // zero is reported as not_a_number.
        if (o?[key] is not { } value)
            throw Shape(path, "missing", $"{op}: '{key}' is required.");
        if (!TryNumber(value, out var raw))
            throw Shape(path, "not_a_number", $"{op}: '{key}' is not a number.");
        // The size test uses the converted value. With a factor of 1, 0.002 fails because it is
        // below about 0.0026, while 0.003 passes.
        if (raw <= 0 || raw * factor < MinEdgeFt)
            throw Shape(path, "degenerate", $"{op}: '{key}' must be greater than 0 and not smaller than 1/32 inch.");
        // Returns the value already multiplied by the factor, so callers must divide by factor
        // again to show it in the caller's units.
        return raw * factor;
    }

    /// <summary>
    /// Rounds to at most three decimals with the invariant culture and drops trailing zeros: 2.5
    /// gives "2.5" and 1.23456 gives "1.235".
    /// </summary>
    private static string Num(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    // ---------------------------------------------------------------------
    // add_extrusion
    // ---------------------------------------------------------------------

    internal readonly record struct Pt(double X, double Y);

    /// <summary>
    /// Profile, HeightFt and BaseOffsetFt hold converted values; Description is the human-readable
    /// summary in the caller's units.
    /// </summary>
    internal sealed record ExtrusionSpec(
        IReadOnlyList<Pt> Profile, double HeightFt, double BaseOffsetFt, bool Solid, string Description);

    internal static ExtrusionSpec ParseExtrusion(JsonNode? o, int i)
    {
        // Units are parsed before anything else, so a bad units token is reported even when the
        // profile is also wrong.
        var (units, factor) = ParseUnits(o, i, OpAddExtrusion);

        var path = $"edits[{i}].profile";
        if (o?["profile"] is not JsonObject profile)
            throw Shape(path, "missing", "add_extrusion: 'profile' is required ({rectangle} or {polygon}).");
        // Counts which of the two keys carry a non-null value; sending both gives too_many with
        // count 2.
        var have = new[] { "rectangle", "polygon" }.Where(k => profile[k] is not null).ToList();
        if (have.Count == 0)
            throw Shape(path, "missing", "add_extrusion: 'profile' takes one of rectangle or polygon.");
        if (have.Count > 1)
            throw Shape(path, "too_many", "add_extrusion: 'profile' takes exactly one of rectangle or polygon.", limit: 1, count: have.Count);

        var pts = new List<Pt>();
        string geometry;
        if (have[0] == "rectangle")
        {
            var rpath = $"{path}.rectangle";
            if (profile["rectangle"] is not JsonObject r)
                throw Shape(rpath, "missing", "add_extrusion: 'rectangle' is {width, depth}.");
            // Width and depth come back already converted, while the center is converted
            // separately below once it has been read.
            var width = Positive(r, "width", i, $"{rpath}.width", OpAddExtrusion, factor);
            var depth = Positive(r, "depth", i, $"{rpath}.depth", OpAddExtrusion, factor);
            var cx = 0.0;
            var cy = 0.0;
            // A missing center axis keeps 0; only a present value that is not a number is an
            // error.
            if (r["centerX"] is not null && !TryNumber(r["centerX"], out cx))
                throw Shape($"{rpath}.centerX", "not_a_number", "add_extrusion: 'centerX' is not a number.");
            if (r["centerY"] is not null && !TryNumber(r["centerY"], out cy))
                throw Shape($"{rpath}.centerY", "not_a_number", "add_extrusion: 'centerY' is not a number.");
            cx *= factor;
            cy *= factor;
            // The corners run counter-clockwise from the lower left. With a factor of 1, width 4,
            // depth 2 and center (1, 0), they are (-1,-1), (3,-1), (3,1), (-1,1).
            pts.Add(new Pt(cx - width / 2, cy - depth / 2));
            pts.Add(new Pt(cx + width / 2, cy - depth / 2));
            pts.Add(new Pt(cx + width / 2, cy + depth / 2));
            pts.Add(new Pt(cx - width / 2, cy + depth / 2));
            // Divides by the factor again so the text shows the numbers the caller sent, such as
            // "rectangle 4 x 2 mm".
            geometry = $"rectangle {Num(width / factor)} x {Num(depth / factor)} {units}";
        }
        else
        {
            var ppath = $"{path}.polygon";
            if (profile["polygon"] is not JsonArray poly)
                throw Shape(ppath, "missing", "add_extrusion: 'polygon' is an array of {x, y} points.");
            // Every entry must be an object with numeric x and y; a non-object entry fails on its
            // x with not_a_number.
            for (var k = 0; k < poly.Count; k++)
            {
                var point = poly[k] as JsonObject;
                if (!TryNumber(point?["x"], out var px))
                    throw Shape($"{ppath}[{k}].x", "not_a_number", $"{OpAddExtrusion}: polygon[{k}].x is not a number.");
                if (!TryNumber(point?["y"], out var py))
                    throw Shape($"{ppath}[{k}].y", "not_a_number", $"{OpAddExtrusion}: polygon[{k}].y is not a number.");
                pts.Add(new Pt(px * factor, py * factor));
            }

            // Strip a duplicated closing vertex before the point-count checks.
            if (pts.Count > 1 && Same(pts[0], pts[^1], MinEdgeFt))
                pts.RemoveAt(pts.Count - 1);
            // An empty or short polygon passes this test and is rejected by PolygonProblem as
            // having fewer than 3 distinct points.
            if (pts.Count > MaxPolygonPoints)
                throw Shape(ppath, "too_many",
                    $"{OpAddExtrusion}: a polygon takes at most {MaxPolygonPoints} points.", limit: MaxPolygonPoints, count: pts.Count);

            if (PolygonProblem(pts) is { } why)
                throw Shape(ppath, "degenerate", $"add_extrusion: the polygon is degenerate ({why}).");
            geometry = $"polygon of {pts.Count} points";
        }

        // Height is checked after the profile, so a profile error hides a missing height.
        var height = Positive(o, "height", i, $"edits[{i}].height", OpAddExtrusion, factor);
        var baseOffset = 0.0;
        if (o?["baseOffset"] is not null)
        {
            // Unlike height, baseOffset has no sign or size test, so zero and negative offsets are
            // accepted.
            if (!TryNumber(o["baseOffset"], out baseOffset))
                throw Shape($"edits[{i}].baseOffset", "not_a_number", "add_extrusion: 'baseOffset' is not a number.");
            baseOffset *= factor;
        }
        var solid = true;
        // Solid defaults to true, so a void extrusion needs an explicit false. A non-boolean is
        // reported with the reason not_a_number.
        if (o?["solid"] is not null && !TryBool(o["solid"], out solid))
            throw Shape($"edits[{i}].solid", "not_a_number", "add_extrusion: 'solid' must be true or false.");

        // Example with a factor of 1: "add a solid extrusion, rectangle 4 x 2 mm, 100 mm high".
        // The base offset part appears only when the offset is not zero.
        return new ExtrusionSpec(pts, height, baseOffset, solid,
            $"add a {(solid ? "solid" : "void")} extrusion, {geometry}, {Num(height / factor)} {units} high" +
            (baseOffset == 0 ? "" : $", base offset {Num(baseOffset / factor)} {units}"));
    }

    /// The reason a closed polygon must refuse to build, or null when it is usable. Collinear,
    /// repeated, and crossing outlines are all rejected. A duplicated closing vertex is stripped first.
    internal static string? PolygonProblem(IReadOnlyList<Pt> input)
    {
        // Works on a copy, so the caller's list keeps its closing vertex if it had one.
        var pts = new List<Pt>(input);
        if (pts.Count > 1 && Same(pts[0], pts[^1], MinEdgeFt))
            pts.RemoveAt(pts.Count - 1);

        // Points count as the same when both coordinates differ by less than MinEdgeFt. Any such
        // pair, adjacent or not, gives "a point is repeated".
        var distinct = new List<Pt>();
        foreach (var p in pts)
            if (!distinct.Any(q => Same(p, q, MinEdgeFt)))
                distinct.Add(p);
        if (distinct.Count < MinPolygonPoints)
            return "fewer than 3 distinct points";
        if (distinct.Count != pts.Count)
            return "a point is repeated";

        // Shoelace
        var twice = 0.0;
        // Twice the signed area. For the unit square (0,0),(1,0),(1,1),(0,1), the terms are 0, 1,
        // 1 and 0, so the sum is 2. Points on one line add to 0, and the sign depends only on
        // winding.
        for (var k = 0; k < pts.Count; k++)
        {
            var a = pts[k];
            var b = pts[(k + 1) % pts.Count];
            twice += a.X * b.Y - b.X * a.Y;
        }
        if (Math.Abs(twice) < 1e-9)
            return "all points are collinear";

        // Self-intersection: every pair of non-adjacent edges.
        const double Eps = 1e-9;
        // Edge k runs from pts[k] to pts[k+1], wrapping to pts[0]. Pairs that share a vertex are
        // skipped, including the first and last edges. A triangle therefore has no pair to test.
        for (var a = 0; a < pts.Count; a++)
            for (var b = a + 1; b < pts.Count; b++)
            {
                if (b == a + 1 || (a == 0 && b == pts.Count - 1))
                    continue;
                if (Crosses(pts[a], pts[(a + 1) % pts.Count], pts[b], pts[(b + 1) % pts.Count], Eps))
                    return "the polygon crosses itself";
            }
        return null;
    }

    /// <summary>
    /// Half the absolute shoelace sum, so the result does not depend on winding; the unit square
    /// above gives 1.
    /// </summary>
    internal static double Area(IReadOnlyList<Pt> pts)
    {
        var twice = 0.0;
        for (var k = 0; k < pts.Count; k++)
        {
            var a = pts[k];
            var b = pts[(k + 1) % pts.Count];
            twice += a.X * b.Y - b.X * a.Y;
        }
        return Math.Abs(twice) / 2;
    }

    /// <summary>
    /// Compares the two axes separately, which makes the tolerance a square box around the point
    /// rather than a circle.
    /// </summary>
    private static bool Same(Pt a, Pt b, double eps) => Math.Abs(a.X - b.X) < eps && Math.Abs(a.Y - b.Y) < eps;

    // Proper-crossing test for 2D segments, with a colinear-overlap check.
    private static double Cross(Pt o, Pt a, Pt b) => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);

    /// <summary>
    /// Only a bounding-box test; Crosses calls it only after the cross product shows the point is
    /// on the segment's line.
    /// </summary>
    private static bool OnSegment(Pt a, Pt b, Pt p, double eps)
        => Math.Min(a.X, b.X) - eps <= p.X && p.X <= Math.Max(a.X, b.X) + eps
            && Math.Min(a.Y, b.Y) - eps <= p.Y && p.Y <= Math.Max(a.Y, b.Y) + eps;

    /// <summary>
    /// The first test finds a proper crossing, where each segment's ends lie strictly on opposite
    /// sides of the other's line. The second catches touching or overlapping segments, where an
    /// endpoint lies on the other's line and within its bounds.
    /// </summary>
    private static bool Crosses(Pt p1, Pt p2, Pt p3, Pt p4, double eps)
    {
        var d1 = Cross(p3, p4, p1);
        var d2 = Cross(p3, p4, p2);
        var d3 = Cross(p1, p2, p3);
        var d4 = Cross(p1, p2, p4);
        if (((d1 > eps && d2 < -eps) || (d1 < -eps && d2 > eps))
            && ((d3 > eps && d4 < -eps) || (d3 < -eps && d4 > eps)))
            return true;
        return (Math.Abs(d1) <= eps && OnSegment(p3, p4, p1, eps))
            || (Math.Abs(d2) <= eps && OnSegment(p3, p4, p2, eps))
            || (Math.Abs(d3) <= eps && OnSegment(p1, p2, p3, eps))
            || (Math.Abs(d4) <= eps && OnSegment(p1, p2, p4, eps));
    }

    // ---------------------------------------------------------------------
    // add_nested_family
    // ---------------------------------------------------------------------

    internal readonly record struct Pt3(double X, double Y, double Z);

    /// At most one of nested ("Family : Type") and symbolId may be given. file or a library
    /// reference addresses the family to load.
    internal sealed record NestedSpec(string? Nested, long? SymbolId, string? File, bool Place, Pt3 Location,
        double RotationDeg, bool Shared, string Description)
    {
        internal string? FullFile { get; init; }

        /// The LibraryRef the caller sent, reported back as 'loadedFrom'.
        internal LibraryRef? Library { get; init; }
    }

    /// The addressed family file: a library root's index and the path relative to that root.
    internal sealed record LibraryRef(int RootIndex, string RelativePath);

    /// <summary>
    /// Field checks run in this order: units, place, fields forbidden when not placing, nested,
    /// symbolId, file, libraryRef, the nested/symbolId count, location, rotation and shared.
    /// </summary>
    internal static NestedSpec ParseNested(JsonNode? o, int i)
    {
        var (units, factor) = ParseUnits(o, i, OpAddNested);

        var place = true;
        if (o?["place"] is not null && !TryBool(o["place"], out place))
            throw Shape($"edits[{i}].place", "not_a_number", "add_nested_family: 'place' must be true or false.");

        // When 'place' is false these fields have no meaning, so they are refused rather than ignored.
        if (!place)
            foreach (var key in new[] { "location", "rotationDeg", "shared" })
                if (o?[key] is not null)
                    throw new FamilyOpArgumentException($"edits[{i}].{key}", $"add_nested_family: '{key}' is not allowed when 'place' is false.", null);

        string? nested = null;
        if (o?["nested"] is not null)
        {
            // The value must be a non-blank string and is trimmed; an empty or whitespace-only
            // string is reported as missing.
            nested = o["nested"] is JsonValue nv && nv.TryGetValue<string>(out var ns) && !string.IsNullOrWhiteSpace(ns) ? ns.Trim() : null;
            if (nested is null)
                throw Shape($"edits[{i}].nested", "missing", "add_nested_family: 'nested' is a \"Family : Type\" string.");
        }
        long? symbolId = null;
        if (o?["symbolId"] is not null)
        {
            // Accepts any finite number with no fraction, so 12 and 12.0 pass while 12.5 is
            // rejected.
            if (!TryNumber(o["symbolId"], out var sid) || sid != Math.Floor(sid))
                throw Shape($"edits[{i}].symbolId", "not_a_number", "add_nested_family: 'symbolId' is not an integer.");
            symbolId = (long)sid;
        }
        string? file = null;
        if (o?["file"] is not null)
        {
            file = o["file"] is JsonValue fv && fv.TryGetValue<string>(out var fs) && !string.IsNullOrWhiteSpace(fs) ? fs.Trim() : null;
            if (file is null)
                throw Shape($"edits[{i}].file", "missing", "add_nested_family: 'file' is a Families/<name>.rfa path.");
        }
        // Passing hasFile lets ParseLibraryRef refuse a request that sends both file and
        // libraryRef.
        var library = ParseLibraryRef(o, i, hasFile: file is not null);

        var given = (nested is not null ? 1 : 0) + (symbolId is not null ? 1 : 0);
        if (given > 1)
            throw Shape($"edits[{i}]", "too_many", "add_nested_family: pass exactly one of 'nested' or 'symbolId'.", limit: 1, count: given);
        // A load without placing may stand alone when it names a file or a library reference;
        // placing needs 'nested' or 'symbolId'.
        if (given == 0 && (file is null && library is null || place))
            throw Shape($"edits[{i}].nested", "missing", "add_nested_family: 'nested' (\"Family : Type\") or 'symbolId' is required.");

        var loaction = new Pt3(0, 0, 0);
        if (o?["location"] is not null)
        {
            var axis = o["location"] as JsonObject;
            // Reads axis only when called, which happens after the null check below; a missing
            // axis stays at 0 and a present one is multiplied by the factor.
            double Axis(string a)
            {
                if (axis![a] is null)
                    return 0.0;
                if (!TryNumber(axis[a], out var v))
                    throw Shape($"edits[{i}].location.{a}", "not_a_number", $"add_nested_family: location.{a} is not a number.");
                return v * factor;
            }
            if (axis is null)
                throw Shape($"edits[{i}].location", "missing", "add_nested_family: 'location' is {x, y, z}.");
            loaction = new Pt3(Axis("x"), Axis("y"), Axis("z"));
        }

        // Rotation is in degrees and is not scaled by the units factor.
        var rotation = 0.0;
        if (o?["rotationDeg"] is not null && !TryNumber(o["rotationDeg"], out rotation))
            throw Shape($"edits[{i}].rotationDeg", "not_a_number", "add_nested_family: 'rotationDeg' is not a number.");

        var shared = false;
        if (o?["shared"] is not null && !TryBool(o["shared"], out shared))
            throw Shape($"edits[{i}].shared", "not_a_number", "add_nested_family: 'shared' must be true or false.");

        // The label used when nothing names the type is "type id 42" for symbolId 42, or the plain
        // word "family".
        var label = nested ?? (symbolId is long id ? "type id " + id : "family");
        // When not placing without a library reference, the text names the file, falling back to
        // the label. When placing, the location is shown in the caller's units, and rotation and
        // shared are added only when set.
        var description = !place
            ? (library is null ? $"load '{file ?? label}' without placing it" : $"load {(nested is null ? "" : "'" + nested + "' ")}from the library (root {library.RootIndex}, {library.RelativePath}) without placing it")
            : $"nest '{label}' at ({Num(loaction.X / factor)}, {Num(loaction.Y / factor)}, {Num(loaction.Z / factor)}) {units}" +
            (rotation == 0 ? "" : $", rotated {Num(rotation)} degrees") +
            (shared ? ", marked shared" : "");

        // The library reference goes in through the init property so StampLoadedFrom can report it
        // back later.
        return new NestedSpec(nested, symbolId, file, place, loaction, rotation, shared, description) { Library = library };
    }

    /// The library address, or null when 'libraryRef' was not sent. It may not be combined with 'file'.
    private static LibraryRef? ParseLibraryRef(JsonNode? o, int i, bool hasFile)
    {
        // When 'libraryRef' is absent or JSON null, the result is null with no error.
        if (o?["libraryRef"] is not { } raw)
            return null;
        if (hasFile)
            throw new FamilyOpArgumentException($"edits[{i}].libraryRef",
                "add_nested_family: pass exactly one of 'file' or 'libraryRef'.", LibraryRefWithFile);
        if (raw is not JsonObject r)
            throw Shape($"edits[{i}].libraryRef", "missing",
                "add_nested_family: 'libraryRef' is {rootIndex, relativePath}, a library search's reference.");
        // The range and fraction checks ensure the int cast below keeps the value exactly; for
        // example, 2.0 becomes 2, while -1 and 2.5 fail.
        if (!TryNumber(r["rootIndex"], out var rootIndex) || rootIndex < 0 || rootIndex != Math.Floor(rootIndex) || rootIndex > int.MaxValue)
            throw Shape($"edits[{i}].libraryRef.rootIndex", "not_a_number", "add_nested_family: libraryRef.rootIndex is a non-negative integer.");
        // Unlike 'file', the relative path is kept untrimmed once it is known not to be blank.
        var relativePath = r["relativePath"] is JsonValue v && v.TryGetValue<string>(out var raw2) && !string.IsNullOrWhiteSpace(raw2) ? raw2 : null;
        if (relativePath is null)
            throw Shape($"edits[{i}].libraryRef.relativePath", "missing", "add_nested_family: libraryRef.relativePath is the path inside the library root.");
        return new LibraryRef((int)rootIndex, relativePath);
    }

    /// Adds 'loadedFrom' to the row when the spec carries a library reference.
    internal static void StampLoadedFrom(NestedSpec spec, Dictionary<string, object?> row)
    {
        // Changes the row only when a library reference is present, and it replaces any existing
        // 'loadedFrom' entry.
        if (spec.Library is { } library)
            row["loadedFrom"] = new Dictionary<string, object?> { ["rootIndex"] = library.RootIndex, ["relativePath"] = library.RelativePath };
    }

    /// Splits 'nested' on its first colon, trimming both parts; a later colon stays with the
    /// second part. Without a colon the first part is null and the whole trimmed string is the second.
    internal static (string? Category, string Family) SplitNested(string nested)
    {
        // For "Doors : Single Flush" this gives ("Doors", "Single Flush"), and for "A:B:C" it
        // gives ("A", "B:C").
        var at = nested.IndexOf(':');
        return at < 0 ? (null, nested.Trim()) : (nested[..at].Trim(), nested[(at + 1)..].Trim());
    }
}
