using Autodesk.Revit.DB;
using Dralelor.RevitPlugin.Models;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// One wall cut, seen by the openings code. The body comes from one of two
/// sources, chosen PER WALL by the cheap pass.
///
/// Measured: <see cref="Solid"/> is read and <see cref="Body"/> is its
/// interval; <see cref="Frame"/> is available from the measured cut.
///
/// Derived: <see cref="Body"/> is the type width either side of the datum.
/// Only handed out once the pass has cleared the wall; the measured solid is
/// still reachable through <see cref="Solid"/>, built the first time it is
/// asked for.
/// </summary>
internal sealed class WallCutView
{
    /// <summary>
    /// The deferred solid builder. It is only ever invoked through Solid, which calls it at most
    /// once per view.
    /// </summary>
    private readonly Func<WallCutGeometry.WallCut?> _solid;
    /// <summary>
    /// Non-null only on a derived view. Body prefers it, so reading Body on a derived wall never
    /// builds the solid.
    /// </summary>
    private readonly (double Start, double End)? _derived;
    private readonly WallCheapPass? _pass;
    /// <summary>
    /// Kept apart from _measured because null is a valid solid result. Without the flag, a missing
    /// solid would be rebuilt on every read.
    /// </summary>
    private bool _solidRead;
    private WallCutGeometry.WallCut? _measured;

    /// <summary>
    /// Null cuts are stored too, so an insert on a wall with no solid is not retried and is not
    /// counted twice.
    /// </summary>
    private readonly Dictionary<long, OpeningExtents.Extent?> _byInsert = new();

    private WallCutView(
        Func<WallCutGeometry.WallCut?> solid,
        (double Start, double End)? derived,
        WallCheapPass? pass,
        string? measuredBecause)
    {
        _solid = solid;
        _derived = derived;
        _pass = pass;
        MeasuredBecause = measuredBecause;
    }

    /// <summary>
    /// An already measured cut, with no pass and no reason.
    /// </summary>
    internal static WallCutView Measured(WallCutGeometry.WallCut cut)
        => Measured(() => cut, pass: null, because: null);

    /// <summary>
    /// Measured body from a deferred solid, with the reason the wall is
    /// measured.
    /// </summary>
    internal static WallCutView Measured(
        Func<WallCutGeometry.WallCut?> solid, WallCheapPass? pass, string? because)
        => new(solid, derived: null, pass, because);

    /// <summary>
    /// Derived body, DEFERRED solid. Body is the type width either side of
    /// the datum (see <see cref="WallCheapPass"/>). The solid is still
    /// reached through <see cref="Solid"/> by any consumer needing it.
    /// </summary>
    internal static WallCutView Derived((double Start, double End) body,
        Func<WallCutGeometry.WallCut?> solid, WallCheapPass? pass)
        => new(solid, body, pass, measuredBecause: null);

    /// <summary>The one place <c>For → pass?.ViewFor ?? Measured(For)</c> lives.</summary>
    internal static WallCutView For(Wall wall, Models.Point3D curveStart,
        double baseElevationFt, double dirX, double dirY, WallCheapPass? pass)
        => pass?.ViewFor(wall, curveStart, baseElevationFt, dirX, dirY)
           ?? Measured(WallCutGeometry.Of(wall, curveStart, baseElevationFt, dirX, dirY));

    /// <summary><c>"measured"</c> or <c>"type_width"</c> — which the body came from.</summary>
    internal string BodySource =>
        _derived is not null ? WallCheapPassRules.TypeWidth : WallCheapPassRules.Measured;

    /// <summary>The reason a measured wall is measured; null on a derived one.</summary>
    internal string? MeasuredBecause { get; }

    /// <summary>
    /// The measured solid, memoised: built the FIRST time anything asks —
    /// nothing before that pays.
    /// </summary>
    internal WallCutGeometry.WallCut? Solid
    {
        get
        {
            if (!_solidRead) { _measured = _solid(); _solidRead = true; }
            return _measured;
        }
    }

    /// <summary>The body interval, whichever source produced it — null when there is none.</summary>
    internal (double Start, double End)? Body
        => _derived ?? (Solid is { } s ? (s.WStart, s.WEnd) : null);

    /// <summary>
    /// The measured wall's frame — null on a derived wall or when the solid
    /// is missing. Never synthesised from a derived body.
    /// </summary>
    internal WallCutGeometry.Frame? Frame
        => _derived is null && Solid is { } s ? s.Frame : null;

    /// <summary>
    /// The cut for an opening insert at <paramref name="centreU"/>, or null
    /// when its solid is missing.
    ///
    /// EVERY wall asks the solid, derived or not. Per-insert memo; the pass's
    /// counter counts misses here (cuts measured), so the counter is not a
    /// count of walls.
    /// </summary>
    internal OpeningExtents.Extent? CutFor(Element insert, double centreU)
    {
        long key = insert.Id.Value;
        // A hit returns before CountCut, so repeated asks for one insert count only once.
        if (_byInsert.TryGetValue(key, out var hit)) return hit;
        var s = Solid;
        // Keyed on the INSERT, not the wall — the cut depends on where the
        // insert sits along the wall.
        var cut = s is null ? (OpeningExtents.Extent?)null : WallCutGeometry.CutFor(s, centreU);
        _byInsert[key] = cut;
        // Counted after the cut is stored, null cuts included.
        _pass?.CountCut();
        return cut;
    }
}
