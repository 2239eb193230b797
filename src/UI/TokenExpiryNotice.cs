using System;
using System.Globalization;

namespace Dralelor.RevitPlugin.UI;

/// <summary>
/// The sign-in expiry notice shown in the plugin's status area.
/// </summary>
internal static class TokenExpiryNotice
{
    /// <summary>How close the hard expiry must be before the banner speaks.</summary>
    internal static readonly TimeSpan WarnWithin = TimeSpan.FromDays(7);

    /// <summary>
    /// The moment to show: none while a refresh token is stored, otherwise the
    /// access token's expiry.
    /// </summary>
    internal static DateTime? ShownExpiry(DateTime? accessExpiresAt, bool refreshTokenStored)
        => refreshTokenStored ? null : accessExpiresAt;

    /// <summary>The status-area line for this expiry, or null when nothing is forseeable.</summary>
    internal static string? Line(DateTime? expiresAt, DateTime nowUtc)
    {
        if (expiresAt is not { } at) return null;
        // Normalise on the UTC side only.
        var utc = at.Kind switch
        {
            DateTimeKind.Utc => at,
            DateTimeKind.Local => at.ToUniversalTime(),
            _ => DateTime.SpecifyKind(at, DateTimeKind.Utc),  // assumed UTC
        };
        var remaining = utc - nowUtc;
        // Zero or less counts as already expired.
        if (remaining <= TimeSpan.Zero)
            return "Your sign-in has expired. The next connect will ask you to sign in again.";
        // Exactly seven days left still shows the warning; anything longer shows nothing.
        if (remaining > WarnWithin) return null;

        // Rounded up, so 2.1 days reads "3 days" and half a day reads "1 day".
        var days = (int)Math.Ceiling(remaining.TotalDays);
        // The date is the UTC date, which can differ by a day from the user's local calendar.
        var date = utc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return $"Your sign-in expires on {date} (in {days} day{(days == 1 ? "" : "s")}). "
            + "After that, Connect will ask you to sign in again.";
    }
}
