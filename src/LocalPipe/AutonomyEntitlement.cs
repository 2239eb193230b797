using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using Dralelor.RevitPlugin.Auth;
using Dralelor.RevitPlugin.Models;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// The plugin's local cache of the server's autonomy entitlement verdict.
///
/// The local side never decides entitlement: it asks the server's /v1/me with the signed-in
/// bearer and caches the answer for the rest of the session. Tri-state by design:
/// null = unknown.
///
/// A failed or ambiguous check (timeout, 5xx, captive portal, a 401 that does not come from
/// the token verifier) KEEPS the cached verdict and records why. Only an unambiguous token
/// rejection drops it to unknown and signs the user out.
/// </summary>
internal static class AutonomyEntitlement
{
    private static readonly HttpClient Http = new()
    {
        // A slow or hung /v1/me must never hold a probe open indefinitely.
        Timeout = TimeSpan.FromSeconds(10),
    };
    private static readonly object Lock = new();
    private static bool _signedIn;
    private static bool? _verdict;
    private static DateTime? _verifiedAtUtc;
    /// <summary>Where the cached verdict came from: a probe this session, or it was restored from
    /// settings.json and has not been re-proven this session. See Provenance().</summary>
    private static string? _source;
    private static Task? _inFlight;
    /// <summary>
    /// Provenance()["source"]; one of the three constants a JSON consumer sees.
    /// </summary>
    internal const string SourceFetched   = "fetched";
    internal const string SourceRestored  = "restored";
    internal const string SourceKeptCached = "kept_cached";
    /// <summary>
    /// A verification timestamp further in the future than this is treated as stale.
    /// </summary>
    internal static readonly TimeSpan ClockSkewTolerance = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Throttle for automatic background probes (the opportunistic refresh and the
    /// auth-refresh watcher).
    /// </summary>
    internal static readonly TimeSpan MinSecondsBetweenAutoProbes = TimeSpan.FromMinutes(5);
    private static DateTime? _lastAutoProbeUtc;
    /// <summary>Session-only: whether an "auth Ok" edge has already been seen. The first one
    /// always probes, regardless of the auto-probe throttle.</summary>
    private static bool _sawAuthOk;

    /// <summary>Flips restored → kept_cached when a probe could not re-prove a restored verdict.</summary>
    private static void MarkKeptCached()
    {
        // Only a restored verdict changes source. A verdict fetched this session stays "fetched"
        // through later failed probes.
        if (_source == SourceRestored) _source = SourceKeptCached;
    }

    /// <summary>
    /// The current cached state: verdict, source and verification time.
    /// Null = unknown.
    /// </summary>
    internal static Dictionary<string, object?>? Provenance()
    {
        lock (Lock)
        {
            // Null means unknown. A verdict without a source is reported as unknown too.
            if (_verdict is not { } verdict || _source is null) return null;
            return new Dictionary<string, object?>
            {
                ["verdict"] = verdict,
                ["source"] = _source,
                ["verifiedAtUtc"] = _verifiedAtUtc?.ToUniversalTime()
                    .ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture),
            };
        }
    }

    internal static void SeedForTests(
        bool signedIn, bool? verdict, DateTime? verifiedAtUtc,
        string? accountType = null, string? probeNote = null, string? source = null)
    {
        lock (Lock)
        {
            _signedIn = signedIn;
            _verdict = verdict;
            _verifiedAtUtc = verifiedAtUtc;
            // A seeded verdict defaults to "fetched", and a null verdict always has a null source,
            // matching what the probe writes.
            _source = verdict is null ? null : source ?? SourceFetched;
            _accountType = accountType;
            _probeNote = probeNote;
        }
    }

    /// <summary>
    /// The environment bypass is gone; kept as a constant false input to the policy.
    /// </summary>
    private static bool EnvBypass() => false;

    /// <summary>
    /// Decides from the cached state. The verdict's age is clamped: a timestamp far in the
    /// future counts as stale, a slightly future one as fresh. A signed-in user with a verdict
    /// old enough gets a background refresh; the decision itself never waits on it.
    /// </summary>
    internal static AutonomyEntitlementPolicy.Decision Decide(DateTime? nowUtc = null)
    {
        bool signedIn;
        bool? verdict;
        DateTime? verifiedAtUtc;
        string? probeNote;
        lock (Lock)
        {
            signedIn = _signedIn;
            verdict = _verdict;
            verifiedAtUtc = _verifiedAtUtc;
            probeNote = _probeNote;
        }
        DateTime now = nowUtc ?? DateTime.UtcNow;
        // Subtracting a null DateTime? gives a null TimeSpan?.
        TimeSpan? age = now - verifiedAtUtc;
        // A timestamp more than five minutes ahead is treated as stale, and a smaller lead counts
        // as zero age. With now at 12:00, a verification at 12:10 gives -10 min and so StaleAfter,
        // while 12:02 gives -2 min and so zero. A null age compares false on both tests and stays
        // null.
        if (age < -ClockSkewTolerance) age = AutonomyEntitlementPolicy.StaleAfter;
        else if (age < TimeSpan.Zero) age = TimeSpan.Zero;
        var decision = AutonomyEntitlementPolicy.Decide(new AutonomyEntitlementPolicy.Facts(
            EnvBypass(), signedIn, verdict, age, probeNote));
        // A null age (no verification time) compares false, so an unverified state never triggers
        // a refresh from here.
        if (signedIn && verdict.HasValue && age >= AutonomyEntitlementPolicy.RefreshAfter)
            TryOpportunisticRefresh(now);
        return decision;
    }

    private static void TryOpportunisticRefresh(DateTime now)
    {
        lock (Lock)
        {
            if (_inFlight is { IsCompleted: false }) return;
            // This check is skipped when the clock went backwards (now < last), so a probe
            // proceeds. With last at 12:00, now 12:03 returns early, while now 11:50 or 12:05 goes
            // on to probe.
            if (_lastAutoProbeUtc is { } last && now - last < MinSecondsBetweenAutoProbes && now >= last)
                return;
            // The stamp is taken under the same lock as the check, so concurrent Decide calls
            // start at most one refresh per window.
            _lastAutoProbeUtc = now;
        }
        RefreshInBackground();
    }

    /// <summary>
    /// The first auth-Ok edge of the session always probes; later ones only once the throttle
    /// window has passed (or the clock went backwards).
    /// </summary>
    internal static bool ShouldProbeAfterAuthOk(bool firstAuthOk, DateTime? lastAutoProbeUtc, DateTime now)
    {
        // This has the same backwards-clock rule as the opportunistic path. With last at 12:00,
        // now 12:04 gives false and 12:05 gives true. With now at 11:58, or on the first edge, the
        // result is always true.
        if (!firstAuthOk && lastAutoProbeUtc is { } last && !(now < last))
            return now - last >= MinSecondsBetweenAutoProbes;
        return true;
    }

    /// <summary>
    /// Called by the connection watcher when auth is Ok. Starts a background refresh after any
    /// in-flight one has finished; returns whether a refresh was scheduled.
    /// </summary>
    internal static bool RefreshAfterAuthOk(DateTime now)
    {
        Task? earlier;
        lock (Lock)
        {
            // The first-edge flag is read and set in one locked step, so only one caller ever sees
            // firstAuthOk true.
            bool firstAuthOk = !_sawAuthOk;
            _sawAuthOk = true;
            if (!ShouldProbeAfterAuthOk(firstAuthOk, _lastAutoProbeUtc, now)) return false;
            _lastAutoProbeUtc = now;
            earlier = _inFlight;
        }
        // The earlier run is awaited through ContinueWith so its fault or cancellation cannot
        // throw here. A new RefreshAsync then runs after it instead of joining it, so this auth-Ok
        // edge gets a probe started after the edge itself.
        _ = Task.Run(async () =>
        {
            if (earlier != null)
                await earlier.ContinueWith(_ => { }, TaskScheduler.Default).ConfigureAwait(false);
            await RefreshAsync().ConfigureAwait(false);
        });
        return true;
    }

    /// <summary>
    /// Account type reported alongside the last verdict. Absent = no account-type line at all.
    /// </summary>
    internal static string? AccountType { get { lock (Lock) return _accountType; } }
    private static string? _accountType;

    /// <summary>
    /// Why the verdict is unknown or kept from cache, for the readout. Cleared with the verdict
    /// and by a successful probe.
    /// </summary>
    private static string? _probeNote;

    /// <summary>
    /// Immediate refresh — intended for a background task and for tests. Joins the in-flight
    /// refresh when there is one: the probe mutates process-wide state, so two concurrent runs
    /// must not overlap. _inFlight is assigned under the same lock, so there is no window for
    /// a second runner between check and assignment.
    /// </summary>
    internal static Task RefreshAsync()
    {
        return RefreshAsync(core: null);
    }

    internal static Task RefreshAsync(Func<Task>? core)
    {
        lock (Lock)
        {
            // Concurrent callers get the same unfinished task, including its fault, and no second
            // run of the probe.
            if (_inFlight is { IsCompleted: false } earlier) return earlier;
            core ??= () => RefreshCoreAsync(null, null);
            return _inFlight = core();
        }
    }

    internal static string ProbeBaseUrl => MeBaseUrlOverrideForTests ?? "https://mcp.service.example";
    internal static string? MeBaseUrlOverrideForTests;

    /// <summary>
    /// Async, non-blocking by construction: the very first await suspends before a single
    /// credential byte is read.
    /// </summary>
    internal static async Task RefreshCoreAsync(
        HttpMessageHandler? handler = null, (string? token, string? origin)? credentialsOverride = default)
    {
        // This yield makes core() at the RefreshAsync call return at once, so Lock is not held
        // while credentials are read or the request is sent.
        await Task.Yield();
        using HttpClient? owned = handler != null
            ? new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) }
            : null;
        var http = owned ?? Http;
        try
        {
            string token, origin;
            // With overridden credentials, a null token reaches the sign-out branch below.
            if (credentialsOverride is { } overrideCreds) { token = overrideCreds.token!; origin = overrideCreds.origin!; }
            else
            {
                // Read off the awaited resumption, never the UI thread.
                FreshToken fresh;
                try { fresh = await AccessTokenSource.GetFreshAsync().ConfigureAwait(false); }
                catch (Exception ex)
                {
                    // (e.g. an unreadable settings.json) — cannot probe, keep whatever we have.
                    Trace.TraceWarning($"[Dralelor.Entitlement] settings unreadable: {ex.Message}");
                    return;
                }
                // If a sign-in is required, Token is null, so execution reaches the IsNullOrEmpty
                // branch below and signs the user out.
                if (fresh.Token is null && !fresh.SignInRequired)
                {
                    // Transient read/refresh failure: keep the cached verdict, do not invent a sign-out.
                    Trace.TraceWarning("[Dralelor.Entitlement] sign-in could not be refreshed — keeping cached verdict");
                    // A sign-in exists but could not be refreshed, so the user stays signed in and
                    // the verdict is left as it is.
                    lock (Lock) { _signedIn = true; _probeNote = "your sign-in could not be refreshed"; MarkKeptCached(); }
                    return;
                }
                token = fresh.Token!;
                origin = ProbeBaseUrl;
            }
            // No token: the user is signed out, so the verdict must not survive as
            // "signed in and entitled".
            if (string.IsNullOrEmpty(token))
            {
                // Every field goes back to unknown, and the persisted copy is cleared as well, so
                // a restart cannot restore an entitlement.
                lock (Lock) { _signedIn = false; _verdict = null; _verifiedAtUtc = null; _source = null; _accountType = null; _probeNote = null; }
                PersistVerdict(null, null, null);
                return;
            }

            // This is set before the request, so Decide calls made during the probe already see
            // the user as signed in.
            lock (Lock) { _signedIn = true; }

            string body;
            HttpResponseMessage resp;
            using (var req = new HttpRequestMessage(
                HttpMethod.Get, origin.TrimEnd('/') + "/v1/me"))
            {
                // The bearer rides in a header, never the URL.
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using var response = await http.SendAsync(req).ConfigureAwait(false);
                // This alias is disposed at the end of this using block, so the body is read
                // inside it.
                resp = response;
                if (resp.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // A 401 is ambiguous: a reverse proxy or a server without /v1/me can answer
                    // it too. Only the token verifier's own error body counts as a rejection.
                    if (await Is401FromSomethingOtherThanTheTokenVerifierAsync(resp).ConfigureAwait(false))
                    {
                        // Not a verdict on THIS token — keep the cached verdict and say why.
                        Trace.TraceWarning("[Dralelor.Entitlement] 401 without the plugin-auth contract — endpoint missing/guarded on this server; keeping cached verdict");
                        lock (Lock) { _probeNote = "the server refused the check without evaluating your sign-in (its /v1/me endpoint looks missing or blocked)"; MarkKeptCached(); }
                        return;
                    }
                    Trace.TraceInformation("[Dralelor.Entitlement] token rejected -> signed out");
                    lock (Lock) { _signedIn = false; _verdict = null; _verifiedAtUtc = null; _source = null; _accountType = null; _probeNote = null; }
                    PersistVerdict(null, null, null);
                    return;
                }
                if (!resp.IsSuccessStatusCode)
                {
                    Trace.TraceWarning($"[Dralelor.Entitlement] HTTP {(int)resp.StatusCode} — keeping cached verdict");
                    lock (Lock) { _probeNote = $"the server answered HTTP {(int)resp.StatusCode}"; MarkKeptCached(); }
                    return;
                }
                // Content-type gate: a captive portal can answer 200 with an HTML page.
                var contentType = resp.Content.Headers.ContentType?.MediaType;
                // MediaType excludes parameters, so "application/json; charset=utf-8" passes.
                // Other JSON types such as "application/problem+json" do not.
                if (!string.Equals(contentType, "application/json", StringComparison.OrdinalIgnoreCase))
                {
                    Trace.TraceWarning($"[Dralelor.Entitlement] unexpected content-type {contentType ?? "(none)"} — keeping cached verdict");
                    lock (Lock) { _probeNote = "the network answered with a non-Fernbrook page (captive portal?)"; MarkKeptCached(); }
                    return;
                }
                // ConfigureAwait(false): no UI thread parked on network I/O.
                body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            bool entitled; string? accountType;
            try
            {
                using var doc = JsonDocument.Parse(body);
                // Shape gate: `{}` (or any 2xx without the contract) is not an entitlement answer.
                if (!doc.RootElement.TryGetProperty("entitlements", out var ents)
                    || ents.ValueKind != JsonValueKind.Object)
                {
                    Trace.TraceWarning("[Dralelor.Entitlement] response has no entitlements — keeping cached verdict");
                    lock (Lock) { _probeNote = "the server's answer had no entitlements in it"; MarkKeptCached(); }
                    return;
                }
                // Only a JSON literal true grants autonomy. A missing key, a "true" string or 1
                // all record a definite false verdict, not a kept cache.
                entitled = ents.TryGetProperty("autonomy", out var auto) && auto.ValueKind == JsonValueKind.True;
                accountType = doc.RootElement.TryGetProperty("accountType", out var acc) && acc.ValueKind == JsonValueKind.String
                    ? acc.GetString() : null;
            }
            catch (JsonException ex)
            {
                Trace.TraceWarning($"[Dralelor.Entitlement] unparseable response: {ex.Message} — keeping cached verdict");
                lock (Lock) { _probeNote = "the server's answer could not be read"; MarkKeptCached(); }
                return;
            }
            DateTime now0;
            lock (Lock)
            {
                // The verification time is the moment of storing, taken under the lock together
                // with the verdict it dates.
                now0 = DateTime.UtcNow;
                _signedIn = true;
                _verdict = entitled; _verifiedAtUtc = now0; _source = SourceFetched; _accountType = accountType;
                _probeNote = null;
            }
            // Persisting happens outside Lock, and a failure there leaves the in-memory verdict in
            // place.
            PersistVerdict(entitled, now0, accountType);
            Trace.TraceInformation($"[Dralelor.Entitlement] verified: autonomy={entitled} (accountType={accountType ?? "(none)"})");
        }
        catch (Exception ex)
        {
            // Timeout / DNS / TLS / etc. Keep whatever we had.
            Trace.TraceWarning($"[Dralelor.Entitlement] refresh failed ({ex.GetType().Name}) — keeping cached verdict");
            // The client timeout arrives here as a cancellation exception and is kept cached like
            // any network failure.
            lock (Lock) { _probeNote = "Fernbrook could not be reached"; MarkKeptCached(); }
        }
    }

    /// <summary>
    /// Reads the 401 body's own shape rather than trusting the status code. Anything other than
    /// the token verifier's error codes says the answer came from something in front of it.
    /// </summary>
    private static async Task<bool> Is401FromSomethingOtherThanTheTokenVerifierAsync(HttpResponseMessage resp)
    {
        try
        {
            var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(body)) return false;
            using var doc = JsonDocument.Parse(body);
            if (!doc.RootElement.TryGetProperty("error", out var err) || err.ValueKind != JsonValueKind.String)
                return false;
            // Only a string "error" outside the three verifier codes counts as coming from
            // something else. An empty or unparseable body, or one with no string "error", returns
            // false, and the 401 is then taken as a real rejection and signs the user out.
            return err.GetString() is not ("missing_token" or "invalid_token" or "account_revoked");
        }
        catch { return false; }
    }

    /// <summary>Off-thread refresh; callers never wait on it.</summary>
    internal static void RefreshInBackground() => _ = Task.Run(() => RefreshAsync());

    /// <summary>
    /// Startup restore: adopts the cached verdict from settings.json unless a probe has
    /// already landed this session.
    /// </summary>
    internal static void HydrateFromSettings()
    {
        try
        {
            var persisted = ConnectionSettings.Load();
            // A restored verdict needs both a value and a time, or Decide would have no age for
            // it.
            if (persisted.AutonomyVerdict is null || persisted.AutonomyVerifiedAt is null) return;
            lock (Lock)
            {
                // A probe that finished before this restore already holds newer state.
                if (_verdict is not null) return; // a probe already landed a fresher truth — do not regress it
                _verdict = persisted.AutonomyVerdict;
                _verifiedAtUtc = persisted.AutonomyVerifiedAt;
                _source = SourceRestored;
                _accountType = persisted.AutonomyAccountType;
            }
            Trace.TraceInformation($"[Dralelor.Entitlement] restored cached verdict from settings " +
                                   $"(verified {persisted.AutonomyVerifiedAt:u})");
        }
        catch (Exception ex)
        {
            Trace.TraceWarning($"[Dralelor.Entitlement] hydrate failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Best-effort persistence of the verdict. A signed-out write passes nulls throughout.
    /// </summary>
    private static void PersistVerdict(bool? verdict, DateTime? verifiedAtUtc, string? accountType)
    {
        try
        {
            // A false result means nothing was written, and the in-memory state is left as it is.
            if (!ConnectionSettings.TryMergeAutonomyVerdict(verdict, verifiedAtUtc, accountType))
            {
                Trace.TraceWarning("[Dralelor.Entitlement] settings file unreadable; verdict not persisted");
            }
        }
        catch (Exception ex)
        {
            Trace.TraceWarning($"[Dralelor.Entitlement] could not persist verdict: {ex.Message}");
        }
    }
}
