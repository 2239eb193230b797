namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// A vertical move cannot lift a wall (its height comes from its levels and base offset), so a move
/// with a vertical offset that names walls is refused rather than half-applied.
/// </summary>
internal static class WallDzMovePlan
{
    /// <summary>The refusal lists at most this many wall ids.</summary>
    internal const int WallIdCap = 50;

    /// <summary>The walls named (capped, with a flag when more exist) and the vertical offset in mm.</summary>
    internal sealed record Refusal(IReadOnlyList<long> WallIds, bool WallIdsTruncated, double DzMm);

    /// <summary>The refusal when <paramref name="dz"/> (mm) is not zero and walls are among the targets; otherwise null.</summary>
    internal static Refusal? Decide(double dz, IEnumerable<long> wallIds)
    {
        if (dz == 0) return null;
        var walls = wallIds.Distinct().ToList();
        if (walls.Count == 0) return null;
        return new Refusal(walls.Take(WallIdCap).ToList(), walls.Count > WallIdCap, dz);
    }
}
