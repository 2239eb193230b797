using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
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

    /// <summary>
    /// A token for an outbound call: the stored one while it has at least minRemaining (60 s by
    /// default) left, else one refreshed and saved. A dead refresh chain clears the sign-in and
    /// asks for a new one; any other failure keeps the stored tokens and returns no token.
    /// </summary>
    internal static async Task<FreshToken> GetFreshAsync(CancellationToken ct = default, TimeSpan? minRemaining = null)
    {
        // One at a time: refresh tokens rotate, so two concurrent refreshes would spend the same one.
        await Gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var settings = ConnectionSettings.Load();
            // An unreadable settings.json says nothing about the sign-in.
            if (settings.LoadFailed)
                return new FreshToken(null, false);

            var access = settings.GetToken();
            var refresh = settings.GetRefreshToken();
            switch (Decide(access != null, settings.AccessExpiresAtUtc, refresh != null, DateTime.UtcNow, minRemaining))
            {
                case Need.UseStored:
                    return new FreshToken(access, false);
                case Need.SignIn:
                    return FreshToken.SignIn;
            }

            try
            {
                var tokens = await ClerkOAuth.RefreshAsync(refresh!, ct).ConfigureAwait(false);
                settings.SetTokens(tokens);
                SaveTokens(settings, "refresh");
                return new FreshToken(tokens.AccessToken, false);
            }
            catch (ClerkRefreshRejectedException)
            {
                Trace.TraceWarning("[AccessTokenSource] Refresh rejected; the sign-in has ended.");
                settings.ClearToken();
                SaveTokens(settings, "refresh_rejected");
                return FreshToken.SignIn;
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                Trace.TraceWarning($"[AccessTokenSource] Refresh failed ({ex.GetType().Name}); stored tokens kept.");
                return new FreshToken(null, false);
            }
        }
        finally
        {
            Gate.Release();
        }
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
