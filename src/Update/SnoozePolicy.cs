using System;

namespace Dralelor.RevitPlugin.Update
{
    /// <summary>
    /// Whether the user should be prompted about an announced update, given
    /// the versions they skipped or were already prompted for and any active
    /// snooze.
    /// </summary>
    public static class SnoozePolicy
    {
        /// <summary>
        /// How long a snooze lasts.
        /// </summary>
        public static readonly TimeSpan SnoozeWindow = TimeSpan.FromDays(5);

        /// <summary>Whether to toast/highlight this announcement.</summary>
        /// <param name="latestVersion">version from the announcement or state.</param>
        /// <param name="skippedVersion">state.json's skipped_version, or null.</param>
        /// <param name="snoozedUntil">UTC instant before which to stay quiet, or null.</param>
        /// <param name="lastNotifiedVersion">the version last prompted for, or null.</param>
        /// <param name="nowUtc">current UTC time (injected for testability).</param>
        public static bool ShouldPrompt(
            string? latestVersion,
            string? skippedVersion,
            DateTime? snoozedUntil,
            string? lastNotifiedVersion,
            DateTime nowUtc)
        {
            // Comparisons below are exact and ordinal: "1.2.0" and "v1.2.0" count as different
            // versions. A missing announcement version never prompts, whatever the other state.
            if (string.IsNullOrWhiteSpace(latestVersion))
                return false;

            // "Skip this version".
            if (string.Equals(latestVersion, skippedVersion, StringComparison.Ordinal))
                return false;

            // One prompt per announced version. An UpdateAvailable for the
            // same version arrives on every reconnect; without this the
            // snooze window would be pointless.
            if (string.Equals(latestVersion, lastNotifiedVersion, StringComparison.Ordinal))
                return false;

            // The snooze ends exactly at snoozedUntil: a nowUtc equal to it prompts. DateTime
            // comparison ignores Kind, so a local-time argument would shift the window.
            if (snoozedUntil.HasValue && nowUtc < snoozedUntil.Value)
                return false;

            return true;
        }
    }
}
