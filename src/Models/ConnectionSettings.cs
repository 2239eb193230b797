using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using Dralelor.RevitPlugin.Auth;

namespace Dralelor.RevitPlugin.Models;

/// <summary>
/// Stores connection settings (server URL, auth token) in
/// the standard user-writable location:
///   %APPDATA%\Dralelor\settings.json   (Windows)
///
/// Tokens are encrypted with DPAPI (<see cref="ProtectedData.Protect"/>
/// with CurrentUser scope) so other Windows users on the same machine
/// cannot read them.
/// </summary>
public partial class ConnectionSettings
{
    public string ServerUrl { get; set; } = DefaultServerUrl;
    public string PreferredTransport { get; set; } = "auto";
    public bool TelemetryEnabled { get; set; } = true;

    /// <summary>The production server.</summary>
    public const string DefaultServerUrl = "wss://app.modelsync.example/ws/revit";

    /// <summary>
    /// Server URLs we are willing to talk to. Prevents a crafted settings.json
    /// from redirecting the plugin to an attacker-controlled endpoint (SSRF /
    /// token-phishing vector).
    /// </summary>
    private static readonly Regex[] AllowedServerUrlPatterns =
    {
        new Regex(@"^wss://" + Regex.Escape("app.modelsync.example") + @"(/|$)",
                  RegexOptions.IgnoreCase | RegexOptions.Compiled),
        new Regex(@"^wss://" + Regex.Escape("staging.modelsync.example") + @"(/|$)",
                  RegexOptions.IgnoreCase | RegexOptions.Compiled),
        // Local endpoints only. These patterns bind the scheme+host EXACTLY so a crafted
        // `wss://vscode.dev/?x=localhost` cannot bypass the check.
        new Regex(@"^wss://(localhost|127\.0\.0\.1)(:\d+)?(/|$)",
                  RegexOptions.IgnoreCase | RegexOptions.Compiled),
        new Regex(@"^ws://(localhost|127\.0\.0\.1)(:\d+)?(/|$)",
                  RegexOptions.IgnoreCase | RegexOptions.Compiled),
    };

    /// <summary>
    /// The root URL of the web app, derived from the configured <see cref="ServerUrl"/>.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string HttpBaseUrl
    {
        get
        {
            var ws = new Uri(ServerUrl);
            var scheme = ws.Scheme == "wss" ? "https" : "http";
            // ws and wss have the same default ports as http and https (80 and 443), so omitting a
            // default port stays correct after the scheme swap. Any scheme but wss maps to http.
            var port = ws.IsDefaultPort ? "" : $":{ws.Port}";
            return $"{scheme}://{ws.Host}{port}";
        }
    }

    /// <summary>DPAPI-encrypted, base64-encoded access token (Clerk).</summary>
    public string? EncryptedToken { get; set; }

    /// <summary>When the access token expires (UTC). Null if no token stored.</summary>
    public DateTime? TokenExpiresAt { get; set; }

    /// <summary>Cached organisation name to display in the UI.</summary>
    public string? OrganizationName { get; set; }

    /// <summary>
    /// The refresh token, DPAPI-encrypted like the access token. Null when none is stored.
    /// </summary>
    public string? EncryptedRefreshToken { get; set; }

    /// <summary>The email on the stored sign-in, for display and state detection.</summary>
    public string? SignedInAs { get; set; }

    /// <summary>
    /// Whether this machine's licence was autonomous on its last check. Null when never verified.
    /// </summary>
    public bool? AutonomyVerdict { get; set; }

    /// <summary>
    /// Whether the licence is held on this installation, per the server's last word.
    /// Null until the server has said.
    /// </summary>
    public bool? DatumAutonomous { get; set; }

    /// <summary>
    /// True when <see cref="DatumAutonomous"/> is not false.
    /// </summary>
    [JsonIgnore]
    public bool DatumAutonomousOrDefault => DatumAutonomous ?? true;

    /// <summary>When <see cref="AutonomyVerdict"/> was recorded (UTC).</summary>
    public DateTime? AutonomyVerifiedAt { get; set; }

    /// <summary>
    /// The account type the verdict was recorded against.
    /// </summary>
    public string? AutonomyAccountType { get; set; }

    /// <summary>
    /// A newer version the user chose to skip.
    /// </summary>
    public string? SkippedUpdateVersion { get; set; }

    /// <summary>
    /// The update reminder stays quiet until this moment has passed.
    /// </summary>
    public DateTime? UpdateReminderSnoozedUntil { get; set; }

    /// <summary>
    /// The newest version the user has been notified about.
    /// </summary>
    public string? LastNotifiedVersion { get; set; }

    public string? InstallId { get; set; }

    #region storage
    //
    // Every read and every write of settings.json goes through this one path.

    /// <summary>
    /// Test seam. While set, every read and write of the settings file goes to this
    /// path rather than %AppData%\Dralelor\settings.json.
    ///
    /// Held in <see cref="AsyncLocal{T}"/>, not a static, so a test's value does not leak
    /// into the next one.
    /// </summary>
    internal static string? SettingsPathOverride
    {
        // An AsyncLocal value flows into async work started after it is set. Setting it inside
        // such work does not change the caller's value.
        get => PathOverride.Value;
        set => PathOverride.Value = value;
    }

    /// <summary>
    /// A process-wide settings path for tests, used when no async-local override is set.
    /// </summary>
    internal static string? ProcessWideSettingsPathForTests { get; set; }

    private static string SettingsPath
    {
        get
        {
            // Resolved at the point of use rather than stored at class-initialisation time, so a
            // test that sets the override before touching settings gets the override.
            //
            // With no seam set, a test process is refused the real path rather than falling
            // through to it.
            var path = SettingsPathOverride ?? ProcessWideSettingsPathForTests;
            // The async-local override wins over the process-wide one; only with neither set is
            // the real path considered.
            if (path != null) return path;

            AssertRealPathAllowed(IsTestHostProcess());
            return RealSettingsPath;
        }
    }

    internal static string RealSettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Dralelor", "settings.json");

    internal static void AssertRealPathAllowed(bool underTestHost)
    {
        if (underTestHost)
            throw new InvalidOperationException(
                "A test resolved the real %AppData%\\Dralelor\\settings.json (no settings seam is set). " +
                "Tests must run against the hermetic settings file; refusing to touch the " +
                "developer's credentials.");
    }

    // A process named Revit is never a test host; a process named testhost* always is;
    // otherwise a loaded xunit.* or testhost assembly marks one.
    internal static bool IsTestHostProcess() =>
        DetectTestHost(ProcessName.Value,
            () => AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName().Name!));

    internal static bool DetectTestHost(string? processName,
                                        Func<IEnumerable<string>> loadedAssemblyNames)
    {
        // Order matters: a process named Revit is never a test host even with xunit assemblies
        // loaded into it. A null name skips both name checks and falls to the assembly scan, which
        // compares names exactly and case-sensitively.
        if (string.Equals(processName, "Revit", StringComparison.OrdinalIgnoreCase))
            return false;
        if (processName?.StartsWith("testhost", StringComparison.OrdinalIgnoreCase) == true)
            return true;
        // The assembly list is enumerated only when the process name has not already decided.
        return loadedAssemblyNames().Any(name =>
            name == "xunit.core" || name == "xunit.execution.dotnet" || name == "testhost");
    }

    /// <summary>
    /// WhenWritingNull leaves null properties out of the file, so cleared tokens disappear from it
    /// rather than being written as null.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private static readonly AsyncLocal<string?> PathOverride = new();

    /// <summary>
    /// Resolved once per process. A null ProcessPath gives an empty name, which matches neither
    /// Revit nor testhost.
    /// </summary>
    private static readonly Lazy<string> ProcessName = new(
        () => Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? ""));

    /// <summary>
    /// True when the file existed but could not be read. The next Save is then refused rather
    /// than rewriting from defaults, which would replace the file, and every setting in
    /// it, with a default one.
    /// </summary>
    [JsonIgnore]
    internal bool LoadFailed { get; private set; }

    #endregion

    /// <summary>
    /// Returns a decrypted token, or null if none/expired/unreadable.
    /// </summary>
    public string? GetToken()
    {
        if (string.IsNullOrEmpty(EncryptedToken)) return null;

        // A token stored with no expiry never expires here. The comparison is in UTC, which is how
        // SetToken records the expiry.
        if (TokenExpiresAt.HasValue && TokenExpiresAt.Value < DateTime.UtcNow)
        {
            Trace.TraceWarning("[ConnectionSettings] Token expired");
            return null;
        }

        try
        {
            var encrypted = Convert.FromBase64String(EncryptedToken);
            // Null entropy and CurrentUser scope match SetToken and Protect; the ciphertext opens
            // only for the Windows user who wrote it.
            var plain = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch (CryptographicException ex)
        {
            Trace.TraceWarning("[ConnectionSettings] DPAPI decrypt failed (different user/machine?): " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Encrypt and store a token with its expiry.
    /// </summary>
    public void SetToken(string token, int expiresInSeconds)
    {
        var bytes = Encoding.UTF8.GetBytes(token);
        var encrypted = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
        EncryptedToken = Convert.ToBase64String(encrypted);
        // Example: 3600 gives now plus one hour, while zero or a negative value stores a token
        // GetToken already treats as expired. The refresh token and SignedInAs are left as they
        // were.
        TokenExpiresAt = DateTime.UtcNow.AddSeconds(expiresInSeconds);
        Trace.TraceInformation($"[ConnectionSettings] Token stored (expires {TokenExpiresAt:O})");
    }

    /// <summary>
    /// Store a full sign-in bundle: access token, its expiry, refresh token and, when given,
    /// the signed-in email.
    /// </summary>
    public void SetTokens(ClerkTokens tokens)
    {
        EncryptedToken = Protect(tokens.AccessToken);
        TokenExpiresAt = tokens.AccessExpiresAtUtc;
        // A bundle without a refresh token clears any stored one; a missing email keeps the
        // previous SignedInAs.
        EncryptedRefreshToken = tokens.RefreshToken == null ? null : Protect(tokens.RefreshToken);
        if (tokens.Email is not null) SignedInAs = tokens.Email;

        Trace.TraceInformation(
            $"[ConnectionSettings] Tokens stored (access expires {TokenExpiresAt:O}, " +
            $"refresh {(EncryptedRefreshToken is null ? "absent" : "present")})");
    }

    /// <summary>
    /// Decrypt the refresh token, or null when there is none or it cannot be read
    /// (wrong user, copied profile).
    /// </summary>
    public string? GetRefreshToken()
    {
        // No expiry is recorded or checked for the refresh token.
        if (string.IsNullOrEmpty(EncryptedRefreshToken)) return null;
        try
        {
            var plain = ProtectedData.Unprotect(
                Convert.FromBase64String(EncryptedRefreshToken), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            Trace.TraceWarning("[ConnectionSettings] Refresh token unreadable (different user/machine?): " + ex.GetType().Name);
            return null;
        }
    }

    /// <summary>Absolute expiry of the access token, or null.</summary>
    [JsonIgnore]
    public DateTime? AccessExpiresAtUtc => TokenExpiresAt;

    private static string Protect(string value) => Convert.ToBase64String(
        ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));

    /// <summary>
    /// Clear saved credentials (sign-out).
    /// </summary>
    public void ClearToken()
    {
        // Changes only this object; nothing reaches disk until Save or TryMergeTokens. InstallId
        // and the update and licence fields stay.
        EncryptedToken = null;
        TokenExpiresAt = null;
        EncryptedRefreshToken = null;
        SignedInAs = null;
        OrganizationName = null;
    }

    /// <summary>Quick check whether we have a non-expired token.</summary>
    [JsonIgnore]
    public bool HasValidToken => GetToken() != null;

    /// <summary>
    /// True when this install holds a sign-in of its own: an access token, or a refresh token
    /// it can renew one from, whether or not it is still valid.
    /// </summary>
    [JsonIgnore]
    public bool HasStoredSignIn =>
        !string.IsNullOrEmpty(EncryptedToken) || !string.IsNullOrEmpty(EncryptedRefreshToken);

    /// <summary>
    /// Load the persistent install ID, generating one on first use. Stable across
    /// sign-in/sign-out and plugin restarts.
    /// </summary>
    public static string GetOrCreateInstallId()
    {
        // When Load failed, Save refuses, so the id returned here is not stored and a later call
        // may produce a different one. A Save that hits an IOException likewise leaves it
        // unstored.
        var settings = Load();
        if (string.IsNullOrWhiteSpace(settings.InstallId))
        {
            settings.InstallId = Guid.NewGuid().ToString();
            Save(settings);
        }
        return settings.InstallId!;
    }

    internal const string EphemeralInstallIdPrefix = "ephemeral-";

    /// <summary>
    /// A throwaway install id, marked as such by its prefix.
    /// </summary>
    internal static string EphemeralInstallId() => EphemeralInstallIdPrefix + Guid.NewGuid();

    /// <summary>
    /// Load settings from disk. Returns a default settings object if the
    /// file does not exist, or one marked <see cref="LoadFailed"/> if it can't be read.
    /// </summary>
    public static ConnectionSettings Load()
    {
        // SettingsPath is resolved inside this try, but InvalidOperationException is not in the
        // filter below, so the test-host guard still escapes Load.
        try
        {
            // File.Exists also returns false when the path cannot be checked, so that case yields
            // fresh defaults rather than a LoadFailed object.
            if (!File.Exists(SettingsPath))
            {
                var fresh = new ConnectionSettings();
                StoredSignIn.Observe(fresh);
                return fresh;
            }

            var json = File.ReadAllText(SettingsPath);
            // Keys missing from the file keep the property initialisers. A file holding only the
            // JSON literal null deserialises to null and is treated as unreadable.
            var settings = JsonSerializer.Deserialize<ConnectionSettings>(json, SerializerOptions);
            if (settings == null)
                throw new JsonException("settings.json deserialised to null");

            // Clamp any ServerUrl that isn't on our known list. A crafted settings.json
            // would otherwise redirect the connection to an attacker-controlled endpoint.
            if (!IsServerUrlAllowed(settings.ServerUrl))
            {
                Trace.TraceWarning(
                    "[ConnectionSettings] ServerUrl failed allow-list: '" + settings.ServerUrl +
                    "'. Falling back to default.");
                settings.ServerUrl = DefaultServerUrl;
            }

            // Observe sees every object Load returns except the LoadFailed one.
            StoredSignIn.Observe(settings);
            return settings;
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException
            or JsonException or NotSupportedException or ArgumentException)
        {
            // The file may be perfectly good and just unreadable right now. Say so rather than
            // returning a defaulted object as if that had been known, and let Save keep its
            // hands off the file.
            Trace.TraceWarning(
                "[ConnectionSettings] Failed to load settings (file left untouched): " + ex.Message);
            return new ConnectionSettings { LoadFailed = true };
        }
    }

    /// <summary>
    /// Validates a settings-supplied server URL against the host allow-list.
    /// </summary>
    internal static bool IsServerUrlAllowed(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return false;
        // Reject any URL that can't round-trip through the .NET Uri parser —
        // that catches obviously malformed schemes ("wss//", "javascript:", etc).
        if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed)) return false;
        // No userinfo embedded (e.g. wss://user@host/ws/revit).
        if (parsed.UserInfo.Length > 0) return false;
        foreach (var pattern in AllowedServerUrlPatterns)
        {
            if (pattern.IsMatch(url)) return true;
        }
        return false;
    }

    /// <summary>Save settings to disk.</summary>
    public static void Save(ConnectionSettings settings)
    {
        // Touch the path so a test that resolves the real file trips the guard before the
        // LoadFailed check, not only once a write happens to succeed.
        _ = SettingsPath;

        if (settings.LoadFailed)
        {
            // The file on disk could not be read a moment ago. Writing these settings, which are
            // defaults in place of what is on disk, would destroy what is there.
            Trace.TraceWarning(
                "[ConnectionSettings] Save refused: these settings came from a failed Load, " +
                "and writing them would replace the file on disk.");
            return;
        }

        // Apart from the test-host guard above, Save never throws. Sharing failures land in the
        // IOException branch, and anything else, such as denied access, is only traced.
        try
        {
            WriteAtomic(JsonSerializer.Serialize(settings, SerializerOptions));
            // Reached only after the write has succeeded, so Observe never sees settings that are
            // not on disk.
            StoredSignIn.Observe(settings);
            Trace.TraceInformation($"[ConnectionSettings] Settings saved to {SettingsPath}");
        }
        catch (IOException ex)
        {
            // Another process holds the file. Do not throw and do not damage what is there.
            Trace.TraceWarning(
                "[ConnectionSettings] Settings not saved, file in use; the file on disk is " +
                "unchanged: " + ex.Message);
        }
        catch (Exception ex)
        {
            Trace.TraceError("[ConnectionSettings] Failed to save settings: " + ex.Message);
        }
    }

    /// <summary>
    /// Write the file through a temp file and a replace (or a move when there is no file yet),
    /// so a reader never sees it half-written.
    /// </summary>
    private static void WriteAtomic(string json)
    {
        var path = SettingsPath;
        var directory = Path.GetDirectoryName(path);
        if (directory != null) Directory.CreateDirectory(directory);

        // A fresh name per write keeps concurrent writers off each other's temp file, e.g.
        // settings.json.<32 hex digits>.tmp. It sits beside the target so the replace or move
        // stays on one volume.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, json);
            // File.Replace needs an existing destination, hence the move for a first write. The
            // move does not overwrite, so a file created in between makes it throw IOException,
            // which Save logs as file in use.
            if (File.Exists(path))
                ReplaceRetrying(() => File.Replace(temp, path, null), Thread.Sleep);
            else
                File.Move(temp, path);
        }
        finally
        {
            // After a successful replace or move the temp is gone, so this only removes what a
            // failed write left behind.
            try { if (File.Exists(temp)) File.Delete(temp); }
            catch (IOException) { /* an orphaned temp is harmless; failing the save is not */ }
        }
    }

    /// <summary>
    /// HRESULTs File.Replace can return while another process briefly holds the file:
    /// ERROR_SHARING_VIOLATION and ERROR_UNABLE_TO_REMOVE_REPLACED.
    /// </summary>
    internal const int SharingViolation = unchecked((int)0x80070020);
    internal const int UnableToRemoveReplaced = unchecked((int)0x80070497);
    internal const int ReplaceAttempts = 5;

    /// <summary>
    /// Write the autonomy verdict fields into the settings file while leaving its other fields
    /// untouched, creating the file when there is none. False when the write could not be made,
    /// never a throw into a caller.
    /// </summary>
    internal static bool TryMergeAutonomyVerdict(
        bool? verdict, DateTime? verifiedAtUtc, string? accountType)
    {
        // Resolved outside the try: inside it, the test-host guard's InvalidOperationException
        // would match the catch filter below and come back as a quiet false instead of failing the
        // test.
        _ = SettingsPath;
        try
        {
            JsonObject node;
            if (File.Exists(SettingsPath))
            {
                // Works on the raw JSON tree rather than a deserialised object, so keys this class
                // does not know survive the rewrite. A root that is not an object, including the
                // literal null, returns false with nothing written.
                if (JsonNode.Parse(File.ReadAllText(SettingsPath)) is not JsonObject existing)
                    return false;
                node = existing;
            }
            else
            {
                node = new JsonObject();
            }

            // Key names come from nameof, and SerializerOptions has no naming policy, so they are
            // the keys Save writes. A null removes the key, which matches Save's WhenWritingNull
            // output.
            SetOrRemove(node, nameof(AutonomyVerdict),
                verdict is null ? null : JsonValue.Create(verdict.Value));
            SetOrRemove(node, nameof(AutonomyVerifiedAt),
                verifiedAtUtc is null ? null : JsonValue.Create(verifiedAtUtc.Value));
            SetOrRemove(node, nameof(AutonomyAccountType),
                accountType is null ? null : JsonValue.Create(accountType));

            // The same write-through-a-temp-file as Save, for the same reason.
            WriteAtomic(node.ToJsonString(SerializerOptions));
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or JsonException or NotSupportedException or ArgumentException or InvalidOperationException)
        {
            Trace.TraceWarning(
                "[ConnectionSettings] Could not merge the autonomy verdict: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Write the sign-in fields (tokens, expiry, signed-in email) into the settings file,
    /// leaving its other fields untouched. Never throws into the caller: false signals the
    /// file could not be merged.
    /// </summary>
    internal static bool TryMergeTokens(ConnectionSettings from)
        => TryMergeTokens(from, out _);

    /// <summary>
    /// As above, and names the failure on false for the trace.
    /// </summary>
    internal static bool TryMergeTokens(ConnectionSettings from, out string? failureType)
    {
        // Stays null on success.
        failureType = null;
        // Outside the try for the same reason as in TryMergeAutonomyVerdict: the guard's
        // InvalidOperationException must escape, not be reported as a failed merge.
        _ = SettingsPath;
        try
        {
            JsonObject node;
            if (File.Exists(SettingsPath))
            {
                if (JsonNode.Parse(File.ReadAllText(SettingsPath)) is not JsonObject existing)
                {
                    failureType = "not_a_json_object";
                    return false;
                }
                node = existing;
            }
            else
            {
                node = new JsonObject();
            }

            SetOrRemove(node, nameof(EncryptedToken),
                from.EncryptedToken == null ? null : JsonValue.Create(from.EncryptedToken));
            SetOrRemove(node, nameof(TokenExpiresAt),
                from.TokenExpiresAt is { } e ? JsonValue.Create(e) : null);
            SetOrRemove(node, nameof(EncryptedRefreshToken),
                from.EncryptedRefreshToken == null ? null : JsonValue.Create(from.EncryptedRefreshToken));
            SetOrRemove(node, nameof(SignedInAs),
                from.SignedInAs == null ? null : JsonValue.Create(from.SignedInAs));

            // Atomic, for the same reason Save is: a half-written settings.json is a
            // sign-out by a different name.
            WriteAtomic(node.ToJsonString(SerializerOptions));
            // Runs only after the write succeeded, and is given the source object, not the merged
            // file.
            StoredSignIn.Observe(from);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or JsonException or NotSupportedException or ArgumentException or InvalidOperationException)
        {
            Trace.TraceWarning("[ConnectionSettings] Could not merge the tokens: " + ex.Message);
            failureType = ex.GetType().Name;
            return false;
        }
    }

    private static void SetOrRemove(JsonObject root, string key, JsonNode? value)
    {
        if (value is null) root.Remove(key); else root[key] = value;
    }
}
