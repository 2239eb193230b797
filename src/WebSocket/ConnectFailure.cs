using System.Text.Json;

namespace Dralelor.RevitPlugin.WebSocket;

/// <summary>
/// <c>auth_error.error</c> (the server's closed vocabulary) → <see cref="DisconnectCause"/>,
/// and whether a cause earns one more attempt.
/// </summary>
internal static class ConnectFailure
{
    // The server's auth_error vocabulary.

    internal const string InvalidToken = "invalid_token";
    /// <summary>
    /// Expired and invalid tokens both map to SignInRequired, because either way the stored sign-in
    /// must be replaced before another attempt can succeed.
    /// </summary>
    internal const string TokenExpired = "token_expired";
    internal const string PluginVersionRejected = "plugin_version_rejected";
    internal const string ServerError = "server_error";

    /// <summary>
    /// Map an auth_error's <c>error</c> (above) to its cause. Codes outside the vocabulary
    /// map to <see cref="DisconnectCause.Refused"/>.
    /// </summary>
    internal static DisconnectCause FromAuthError(string? errorCode) => errorCode switch
    {
        InvalidToken or TokenExpired => DisconnectCause.SignInRequired,
        PluginVersionRejected => DisconnectCause.UpdateRequired,
        ServerError => DisconnectCause.ServerError,
        _ => DisconnectCause.Refused,
    };

    /// <summary>
    /// Which causes earn one more attempt: only a server error. Sign-in and update failures
    /// would present the same frame again.
    /// </summary>
    internal static bool IsRetryable(DisconnectCause cause) => cause == DisconnectCause.ServerError;

    /// <summary>
    /// The auth_error's <c>error</c> string, or <c>null</c> when it carried none.
    /// </summary>
    internal static string? AuthErrorCode(JsonElement frame)
    {
        // A non-object frame, a missing error property, or a non-string value such as a number or
        // null all yield null, which FromAuthError maps to Refused.
        if (frame.ValueKind != JsonValueKind.Object
            || !frame.TryGetProperty("error", out var error)
            || error.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return error.GetString();
    }
}
