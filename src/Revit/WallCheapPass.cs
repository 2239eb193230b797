using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Dralelor.RevitPlugin.Models;
using DB = Autodesk.Revit.DB;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Pass 0: decide, once per wall, whether the cheap or the expensive
/// measurement is in force.
///
/// A derived body is the type width either side of the curve. It is taken
/// only on a BASIC, line-based, vertical wall with no edited profile and no
/// sweep or reveal, and only when its group's self-check passed: the measured
/// wall_start/wall_end of a sample wall must equal (-width/2, width/2) in feet
/// within tolerance. The self-check is GROUP-SCOPED: once per distinct
/// (TypeId, location line, Flipped), sampling the first wall of that group.
/// A fallback changes which body is used, never whether something is
/// declined.
/// </summary>
internal sealed class WallCheapPass
{
    private readonly bool _measureAll;
    private readonly HashSet<long> _sweepHosts = new();
    private readonly Dictionary<long, bool> _typeSweeps = new();
    private readonly WallCheapPassRules.SelfCheckBook _checks = new();
    /// <summary>
    /// Holding the view also holds its solid and per-insert memos, so they are shared by every call
    /// for that wall.
    /// </summary>
    private readonly Dictionary<long, WallCutView> _views = new();

    /// <summary>Per overlay call; never shared across commands.</summary>
    internal WallCutMemo<WallCutGeometry.WallCut> Cuts { get; } = new();

    internal WallCheapPass(Document doc, bool measureAll)
    {
        _measureAll = measureAll;
        // Under measure-all no wall reads the sweep set, because Decide skips MeasuredBecause, so
        // the document scan is skipped.
        if (measureAll) return;
        // Every wall that hosts an instance sweep or reveal.
        foreach (var sweep in new FilteredElementCollector(doc)
                     .OfClass(typeof(WallSweep)).Cast<WallSweep>())
            foreach (var host in sweep.GetHostIds()) _sweepHosts.Add(host.Value);
    }

    /// <summary>Self-check results, for the readout.</summary>
    internal List<WallCheapPassRules.SelfCheckResult> SelfChecks => _checks.Run;

    /// <summary>Cuts built, for the readout.</summary>
    internal int CutsMeasured { get; private set; }

    /// <summary>The decision already taken for this wall, or null.</summary>
    internal WallCutView? ViewOf(long wallId) => _views.GetValueOrDefault(wallId);

    internal WallCutView ViewFor(Wall wall, Point3D curveStart,
        double baseElevationFt, double dirX, double dirY)
    {
        long key = wall.Id.Value;
        // One view per wall id for the life of the pass. Later calls for the same wall return the
        // first view, and the curve start, elevation and direction passed then are not used.
        if (_views.TryGetValue(key, out var hit)) return hit;
        var view = Decide(wall, wall.WallType,
            () => WallCutGeometry.Of(wall, curveStart, baseElevationFt, dirX, dirY, Cuts));
        _views[key] = view;
        return view;
    }

    internal void CountCut() => CutsMeasured++;

    private WallCutView Decide(Wall wall, WallType type, Func<WallCutGeometry.WallCut?> solid)
    {
        // Under measure-all no reason is computed and Route reports "measure_all" instead. The ||
        // stops at the instance set, so a type's compound structure is read only for walls not
        // already in it.
        string? measuredBecause = _measureAll ? null : WallCheapPassRules.MeasuredBecause(
            isBasic: type.Kind == WallKind.Basic,
            isLine: (wall.Location as LocationCurve)?.Curve is Line,
            isVertical: wall.CrossSection == WallCrossSection.Vertical,
            profileEdited: wall.SketchId != ElementId.InvalidElementId,
            hostsSweep: _sweepHosts.Contains(wall.Id.Value) || TypeHostsSweep(type));
        // Route calls the check only for a wall with no reason. A group's sample is therefore its
        // first eligible wall, and ineligible walls never trigger a measurement. Walls lacking the
        // location-line parameter all share the code -1 within their type and flip.
        var (derived, why) = WallCheapPassRules.Route(_measureAll, measuredBecause,
            // Through the group book: the self-check is group-scoped, sampling
            // the first wall of its orientation shape, so the check costs the
            // group, not the wall.
            () => _checks.For(
                new WallCheapPassRules.SelfCheckKey(
                    type.Id.Value,
                    wall.get_Parameter(BuiltInParameter.WALL_KEY_REF_PARAM)?.AsInteger() ?? -1,
                    wall.Flipped),
                wall.Id.Value,
                type.Width,
                // Samples the same measured solid the view holds.
                () => solid() is { } s ? (s.WStart, s.WEnd) : null));
        // A cleared wall takes the type width even when it was itself the sample, since its
        // measured body was within tolerance of that width.
        return derived
            ? WallCutView.Derived(WallCheapPassRules.DerivedBody(type.Width), solid, this)
            : WallCutView.Measured(solid, this, why);
    }

    private bool TypeHostsSweep(WallType type)
    {
        long key = type.Id.Value;
        // Cached per type, false included, so each type's compound structure is read once.
        if (_typeSweeps.TryGetValue(key, out var hit)) return hit;
        // A type with no compound structure counts as hosting nothing. instanceSweep is false here
        // because the caller tests the instance set.
        var cs = type.GetCompoundStructure();
        // Per-kind reads: sweeps, then reveals.
        return _typeSweeps[key] = cs is not null && WallCheapPassRules.HostsSweep(
            instanceSweep: false,
            typeSweeps: cs.GetWallSweepsInfo(WallSweepType.Sweep).Count,
            typeReveals: cs.GetWallSweepsInfo(WallSweepType.Reveal).Count);
    }
}

/// <summary>
/// The pass's decision rules, unbound from Revit, so they are reachable from
/// tests. <see cref="WallCheapPass"/> holds its group book
/// (<see cref="SelfCheckBook"/>) from here, so what runs in production is what
/// the tests drive.
/// </summary>
internal static class WallCheapPassRules
{
    /// <summary>
    /// Self-check tolerance: 1/256 in (about 0.1 mm), in Revit internal feet.
    /// </summary>
    internal const double SelfCheckToleranceFt = 1.0 / (12 * 256);

    internal const string TypeWidth = "type_width";
    internal const string Measured = "measured";

    /// <summary>
    /// Why a wall can never take the cheap body — the first clause that
    /// says no, in a fixed order — or null when the cheap path is open to it.
    /// Pure: the Revit reads (WallKind, the location curve, CrossSection,
    /// SketchId, the sweep-host set) are computed by the caller and passed in.
    /// </summary>
    internal static string? MeasuredBecause(
        bool isBasic, bool isLine, bool isVertical, bool profileEdited, bool hostsSweep)
    {
        // The first failing clause wins, so a curved non-basic wall reports "not_basic", not
        // "not_a_line".
        if (!isBasic) return "not_basic";
        if (!isLine) return "not_a_line";
        if (!isVertical) return "not_vertical";
        if (profileEdited) return "profile_edited";
        if (hostsSweep) return "hosts_sweep";
        return null;
    }

    /// <summary>
    /// Whether a wall carries a sweep or reveal, given the instance flag and
    /// the type compound's sweep and reveal counts. A type with no compound
    /// short-circuits on the caller's null test before reaching here.
    /// </summary>
    internal static bool HostsSweep(bool instanceSweep, int typeSweeps, int typeReveals)
        => instanceSweep || typeSweeps > 0 || typeReveals > 0;

    /// <summary>
    /// The derived body: the type width either side of the datum, in feet.
    /// Sound ONLY on a wall <see cref="Route"/> cleared.
    /// </summary>
    internal static (double WStart, double WEnd) DerivedBody(double typeWidthFt)
        => (-typeWidthFt / 2, typeWidthFt / 2);

    /// <summary>
    /// A group's self-check, unbound from Revit: compare one sampled measured
    /// body against its type width — the delta in INCHES (max of the two ends'
    /// deviations), paired with the verdict (inside the tolerance) — or
    /// <c>(NaN, false)</c> on a degenerate delta or width.
    /// </summary>
    internal static (double DeltaIn, bool Ok) SelfCheck(
        double measuredWStart, double measuredWEnd, double typeWidthFt)
    {
        // Example: width 0.5 ft expects (-0.25, 0.25). A measured (-0.2502, 0.2499) has delta
        // 0.0002 ft (0.0024 in), under the tolerance of 1/3072 ft (about 0.000326 ft), so ok.
        var (expectStart, expectEnd) = DerivedBody(typeWidthFt);
        double delta = Math.Max(
            Math.Abs(measuredWStart - expectStart), Math.Abs(measuredWEnd - expectEnd));

        // NaN/Infinity comparisons are false, but a degenerate sample must
        // not certify the whole group: finite-gate both inputs.
        bool valid = double.IsFinite(delta) && double.IsFinite(typeWidthFt) && typeWidthFt > 0;
        // Feet to inches for the readout only; the verdict compares in feet.
        double deltaIn = valid ? delta * 12.0 : double.NaN;
        // A zero or negative width fails even with a tiny delta, so a degenerate type cannot
        // certify its group.
        bool ok = valid && delta <= SelfCheckToleranceFt;
        return (deltaIn, ok);
    }

    /// <summary>
    /// The routing: measure-all measures everything; a wall with a reason is
    /// measured for it; otherwise the group's self-check decides.
    /// </summary>
    internal static (bool Derived, string? Why) Route(
        bool measureAll, string? measuredBecause, Func<SelfCheckResult> check)
    {
        // Measure-all is tested first, so its reason outranks any per-wall reason.
        if (measureAll) return (false, "measure_all");
        if (measuredBecause is not null) return (false, measuredBecause);
        // The check runs lazily here, and its verdict is shared by every later wall of the group.
        return check().FellBack ? (false, "self_check") : (true, null);
    }

    /// <summary>
    /// The self-check book, unbound from Revit (WallCheapPass holds the
    /// Revit-bound half): one verdict per orientation shape, GROUP-SCOPED by
    /// (TypeId, LocationLineCode, Flipped). Only the first wall of a group is
    /// measured.
    /// </summary>
    internal sealed class SelfCheckBook
    {
        private readonly Dictionary<SelfCheckKey, SelfCheckResult> _held = new();
        internal List<SelfCheckResult> Run { get; } = new();

        /// <summary>
        /// The group's verdict: looked up (the sample already taken by an
        /// earlier wall of the same group), or measured now from
        /// <paramref name="measure"/> and added to <see cref="Run"/>.
        /// </summary>
        internal SelfCheckResult For(
            SelfCheckKey key, long sampleWallId, double typeWidthFt,
            Func<(double Start, double End)?> measure)
        {
            // Failed verdicts are held as well, so a group that fell back is never re-sampled by a
            // later wall.
            if (_held.TryGetValue(key, out var held)) return held;
            double? deltaIn = null;
            bool ok = false;
            // A missing sample leaves ok false, so the group falls back with a null delta.
            if (measure() is var m && m.HasValue)
            {
                var (deltaIn_, ok_) = SelfCheck(m.Value.Start, m.Value.End, typeWidthFt);
                // NaN from a degenerate check is stored as null, so the readout shows no delta.
                deltaIn = double.IsNaN(deltaIn_) ? null : deltaIn_;
                ok = ok_;
            }
            var result = new SelfCheckResult(key, sampleWallId, deltaIn, !ok);
            _held[key] = result;
            // Run gets exactly one entry per group, in the order groups were first met.
            Run.Add(result);
            return result;
        }
    }

    /// <summary>One self-check verdict per orientation shape — see SelfCheckBook.</summary>
    internal readonly record struct SelfCheckKey(
        long TypeId, int LocationLineCode, bool Flipped);

    /// <summary>
    /// One group's self-check, as it is carried in <see cref="WallCheapPass"/>'s
    /// readout list: the <see cref="SelfCheckKey"/> it was measured under, the
    /// wall it was sampled from, the delta in INCHES (null where the sample was
    /// degenerate), and whether it fell the group back.
    /// </summary>
    internal sealed record SelfCheckResult(
        SelfCheckKey Key, long SampleWallId, double? DeltaIn, bool FellBack);
}
