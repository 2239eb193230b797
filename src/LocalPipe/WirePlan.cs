namespace Dralelor.RevitPlugin.LocalPipe;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

/// <summary>
/// The create_wire argument parser, deliberately a pure class.
///
/// Like <see cref="GeometryWritePlan"/> this stays under
/// <c>LocalPipe/</c> and opens no transaction. The handler in
/// PipeDispatcher does the Revit-touching work; everything that decides
/// the wire shape lives here.
///
/// Parse validates the arguments and refuses anything malformed before
/// the handler writes anything:
/// - Endpoint connectors come in as element-id + index pairs; only the
///   pair is parsed here.
/// - Out-of-range numbers are errors, not clamps: a non-finite number,
///   or a fractional or negative connector index, is refused.
/// </summary>
internal static class WirePlan
{
    internal const string VerbName = "create_wire";

    internal const string Arc = "arc";
    internal const string Chamfer = "chamfer";

    /// <summary>
    /// The accepted <c>wiringType</c> values; anything else is refused.
    /// </summary>
    internal static readonly string[] ValidWiringTypes = new[] { Arc, Chamfer };

    /// <summary>
    /// The most interior vertices accepted on one wire. Enforced here so
    /// the failure is a clean bad_argument with nothing written.
    /// </summary>
    internal const int MaxPoints = 64;

    /// <summary>
    /// The horizontal tolerance (feet) under which two adjacent vertices
    /// count as coincident. Z is deliberately not compared.
    /// </summary>
    internal const double CoincidentXyFt = 1e-6;

    /// <summary>
    /// Parses and validates everything the dispatcher needs out of the
    /// request, so a test can build the exact argument shape and the
    /// handler re-derives the same Request without duplicating rules.
    /// </summary>
    /// <exception cref="ArgumentException">
    /// Missing or malformed arguments are refused as <c>bad_argument</c>.
    /// </exception>
    internal static Request Parse(JsonNode node)
    {
        // The target view must be named explicitly; the active view is
        // never used.
        if (node["viewId"] is null &&
            string.IsNullOrWhiteSpace(PipeDispatcher.FlexString(node["viewName"])))
        {
            throw new ArgumentException(
                VerbName + " requires 'viewId' or 'viewName' (a floor plan " +
                "or reflected ceiling plan); it does not use the active view.");
        }

        var (units, factor) = GeometryWritePlan.ParseUnits(node);

        // wiringType defaults to arc. It is validated against the accepted
        // values so a typo is a clean refusal instead of silently becoming
        // arc, and whether it was defaulted is kept on the request.
        var rawType = PipeDispatcher.FlexString(node["wiringType"]);
        // Only an absent value counts as defaulted. The flag is taken from the raw value, before
        // any defaulting or lowercasing.
        var wiringTypeDefaulted = rawType is null;
        // Lowercased with the invariant culture, so "ARC" and "Chamfer" are accepted. The refusal
        // below still echoes the caller's raw spelling.
        var wiringType = (rawType ?? Arc).ToLowerInvariant();
        if (!ValidWiringTypes.Contains(wiringType))
        {
            throw PredicateRefusal.Refused(
                "wiring_type_invalid",
                "create_wire: wiringType must be \"arc\" or \"chamfer\" (got " +
                $"\"{rawType}\"). Nothing was written.",
                new Dictionary<string, object?> { ["wiringType"] = rawType, ["validWiringTypes"] = ValidWiringTypes });
        }

        // Interior vertices are scaled to internal feet exactly like every
        // other length; they are not translated.
        var points = ParsePoints(node, factor);
        var start = ParseConnector(node, "startConnector");
        var end = ParseConnector(node, "endConnector");

        // The request is built before the count check because TotalPoints is defined on it, and
        // the refusal reports that same number.
        var request = new Request(points, start, end, wiringType, wiringTypeDefaulted,
            PipeDispatcher.FlexString(node["wireType"]), units);

        // A wire needs at least two vertices in total; both connectors
        // with no free points is allowed.
        if (request.TotalPoints < 2)
        {
            // One free point plus one connector makes two and passes. A single point with no
            // connectors is refused.
            throw PredicateRefusal.Refused(
                "too_few_points",
                $"{VerbName} needs at least two points in total (points plus " +
                $"connectors); got {request.TotalPoints}. Nothing was written.",
                new Dictionary<string, object?> { ["totalPoints"] = request.TotalPoints, ["minimum"] = 2 });
        }

        // Only ADJACENT free vertices are compared, and only in X and Y.
        for (var i = 1; i < points.Count; i++)
        {
            // Points (0,0,0) then (0,0,5) are refused here despite different Z. Equal points[0]
            // and points[2] pass, and connector positions are never compared.
            if (Math.Abs(points[i].X - points[i - 1].X) < CoincidentXyFt &&
                Math.Abs(points[i].Y - points[i - 1].Y) < CoincidentXyFt)
            {
                throw PredicateRefusal.Refused(
                    "points_coincident",
                    $"{VerbName}: points[{i - 1}] and points[{i}] have the same X and Y; Revit rejects a wire with coincident vertices. Nothing was written.",
                    new Dictionary<string, object?> { ["index"] = i });
            }
        }

        return request;
    }

    private static List<Vertex> ParsePoints(JsonNode node, double factor)
    {
        var list = new List<Vertex>();
        // An absent 'points' gives an empty list, which is valid when both connectors supply the
        // two vertices.
        if (node["points"] is null) return list;

        if (node["points"] is not JsonArray arr)
            throw new ArgumentException(VerbName + ": 'points' must be an array of {x, y, z?}.");
        // The limit is checked on the raw array length before any element is parsed, so an
        // oversize array is refused even if its entries are malformed.
        if (arr.Count > MaxPoints)
            throw new ArgumentException(
                $"{VerbName} accepts at most {MaxPoints} points (got {arr.Count}).");

        for (var i = 0; i < arr.Count; i++)
        {
            if (arr[i] is not JsonObject o ||
                !TryNum(o["x"], out var x) || !TryNum(o["y"], out var y))
            {
                throw new ArgumentException(
                    $"{VerbName}: points[{i}] needs numeric 'x' and 'y'.");
            }
            double? z = null;
            if (o["z"] is not null)
            {
                if (!TryNum(o["z"], out var rawZ))
                    throw new ArgumentException($"{VerbName}: points[{i}].z must be a number.");
                // Z is scaled by the same factor as X and Y. A missing z stays null rather than
                // becoming 0.
                z = rawZ * factor;
            }
            list.Add(new Vertex(x * factor, y * factor, z));
        }
        return list;
    }

    private static ConnectorRef? ParseConnector(JsonNode node, string field)
    {
        if (node[field] is null) return null;
        // The Floor comparisons refuse fractions such as 3.5. Only the index must be non-negative.
        // The upper bound keeps the int cast below in range.
        if (node[field] is not JsonObject o ||
            !TryNum(o["elementId"], out var elementId) ||
            !TryNum(o["connectorIndex"], out var index) ||
            elementId != Math.Floor(elementId) ||
            index != Math.Floor(index) ||
            index < 0 || index > int.MaxValue)
        {
            throw new ArgumentException(
                VerbName + ": '" + field +
                "' must be {elementId, connectorIndex} with an integer element id and a non-negative integer index.");
        }
        // Both casts are exact because each value is already a whole number and the index fits in
        // an int.
        return new ConnectorRef((long)elementId, (int)index);
    }

    private static bool TryNum(JsonNode? n, out double d)
    {
        d = 0.0;
        // Anything that is not a JSON number, or is NaN or infinite, fails. A number sent as a
        // string is therefore refused.
        return n is JsonValue v && v.TryGetValue<double>(out d) && double.IsFinite(d);
    }

    /// <summary>
    /// One interior vertex, already scaled to internal feet. Z is null
    /// when the caller left it out.
    /// </summary>
    internal readonly record struct Vertex(double X, double Y, double? Z);

    /// <summary>
    /// One endpoint connector reference: the owning element id and the
    /// connector's index on it.
    /// </summary>
    internal readonly record struct ConnectorRef(long ElementId, int ConnectorIndex);

    /// <summary>
    /// A validated, scale-applied create_wire request.
    /// <see cref="Units"/> is the accepted input spelling of the units.
    /// </summary>
    internal sealed record Request(
        IReadOnlyList<Vertex> Points,
        ConnectorRef? Start,
        ConnectorRef? End,
        string WiringType,
        bool WiringTypeDefaulted,
        string? WireTypeRef,
        string Units)
    {
        /// <summary>The vertices in total: free points plus the
        /// two optional connectors.</summary>
        internal int TotalPoints => Points.Count + (Start is null ? 0 : 1) + (End is null ? 0 : 1);
    }
}
