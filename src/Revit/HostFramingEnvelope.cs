using System.Collections.Generic;

namespace Dralelor.RevitPlugin.Revit
{
    /// <summary>
    /// Attributes a framing member to a host wall for the read-side
    /// cross-check: either by the owner stamp naming the wall, or by the
    /// member's centreline lying inside the wall's envelope box.
    /// <para/>
    /// Pure <see cref="double"/> arithmetic, so the contract is pinned without
    /// a Revit runtime.
    /// </summary>
    internal static class HostFramingEnvelope
    {
        /// <summary>
        /// Structural placement slack (1/32"), in feet.
        /// </summary>
        internal const double ToleranceFt = 1.0 / 384.0;

        /// <summary>
        /// How a member reached its reported host wall. Owner attribution is the
        /// stamped owner ref naming the wall; envelope attribution is the
        /// centreline lying inside a wall's own extent box.
        /// </summary>
        internal const string ByOwner = "owner";

        internal const string ByEnvelope = "envelope";

        /// <summary>Join kinds reported on <see cref="JoinedWall.Kind"/>.</summary>
        internal const string JoinEnd = "end";

        /// <summary>
        /// Join writes these kinds as literals, so a change here must be matched there.
        /// </summary>
        internal const string JoinT = "t";

        internal const string JoinX = "x";

        /// <summary>A wall's envelope box in its own centreline-local space:
        /// length along the axis, height (Z from the level), and the in-plane
        /// depth extent.</summary>
        internal sealed record Wall(double LengthFt, double HeightFt, double WMinFt, double WMaxFt);

        /// <summary>A framing member's centreline point in the same space.</summary>
        internal readonly record struct Local(double U, double V, double W);

        /// <summary>
        /// A wall joined to the host: its element id, sync id, join kind
        /// (end, t or x) and, for an end join, which end of the host it meets.
        /// </summary>
        internal sealed record JoinedWall(long ElementId, string SyncId, string Kind, int? End);

        /// <summary>
        /// True when the centreline's midpoint is inside the wall's envelope box,
        /// with <paramref name="tolerance"/> slack on every axis.
        /// </summary>
        internal static bool Contains(Wall wall, Local start, Local end, double tolerance = ToleranceFt)
        {
            // Only the midpoint is tested, so a member whose ends stick out of the box can still
            // count. For example, U from -1 to 3 gives mu = 1, which is inside a wall 2 ft long.
            double mu = (start.U + end.U) / 2, mv = (start.V + end.V) / 2, mw = (start.W + end.W) / 2;
            // U and V are measured from 0, and W runs from WMinFt to WMaxFt. Both bounds are
            // inclusive and widened by the tolerance on each side.
            return Within(mu, 0, wall.LengthFt, tolerance)
                && Within(mv, 0, wall.HeightFt, tolerance)
                && Within(mw, wall.WMinFt, wall.WMaxFt, tolerance);
        }

        /// <summary>
        /// The ways a member is attributed to the wall: <see cref="ByOwner"/> when
        /// its owner ref equals the wall's sync id, <see cref="ByEnvelope"/> when
        /// its centreline lies inside the wall's envelope. Empty when neither.
        /// </summary>
        internal static IReadOnlyList<string> MatchedBy(Wall wall, Local start, Local end, string memberOwnerRef, string hostSyncId)
        {
            var by = new List<string>(2);
            // An empty or null host sync id never gives an owner match, so unstamped members
            // cannot pair with unstamped walls. The comparison is exact and case-sensitive.
            if (!string.IsNullOrEmpty(hostSyncId) && string.Equals(memberOwnerRef, hostSyncId, System.StringComparison.Ordinal))
                by.Add(ByOwner);
            // The two tests are independent, so the list can hold both entries, owner first.
            if (Contains(wall, start, end, ToleranceFt))
                by.Add(ByEnvelope);
            return by;
        }

        /// <summary>
        /// Classifies a join: an end join when it meets this wall's end 0 or 1;
        /// otherwise a T when the other wall's end lies at this wall, an X when
        /// the bodies cross, and <c>null</c> when none of these holds.
        /// </summary>
        internal static JoinedWall Join(long elementId, string syncId, int? atThisWallsEnd, bool itsEndAtThisWall, bool bodiesCross)
        {
            // An end join wins over T and X whatever the other flags say. Null or any other end
            // number falls through.
            if (atThisWallsEnd is 0 or 1)
                return new JoinedWall(elementId, syncId, "end", atThisWallsEnd);
            // Callers must handle a null result.
            if (!itsEndAtThisWall)
                return bodiesCross ? new JoinedWall(elementId, syncId, "x", null) : null;
            // A T wins over a crossing when the other wall's end lies at this wall.
            return new JoinedWall(elementId, syncId, "t", null);
        }

        private static bool Within(double x, double min, double max, double tolerance) =>
            x >= min - tolerance && x <= max + tolerance;
    }
}
