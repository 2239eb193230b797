using Dralelor.RevitPlugin.LocalPipe;

namespace Dralelor.RevitPlugin.UI
{
    /// <summary>
    /// Pure formatting for the consent-window status surface —
    /// "what is the agent allowed to do right now" must be answerable at a
    /// glance, and the live grant (token, bound model, remaining lifetime) must
    /// be visible while it is live. What each budget axis governs lives in
    /// <see cref="AutonomousBudgets"/>.
    /// </summary>
    internal static class GrantStatusText
    {
        /// <summary>"42 min" / "2 hours" / "1 day" from a TTL in seconds (never
        /// below a minute — grants are minted minutes-and-up).</summary>
        internal static string Duration(long totalSeconds)
        {
            // Zero or negative remaining time reads as expired.
            if (totalSeconds <= 0) return "expired";
            var minutes = totalSeconds / 60;
            // Integer division truncates: 30 s gives 0 minutes and 119 s gives 1 minute, and both
            // read "1 min".
            if (minutes < 60) return minutes > 1 ? $"{minutes} min" : "1 min";
            var hours = minutes / 60;
            // Truncation again: 7199 s is 119 minutes, which reads "1 hour".
            if (hours < 24) return hours == 1 ? "1 hour" : $"{hours} hours";
            var days = hours / 24;
            return days == 1 ? "1 day" : $"{days} days";
        }

        /// <summary>The live-grant status line, or null when no grant is live
        /// (Manual shows no status line at all).</summary>
        internal static string? LiveGrant(
            bool autonomousActive, long secondsRemaining, string? granteeLabel, string? boundModelTitle)
        {
            // Null whenever not active, whatever the other arguments hold.
            if (!autonomousActive) return null;
            // Blank labels fall back to generic wording instead of printing an empty name or empty
            // quotes.
            var who = string.IsNullOrWhiteSpace(granteeLabel) ? "a connected client" : granteeLabel;
            var model = string.IsNullOrWhiteSpace(boundModelTitle)
                ? "any model"
                : $"'{boundModelTitle}' and any copy saved from it";
            // Remaining time is truncated down, e.g. 5400 s left reads "1 hour left".
            return $"Autonomous is LIVE for {who} on {model}, {Duration(secondsRemaining)} left. " +
                   "Choosing another mode below ends it now.";
        }

        /// <summary>The Autonomous option subtitle — the five honest facts:
        /// the configured limits, the TTL, the bound model, the Stop escape,
        /// and the what-this-is framing (a for-testing switch, as lenient as
        /// practical).</summary>
        internal static string AutonomousSubtitle(long ttlMinutes, int? perWriteCeiling, int? deleteCeiling,
            bool speedLimited = true)
            => "Writes from one client you choose apply automatically within safety limits (" +
               (perWriteCeiling is { } p ? $"up to {p} per write" : "no per-write limit") +
               ", " +
               (deleteCeiling is { } d ? $"{d} for deletes" : "no delete limit") +
               $"; engine applies are not limited; {(speedLimited ? "speed-limited; " : "")}past a limit the write is refused). The grant " +
               $"lasts {Duration(ttlMinutes * 60)} and is bound to the model you have open and any copy " +
               "saved from it (Save As keeps the model's identity); Stop ends it at once. For exercising " +
               "the toolset quickly on a scratch model.";

        /// <summary>The same line composed over the one budget author: the
        /// per-write axis reads its own satisfied bit (deletes get their own),
        /// the deletes axis joins the limits list, and the speed hedge rides
        /// the rate axis — nothing re-derived here.</summary>
        internal static string AutonomousSubtitle(long ttlMinutes, AutonomousBudgets.Effective budgets)
            => AutonomousSubtitle(ttlMinutes,
                budgets.On("perWriteCeiling") ? budgets.PerWrite : (int?)null,
                budgets.On("deletePerWriteCeiling") ? budgets.Delete : (int?)null,
                budgets.On("rateMaxWrites"));
    }
}
