using System.Text.Json.Nodes;
using Dralelor.RevitPlugin.Revit;
using Dralelor.RevitPlugin.Support;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// connect_mep_fitting — connect existing ducts or pipes with an API-created fitting: elbow,
/// transition, union, tee, cross, or takeoff. Revit makes the geometry; the fitting's
/// connectors join the named ones. A connector is addressed as {elementId, connectorIndex}.
/// </summary>
internal static class FittingPlan
{
    internal const string VerbName = "connect_mep_fitting";

    internal const string Elbow      = "elbow";
    internal const string Transition = "transition";
    internal const string Union      = "union";
    internal const string Tee        = "tee";
    internal const string Cross      = "cross";
    internal const string Takeoff    = "takeoff";

    /// <summary>What "fitting" must be — the closed set.</summary>
    internal static readonly string[] ValidFittings =
        [Elbow, Transition, Union, Tee, Cross, Takeoff];

    /// <summary>
    /// Connectors a thing of each kind joins — a takeoff branches from a run already placed,
    /// and a cross has all four of its ends on the fitting.
    /// </summary>
    internal static int ConnectorCount(string fitting) => fitting switch
    {
        Tee      => 3,
        Cross    => 4,
        Takeoff  => 1,
        _        => 2,
    };

    /// <summary>
    /// A connector of a placed duct or pipe: {elementId, connectorIndex}.
    /// </summary>
    internal readonly record struct ConnectorRef(long ElementId, int ConnectorIndex);

    /// <summary>A fitting at given connectors. For Takeoff, TrunkId is the run the branch is cut from.</summary>
    internal sealed record Request(string Fitting, IReadOnlyList<ConnectorRef> Connectors, long? TrunkId);

    /// <summary>
    /// Parse the ARG_JSON. Refuses — before any Revit call — a fitting that is not one of
    /// the six, connectors that are not {elementId, connectorIndex} objects, a connector count
    /// that does not match what that fitting joins, and a takeoff without its trunk.
    /// </summary>
    internal static Request Parse(JsonNode node)
    {
        // A missing fitting becomes empty and is refused with "nothing" reported. Lowercasing lets
        // "Tee" and "tee" both match the closed set.
        var fitting = (PipeDispatcher.FlexString(node["fitting"]) ?? "").ToLowerInvariant();
        if (!ValidFittings.Contains(fitting))
            throw PredicateRefusal.Refused("fitting_invalid",
                $"{VerbName} requires 'fitting' to be one of {string.Join(", ", ValidFittings)} " +
                $"(got {(fitting.Length == 0 ? "nothing" : "\"" + fitting + "\"")}). Nothing was written.",
                MepCurvePlan.DropNulls(new Dictionary<string, object?>
                {
                    ["fitting"] = fitting.Length == 0 ? null : fitting, ["validFittings"] = ValidFittings,
                }));

        if (node["connectors"] is not JsonArray arr)
            throw new ArgumentException(
                $"{VerbName}: 'connectors' must be an array of {{elementId, connectorIndex}}.");

        var connectors = new List<ConnectorRef>();
        for (var i = 0; i < arr.Count; i++)
        {
            // The index is bounded to the int range before the cast below, so the cast cannot
            // wrap. The element id stays a long.
            if (arr[i] is not JsonObject jo
                || !TryInt(jo["elementId"], out long eid)
                || !TryInt(jo["connectorIndex"], out long cix)
                || cix < 0 || cix > int.MaxValue)
                throw new ArgumentException(
                    $"{VerbName}: connectors[{i}] must be {{elementId, connectorIndex}} with an " +
                    $"integer element id and a non-negative integer index.");
            connectors.Add(new ConnectorRef(eid, (int)cix));
        }

        // This runs only after the fitting is known to be valid, so the default count of 2 is
        // reached only by elbow, transition and union.
        var expected = ConnectorCount(fitting);
        if (connectors.Count != expected)
            throw PredicateRefusal.Refused("connector_count_wrong",
                $"{VerbName}: a {fitting} joins {expected} connector(s); got {connectors.Count}. " +
                $"Nothing was written.",
                new Dictionary<string, object?>
                {
                    ["fitting"] = fitting, ["expected"] = expected, ["got"] = connectors.Count,
                });

        long? trunk = null;
        if (fitting == Takeoff)
        {
            // An absent trunk gets a coded refusal, while a trunk that is present but malformed is
            // an argument error.
            if (node["trunk"] == null)
                throw PredicateRefusal.Refused("trunk_missing",
                    $"{VerbName}: a takeoff needs 'trunk' ({{elementId}} of the duct or pipe it branches from). " +
                    $"Nothing was written.",
                    new Dictionary<string, object?> { ["fitting"] = fitting });
            if (node["trunk"] is not JsonObject tj || !TryInt(tj["elementId"], out long tid))
                throw new ArgumentException(
                    $"{VerbName}: 'trunk' must be {{elementId}} with an integer element id.");
            trunk = tid;
        }
        else if (node["trunk"] != null)
            throw PredicateRefusal.ArgumentNotAllowed("trunk", "'trunk' applies to fitting \"takeoff\" only.");

        return new Request(fitting, connectors, trunk);
    }

    /// <summary>
    /// Accepts only a finite whole JSON number. For example, 7.0 gives 7, while 7.5, NaN or a
    /// non-number returns false.
    /// </summary>
    private static bool TryInt(JsonNode? n, out long v)
    {
        v = 0;
        // The trailing pattern always matches. It exists only to assign v inside the expression.
        return n is JsonValue jv && jv.TryGetValue(out double d) && double.IsFinite(d) && d == Math.Floor(d)
            && (v = (long)d) is long _;
    }
}
