namespace Dralelor.RevitPlugin.WebSocket;

/// <summary>
/// The headless-CI test seam. When <c>DRALELOR_HEADLESS_CONNECT=1</c>, the plugin connects
/// without a ribbon click, at Revit's first Idling, and logs each step of that connect on its
/// own line.
/// </summary>
internal static class HeadlessConnectPolicy
{
    /// <summary>The test seam. One variable, one value: "1". Nothing else is a dial.</summary>
    internal const string EnvVar = "DRALELOR_HEADLESS_CONNECT";

    /// <summary>
    /// NotRequested is the only decision with no boot line. The other three each log one, and only
    /// Dial leads to a connect attempt.
    /// </summary>
    internal enum Decision
    {
        /// <summary>Not requested: the ordinary path, never connecting headless.</summary>
        NotRequested,
        /// <summary>Dial on the first Idling.</summary>
        Dial,
        /// <summary>
        /// Requested but no valid token: a dial could only be rejected.
        /// </summary>
        NoToken,
        /// <summary>Requested but no ServerUrl: nothing to dial.</summary>
        NoServerUrl,
    }

    /// <summary>
    /// The request, as parsed. "1" and nothing else — not "true", not truthy.
    /// </summary>
    internal static bool IsRequested(string? rawEnvValue) => rawEnvValue?.Trim() == "1";

    /// <summary>
    /// The request plus the two things that can refuse it.
    /// </summary>
    /// <param name="hasValidToken">false when the settings file holds no sign-in.</param>
    /// <param name="serverUrl">the configured server; null/blank refuses too.</param>
    internal static Decision Decide(string? rawEnvValue, bool hasValidToken, string? serverUrl)
    {
        // Only the trimmed value "1" requests a headless connect: " 1 " does, while "true", "yes"
        // and null do not. Without it, neither refusal below is ever reported.
        if (!IsRequested(rawEnvValue))
            return Decision.NotRequested;

        // The server URL is checked before the token. With neither present the decision is
        // NoServerUrl, and the boot line names the missing URL rather than the sign-in.
        if (string.IsNullOrWhiteSpace(serverUrl))
            return Decision.NoServerUrl;

        if (!hasValidToken)
            return Decision.NoToken;

        return Decision.Dial;
    }

    /// <summary>
    /// The boot line for <paramref name="decision"/>, or null when
    /// <see cref="Decision.NotRequested"/>.
    /// </summary>
    internal static string? BootLine(Decision decision) => decision switch
    {
        Decision.NotRequested =>
            null,

        Decision.Dial =>
            $"[{Brand.Name}] headless connect = dialling ({EnvVar}=1) — WITHOUT a " +
            "ribbon click, at Revit's first Idling (and only then); the outcome is logged " +
            "on its own line",

        Decision.NoToken =>
            $"[{Brand.Name}] headless connect = REFUSED ({EnvVar}=1 but no valid " +
            "token in settings.json) — sign in once interactively; OAuth cannot run headless",

        Decision.NoServerUrl =>
            $"[{Brand.Name}] headless connect = REFUSED ({EnvVar}=1 but no " +
            "ServerUrl in settings.json)",

        _ => null,
    };

    /// <summary>
    /// The line logged when Idling never fired: the headless connect is abandoned, because
    /// Revit.Async cannot run anything without Idling.
    /// </summary>
    /// <param name="sinceStartup">time since startup.</param>
    internal static string NeverIdledLine(TimeSpan sinceStartup) =>
        $"[{Brand.Name}] headless connect: Idling never fired " +
        $"since startup ({Seconds(sinceStartup)} s); not connecting. " +
        "Revit.Async cannot run anything without Idling, so a dial now would give a " +
        "connected session that executes nothing (FER-500)";

    /// <summary>
    /// Both synchronization contexts are logged, so a CI log line shows whether the dial ran on the
    /// same context as startup.
    /// </summary>
    internal static string DialLine(string trigger, TimeSpan sinceStartup, string startupContext, string dialContext) =>
        $"[{Brand.Name}] headless connect: dialling now, on {trigger}, " +
        $"{Seconds(sinceStartup)} s after startup " +
        $"(SynchronizationContext at startup: {startupContext}; at dial: {dialContext})";

    /// <summary>
    /// This is timed from the dial, not from startup, so it measures only the wait for the first
    /// auth_ok.
    /// </summary>
    internal static string ConnectedLine(TimeSpan sinceDial) =>
        $"[{Brand.Name}] headless connect: connected " +
        $"(first auth_ok {Seconds(sinceDial)} s after the dial)";

    /// <summary>
    /// Names the first failure after the dial, so different failures are different log lines.
    /// </summary>
    internal static string FirstFailureLine(string slug, TimeSpan sinceDial) =>
        $"[{Brand.Name}] headless connect: first failure after the dial: {slug} " +
        $"({Seconds(sinceDial)} s); the client's reconnect budget decides what follows";

    /// <summary>
    /// The one line the plugin writes when it declines to show the project picker,
    /// because nobody can answer it in a headless session.
    /// </summary>
    internal static string PickerSuppressedLine(string documentTitle) =>
        $"[{Brand.Name}] '{documentTitle}' carries no {Brand.Name} project pairing. The project picker " +
        $"is SUPPRESSED because this is a headless session ({EnvVar}=1) and nobody could answer it; " +
        $"the connection stays UNPAIRED. Agent calls do not need a pairing (FER-940); the web app's pairing is available from the ribbon's Change Project in an interactive session.";

    /// <summary>
    /// Invariant culture with one decimal keeps log lines the same on every machine locale: 90.04 s
    /// prints as "90.0", never "90,0".
    /// </summary>
    private static string Seconds(TimeSpan t) => t.TotalSeconds.ToString("F1", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// How long to wait for the first Idling before giving up on the headless connect.
    /// </summary>
    internal static readonly TimeSpan IdlingCap = TimeSpan.FromMinutes(20);
}
