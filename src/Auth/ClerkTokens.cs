namespace Dralelor.RevitPlugin.Auth;

/// <summary>The token bundle a Clerk code exchange or refresh returns.</summary>
public sealed record ClerkTokens(string AccessToken, DateTime AccessExpiresAtUtc, string? RefreshToken, string? Email);

/// <summary>A refresh_token grant answered invalid_grant: the refresh chain is dead and the user must sign in again.</summary>
public sealed class ClerkRefreshRejectedException : Exception
{
    public ClerkRefreshRejectedException()
        : base("The sign-in could not be refreshed; sign in again.")
    {
    }
}
