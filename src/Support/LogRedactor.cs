using System.IO;
using System.Text.RegularExpressions;

namespace Dralelor.RevitPlugin.Support;

/// <summary>
/// Redacts user-identifying paths and token shapes from a log before it leaves
/// the machine.
///
/// Paths under a user profile include the Windows username - that's PII and
/// shouldn't ride along in the diag bundle. Handles forward slashes, mixed
/// separators, and any Windows drive letter (the user profile might be
/// relocated off C:).
///
/// Usage for the upload path: call RedactToTempFileAsync to write the
/// redacted copy, hand the returned path to the upload step, and delete it
/// when the upload finishes so the copy doesn't linger on disk.
/// </summary>
public static class LogRedactor
{
    // Matches any [A-Z]:\Users\<name> sequence regardless of drive letter or
    // separator (\, /, or a mixed run of the two). <name> excludes separators
    // and Windows-illegal chars, which anchors the match to the username
    // token. The optional sep group captures the trailing separator run so the
    // replacement can keep a separator after the placeholder.
    static readonly Regex UserPathRegex = new(
        @"[A-Za-z]:[\\/]+Users[\\/]+(?:(?![A-Za-z]:[\\/])[^\\/:;=|,+*?<>""\[\]\r\n])+(?<sep>[\\/]+)?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // OAuth params a browser URL can carry into the log - the redirect's
    // ?code=/&state=. The authorization code is one-shot but not worthless;
    // state is a CSRF token.
    static readonly Regex OAuthQueryRegex = new(
        @"([?&])(code|state)=[^&\s""]+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Authorization: Bearer ...
    static readonly Regex BearerTokenRegex = new(
        @"(?i)bearer\s+[A-Za-z0-9._\-]{8,}",
        RegexOptions.Compiled);

    // "access_token": "..." / token=... in JSON or form bodies.
    static readonly Regex JsonTokenRegex = new(
        @"(?i)(""?(?:access_token|auth_token|authorization|refresh_token|id_token|code_verifier)""?\s*[:=]\s*""?)[A-Za-z0-9._\-]{8,}",
        RegexOptions.Compiled);

    // Bare JWTs (three dot-separated base64-url blobs, header starting with the
    // "eyJ" base64 prefix every JWT shares) that didn't hit one of the
    // patterns above - e.g. logged as a raw string argument.
    static readonly Regex JwtRegex = new(
        @"eyJ[A-Za-z0-9_\-]{8,}\.[A-Za-z0-9_\-]{8,}\.[A-Za-z0-9_\-]*",
        RegexOptions.Compiled);

    // The plugin's MCP bearer tokens: the current prefix and the previous
    // deployment's one, each followed by at least 8 token characters. The
    // prefix is kept, the value is redacted.
    static readonly Regex PluginTokenRegex = new(
        $"({Regex.Escape("dralelor_")}|{Regex.Escape(PreviousTokenPrefix)})"
        + @"[A-Za-z0-9._\-]{8,}",
        RegexOptions.Compiled);

    /// <summary>The previous deployment's MCP token prefix.</summary>
    internal const string PreviousTokenPrefix = "ctai_";

    /// <summary>
    /// Copies the source log to a fresh file in %TEMP% with user-identifying path
    /// segments and common token shapes replaced, and returns its path. Line-by-line
    /// stream copy so log size doesn't matter.
    /// </summary>
    /// <remarks>
    /// The source is opened with FileShare.ReadWrite so a log that is still being
    /// written can be read.
    /// </remarks>
    public static async Task<string> RedactToTempFileAsync(string sourceLogPath)
    {
        // The "N" format gives 32 hex digits with no dashes, so each call writes a new file.
        string outputPath = Path.Combine(
            Path.GetTempPath(),
            $"dralelor-diag-{Guid.NewGuid():N}.log");

        // The source is opened before the output is created, so a missing source throws before any
        // temp file exists.
        using var src = new FileStream(
            sourceLogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(src);
        using var writer = new StreamWriter(outputPath);

        string? line;

        // ReadLineAsync drops line endings and WriteLineAsync appends Environment.NewLine, so the
        // copy's line endings are uniform.
        while ((line = await reader.ReadLineAsync()) is not null)
        {
            line = Redact(line);
            await writer.WriteLineAsync(line);
        }

        return outputPath;
    }

    /// <summary>Applies the user-path, OAuth, token, and JWT rules to one log line.</summary>
    public static string Redact(string line)
    {
        // User paths go first. "D:/Users/abc/logs" becomes "<USERPROFILE>\logs", and the separator
        // run collapses to one backslash.
        line = UserPathRegex.Replace(line, m =>
            m.Groups["sep"].Success ? @"<USERPROFILE>\" : "<USERPROFILE>");

        // The "?" or "&" and the parameter name are kept. "?code=x&state=y" becomes
        // "?code=<REDACTED>&state=<REDACTED>".
        line = OAuthQueryRegex.Replace(line, m => m.Groups[1].Value + m.Groups[2].Value + "=<REDACTED>");
        // The replacement writes "Bearer" in this casing whatever the input used.
        line = BearerTokenRegex.Replace(line, "Bearer <REDACTED>");
        // $1 keeps the key, separator and opening quote. Values under 8 token characters are left
        // as they are.
        line = JsonTokenRegex.Replace(line, "$1<REDACTED>");
        line = PluginTokenRegex.Replace(line, "$1<REDACTED>");
        // Runs last, so a JWT already replaced by the Bearer or key rules is not matched again.
        line = JwtRegex.Replace(line, "<JWT>");

        return line;
    }
}
