namespace Dralelor.RevitPlugin.Auth;

/// <summary>
/// The seam through which the transports renew the bearer without reaching the settings or UI:
/// App sets the providers at startup; with none set, every call hands back what it was given.
/// </summary>
internal static class TokenRefresh
{
    /// <summary>Supplies a usable token for a connect or a retried request, given the token the caller holds.</summary>
    internal static Func<string, CancellationToken, Task<FreshToken>>? Provider { get; set; }

    /// <summary>Supplies a token with at least the given lifetime left (refreshing ahead when needed), or null.</summary>
    internal static Func<TimeSpan, CancellationToken, Task<string?>>? AheadProvider { get; set; }

    /// <summary>The <see cref="Provider"/> over the stored sign-in; the store, not <paramref name="current"/>, decides.</summary>
    internal static Task<FreshToken> FromAccessTokenSourceAsync(string current, CancellationToken ct) =>
        AccessTokenSource.GetFreshAsync(ct);

    /// <summary>The <see cref="AheadProvider"/> over the stored sign-in: the stored token is reused only while it has <paramref name="lead"/> left.</summary>
    internal static async Task<string?> AheadFromAccessTokenSourceAsync(TimeSpan lead, CancellationToken ct) =>
        (await AccessTokenSource.GetFreshAsync(ct, lead).ConfigureAwait(false)).Token;

    /// <summary>
    /// The token to present on a connect, and whether the token source supplied it (Fresh). When
    /// the source has none to give, <paramref name="token"/> is presented as it is, not fresh.
    /// </summary>
    internal static async Task<(string Token, bool Fresh)> FreshAsync(string token, CancellationToken ct)
    {
        if (Provider is not { } provider)
            return (token, false);
        var fresh = await provider(token, ct).ConfigureAwait(false);
        return fresh.Token is { } supplied ? (supplied, true) : (token, false);
    }

    /// <summary>A renewed token, or <paramref name="token"/> itself when none could be had.</summary>
    internal static async Task<string> FreshOrAsync(string token, CancellationToken ct)
    {
        if (Provider is not { } provider)
            return token;
        return (await provider(token, ct).ConfigureAwait(false)).Token ?? token;
    }

    /// <summary>A token with at least <paramref name="lead"/> of life left, or null when no sign-in can give one.</summary>
    internal static Task<string?> AheadAsync(TimeSpan lead, CancellationToken ct) =>
        AheadProvider is { } ahead ? ahead(lead, ct) : Task.FromResult<string?>(null);
}
