/*
 * Signs the add-in user in through Clerk with an OAuth authorization code and PKCE, and refreshes
 * and revokes the resulting tokens. SignInAsync opens a loopback HttpListener on a free port,
 * launches the browser at the authorize URL, waits up to five minutes for one redirect, and
 * validates it with CheckCallback. It then trades the code for tokens through PostTokenAsync.
 * RefreshAsync uses the same POST path, and ParseTokenResponse turns every successful body into
 * ClerkTokens. The PKCE verifier, the state value and the redirect URI built in SignInAsync must
 * stay the same between the authorize request and the code exchange.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dralelor.RevitPlugin.Logging;
using Dralelor.RevitPlugin.Net;

namespace Dralelor.RevitPlugin.Auth;

/// <summary>
/// Clerk OAuth 2.0 Authorization Code + PKCE sign-in for the Revit add-in.
/// Refresh tokens are single-use: every RefreshAsync result must replace
/// the stored pair.
/// </summary>
public static class ClerkOAuth
{
    /// <summary>
    /// Paths are appended to Brand.ClerkIssuer, and the callback path is shared by the listener
    /// prefix and RedirectUri so both name the same endpoint.
    /// </summary>
    internal const string AuthorizePath = "/oauth/authorize";
    internal const string TokenPath = "/oauth/token";
    internal const string RevokePath = "/oauth/token/revoke";
    internal const string CallbackPath = "/callback";
    internal static readonly TimeSpan BrowserTimeout = TimeSpan.FromMinutes(5);

    /// <summary>
    /// One client is created once and reused by every token, refresh and revoke POST in this class.
    /// </summary>
    private static readonly HttpClient Http = PluginHttp.CreateClient();

    /// <summary>
    /// Property names already come from JsonPropertyName attributes on TokenResponse;
    /// case-insensitive matching also accepts the same names in other casing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Throws InvalidOperationException when configuration, the listener, the browser launch or the
    /// callback fails. Throws OperationCanceledException when the wait times out or ct is
    /// cancelled. The listener is stopped on every path out.
    /// </summary>
    public static async Task<ClerkTokens> SignInAsync(CancellationToken ct)
    {
        if (Brand.ClerkClientIdIsPlaceholder)
        {
            PluginLogger.LogEvent("oauth_not_configured");
            throw new InvalidOperationException(
                "Sign-in is not configured in this build (no Clerk client id).");
        }

        PluginLogger.LogEvent("oauth_started");
        // The verifier stays in memory and only its challenge goes into the browser URL; the
        // verifier is sent later in the code exchange.
        var pkce = Pkce.Create();
        var state = NewState();
        var port = GetRandomFreePort();
        var redirectUri = RedirectUri(port);

        // 127.0.0.1 is IP-literal, so Clerk's loopback exception (RFC 8252 7.3)
        // applies and a random port matches at runtime.
        using var listener = new HttpListener();
        // HttpListener requires its prefixes to end with '/', so the prefix adds one to the
        // callback path that RedirectUri leaves without it.
        listener.Prefixes.Add($"http://127.0.0.1:{port}{CallbackPath}/");
        try
        {
            // The listener is started before the browser is launched, so the redirect always finds
            // the port already listening.
            listener.Start();
        }
        catch (Exception ex) when (ex is HttpListenerException or InvalidOperationException)
        {
            PluginLogger.LogEvent("loopback_listener_failed", new[] { ("exception_type", ex.GetType().Name) });
            throw new InvalidOperationException("Could not open the local sign-in callback.", ex);
        }

        PluginLogger.LogEvent("loopback_listener_bound", new[] { ("port", port.ToString()) });

        try
        {
            var authorizeUrl = BuildAuthorizeUrl(Brand.ClerkClientId, redirectUri, pkce.Challenge, state);

            PluginLogger.LogEvent("browser_launch_attempted");
            try
            {
                // UseShellExecute with a URL as FileName hands the address to the shell, which
                // opens it in the default browser.
                Process.Start(new ProcessStartInfo { FileName = authorizeUrl, UseShellExecute = true });
            }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
            {
                PluginLogger.LogEvent("browser_launch_failed", new[] { ("exception_type", ex.GetType().Name) });
                throw new InvalidOperationException("Could not open the browser for sign-in.", ex);
            }

            var waited = Stopwatch.StartNew();
            var contextTask = listener.GetContextAsync();
            // Cancelling ct ends this delay early, so a cancelled sign-in takes the same timeout
            // branch as the five-minute limit.
            var timeout = Task.Delay(BrowserTimeout, ct);
            // Only the first request to the callback prefix is accepted; whichever task finishes
            // first decides between going on and timing out.
            if (await Task.WhenAny(contextTask, timeout) != contextTask)
            {
                PluginLogger.LogEvent("callback_timeout", new[] { ("waited_ms", waited.ElapsedMilliseconds.ToString()) });
                throw new OperationCanceledException("Sign-in timed out or was cancelled.");
            }

            var context = await contextTask;
            PluginLogger.LogEvent("callback_received", new[] { ("elapsed_ms", waited.ElapsedMilliseconds.ToString()) });
            NameValueCollection query = context.Request.QueryString;
            // Missing query parameters come back as null, which CheckCallback treats as an absent
            // state, code, error or issuer.
            var check = CheckCallback(state, query["state"], query["code"], query["error"], query["iss"]);
            // The browser tab gets a page before the result is acted on, so the user sees success
            // or failure even when sign-in is then refused.
            await WriteCallbackPageAsync(context.Response, check.Ok, ct);
            if (!check.Ok)
            {
                PluginLogger.LogEvent("oauth_callback_refused", new[] { ("reason", check.Refusal) });
                throw new InvalidOperationException("Sign-in failed (" + check.Refusal + ").");
            }

            PluginLogger.LogEvent("token_exchange_attempted");
            var tokens = await PostTokenAsync(
                BuildCodeExchangeForm(Brand.ClerkClientId, check.Code!, redirectUri, pkce.Verifier),
                "token_exchange", ct);
            // A missing refresh token is only logged; sign-in still succeeds with an access token
            // alone.
            if (tokens.RefreshToken == null)
            {
                PluginLogger.LogEvent("token_exchange_no_refresh_token");
            }

            return tokens;
        }
        finally
        {
            listener.Stop();
        }
    }

    /// <summary>
    /// Refresh tokens rotate on every use: persist the RETURNED pair; if the
    /// response omits a new refresh token, the current one is kept.
    /// </summary>
    public static async Task<ClerkTokens> RefreshAsync(string refreshToken, CancellationToken ct)
    {
        var tokens = await PostTokenAsync(BuildRefreshForm(Brand.ClerkClientId, refreshToken), "token_refresh", ct);
        // When the response has no new refresh token, the `with` copy carries the old one forward,
        // so callers can always store the returned pair.
        return tokens.RefreshToken == null ? tokens with { RefreshToken = refreshToken } : tokens;
    }

    /// <summary>
    /// Best-effort server-side revoke (RFC 7009) of the stored refresh token.
    /// Callers clear local tokens regardless of the outcome.
    /// </summary>
    public static async Task<bool> RevokeAsync(string refreshToken, CancellationToken ct)
    {
        try
        {
            using var content = new FormUrlEncodedContent(BuildRevokeForm(Brand.ClerkClientId, refreshToken));
            // Only HttpRequestException and cancellation are turned into false; a non-2xx status
            // also yields false, after its status code is logged.
            using var response = await Http.PostAsync(Brand.ClerkIssuer + RevokePath, content, ct);
            PluginLogger.LogEvent("token_revoke", new[] { ("http_status", ((int)response.StatusCode).ToString()) });
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            PluginLogger.LogEvent("token_revoke_failed", new[] { ("exception_type", ex.GetType().Name) });
            return false;
        }
    }

    internal static string RedirectUri(int port) => $"http://127.0.0.1:{port}{CallbackPath}";

    /// <summary>
    /// State and challenge come from SignInAsync; the redirect URI here must match, character for
    /// character, the one later sent in the code exchange form.
    /// </summary>
    internal static string BuildAuthorizeUrl(string clientId, string redirectUri, string codeChallenge, string state) =>
        Brand.ClerkIssuer + AuthorizePath +
        "?response_type=code" +
        "&client_id=" + Uri.EscapeDataString(clientId) +
        "&redirect_uri=" + Uri.EscapeDataString(redirectUri) +
        "&scope=" + Uri.EscapeDataString("openid email profile offline_access") +
        "&resource=" + Uri.EscapeDataString("https://mcp.modelbridge.example") +
        // code_challenge = base64url(SHA256(code_verifier)).
        "&code_challenge=" + Uri.EscapeDataString(codeChallenge) +
        "&code_challenge_method=S256" +
        "&state=" + Uri.EscapeDataString(state);

    /// <summary>
    /// The code only redeems when the verifier hashes to the challenge sent in the authorize URL
    /// and redirectUri is identical to the one used there.
    /// </summary>
    internal static IReadOnlyList<KeyValuePair<string, string>> BuildCodeExchangeForm(
        string clientId, string code, string redirectUri, string codeVerifier) =>
    [
        new("grant_type", "authorization_code"),
        new("code", code),
        new("redirect_uri", redirectUri),
        new("code_verifier", codeVerifier),
        new("client_id", clientId),
        new("resource", "https://mcp.modelbridge.example"),
    ];

    internal static IReadOnlyList<KeyValuePair<string, string>> BuildRefreshForm(string clientId, string refreshToken) =>
    [
        new("grant_type", "refresh_token"),
        new("refresh_token", refreshToken),
        new("client_id", clientId),
        new("resource", "https://mcp.modelbridge.example"),
    ];

    internal static IReadOnlyList<KeyValuePair<string, string>> BuildRevokeForm(string clientId, string refreshToken) =>
    [
        new("token", refreshToken),
        new("token_type_hint", "refresh_token"),
        new("client_id", clientId),
    ];

    /// <summary>
    /// Code is set only when Ok is true, and Refusal only when it is false; Refusal is a short
    /// label that is logged and shown in the error message.
    /// </summary>
    internal readonly record struct CallbackCheck(bool Ok, string? Code, string? Refusal);

    /// <summary>
    /// Validate the authorization-response fields. Checks run in order:
    /// error, state (constant-time), iss. Pure decision, no networking.
    /// </summary>
    internal static CallbackCheck CheckCallback(string expectedState, string? state, string? code, string? error, string? iss)
    {
        if (!string.IsNullOrEmpty(error))
        {
            // A user who cancels at the consent screen gets "declined"; every other error value
            // collapses to "authorization_error".
            var label = error == "access_denied" ? "declined" : "authorization_error";
            return new CallbackCheck(false, null, label);
        }

        // FixedTimeEquals returns false for inputs of different lengths, so a shortened or padded
        // state also fails here.
        if (string.IsNullOrEmpty(state) ||
            !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(state), Encoding.ASCII.GetBytes(expectedState)))
        {
            return new CallbackCheck(false, null, "state_mismatch");
        }

        // An absent iss parameter is accepted; only a present issuer that differs from
        // Brand.ClerkIssuer is refused.
        if (iss != null && !string.Equals(iss, Brand.ClerkIssuer, StringComparison.Ordinal))
        {
            return new CallbackCheck(false, null, "issuer_mismatch");
        }

        if (string.IsNullOrEmpty(code))
        {
            return new CallbackCheck(false, null, "no_code");
        }

        return new CallbackCheck(true, code, null);
    }

    /// <summary>
    /// Parse a token-endpoint 200 body into <see cref="ClerkTokens"/>.
    /// Fail-closed: missing access token, non-Bearer type, or missing
    /// lifetime all throw. expires_in is required because it drives refresh
    /// scheduling. id_token is optional (used for display_email).
    /// </summary>
    internal static ClerkTokens ParseTokenResponse(string json, DateTime nowUtc)
    {
        TokenResponse? response;
        try
        {
            response = JsonSerializer.Deserialize<TokenResponse>(json, JsonOptions);
        }
        catch (JsonException)
        {
            throw new InvalidOperationException("token_response_unreadable");
        }

        // A JSON null body deserializes to a null response, and it is refused the same way as a
        // missing access token.
        if (response == null || string.IsNullOrEmpty(response.AccessToken))
        {
            throw new InvalidOperationException("token_response_no_access_token");
        }

        if (!string.Equals(response.TokenType, "Bearer", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("token_response_not_bearer");
        }

        // Null, zero and negative lifetimes all fail this pattern. For example, expires_in 3600 at
        // 12:00 UTC gives an access expiry of 13:00 UTC.
        if (response.ExpiresIn is not > 0)
        {
            throw new InvalidOperationException("token_response_no_lifetime");
        }

        return new ClerkTokens(
            response.AccessToken,
            nowUtc.AddSeconds(response.ExpiresIn.Value),
            string.IsNullOrEmpty(response.RefreshToken) ? null : response.RefreshToken,
            DisplayEmail(response.IdToken));
    }

    /// <summary>
    /// Best-effort "email" claim from an id_token JWS. Cosmetic only:
    /// no signature validation, returns null on any problem.
    /// </summary>
    internal static string? DisplayEmail(string? idToken)
    {
        // A JWS in compact form has exactly three dot-separated parts; a null token or any other
        // part count yields null.
        var parts = idToken?.Split('.');
        if (parts is not { Length: 3 })
        {
            return null;
        }

        try
        {
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            // This restores the base64 padding that base64url drops. A 10-character payload gets
            // (4 − 2) % 4 = 2 '=' characters, making 12; a 12-character one gets (4 − 0) % 4 = 0.
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            using var doc = JsonDocument.Parse(Convert.FromBase64String(payload));
            return doc.RootElement.TryGetProperty("email", out var email) && email.ValueKind == JsonValueKind.String
                ? email.GetString()
                : null;
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Shared token POST: code exchange (eventPrefix "token_exchange") and
    /// refresh ("token_refresh"). Logs the HTTP status and OAuth error code,
    /// never the request or response bodies (no secrets in logs).
    /// </summary>
    private static async Task<ClerkTokens> PostTokenAsync(
        IReadOnlyList<KeyValuePair<string, string>> form, string eventPrefix, CancellationToken ct)
    {
        using var content = new FormUrlEncodedContent(form);
        using var response = await Http.PostAsync(Brand.ClerkIssuer + TokenPath, content, ct);
        // The body is read before the status is checked, because error responses are parsed for
        // their OAuth code and their length is logged.
        var body = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            var oauthError = OAuthErrorCode(body);
            PluginLogger.LogEvent(
                $"{eventPrefix}_failed",
                new[] { ("http_status", ((int)response.StatusCode).ToString()),
                ("oauth_error", oauthError ?? "none"),
                ("body_len", body.Length.ToString()) });

            // invalid_grant on a refresh from a present session = the refresh
            // chain is genuinely dead (replay / theft / clock skew). Signal a
            // forced full re-auth; the manager clears and prompts again.
            if (string.Equals(oauthError, "invalid_grant", StringComparison.Ordinal) &&
                form.Any(p => p.Key == "grant_type" && p.Value == "refresh_token"))
            {
                throw new ClerkRefreshRejectedException();
            }

            throw new InvalidOperationException(eventPrefix + "_failed (" + (int)response.StatusCode + ")");
        }

        var tokens = ParseTokenResponse(body, DateTime.UtcNow);
        // The logged lifetime is measured again against the current clock, so it can be a second
        // or so below the server's expires_in.
        PluginLogger.LogEvent(
            eventPrefix + "_succeeded",
            new[] { ("expires_in_s", ((int)(tokens.AccessExpiresAtUtc - DateTime.UtcNow).TotalSeconds).ToString()) });
        return tokens;
    }

    /// <summary>
    /// Extract an RFC 6749 5.2 OAuth error code from a token-endpoint error
    /// body, restricted to the known code set. The body is never logged.
    /// </summary>
    internal static string? OAuthErrorCode(string body)
    {
        try
        {
            // A body that is not JSON, not an object, has no string "error", or has a code outside
            // the list returns null. For example, {"error":"invalid_grant"} gives "invalid_grant",
            // and {"error":"server_error"} gives null.
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                doc.RootElement.TryGetProperty("error", out var error) &&
                error.ValueKind == JsonValueKind.String)
            {
                var value = error.GetString();
                if (value is "invalid_request" or "invalid_client" or "invalid_grant" or
                    "unauthorized_client" or "unsupported_grant_type" or "invalid_scope")
                {
                    return value;
                }
            }
        }
        catch (JsonException)
        {
        }

        return null;
    }

    private static async Task WriteCallbackPageAsync(HttpListenerResponse response, bool ok, CancellationToken ct)
    {
        var message = ok
            ? "<html><body style=\"font-family:sans-serif;text-align:center;padding:60px\"><h2>&#10003; Signed in to Modelbridge</h2><p>You can close this tab and return to Revit.</p></body></html>"
            : "<html><body style=\"font-family:sans-serif;text-align:center;padding:60px\"><h2>Sign-in did not complete</h2><p>Return to Revit and try again.</p></body></html>";
        var buffer = Encoding.UTF8.GetBytes(message);
        response.ContentType = "text/html; charset=utf-8";
        // The length is set before writing, so the browser knows where the page ends; Close then
        // finishes the response.
        response.ContentLength64 = buffer.Length;
        await response.OutputStream.WriteAsync(buffer, ct);
        response.Close();
    }

    // ~128-bit state.
    private static string NewState() => Base64Url(RandomNumberGenerator.GetBytes(16));

    /// <summary>
    /// The challenge is always derived from the verifier, so the pair stays consistent when built
    /// through Create.
    /// </summary>
    internal readonly record struct Pkce(string Verifier, string Challenge)
    {
        // 32 random bytes -> 43 char verifier, within RFC 7636's 43-128 range.
        internal static Pkce Create()
        {
            // 32 bytes make 44 base64 characters with one '=' pad; trimming it leaves 43. By the
            // same rule, NewState's 16 bytes give 22 characters.
            var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
            return new Pkce(verifier, ChallengeFor(verifier));
        }

        /// <summary>
        /// The challenge is base64url(SHA-256(ASCII(verifier))), which is what
        /// code_challenge_method=S256 names in the authorize URL.
        /// </summary>
        internal static string ChallengeFor(string verifier) =>
            Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
    }

    /// <summary>
    /// Converts standard base64 to the unpadded URL-safe alphabet, so the values need no escaping
    /// inside query strings or form fields.
    /// </summary>
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static int GetRandomFreePort()
    {
        // Binding port 0 lets the OS pick a free loopback port. The listener is stopped right away
        // so the HttpListener can bind that same port.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    // Token-endpoint response body.
    private sealed record TokenResponse(
        [property: System.Text.Json.Serialization.JsonPropertyName("access_token")] string AccessToken,
        [property: System.Text.Json.Serialization.JsonPropertyName("token_type")] string? TokenType,
        [property: System.Text.Json.Serialization.JsonPropertyName("expires_in")] int? ExpiresIn,
        [property: System.Text.Json.Serialization.JsonPropertyName("refresh_token")] string? RefreshToken,
        [property: System.Text.Json.Serialization.JsonPropertyName("id_token")] string? IdToken);
}
