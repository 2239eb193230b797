namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// The broad-phase of a <see cref="CollisionField"/>: holds each shape's bounds by id and returns the
/// ids whose bounds overlap a query box.
/// </summary>
internal interface IBroadPhase
{
    /// <summary>Adds the bounds of the shape with this id.</summary>
    void Insert(int id, in Aabb box);

    /// <summary>Appends to <paramref name="results"/> the ids whose bounds overlap the box.</summary>
    void QueryInto(in Aabb box, List<int> results);
}
