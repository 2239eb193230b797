using System.Collections.Generic;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// The linear reference broad-phase: a flat list, queried by scanning every
/// candidate through <see cref="Aabb.Overlaps"/>.
/// </summary>
internal sealed class LinearBroadPhase : IBroadPhase
{
    private readonly List<(int Id, Aabb Box)> _items = new();

    public void Insert(int id, in Aabb box) => _items.Add((id, box));

    public void QueryInto(in Aabb box, List<int> results)
    {
        foreach (var (id, b) in _items)
            if (box.Overlaps(b)) results.Add(id);
    }
}

/// <summary>
/// A field of detached shapes a candidate is tested against.
///
/// Add hands the shape's bounds to the field's <see cref="IBroadPhase"/>, and
/// Collides first queries that broad-phase for the candidates whose boxes
/// overlap the candidate's (inflated) box, then runs
/// <see cref="Collision2D.Overlap"/> over that survivor set only, skipping
/// shapes of the ignored owner. The broad-phase defaults to
/// <see cref="LinearBroadPhase"/>; a caller may pass another one through the
/// constructor.
/// </summary>
internal sealed class CollisionField
{
    private readonly IBroadPhase _broad;
    private readonly List<Shape> _shapes = new();
    private readonly List<long> _owners = new();
    /// <summary>
    /// Reused by every query so Collides allocates no list; it is cleared at the start of each
    /// query.
    /// </summary>
    private readonly List<int> _scratch = new();

    public CollisionField(IBroadPhase? broad = null) => _broad = broad ?? new LinearBroadPhase();

    public int Count => _shapes.Count;

    public void Add(in Shape s, long owner = 0)
    {
        // The id handed to the broad-phase is the index the shape is about to take, so Count must
        // be read before the Add calls, and _shapes and _owners must stay index-parallel.
        _broad.Insert(_shapes.Count, s.Bounds());
        _shapes.Add(s);
        _owners.Add(owner);
    }

    public bool Collides(in Shape s, double margin = 0, long ignoreOwner = 0)
    {
        // Only the query shape is inflated, so the margin counts once; a zero or negative margin
        // tests the shape unchanged.
        var q = margin > 0 ? s.Inflate(margin) : s;
        _scratch.Clear();
        _broad.QueryInto(q.Bounds(), _scratch);
        foreach (var i in _scratch)
            if (ignoreOwner == 0 || _owners[i] != ignoreOwner)
                if (Collision2D.Overlap(in q, _shapes[i])) return true;
        return false;
    }
}
