using System;
using System.Diagnostics;
using System.Threading;
using Dralelor.RevitPlugin.Logging;
using Dralelor.RevitPlugin.Models;

namespace Dralelor.RevitPlugin.Auth;

/// <summary>Access tokens for outbound callers, and the one way tokens are persisted.</summary>
public static class AccessTokenSource
{
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>A stored token is only reused while it has at least this much life left.</summary>
    internal static readonly TimeSpan RefreshSkew = TimeSpan.FromSeconds(60);

    /// <summary>Persists tokens through <paramref name="save"/> (the disk merge by default), with one retry.</summary>
    internal static SaveOutcome SaveTokens(ConnectionSettings settings, string slug, TokenSave save = null)
    {
        // A null save falls back to the disk merge.
        save ??= MergeToDisk;

        var firstFailure = save(settings);
        if (firstFailure == null)
            return SaveOutcome.Saved;

        // A save gets one retry: a transient I/O refusal must not cost the session.
        var retryFailure = save(settings);
        if (retryFailure == null)
        {
            // A success on retry still records the first failure type, so transient refusals stay
            // visible in the log.
            PluginLogger.LogEvent("token_save_retried",
                new[] { ("slug", slug), ("failure_type", firstFailure) }, null, true, false, true);
            return SaveOutcome.SavedOnRetry;
        }

        Trace.TraceError($"[AccessTokenSource] Tokens could not be saved after a retry ({slug}, {retryFailure}).");
        PluginLogger.LogEvent("token_save_failed",
            new[] { ("slug", slug), ("failure_type", retryFailure) }, null, true, false, true);
        return SaveOutcome.Lost;
    }

    private static readonly TokenSave MergeToDisk = s =>
        ConnectionSettings.TryMergeTokens(s, out var failureType) ? null : failureType ?? "unknown";

    /// <summary>Decides what an outbound call needs, without touching the network: at or above minRemaining it is served from the stored token and nothing refreshes.</summary>
    internal static Need Decide(bool hasAccess, DateTime? accessExpiresAtUtc,
        bool hasRefresh, DateTime nowUtc, TimeSpan? minRemaining = null)
    {
        // A token with no expiry is never reused. With the default 60-second skew, a token
        // expiring 30 seconds from now refreshes. One with exactly 60 seconds left is still used,
        // because the check is >=.
        if (hasAccess
            && accessExpiresAtUtc is { } expiresAt
            && expiresAt - nowUtc >= (minRemaining ?? RefreshSkew))
            return Need.UseStored;

        // A refresh is chosen only when a refresh token exists; otherwise the user must sign in
        // again.
        return hasRefresh ? Need.Refresh : Need.SignIn;
    }

    internal enum Need { UseStored, Refresh, SignIn }

    internal enum SaveOutcome { Saved, SavedOnRetry, Lost }

    /// <summary>Saves the tokens held by <paramref name="settings"/>; returns the failure kind, or null on success.</summary>
    internal delegate string TokenSave(ConnectionSettings settings);
}

/// <summary>An access token, or the outcome that the session is gone and the user must sign in.</summary>
public readonly record struct FreshToken(string? Token, bool SignInRequired)
{
    /// <summary>A dead session, for sites that only need to say so and move on.</summary>
    public static FreshToken SignIn => new(null, SignInRequired: true);
}
