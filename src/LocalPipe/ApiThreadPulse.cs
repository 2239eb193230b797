using System;
using System.Threading;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// A Revit API-thread heartbeat, for telling "the API thread is busy" from "the whole process is gone" when a pipe
/// request times out.
/// </summary>
/// <remarks>
/// Revit's API is single-threaded and a running command holds it. The dispatcher stamps a tick each time the API
/// thread gets work, and <see cref="IdleAgeMs"/> reports how long ago that was.
/// </remarks>
internal static class ApiThreadPulse
{
    /// <summary>Tick count of the last time the API thread was granted work (initialised at load).</summary>
    private static long _lastIdleTicks = Environment.TickCount64;

    /// <summary>Records that the API thread was granted work now.</summary>
    public static void Stamp() => Volatile.Write(ref _lastIdleTicks, Environment.TickCount64);

    /// <summary>Milliseconds since the API thread was last granted work; grows while a command computes.</summary>
    public static long IdleAgeMs => Math.Max(0, Environment.TickCount64 - Volatile.Read(ref _lastIdleTicks));
}
