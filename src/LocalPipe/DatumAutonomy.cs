namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// The switchable datum carve-out. The carve-out — levels / grids / typed
/// reference planes are NEVER autonomous-undone because they pin geometry
/// other elements hang off — was standing, yet the change itself was just
/// approved: a grid line placed into the extracted ledger then had to be
/// reversed manually. Now, when this setting is on AND the session is
/// <see cref="WriteMode.Autonomous"/>, the ledger/grid carve-out LIFTS for the
/// recorder and the datum auto-applies like any other action. The setting is
/// persisted in <c>PluginSettings.json</c> and flippable from the tray menu.
/// Hosted-path checkouts are unchanged by construction: this lifts ONLY the
/// ledger classification, and the <c>DatumCarveOut</c> governance block — the
/// family-editor guard on the hosted path — applies regardless of either.
/// </summary>
internal static class DatumAutonomy
{
    /// <summary>
    /// Volatile so a flip from the tray menu is seen by other threads without a lock. It starts on,
    /// and only Set changes it.
    /// </summary>
    private static volatile bool _enabled = true;

    public static bool Enabled => _enabled;

    public static void Set(bool enabled) => _enabled = enabled;

    /// <summary>Flip the setting and persist it immediately (the tray menu's
    /// switch is live, not a settings-dialog thing). Returns false — switch
    /// NOT flipped — when the settings file exists but could not be read
    /// (locked/corrupt): persisting would wipe the OTHER settings
    /// (mirrors <see cref="Models.ConnectionSettings.LoadFailed"/>).</summary>
    public static bool Persist(bool enabled)
    {
        // Reloaded from disk so the other settings are written back as stored, not from a stale
        // copy.
        var settings = Models.ConnectionSettings.Load();
        // A failed load returns before any write, so Enabled is left as it was too.
        if (settings.LoadFailed)
        {
            return false;
        }

        // The file is saved before the live switch flips; if Save throws, Enabled keeps its old
        // value.
        settings.DatumAutonomous = enabled;
        Models.ConnectionSettings.Save(settings);
        Set(enabled);
        return true;
    }

    /// <summary>
    /// Pure lift decision for one classified checkout, shared by
    /// <see cref="SetupCouplingRecorder"/> (auto-apply after the records are
    /// written) and <see cref="MultiCheckoutCoordinator.Classify"/> (surface
    /// it on the response): autonomous mode, the switch on, and — the load
    /// bearing constraint — the datum really DID ride the carve-out for this
    /// checkout instead of something above it (a structural-review control or
    /// a FormIt doc non-coverage also leave no OPEN write-back record).
    /// </summary>
    public static bool Lifted(WriteMode mode, bool enabled, string? carveOut)
        => mode == WriteMode.Autonomous && enabled && carveOut is not null;

    /// <summary>
    /// A record this checkout MADE auto-applied under the lift: the recorder
    /// lifted the carve-out (autonomous + switch on + datum rode the
    /// override) AND the record applied.
    /// </summary>
    public static bool AppliedUnderLift(bool lifted, bool autoApplied) => lifted && autoApplied;

    /// <summary>The audit note carrying the durable carve-out override
    /// forward, so a later operator sees the datum change rode an explicit
    /// lift instead of the standing carve-out.</summary>
    public static string AuditNote(string carveOut)
        => "  [datum carve-out lifted by setting: " + carveOut + "]";
}
