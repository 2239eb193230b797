using System.Text.Json;

namespace Dralelor.RevitPlugin.Auth;

/// <summary>When to push a rotated token over a live link, read from the JWT's own exp claim.</summary>
internal static class ReauthSchedule
{
    /// <summary>How long before the token's expiry the rotated token is sent.</summary>
    internal static readonly TimeSpan Lead = TimeSpan.FromMinutes(5);

    /// <summary>
    /// The shortest wait between renewals, and the retry step after a deferred one, so a token
    /// that lives shorter than the lead never makes the renewals spin.
    /// </summary>
    internal static readonly TimeSpan Step = TimeSpan.FromSeconds(30);

    /// <summary>The exp claim of <paramref name="jwt"/> as UTC, or null when it cannot be read. The signature is not checked.</summary>
    internal static DateTime? JwtExpiry(string? jwt)
    {
        var parts = jwt?.Split('.');
        if (parts is not { Length: 3 })
            return null;

        try
        {
            // base64url back to padded Base64, as ClerkOAuth.DisplayEmail does.
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            using var doc = JsonDocument.Parse(Convert.FromBase64String(payload));
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("exp", out var exp)
                && exp.TryGetInt64(out var seconds)
                ? DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime
                : null;
        }
        catch (Exception ex) when (ex is FormatException or JsonException or ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>Wait until the next renewal: expiry less <see cref="Lead"/>, never under <see cref="Step"/>; null (nothing armed) when the expiry is unknown.</summary>
    internal static TimeSpan? DueIn(DateTime? expiry, DateTime nowUtc)
    {
        if (expiry is not { } exp)
            return null;
        var due = exp - Lead - nowUtc;
        return due < Step ? Step : due;
    }

    /// <summary>Wait before retrying a deferred renewal: one <see cref="Step"/> while more than that is left; null once the token is about to expire, when the relay's token_expired drives a reconnect instead.</summary>
    internal static TimeSpan? RetryIn(DateTime? expiry, DateTime nowUtc) =>
        expiry is { } exp && exp - nowUtc > Step ? Step : null;
}
