using System;

namespace Dralelor.RevitPlugin.Revit
{
    /// <summary>
    /// Decides how far a section instance needs turning to lie along the wall's
    /// long axis.  ELEVATION-ONLY: DM- sections are plan-hosted, so this is a
    /// rotation about the shared host's vertical (Z) — the one thing a click can
    /// fix.  A non-vertical section (dz ~ 0) with a direction reads as PLAN
    /// (across) and yields null, so plan-across sections are never touched.
    ///
    /// The target is derived from the wall DIRECTION alone, never from the
    /// wall-to-section cross product: DM- views are drawn from inside the wall,
    /// so that cross product is dominated by noise and collapses toward 0 or
    /// ±180.  The almost-vertical long axis gives its own ±90 sign ambiguity,
    /// which is why the result is normalised into (-90, +90].
    /// </summary>
    internal static class SectionRotationDelta
    {
        /// <summary>
        /// The long-axis angle a wall-hosted section SHOULD have, given the wall's
        /// direction.  Square-on view plane is ⊥ to the wall direction, so the
        /// section's across axis is along it and its long axis (up the page) is
        /// perpendicular: wall + 90.
        /// </summary>
        internal static double? TargetLongAxisDeg(double? wallDirectionDeg)
        {
            return IsAnAngle(wallDirectionDeg) ? SectionRectangle.Mod180(wallDirectionDeg!.Value + 90.0) : null;
        }

        /// <summary>
        /// Rejects null, NaN, infinities and magnitudes above 360, so a stray reading yields null
        /// rather than a delta.
        /// </summary>
        private static bool IsAnAngle(double? deg) => deg.HasValue && double.IsFinite(deg.Value) && Math.Abs(deg.Value) <= 360.0;

        internal static double? DeltaDeg(double? measuredLongAxisDeg, double? wallDirectionDeg, double dzFt, double dxyFt)
        {
            // Only a section whose vertical extent strictly exceeds its horizontal extent counts
            // as elevation. Equal extents give null.
            if (dzFt <= dxyFt)
            {
                return null;
            }

            if (measuredLongAxisDeg is not double angle || !IsAnAngle(angle))
            {
                return null;
            }

            if (TargetLongAxisDeg(wallDirectionDeg) is not double target)
            {
                return null;
            }
            // The reading passes through Mod180 before subtracting, and the difference is then
            // folded, so the turn is at most a quarter either way.
            return NormaliseHalfTurn(target - SectionRectangle.Mod180(angle));
        }

        /// <summary>
        /// Normalises <paramref name="deg"/> into (-90, +90].  Container-
        /// independent arithmetic — kept static so it is testable on the data
        /// without a Revit document.
        /// </summary>
        internal static double NormaliseHalfTurn(double deg)
        {
            // C# % keeps the sign of the dividend, so a negative input stays negative here: -250
            // gives -70, and 250 gives 70.
            var wrapped = deg % 180.0;
            // Fold into (-90, +90]: 100 becomes -80, and exactly -90 becomes +90, so a quarter
            // turn always reports as +90.
            if (wrapped > 90.0)
            {
                wrapped -= 180.0;
            }

            if (wrapped <= -90.0)
            {
                wrapped += 180.0;
            }

            return wrapped;
        }

        /// <summary>
        /// True when the section already lies along the wall within “toleranceDeg”,
        /// false when it still needs turning, null when alignment cannot be judged at all — not
        /// elevation-only, no usable long-axis reading, or no usable wall direction.
        /// Callers must treat null as "not aligned"; only an
        /// explicit true may clear the out-of-alignment state.
        /// </summary>
        internal static bool? IsAligned(double? measuredLongAxisDeg, double? wallDirectionDeg, double dzFt, double dxyFt, double toleranceDeg = 0.5)
        {
            if (DeltaDeg(measuredLongAxisDeg, wallDirectionDeg, dzFt, dxyFt) is not double delta)
            {
                return null;
            }
            // The tolerance is inclusive, so a delta of exactly 0.5 counts as aligned.
            return Math.Abs(delta) <= toleranceDeg;
        }
    }
}
