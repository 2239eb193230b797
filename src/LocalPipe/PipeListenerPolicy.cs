using System;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// Startup-policy seam: the plugin auto-starts the pipe listener only on an explicit opt-in.
/// </summary>
internal static class PipeListenerPolicy
{
    internal const string EnableVar = "DRALELOR_ENABLE_PIPE";

    /// <summary>
    /// Deprecated opt-out, still honored. Suppress wins over enable.
    /// </summary>
    internal const string LegacyDisableVar = "DRALELOR_DISABLE_PIPE";

    /// <param name="enable">The DRALELOR_ENABLE_PIPE value:
    /// "1" → start; unset or anything else → stay down.</param>
    /// <param name="legacyDisable">The deprecated DRALELOR_DISABLE_PIPE value ("1" → stay down).</param>
    internal static bool ShouldStart(string? enable, string? legacyDisable = null)
    {
        // Checked first so the legacy opt-out wins even when DRALELOR_ENABLE_PIPE is "1". Values
        // are trimmed, so " 1" counts.
        if (legacyDisable?.Trim() == "1") return false;

        // Null, empty, "true" or "yes" all keep the listener down. Only "1" after trimming starts
        // it.
        return enable?.Trim() == "1";
    }

    /// <summary>Convenience read of both process env vars via <see cref="ShouldStart"/>.</summary>
    internal static bool ShouldStartFromEnvironment()
        => ShouldStart(
            Environment.GetEnvironmentVariable(EnableVar),
            Environment.GetEnvironmentVariable(LegacyDisableVar));
}
