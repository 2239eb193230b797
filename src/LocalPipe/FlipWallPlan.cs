/*
 * Builds the user-facing text and result dictionaries for the flip_wall verb: a summary sentence,
 * a rejection message explaining why ids cannot be flipped, one before/after row per wall, and a
 * result that wraps those rows. Row turns orientation tuples and optional curve segments into
 * nested x/y/z dictionaries through Vector and Curve. Result reads each row's "elementId" back as
 * a long, so its rows must come from Row.
 */
namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>The text and result shapes of the flip_wall verb.</summary>
internal static class FlipWallPlan
{
    internal const int MaxWalls = 500;

    /// <summary>
    /// Only a count of exactly 1 gets singular wording; 0 and all other counts read like "Flip 3
    /// walls (...)".
    /// </summary>
    internal static string Summary(int wallCount) =>
        wallCount == 1
            ? "Flip 1 wall (swap its exterior and interior faces)."
            : $"Flip {wallCount} walls (swap their exterior and interior faces).";

    internal static string NotFlippable(
        IReadOnlyList<long> missing,
        IReadOnlyList<(long, string)> notWalls,
        IReadOnlyList<(long, long)> stackedMembers)
    {
        var problems = new List<string>();
        // Each non-empty list adds one clause, in the order missing, not-a-wall, stacked member.
        if (missing.Count > 0)
        {
            problems.Add("no element with id " + string.Join(", ", missing));
        }

        if (notWalls.Count > 0)
        {
            problems.Add("not a wall: " + string.Join(", ", notWalls.Select(n => $"{n.Item1} ({n.Item2})")));
        }

        if (stackedMembers.Count > 0)
        {
            problems.Add("a stacked wall member: "
                + string.Join(", ", stackedMembers.Select(m => $"{m.Item1} (flip the stacked wall {m.Item2})")));
        }

        // For example, missing id 7 and non-wall 9 paired with "Floor" give "... no element with
        // id 7; not a wall: 9 (Floor)."
        return "flip_wall flips whole walls only; nothing was flipped. " + string.Join("; ", problems) + ".";
    }

    internal static Dictionary<string, object> Row(
        long elementId,
        bool flippedBefore,
        bool flippedAfter,
        (double, double, double) orientationBefore,
        (double, double, double) orientationAfter,
        Segment? curveBefore,
        Segment? curveAfter) =>
        new()
        {
            ["elementId"] = elementId,
            ["flippedBefore"] = flippedBefore,
            ["flippedAfter"] = flippedAfter,
            ["orientationBefore"] = Vector(orientationBefore),
            ["orientationAfter"] = Vector(orientationAfter),
            ["curveBefore"] = Curve(curveBefore),
            ["curveAfter"] = Curve(curveAfter),
        };

    /// <summary>
    /// Both counts equal the row count, and the cast succeeds because Row stores elementId as a
    /// boxed long.
    /// </summary>
    internal static Dictionary<string, object> Result(IReadOnlyList<Dictionary<string, object>> rows) =>
        new()
        {
            ["changed"] = rows.Count,
            ["flippedCount"] = rows.Count,
            ["walls"] = rows,
            ["changedIds"] = rows.Select(r => (long)r["elementId"]).ToList(),
        };

    private static Dictionary<string, object>? Curve(Segment? segment)
    {
        if (segment is not { } s)
        {
            // A null segment is stored as a null value under the curve key, not left out.
            return null;
        }

        return new Dictionary<string, object>
        {
            ["start"] = Vector(s.Start),
            ["end"] = Vector(s.End),
        };
    }

    private static Dictionary<string, object> Vector((double, double, double) v) =>
        new()
        {
            ["x"] = v.Item1,
            ["y"] = v.Item2,
            ["z"] = v.Item3,
        };

    internal readonly record struct Segment((double, double, double) Start, (double, double, double) End);
}
