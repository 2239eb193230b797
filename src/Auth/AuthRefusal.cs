using Dralelor.RevitPlugin.WebSocket;

namespace Dralelor.RevitPlugin.Auth;

/// <summary>A terminal auth_error: its code, and whether the token presented was one the token source had just supplied.</summary>
internal sealed record AuthRefusal(string? Code, bool PresentedFreshToken);

/// <summary>When a refused connect means the stored sign-in is dead.</summary>
internal static class SignInPolicy
{
    /// <summary>
    /// True only when the relay refused the token itself (invalid or expired) although the token
    /// source had just supplied it; a refusal of a token the source could not renew, an update
    /// refusal or any other code keeps the stored sign-in.
    /// </summary>
    internal static bool EndsSignIn(AuthRefusal refusal) =>
        refusal.PresentedFreshToken
        && ConnectFailure.FromAuthError(refusal.Code) == DisconnectCause.SignInRequired;
}
