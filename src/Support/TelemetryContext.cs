using System;
using System.Collections.Generic;

namespace Dralelor.RevitPlugin.Support
{
    // The correlation join key for the support-telemetry pipeline, created once
    // per process: InstallId is injected at startup; SessionId is born here;
    // AttemptId follows the session-attempt lifecycle via BeginAttempt/EndAttempt.
    public static class TelemetryContext
    {
        /// <summary>
        /// This stays "unknown" until startup assigns it.
        /// </summary>
        public static string InstallId { get; set; } = "unknown";
        /// <summary>
        /// A new value per process that never changes afterwards.
        /// </summary>
        public static readonly string SessionId = Guid.NewGuid().ToString();
        public static string RevitVersion { get; set; } = "unknown";
        public static string Os { get; set; } = "unknown";

        private static volatile string _attemptId;
        /// <summary>
        /// This is null outside BeginAttempt/EndAttempt. The backing field is volatile, so any
        /// thread reads the latest value.
        /// </summary>
        public static string AttemptId => _attemptId;

        // The always-stamped session-identity triple. Emit stamps it implicitly;
        // session.open uses the same source. Run-scoped events must NOT reuse it -
        // a per-run "begin" needs a guid of its own.
        public static IReadOnlyDictionary<string, object> SessionIdentity() =>
            new Dictionary<string, object>
            {
                ["installId"] = InstallId,
                ["attemptId"] = AttemptId,
                ["sessionId"] = SessionId,
            };

        public static IReadOnlyDictionary<string, object> SessionOpenFields()
        {
            // SessionIdentity returns a read-only view, so it is copied before the version fields
            // are added.
            var props = new Dictionary<string, object>(SessionIdentity());
            props["pluginVersion"] = PluginVersionInfo.Current.Version;
            props["commitHash"] = PluginVersionInfo.Current.CommitHash;
            return props;
        }

        // Each plugin session is one attempt; call BeginAttempt at ExternalApp
        // OnStartup (before the plugin-init event) and EndAttempt at OnShutdown.
        public static string BeginAttempt() => _attemptId = Guid.NewGuid().ToString();
        /// <summary>
        /// After this, emitted events carry a null attempt id.
        /// </summary>
        public static void EndAttempt() => _attemptId = null;
    }
}
