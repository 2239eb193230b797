namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// Decides whether Autonomous mode is ENTITLED — a pure function of plan + connectivity,
/// nothing else. Every input is an explicit parameter so the policy is trivially
/// unit-testable with no Revit / account dependency.
///
/// The verdict is a cached answer about the account's plan. The cache is time-bounded:
/// past <see cref="OfflineRide"/> without a successful check, entitlement pauses until one
/// check succeeds. Close to that limit (<see cref="WarnWithinOfRide"/>), or once the last
/// check is older than <see cref="RefreshAfter"/>, the grant is reported as stale so the
/// caller can re-prove it.
/// </summary>
internal static class AutonomyEntitlementPolicy
{
    /// <summary>
    /// The connectivity-grace window: how long a cached Field BIM grant may go without a
    /// successful check before Autonomous pauses.
    /// </summary>
    internal static readonly TimeSpan OfflineRide = TimeSpan.FromDays(14);

    /// <summary>Freshness bound; equals <see cref="OfflineRide"/>.</summary>
    internal static readonly TimeSpan StaleAfter = OfflineRide;

    /// <summary>
    /// How close the connectivity grace may get to lapsing before <see cref="Decide"/> warns
    /// about it and marks the grant as stale.
    /// </summary>
    internal static readonly TimeSpan WarnWithinOfRide = TimeSpan.FromDays(3);

    /// <summary>Age of the last check after which a standing grant is reported as stale.</summary>
    internal static readonly TimeSpan RefreshAfter = TimeSpan.FromHours(1);

    internal readonly record struct Facts(bool EnvBypass, bool SignedIn, bool? Verdict, TimeSpan? Age, string? ProbeNote = null)
    {
        public bool EnvBypass { get; init; } = EnvBypass;
        public bool SignedIn { get; init; } = SignedIn;
        /// <summary>
        /// The account-entitlement verdict: <c>true</c> = the plan allows Autonomous mode;
        /// <c>false</c> = the plan does not; <c>null</c> = not verified yet.
        /// </summary>
        public bool? Verdict { get; init; } = Verdict;
        /// <summary>
        /// Age of the cached verdict. <c>null</c> is treated as zero.
        /// </summary>
        public TimeSpan? Age { get; init; } = Age;
        /// <summary>
        /// One-line outcome of the most recent check, shown when the verdict is not known yet.
        /// </summary>
        public string? ProbeNote { get; init; } = ProbeNote;
    }

    /// <param name="Available">True when Autonomous mode may run.</param>
    /// <param name="Reason">Operator-facing sentence: why granted, or what grants it.</param>
    /// <param name="Stale">True when the grant should be re-proven.</param>
    internal readonly record struct Decision(bool Available, string Reason, bool Stale);

    /// <summary>
    /// The operator-facing phrase for an entitlement age — minutes, hours, or days by magnitude.
    /// </summary>
    private static string Describe(TimeSpan age)
    {
        // Units truncate rather than round, so 1.9 days reads "1 day" and 47 hours reads "1 day".
        if (age.TotalDays >= 1) { int days = (int)age.TotalDays; return days == 1 ? "1 day" : $"{days} days"; }
        if (age.TotalHours >= 1) { int hours = (int)age.TotalHours; return hours == 1 ? "1 hour" : $"{hours} hours"; }
        // The floor of 1 keeps ages under a minute, including zero, from reading "0 minutes".
        int minutes = Math.Max(1, (int)age.TotalMinutes); return minutes == 1 ? "1 minute" : $"{minutes} minutes";
    }

    internal static Decision Decide(Facts f)
    {
        // This is checked before sign-in, so the bypass grants even when signed out and with no
        // verdict.
        if (f.EnvBypass)
        {
            return new Decision(true,
                "environment bypass (DRALELOR_WRITE_MODE + DRALELOR_ALLOW_AUTONOMOUS) — a deliberate local "
                + "override, NOT a plan entitlement",
                Stale: false);   // no server truth behind a local opt-in: never paused
        }
        if (!f.SignedIn)
        {
            return new Decision(false,
                "not signed in — Autonomous mode requires a Axolotl BIM account on a Field BIM "
                + "plan. Reads and confirm-gated writes need no account and keep working.",
                Stale: false);   // nothing cached to be stale
        }

        // Fail-closed on an UNKNOWN verdict.
        if (f.Verdict is null)
        {
            // A null and an empty note both fall back to the reconnect hint.
            string probeNote = string.IsNullOrEmpty(f.ProbeNote) ? " — reconnect to Axolotl BIM." : $" — last check: {f.ProbeNote}.";
            return new Decision(false,
                "you are signed in, but your plan has not been verified yet"
                + probeNote
                + " Until then writes show the confirm modal.",
                Stale: false);   // inconclusive is already non-elevated
        }
        if (f.Verdict is false)
        {
            return new Decision(false,
                "your plan does not include Autonomous mode (Field BIM only). Writes "
                + "still work — each one shows the in-Revit confirm modal.",
                Stale: false);   // a denial: nothing to re-prove
        }

        // A missing Age counts as zero, so a true verdict with no age is a full grant that is not
        // stale.
        switch (f.Age ?? TimeSpan.Zero)
        {
            // The limit itself already pauses: at exactly 14 days the grant is unavailable. This
            // case must come before the catch-all below.
            case TimeSpan age when age >= OfflineRide:
                return new Decision(false,
                    $"your plan was last verified {Describe(age)} ago and Axolotl BIM has not been "
                    + $"reachable since. Autonomous pauses after {OfflineRide.TotalDays:0} days "
                    + "offline. ONE successful check resets it — put the machine on a network "
                    + "briefly, or re-open Agent Mode on the ribbon while it has a connection.",
                    Stale: true);
            case TimeSpan age:
                // Always positive here, because this case only sees ages below OfflineRide.
                TimeSpan remaining = OfflineRide - age;
                // The boundary counts as close. At an age of 11 days the remaining 3 days warn,
                // while at 10 days 12 hours the remaining 3 days 12 hours do not.
                if (remaining <= WarnWithinOfRide)
                {
                    return new Decision(true,
                        $"Field BIM plan — Autonomous enabled, but Axolotl BIM has not been "
                        + $"reachable for {Describe(age)} and this grant lapses in "
                        + $"{Describe(remaining)}. Connect briefly to reset it.",
                        Stale: true);   // the grant is close to lapsing: re-prove now
                }
                // Still granted, but an age of 2 hours is past RefreshAfter and is reported stale
                // so the caller can re-check early.
                return new Decision(true, "Field BIM plan — Autonomous enabled",
                    Stale: age >= RefreshAfter);
        }
    }
}
