using System.Collections.Concurrent;

namespace Dralelor.RevitPlugin.Support;

/// <summary>
/// The named performance switches ("levers") that pick a faster path over the plain one.
/// Each has a default below; <c>DRALELOR_SPEED_{LEVER}</c> (for example
/// <c>DRALELOR_SPEED_BATCH_TX=0</c>) turns one on or off for the process. A lever with no
/// default is off.
/// </summary>
internal static class SpeedSwitches
{
    public const string EnvPrefix = Brand.EnvPrefix + "SPEED_";

    /// <summary>The lever behind <see cref="DivideBatchByWall"/>.</summary>
    public const string DivideBatchByWallLever = "divide_batch_by_wall";

    /// <summary>Every lever the add-in names, with its default.</summary>
    internal static readonly IReadOnlyDictionary<string, bool> Defaults = new Dictionary<string, bool>(StringComparer.Ordinal)
    {
        ["batch_tx"] = true,
        ["parts_batch"] = true,
        ["divide_batch"] = true,
        ["divide_premodal"] = true,
        ["divide_gap_early"] = true,
        ["divide_host_walls_only"] = true,
        ["column_measure_cache"] = true,
        ["premodal_family_memo"] = true,
        ["batt_verify_defer"] = true,
        ["beam_level_defer"] = true,
        ["column_confirm_defer"] = true,
        // One transaction for every qualifying divide row, sharing one regeneration.
        [DivideBatchByWallLever] = false,
    };

    /// <summary>Each lever is resolved once per process; a later change to its variable has no effect.</summary>
    private static readonly ConcurrentDictionary<string, bool> Resolved = new(StringComparer.Ordinal);

    /// <summary>Whether <paramref name="lever"/> is on.</summary>
    internal static bool On(string lever) =>
        Resolved.GetOrAdd(lever, static name => Resolve(
            Environment.GetEnvironmentVariable(EnvPrefix + name.ToUpperInvariant()),
            Defaults.TryGetValue(name, out var on) && on));

    /// <summary>Batch divides are grouped per wall (a transaction each) rather than as one batch.</summary>
    internal static bool DivideBatchByWall => On(DivideBatchByWallLever);

    /// <summary>
    /// <c>1</c>/<c>on</c>/<c>true</c> → on, <c>0</c>/<c>off</c>/<c>false</c> → off (any case);
    /// anything else, or unset, keeps <paramref name="fallback"/>.
    /// </summary>
    internal static bool Resolve(string? value, bool fallback)
    {
        string? v = value?.Trim();
        if (DebugProbes.IsEnabled(v)) return true;
        bool off = v == "0"
                   || string.Equals(v, "off", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(v, "false", StringComparison.OrdinalIgnoreCase);
        return !off && fallback;
    }
}
