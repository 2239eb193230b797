using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;

namespace Dralelor.RevitPlugin.LocalPipe;

// `FamilyEditPlan`'s sibling for adaptive components: parses the placement points, checks their count
// against what the family expects, and compares what was asked with what was placed.
internal static class AdaptiveArmPlan
{
    /// <summary>
    /// Tag that marks a failure as coming from adaptive placement.
    /// </summary>
    internal const string Reason = "adaptive_arm";

    // 1 mm in feet.
    private const double PointTolerance = 0.0032808398950131233;

    /// <summary>
    /// The order matters. When several keys are present, `ConflictingArgument` reports the first
    /// one, so `level` wins over `point` and `host`.
    /// </summary>
    internal static readonly string[] ExclusiveWith = ["level", "point", "host"];

    // An adaptive instance is placed by points, so these arguments conflict with it. Returns the key, or null.
    internal static string? ConflictingArgument(JsonNode node) =>
        ExclusiveWith.FirstOrDefault(key => node[key] is not null);

    internal static (List<(double X, double Y, double Z)>? Points, FamilyEditPlan.FlexArgFailure? Failure)
        Parse(JsonNode node, double factor)
    {
        // An absent `points`, or one that is not an array, is reported as missing.
        if (node["points"] is not JsonArray array)
        {
            return (null, new FamilyEditPlan.FlexArgFailure(
                "points", "missing",
                "'points' must be an array of {x, y, z}, one per adaptive placement point."));
        }

        if (array.Count == 0)
        {
            return (null, new FamilyEditPlan.FlexArgFailure(
                "points", "empty",
                "'points' is empty: one {x, y, z} per adaptive placement point is required."));
        }

        // The first bad point ends parsing, and no partial list is ever returned.
        var points = new List<(double X, double Y, double Z)>(array.Count);
        for (var i = 0; i < array.Count; i++)
        {
            if (array[i] is not JsonObject wire)
            {
                return (null, new FamilyEditPlan.FlexArgFailure(
                    $"points[{i}]", "missing", $"points[{i}] must be {{x, y, z}}."));
            }

            var axes = new double[3];
            var names = new[] { "x", "y", "z" };
            for (var a = 0; a < 3; a++)
            {
                // Fails when the axis is absent, is not a number, or is NaN or infinite.
                if (wire[names[a]] is not JsonValue leaf || !leaf.TryGetValue(out axes[a]) || !double.IsFinite(axes[a]))
                {
                    // An absent key is reported as `missing`. A key that is present but unusable
                    // is reported as `not_a_number`.
                    return wire[names[a]] is null
                        ? (null, new FamilyEditPlan.FlexArgFailure(
                            $"points[{i}].{names[a]}", "missing", $"points[{i}].{names[a]} is required."))
                        : (null, new FamilyEditPlan.FlexArgFailure(
                            $"points[{i}].{names[a]}", "not_a_number", $"points[{i}].{names[a]} must be a number."));
                }
            }

            // Scaled by `factor`. For example, x = 10 with factor 0.5 is stored as 5.
            points.Add((axes[0] * factor, axes[1] * factor, axes[2] * factor));
        }

        return (points, null);
    }

    // Checked before any edit, so a wrong count is refused without writing anything.
    internal static FamilyEditPlan.FlexArgFailure? CheckCount(int sent, int expected)
    {
        // Expected 4 and sent 3 gives "this adaptive family has 4 placement points; 3 were sent."
        return sent == expected
            ? null
            : new FamilyEditPlan.FlexArgFailure(
                "points", "wrong_count",
                $"this adaptive family has {expected} placement point{(expected == 1 ? "" : "s")}; {sent} {(sent == 1 ? "was" : "were")} sent. " +
                "Send exactly one {x, y, z} per placement point, by index.",
                null, sent, null, expected);
    }

    // The placed points per index, divided by the unit factor and rounded. A non-finite point is `null`,
    // so the list stays positional.
    internal static List<double[]?> PlacedWire(IReadOnlyList<(double X, double Y, double Z)> placed, double unitFactor) =>
        placed.Select(p =>
        {
            // The null keeps each index aligned with the asked point at the same index.
            if (!double.IsFinite(p.X) || !double.IsFinite(p.Y) || !double.IsFinite(p.Z))
            {
                return null;
            }

            // Rounded to 3 decimals in caller units. For example, X = 2.5 with unitFactor 0.5
            // gives 5.0.
            return new[]
            {
                Math.Round(p.X / unitFactor, 3),
                Math.Round(p.Y / unitFactor, 3),
                Math.Round(p.Z / unitFactor, 3),
            };
        }).ToList();

    // Whether every asked point was placed within 1 mm.
    internal static bool AllMatch(IReadOnlyList<(double X, double Y, double Z)> asked, IReadOnlyList<(double X, double Y, double Z)> placed)
    {
        // Lists of different lengths never match.
        if (asked.Count != placed.Count)
        {
            return false;
        }

        for (var i = 0; i < asked.Count; i++)
        {
            var p = placed[i];
            var dx = asked[i].X - p.X;
            var dy = asked[i].Y - p.Y;
            var dz = asked[i].Z - p.Z;
            // The test is negated so that a NaN distance fails rather than passing.
            if (!(Math.Sqrt(dx * dx + dy * dy + dz * dz) <= PointTolerance))
            {
                return false;
            }
        }

        return true;
    }
}
