/*
 * Shows the soft and mandatory update prompts over the Revit main window and carries out the
 * user's answer. Each Show method builds its option list and reports "shown" through EmitEvent
 * before asking. It then reads back the chosen option id. The soft path hands that id to
 * HandleSoftResult, which writes the answer into ConnectionSettings, while the mandatory path
 * stores nothing. Every URL is checked by UpdateUrlPolicy twice: once when deciding whether to
 * offer release notes, and again inside OpenUrl just before launching. Failures are logged as
 * trace warnings instead of thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Dralelor.RevitPlugin.Models;
using Dralelor.RevitPlugin.Update;
using Dralelor.RevitPlugin.WebSocket;

namespace Dralelor.RevitPlugin.UI
{
    /// <summary>
    /// The two update prompts — soft ("a newer supported version is
    /// available") and mandatory ("this version is no longer supported").
    /// Both can link to the release notes, and both report how the user
    /// answered (shown/download/release_notes/snooze/skip/dismiss). The
    /// mandatory one never unloads the plugin — the user closes Revit to
    /// finish installing the newer version.
    /// </summary>
    public static class UpdateDialogs
    {
        /// <summary>
        /// Soft prompt: download / see what's new / remind me later / skip this
        /// version.
        /// </summary>
        public static void ShowSoft(UpdateInfo info)
        {
            // Anything thrown while building, showing or handling the prompt is logged in the
            // catch below and swallowed, so the caller never sees an exception from this dialog.
            try
            {
                bool releaseNotesUrlOk = UpdateUrlPolicy.IsUpdateUrlAllowed(info.ReleaseNotesUrl);
                var options = new List<ChoiceOption>
                {
                    new("download", "Download update",
                        "Opens the installer in your browser. Close Revit to finish installing."),
                };

                // The release-notes option is offered only when its URL passes the policy;
                // otherwise the list holds just download, snooze and skip.
                if (releaseNotesUrlOk)
                {
                    options.Add(new ChoiceOption(
                        "release_notes",
                        "See what's new",
                        $"What changed in {info.LatestVersion}."));
                }

                options.Add(new ChoiceOption(
                    "snooze",
                    "Remind me later",
                    "We'll ask again in 5 days."));
                options.Add(new ChoiceOption(
                    "skip",
                    "Skip this version",
                    "Stop reminding me about this update."));

                // This is sent before the prompt returns, so "shown" is reported even when the
                // user then closes the dialog without choosing anything.
                EmitEvent("shown", info);
                string result = ChoiceDialog.Prompt(
                    BrandedWindow.RevitMainWindow,
                    "Update available",
                    "A newer version of Axolotl BIM is available",
                    $"You're running v{PluginVersionInfo.Current.Version}. " +
                    $"Version {info.LatestVersion} is ready to install.",
                    options,
                    "Close");

                // HandleSoftResult matches the returned id against the four option ids above and
                // treats any other value as a dismissal.
                HandleSoftResult(result, info);
            }
            catch (Exception ex)
            {
                Trace.TraceWarning($"[Update] ShowSoft failed: {ex.Message}");
            }
        }

        private static void HandleSoftResult(string choice, UpdateInfo info)
        {
            // Downloading or dismissing records this version as notified,
            // skipping records it as skipped, and snoozing sets when to ask
            // again.
            var settings = ConnectionSettings.Load();

            // Settings are loaded once, changed by at most one branch and saved once after the
            // switch; the release_notes branch changes nothing but the settings are still saved.
            switch (choice)
            {
                case "download":
                    // OpenUrl catches its own refusals and launch failures, so the version is
                    // still recorded as notified even if the browser never opens.
                    OpenUrl(info.UpdateUrl);
                    settings.LastNotifiedVersion = info.LatestVersion;
                    EmitEvent("download", info);
                    break;
                case "release_notes":
                    OpenUrl(info.ReleaseNotesUrl);
                    EmitEvent("release_notes", info);
                    break;
                case "snooze":
                    // The reminder time is kept in UTC and computed as the current time plus
                    // SnoozePolicy.SnoozeWindow.
                    settings.UpdateReminderSnoozedUntil =
                        DateTime.UtcNow + SnoozePolicy.SnoozeWindow;
                    EmitEvent("snooze", info);
                    break;
                case "skip":
                    settings.SkippedUpdateVersion = info.LatestVersion;
                    EmitEvent("skip", info);
                    break;
                default:
                    // Closed/Escape without choosing = dismissed.
                    settings.LastNotifiedVersion = info.LatestVersion;
                    EmitEvent("dismiss", info);
                    break;
            }

            ConnectionSettings.Save(settings);
        }

        /// <summary>
        /// Mandatory prompt: download, release notes when allowed, and close.
        /// Deliberately no "skip".
        /// </summary>
        public static void ShowMandatory(UpdateInfo info)
        {
            try
            {
                var options = new List<ChoiceOption>
                {
                    new("download", "Download update",
                        "Opens the installer. Close Revit to finish installing."),
                };

                if (UpdateUrlPolicy.IsUpdateUrlAllowed(info.ReleaseNotesUrl))
                {
                    options.Add(new ChoiceOption(
                        "release_notes",
                        "Release notes",
                        $"See what changed in {info.LatestVersion}."));
                }

                EmitEvent("shown", info);
                string result = ChoiceDialog.Prompt(
                    BrandedWindow.RevitMainWindow,
                    "Update required",
                    "A required update is available",
                    $"Your version (v{PluginVersionInfo.Current.Version}) is no longer supported by " +
                    $"the Axolotl BIM server. Install {info.LatestVersion} to continue. " +
                    "Axolotl BIM commands are paused until you update — Revit stays open.",
                    options,
                    "Close");

                // Only download and release_notes are acted on. Closing emits no event and, unlike
                // the soft prompt, writes no settings, so nothing here marks the version as
                // notified, snoozed or skipped.
                if (result == "download")
                {
                    OpenUrl(info.UpdateUrl);
                    EmitEvent("download", info);
                }
                else if (result == "release_notes")
                {
                    OpenUrl(info.ReleaseNotesUrl);
                    EmitEvent("release_notes", info);
                }
            }
            catch (Exception ex)
            {
                Trace.TraceWarning($"[Update] ShowMandatory failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Sends the action, the latest version and the severity's enum name in lower case. The
        /// async send is started but not awaited, so the dialog code carries on without waiting for
        /// it.
        /// </summary>
        private static void EmitEvent(string action, UpdateInfo info) =>
            PluginWebSocketClient.Instance.SendUpdateEventAsync(
                action,
                info.LatestVersion,
                info.Severity.ToString().ToLowerInvariant());

        // Re-validate the URL itself before launching it.
        private static void OpenUrl(string? url)
        {
            // This is the same check the callers make, but applied to the exact string about to be
            // launched, so a disallowed or null URL is never started; the refusal is only logged.
            if (!UpdateUrlPolicy.IsUpdateUrlAllowed(url))
            {
                Trace.TraceWarning("[Update] Refusing to open a non-allow-listed URL.");
                return;
            }
            try
            {
                // UseShellExecute lets the operating system hand the URL to the default browser;
                // the null-forgiving operator relies on the policy check above having passed.
                Process.Start(new ProcessStartInfo { FileName = url!, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Trace.TraceWarning($"[Update] Failed to launch download URL: {ex.Message}");
            }
        }
    }
}
