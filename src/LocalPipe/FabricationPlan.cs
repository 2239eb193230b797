// `create_fabrication_part` node-input mapping — offline-testable:
//   1. SERVICE — by name or id, resolved from the LOADED services only; this verb never loads
//      services.
//   2. BUTTON — by name within that service.
//   3. CONDITION — a non-negative INDEX into the button's conditions, OR a width + height size
//      request — one of the two, never both.
// Inputs obey the explicit-units contract (feet default; other units convert at this boundary
// only).
using System.Text.Json.Nodes;

namespace Dralelor.RevitPlugin.LocalPipe;

internal static class FabricationPlan
{
    internal const string VerbName = "create_fabrication_part";
    internal const string ListVerbName = "list_fabrication_services";

    /// <summary>Every fabrication-service button the listing returns at most per service — the
    /// listing is bounded.</summary>
    internal const int MaxListedButtons = 500;

    /// <summary>The node's validated placement request.</summary>
    internal sealed record Request(
        string ServiceRef,
        string ButtonRef,
        int? Condition,
        double? WidthFt,
        double? HeightFt,
        string LevelRef,
        GeometryWritePlan.Vec3 At,
        string Units);

    /// <summary>Parses a create_fabrication_part request — service/button required, then either the
    /// condition index (non-negative) or an optional width + height pair (both-or-neither, each
    /// positive); condition and size are mutually exclusive.</summary>
    internal static Request Parse(JsonNode node)
    {
        var service = PipeDispatcher.FlexString(node["service"]);
        if (string.IsNullOrWhiteSpace(service))
        {
            throw new ArgumentException(
                "create_fabrication_part requires 'service' (a loaded fabrication service, by name or id; see list_fabrication_services).");
        }
        var button = PipeDispatcher.FlexString(node["button"]);
        if (string.IsNullOrWhiteSpace(button))
        {
            throw new ArgumentException(
                "create_fabrication_part requires 'button' (a button of that service, by name; see list_fabrication_services).");
        }

        // Units are parsed first because the factor scales width, height and the point. The
        // condition is an index and is never scaled.
        var (units, factor) = GeometryWritePlan.ParseUnits(node);
        int? condition = null;
        if (node["condition"] is not null)
        {
            // The index is read as a double so 3.0 is accepted as 3. Values such as 1.5, -1 or
            // NaN, and non-numeric values such as a string, are refused.
            if (node["condition"] is not JsonValue cn || !cn.TryGetValue<double>(out var ci)
                || !double.IsFinite(ci) || Math.Floor(ci) != ci || ci < 0)
            {
                throw new ArgumentException("create_fabrication_part: 'condition' must be a non-negative integer index.");
            }
            condition = (int)ci;
        }

        var width = Size(node, "width", factor);
        var height = Size(node, "height", factor);
        // Width and height must both be present or both absent.
        if ((width is null) != (height is null))
        {
            throw new ArgumentException(
                "create_fabrication_part: 'width' and 'height' go together.");
        }

        // Width and height were just checked to be both set or both unset, so width alone shows
        // whether a size was given.
        if (condition is null && width is null)
        {
            throw new ArgumentException(
                "create_fabrication_part needs either 'condition' or 'width' + 'height'.");
        }

        // Giving both is answered with an argument-not-allowed refusal rather than a plain
        // argument error.
        if (condition is not null && width is not null)
        {
            throw PredicateRefusal.ArgumentNotAllowed("condition", "Pass 'condition' OR 'width' + 'height', not both.");
        }

        // Level and point are parsed only after the condition and size rules, so errors in those
        // rules are reported first.
        var levelRef = GeometryWritePlan.RequireName(node, "level", VerbName);
        var at = GeometryWritePlan.ParseXYZ(node, "at", factor);
        return new Request(service, button, condition, width, height, levelRef, at, units);
    }

    /// <summary>The optional size field in feet — null when absent, refuses non-positive.</summary>
    private static double? Size(JsonNode node, string field, double factor)
    {
        if (node[field] is null)
        {
            return null;
        }
        var v = GeometryWritePlan.RequireNumber(node, field, VerbName);
        // !(v > 0) also rejects NaN and zero. Infinity needs its own check.
        if (!(v > 0) || double.IsInfinity(v))
        {
            throw new ArgumentException($"create_fabrication_part: '{field}' must be a positive number.");
        }
        // The value is scaled only after the positivity check. With a factor of 1/304.8, a width
        // of 609.6 becomes 2 ft.
        return v * factor;
    }
}
