// MepCurvePlan — the pure, Revit-free decision half of create_mep_curve.
// It touches no Revit type.
//
// Why one verb for pipe / duct / conduit / cable_tray: their argument shapes
// overlap almost entirely — two MEP connectors bridged by one run along a line
// and a level. Only the family's Create call and which fields it takes differ.
//
// The load-bearing refusals are Revit's own contracts, made predicates: a
// pipe/duct/conduit leg has a minimum length (MEPCurve.GetMinLength, 1/12 ft)
// and its Create refuses a shorter run; Pipe.Create and Duct.Create insist on
// a system type while Conduit.Create and CableTray.Create take none; only the
// flex families bend, so only they take 'via'. Each is checked here so the
// caller gets a reason in the contract's own terms before any transaction
// opens.
namespace Dralelor.RevitPlugin.LocalPipe;

using System.Text.Json.Nodes;

internal static class MepCurvePlan
{
    internal const string VerbName = "create_mep_curve";

    internal const string Pipe       = "pipe";
    internal const string Duct       = "duct";
    internal const string Conduit    = "conduit";
    internal const string CableTray  = "cable_tray";
    internal const string FlexDuct   = "flex_duct";
    internal const string FlexPipe   = "flex_pipe";
    /// <summary>
    /// The order here is the order the kind_invalid message and its validKinds detail list.
    /// Contains is an exact, case-sensitive match, which is why the token is lowercased before it
    /// is checked.
    /// </summary>
    internal static readonly string[] ValidKinds =
        [Pipe, Duct, Conduit, CableTray, FlexDuct, FlexPipe];

    /// <summary>
    /// The most 'via' points a flexible run may bend through in one request.
    /// </summary>
    internal const int MaxViaPoints = 32;

    /// <summary>
    /// MEPCurve.GetMinLength() for a pipe, duct or conduit. The predicate
    /// refuses the shorter run before it becomes an exception mid-SubTransaction.
    /// </summary>
    internal const double MinLengthFt = 1.0 / 12.0; // 1 inch

    /// <summary>
    /// Used only to turn foot lengths into the millimetres shown in refusals. For example,
    /// MinLengthFt × 304.8 = 25.4 mm.
    /// </summary>
    private const double MmPerFoot = 304.8;

    /// <summary>Does this family's Revit Create call take a MEPSystemType?</summary>
    internal static bool TakesSystemType(string kind) =>
        kind == Pipe || kind == Duct || kind == FlexDuct || kind == FlexPipe;

    /// <summary>Drop null-valued entries before the dictionary becomes a reply.</summary>
    internal static Dictionary<string, object?> DropNulls(Dictionary<string, object?> reply)
    {
        // The null keys are copied into a list with ToList before any removal, because removing
        // from a Dictionary while enumerating it throws. The same instance is changed and
        // returned.
        foreach (var key in reply.Where(kv => kv.Value == null).Select(kv => kv.Key).ToList())
            reply.Remove(key);
        return reply;
    }

    /// <summary>One parsed, validated request to draw a run.</summary>
    internal sealed record Request(
        string Kind,
        GeometryWritePlan.Vec3 Start,
        GeometryWritePlan.Vec3 End,
        double LengthFt,
        IReadOnlyList<GeometryWritePlan.Vec3> Via,
        string LevelRef,
        string? SystemTypeRef,
        string? CurveTypeRef,
        double? DiameterFt,
        double? WidthFt,
        double? HeightFt,
        string? Units);

    /// <summary>
    /// Decide whether the caller's arguments describe a valid write.
    /// Reads no Element_Ids — which system type and curve type merely exist is
    /// settled by the executor.
    /// </summary>
    /// <exception cref="ArgumentException">Unit, geometry or shape mismatch.</exception>
    /// <exception cref="PredicateRefusal">A refusal the contract promises a reason for.</exception>
    internal static Request Parse(JsonNode node)
    {
        // Lowercasing lets "Pipe" or "PIPE" pass. A null from FlexString becomes the empty string,
        // which fails the check below and is reported as "nothing".
        var kindToken = (PipeDispatcher.FlexString(node["kind"]) ?? "").ToLowerInvariant();
        if (!ValidKinds.Contains(kindToken))
        {
            const string reason = "kind_invalid";
            // When the token is empty, its "kind" entry is null and DropNulls removes it, so the
            // details then carry only validKinds.
            throw PredicateRefusal.Refused(reason,
                $"{VerbName} requires 'kind' to be one of {string.Join(", ", ValidKinds)} (got {(kindToken.Length == 0 ? "nothing" : "\"" + kindToken + "\"")}). Nothing was written.",
                DropNulls(new Dictionary<string, object?>
                {
                    ["kind"] = kindToken.Length == 0 ? null : kindToken,
                    ["validKinds"] = ValidKinds,
                }));
        }

        // Every coordinate and size below is multiplied by this factor, and leg lengths are then
        // compared with the foot-based MinLengthFt, so the factor must bring values into feet.
        var (unitsOut, factor) = GeometryWritePlan.ParseUnits(node);
        var start = GeometryWritePlan.ParseXYZ(node, "start", factor);
        var end   = GeometryWritePlan.ParseXYZ(node, "end", factor);

        // 'via' bends only a flex run. On a rigid family it is refused rather
        // than ignored — a caller who sends it thinks the pass-through is
        // happening, and a silent straight run would push that belief into the
        // designer's model.
        var isFlex = kindToken == FlexDuct || kindToken == FlexPipe;
        // 'via' is parsed before any length check, so a rigid kind carrying 'via' is refused
        // before its geometry is measured.
        var via = ParseVia(node, kindToken, isFlex, factor);

        // The run is start, then the via points in the caller's order, then end. Each consecutive
        // pair is one leg.
        var points = new List<GeometryWritePlan.Vec3> { start };
        points.AddRange(via);
        points.Add(end);

        // lengthFt is the path length along every leg, not the straight start-to-end distance. For
        // example, (0,0,0) → via (1,0,0) → (1,1,0) gives 2 ft, not √2.
        var lengthFt = 0.0;
        for (var i = 1; i < points.Count; i++)
        {
            var leg = Dist(points[i - 1], points[i]);
            // The 1e-9 tolerance treats near-coincident points as the same point. Because this
            // test comes first, a duplicated point is reported as zero_length rather than
            // too_short.
            if (leg < 1e-9)
            {
                throw PredicateRefusal.Refused("zero_length",
                    $"{VerbName}: two consecutive points of the run are the same point. Nothing was written.",
                    new Dictionary<string, object?> { ["lengthMm"] = 0.0 });
            }
            // This minimum is applied to every leg of every kind, flex and cable tray included.
            // For example, a 0.05 ft leg is 15.24 mm, below 25.4 mm, so it is refused.
            if (leg < MinLengthFt)
            {
                // The contract's own minimum, in the caller's displayed
                // millimetres — never the internal 1/12 ft.
                const string reason = "too_short";
                throw PredicateRefusal.Refused(reason,
                    $"{VerbName}: a run leg is {Math.Round(leg * MmPerFoot, 3)} mm; Revit's minimum is {Math.Round(MinLengthFt * MmPerFoot, 2)} mm (1 inch). Nothing was written.",
                    new Dictionary<string, object?>
                    {
                        ["lengthMm"] = Math.Round(leg * MmPerFoot, 3),
                        ["minLengthMm"] = Math.Round(MinLengthFt * MmPerFoot, 2),
                    });
            }
            lengthFt += leg;
        }

        // The level is read only after the geometry passes, so a caller with both a bad geometry
        // and a missing level sees the geometry refusal first.
        var levelRef = GeometryWritePlan.RequireName(node, "level", VerbName);

        // Parse accepts a missing systemType for every kind. Only sending one to a kind that takes
        // none is refused here.
        var systemTypeRef = PipeDispatcher.FlexString(node["systemType"]);
        if (systemTypeRef != null && !TakesSystemType(kindToken))
        {
            // Conduit.Create and CableTray.Create take no system type.
            throw PredicateRefusal.ArgumentNotAllowed("systemType",
                "A " + kindToken.Replace('_', ' ') + " has no system type (Conduit.Create / CableTray.Create take none); drop 'systemType'.");
        }

        // Size returns null when a field is absent, so each HasValue below means the caller
        // actually sent that field.
        var diameterFt = Size(node, "diameter", factor);
        var widthFt = Size(node, "width", factor);
        var heightFt = Size(node, "height", factor);

        // The allowed section fields per kind. The default arm can only be CableTray, since the
        // kind is already validated. The cast on the first arm gives the collection expressions a
        // type.
        var sectionFields = kindToken switch
        {
            Pipe or Conduit or FlexPipe => (string[])["diameter"],
            Duct or FlexDuct => ["diameter", "width", "height"],
            _ => ["width", "height"],
        };
        // Fields are checked in the fixed order diameter, width, height, so the first disallowed
        // field in that order is the one reported.
        foreach (var (field, value) in new (string, double?)[]
                 {
                     ("diameter", diameterFt), ("width", widthFt), ("height", heightFt),
                 })
        {
            if (value.HasValue && !sectionFields.Contains(field))
            {
                throw PredicateRefusal.ArgumentNotAllowed(field,
                    $"A {kindToken.Replace('_', ' ')} takes {string.Join(" / ", sectionFields)}, not '{field}'.");
            }
        }
        // Only a duct or flex duct can get here with both shapes, because the other kinds allow
        // just one.
        if (diameterFt.HasValue && (widthFt.HasValue || heightFt.HasValue))
        {
            throw PredicateRefusal.ArgumentNotAllowed("diameter",
                "Pass 'diameter' (round) OR 'width' + 'height' (rectangular), not both.");
        }
        // A lone width or lone height is a plain ArgumentException, not a PredicateRefusal.
        // Sending neither passes for every kind.
        if (widthFt.HasValue != heightFt.HasValue)
        {
            throw new ArgumentException(
                $"{VerbName}: 'width' and 'height' go together.");
        }

        // curveType is passed through unchecked. Via is empty for every rigid kind, and LengthFt
        // is the summed path length.
        return new Request(kindToken, start, end, lengthFt, via, levelRef,
            systemTypeRef, PipeDispatcher.FlexString(node["curveType"]),
            diameterFt, widthFt, heightFt, unitsOut);
    }

    /// <summary>
    /// 'via' is the draped run: points the flex curve passes through between its
    /// connectors, in order. Empty when the caller sends none.
    /// </summary>
    private static List<GeometryWritePlan.Vec3> ParseVia(JsonNode node, string kind, bool isFlex, double factor)
    {
        var list = new List<GeometryWritePlan.Vec3>();
        // The JsonNode indexer gives null both for a missing 'via' and for an explicit JSON null,
        // so either one yields an empty list.
        if (node["via"] == null) return list;

        if (!isFlex)
        {
            // This refusal comes before the shape check, so any 'via' on a rigid kind is refused,
            // even an empty array.
            throw PredicateRefusal.ArgumentNotAllowed("via",
                "'via' shapes a flexible run; a " + kind.Replace('_', ' ') + " is straight from 'start' to 'end'.");
        }
        if (node["via"] is not JsonArray array)
            throw new ArgumentException($"{VerbName}: 'via' must be an array of {{x, y, z}} points.");
        // An empty array passes this check and gives a flex run with no bends, the same as sending
        // no 'via'.
        if (array.Count > MaxViaPoints)
            throw new ArgumentException($"{VerbName} accepts at most {MaxViaPoints} 'via' points (got {array.Count}).");

        for (var i = 0; i < array.Count; i++)
        {
            if (array[i] is not JsonObject o
                || !TryNum(o["x"], out var x) || !TryNum(o["y"], out var y) || !TryNum(o["z"], out var z))
            {
                throw new ArgumentException($"{VerbName}: via[{i}] needs numeric 'x', 'y' and 'z'.");
            }
            // Via points are scaled by the same factor as start and end, so all legs are measured
            // in one unit.
            list.Add(new GeometryWritePlan.Vec3(x * factor, y * factor, z * factor));
        }
        return list;
    }

    private static bool TryNum(JsonNode? n, out double d)
    {
        // The out parameter must be assigned on every path. It returns false for non-value nodes,
        // non-numeric values, NaN and infinity.
        d = 0;
        return n is JsonValue jv && jv.TryGetValue(out d) && double.IsFinite(d);
    }

    /// <summary>
    /// The straight-line (Euclidean) distance between the two points, in the same units as the
    /// scaled coordinates.
    /// </summary>
    private static double Dist(GeometryWritePlan.Vec3 a, GeometryWritePlan.Vec3 b) =>
        Math.Sqrt(Sq(b.X - a.X) + Sq(b.Y - a.Y) + Sq(b.Z - a.Z));

    private static double? Size(JsonNode node, string field, double factor)
    {
        if (node[field] == null) return null;
        var v = GeometryWritePlan.RequireNumber(node, field, VerbName);
        // Written as !(v > 0) so that NaN, for which every comparison is false, is rejected
        // together with zero and negatives. Infinity is caught separately.
        if (!(v > 0) || double.IsInfinity(v))
            throw new ArgumentException($"{VerbName}: '{field}' must be a positive number.");
        // The value is scaled only after it has passed the positivity check.
        return v * factor;
    }

    private static double Sq(double d) => d * d;
}
