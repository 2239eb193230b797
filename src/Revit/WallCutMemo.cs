using System;
using System.Collections.Generic;

namespace Dralelor.RevitPlugin.Revit
{
    /// <summary>
    /// The curve placement and base elevation a host wall's geometry depends on: the horizontal centre
    /// line's start point and direction, and the base level's exact elevation.
    ///
    /// <para>The centre line's <em>end</em> is a function of that start, that direction and the wall's
    /// length, all held constant while the key matches, so it is not a field.</para>
    /// </summary>
    internal readonly record struct WallCutKey(long StartX, long StartY, long StartZ, long BaseFt, long DirX, long DirY)
    {
        /// <summary>The payload doubles as exact bit patterns: the value keys a memo, so no two distinct
        /// payloads may share a key.</summary>
        internal static WallCutKey Of(double startX, double startY, double startZ,
            double baseElevationFt, double dirX, double dirY) =>
            new(Bits(startX), Bits(startY), Bits(startZ), Bits(baseElevationFt), Bits(dirX), Bits(dirY));

        /// <summary>
        /// Bitwise comparison means 0.0 and -0.0 give different keys. A mismatch only costs a fresh
        /// measurement, never a wrong reuse.
        /// </summary>
        private static long Bits(double value) => BitConverter.DoubleToInt64Bits(value);
    }

    /// <summary>
    /// A per-extract memo of each host wall's measured geometry.
    ///
    /// <para>Each wall id keeps its latest payload with its key: a lookup under a different key measures
    /// afresh and replaces the entry. Exceptions are not memoised: a throwing measurement leaves the memo
    /// as it was, so the next lookup measures again.</para>
    /// </summary>
    internal sealed class WallCutMemo<T> where T : class
    {
        /// <summary>Stopwatch ticks spent inside fresh <c>Measure</c> callbacks.</summary>
        private long _measureTicks;

        /// <summary>
        /// One entry per wall: a new key replaces the old payload rather than adding a second.
        /// </summary>
        private readonly Dictionary<long, (WallCutKey Key, T Value)> _byWall = new();

        internal int Measured { get; private set; }

        internal int Reused { get; private set; }

        /// <summary>
        /// With a frequency of 10,000,000 ticks per second, 25,000 ticks reads as 2.5 ms.
        /// </summary>
        internal double MeasureMs => _measureTicks * 1000.0 / System.Diagnostics.Stopwatch.Frequency;

        /// <summary>Raw stopwatch ticks spent inside fresh <c>measure</c> callbacks.</summary>
        internal long MeasureTicks => _measureTicks;

        internal T Get(long wallId, WallCutKey key, Func<T> measure)
        {
            // Record equality compares all six bit patterns.
            if (_byWall.TryGetValue(wallId, out (WallCutKey Key, T Value) cached) && cached.Key == key)
            {
                Reused++;
                return cached.Value;
            }

            long start = System.Diagnostics.Stopwatch.GetTimestamp();
            // If this throws, the lines below never run: no ticks, no count and no entry change,
            // so any earlier entry survives.
            T value = measure();
            _measureTicks += System.Diagnostics.Stopwatch.GetTimestamp() - start;
            Measured++;
            // Null payloads are stored too, so a wall that measured null is not measured again
            // under the same key.
            _byWall[wallId] = (key, value);
            return value;
        }
    }
}
