using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dralelor.RevitPlugin.Models;
using Dralelor.RevitPlugin.Net;

namespace Dralelor.RevitPlugin.Support;

/// <summary>
/// Uploads redacted plugin diagnostics to <c>POST /api/plugin/diagnostics</c>,
/// authenticated with a scoped token that is obtained by exchanging the
/// plugin's master token at <c>POST /api/plugin-auth/diagnostics-token</c>.
/// </summary>
public static class DiagnosticsUploader
{
    /// <summary>
    /// Master switch for uploads. While false, no scoped token is fetched and
    /// <see cref="UploadAsync"/> returns <see cref="UnavailableError"/>.
    /// </summary>
    public static readonly bool Enabled = false;

    /// <summary>
    /// The error returned by <see cref="UploadAsync"/> whenever
    /// <see cref="Enabled"/> is false.
    /// </summary>
    public const string UnavailableError = "diagnostics_unavailable";

    // Static so one HttpClient is shared for the plugin process's lifetime.
    private static readonly HttpClient Http =
        PluginHttp.CreateClient(timeout: TimeSpan.FromSeconds(30));

    /// <summary>
    /// Shape check for the token returned by the auth service before it is
    /// ever placed in an Authorization header: at least 20 characters from a
    /// bearer-safe alphabet.
    /// </summary>
    private static readonly Regex TokenShape =
        new("^[A-Za-z0-9._\\-]{20,}$", RegexOptions.Compiled);

    /// <summary>
    /// Exchanges the plugin master token for a scoped diagnostics token via
    /// <c>POST /api/plugin-auth/diagnostics-token</c>.
    /// Any non-2xx, wrong Content-Type, missing <c>token</c> field,
    /// failed shape check or exception returns null.
    /// </summary>
    public static async Task<string?> FetchScopedTokenAsync(
        string httpBaseUrl, string masterToken)
    {
        if (!Enabled) return null; // fail closed

        try
        {
            // Built per attempt, never reused: HttpRequestMessage can only be
            // sent once.
            using var req = new HttpRequestMessage(
                HttpMethod.Post, httpBaseUrl.TrimEnd('/') + "/api/plugin-auth/diagnostics-token");
            // The master token is only ever sent to this exchange endpoint; uploads carry the
            // scoped token instead.
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", masterToken);
            using var resp = await Http.SendAsync(req);
            if (!resp.IsSuccessStatusCode)
            {
                Trace.TraceWarning(
                    $"[Diagnostics] FetchScopedTokenAsync HTTP {(int)resp.StatusCode}");
                return null;
            }
            // MediaType drops parameters, so "application/json; charset=utf-8" passes the check
            // below.
            var mediaType = resp.Content.Headers.ContentType?.MediaType;
            if (!string.Equals(mediaType, "application/json", StringComparison.OrdinalIgnoreCase))
            {
                Trace.TraceWarning(
                    "[Diagnostics] FetchScopedTokenAsync unexpected content-type: "
                    + (mediaType ?? "(none)"));
                return null;
            }
            // Malformed JSON throws here and ends in the catch, which returns null.
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            if (!doc.RootElement.TryGetProperty("token", out var tokenEl)) return null;
            var token = tokenEl.GetString();
            // GetString gives null for a JSON null and throws for a non-string value, which the
            // catch turns into null.
            if (token is null || !TokenShape.IsMatch(token))
            {
                Trace.TraceWarning(
                    "[Diagnostics] FetchScopedTokenAsync token failed shape check");
                return null;
            }
            return token;
        }
        catch (Exception ex)
        {
            // Only the status, the content type and the exception text are logged, never the token
            // itself.
            Trace.TraceWarning("[Diagnostics] FetchScopedTokenAsync failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Attempts an upload. Never throws - returns a <see cref="Result"/>.
    ///
    /// Short-circuits with <c>Result(false, null, "diagnostics_unavailable")</c>
    /// whenever <see cref="Enabled"/> is false.
    /// </summary>
    public static async Task<Result> UploadAsync(
        string httpBaseUrl,
        string redactedLogPath,
        DiagnosticsMetadata metadata,
        string? userDescription,
        string? scopedToken)
    {
        // A missing file is reported before the Enabled check, so callers see "log file not found"
        // even while uploads are switched off.
        if (!File.Exists(redactedLogPath))
            return new Result(false, null, "log file not found");

        if (!Enabled)
            return new Result(false, null, UnavailableError);

        // Only the first 4096 bytes are checked, and the bytes past that window are sent
        // unchecked.
        if (!IsValidUtf8Prefix(redactedLogPath, 4096))
            return new Result(false, null, "log content failed UTF-8 validation");

        try
        {
            // FileShare.Read lets other readers keep the log open. Opening fails with an
            // IOException, reported as "unexpected", while another handle has the file open for
            // writing.
            using var stream = new FileStream(
                redactedLogPath, FileMode.Open, FileAccess.Read, FileShare.Read);

            using var form = new MultipartFormDataContent();

            // The file is streamed into the request body rather than read into memory first.
            var logContent = new StreamContent(stream);
            logContent.Headers.ContentType = new MediaTypeHeaderValue("text/plain");
            // The part's file name is fixed, so the local log path is never sent.
            form.Add(logContent, "log_file", "plugin.log");

            // With default serializer options, property names go out exactly as declared on
            // DiagnosticsMetadata.
            var meta = JsonSerializer.Serialize(metadata);
            form.Add(
                new StringContent(meta, System.Text.Encoding.UTF8, "application/json"),
                "metadata");

            // A null, empty or whitespace-only note leaves the "description" part out entirely
            // rather than sending it empty.
            if (!string.IsNullOrWhiteSpace(userDescription))
            {
                form.Add(
                    new StringContent(
                        userDescription, System.Text.Encoding.UTF8, "text/plain"),
                    "description");
            }

            // Built here, per attempt: a request message can only be sent once.
            using var req = new HttpRequestMessage(
                HttpMethod.Post, httpBaseUrl.TrimEnd('/') + "/api/plugin/diagnostics")
            {
                Content = form,
            };
            req.Headers.Authorization =
                new AuthenticationHeaderValue("Bearer", scopedToken);
            using var resp = await Http.SendAsync(req);

            if (!resp.IsSuccessStatusCode)
            {
                return new Result(false, null, $"HTTP {(int)resp.StatusCode}");
            }

            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            // "reference" is preferred, then "id". If neither exists, the upload still counts as a
            // success with a placeholder. A JSON null in either gives a null TicketId.
            var reference = doc.RootElement.TryGetProperty("reference", out var refEl)
                ? refEl.GetString()
                : doc.RootElement.TryGetProperty("id", out var idEl)
                    ? idEl.GetString()
                    : "(no reference)";

            return new Result(true, reference, null);
        }
        catch (TaskCanceledException)
        {
            // No cancellation token is passed, so this is the 30-second client timeout firing.
            return new Result(false, null, "timeout");
        }
        catch (HttpRequestException ex)
        {
            return new Result(false, null, "network: " + ex.Message);
        }
        catch (Exception ex)
        {
            return new Result(false, null, "unexpected: " + ex.Message);
        }
    }

    /// <summary>
    /// Reads up to <paramref name="bytes"/> from the start of the file and
    /// confirms there are no invalid UTF-8 byte sequences within that window.
    /// Does not require the entire file to be valid UTF-8 - only the prefix
    /// is checked. Returns false on invalid bytes, never throws.
    /// </summary>
    private static bool IsValidUtf8Prefix(string path, int bytes)
    {
        byte[] buffer;
        int read;
        try
        {
            // The buffer is sized to the window, so one read covers the whole prefix.
            buffer = new byte[bytes];
            using var fs = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.Read);
            read = fs.Read(buffer, 0, bytes);
        }
        catch (Exception ex)
        {
            // If the prefix cannot be read, do not block the upload on it.
            Trace.TraceWarning(
                "[Diagnostics] UTF-8 prefix read failed (not blocking upload): " +
                ex.Message);
            return true;
        }

        var encoding = new System.Text.UTF8Encoding(
            encoderShouldEmitUTF8Identifier: false,
            throwOnInvalidBytes: true);

        // Example with a 4096-byte window: a 5000-byte file reads 4096 bytes with no flush, so a
        // multi-byte character split at the window edge passes. A 1000-byte file was read whole,
        // so a truncated sequence at its end fails. An empty file reads 0 bytes and passes.
        try
        {
            // A character cut off at the end of a full prefix is not invalid.
            _ = encoding.GetDecoder().GetCharCount(buffer, 0, read, flush: read < bytes);
            return true;
        }
        catch (System.Text.DecoderFallbackException)
        {
            return false;
        }
    }

    /// <summary>
    /// Result of an upload attempt. On <see cref="Success"/>, <see cref="TicketId"/>
    /// carries the server-assigned reference. On failure, <see cref="Error"/> names
    /// what went wrong.
    /// </summary>
    public sealed record Result(bool Success, string? TicketId, string? Error);
}
