using System;

namespace Dralelor.RevitPlugin.Support;

/// <summary>
/// Diagnostic-only gate for the structured connection forensics (passive TLS capture +
/// the second refusal-anatomy probe). OFF by default, so a shipped build does none of the
/// extra work. Set <see cref="EnableEnvVar"/> = <c>1</c> on a dev/field machine that needs
/// full connect forensics.
/// </summary>
internal static class DebugProbes
{
    public const string EnableEnvVar = "DRALELOR_DEBUG_PROBES";

    /// <summary>
    /// The variable is read once per process. Changing it later has no effect until the host
    /// restarts.
    /// </summary>
    private static readonly Lazy<bool> EnabledOnce = new(() =>
        IsEnabled(Environment.GetEnvironmentVariable(EnableEnvVar)));

    /// <summary>
    /// Only "1", or "on"/"true" in any case, enable the probes. Null, blank or any other value
    /// leaves them off.
    /// </summary>
    public static bool Enabled => EnabledOnce.Value;

    /// <summary>Pure parser (unit-testable). <c>1</c>, <c>on</c>, <c>true</c> → enabled; anything else → disabled.</summary>
    internal static bool IsEnabled(string? value)
        => string.Equals(value, "1", StringComparison.Ordinal)
           || string.Equals(value, "on", StringComparison.OrdinalIgnoreCase)
           || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
}
