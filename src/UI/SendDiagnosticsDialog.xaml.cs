/*
 * Lets the user send a redacted copy of the plugin log, with metadata and a short description, to
 * an upload service, or saves it to the Desktop when sending is not possible. Review and Send both
 * build the bundle lazily through EnsureBundleAsync, which redacts the live log into a temp file
 * and appends redacted connect-event lines. The resulting path is cached in _redactedTempPath and
 * shared by review, send, fallback save and cancel. Send swaps the stored token for a scoped one
 * before uploading. Every non-success branch ends in FallbackSaveAndInformAsync, which saves a
 * Desktop copy when it can, reports the outcome and closes the dialog.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using Dralelor.RevitPlugin.Logging;
using Dralelor.RevitPlugin.Models;
using Dralelor.RevitPlugin.Support;
using DiagClipboard = System.Windows.Clipboard;

namespace Dralelor.RevitPlugin.UI;

public partial class SendDiagnosticsDialog : BrandedWindow
{
    /// <summary>
    /// The ceiling is counted in UTF-8 bytes, not characters, so text made of multi-byte characters
    /// fits fewer than 4096 characters.
    /// </summary>
    private const int DescriptionMaxBytes = 4096;
    private readonly DiagnosticsMetadata _metadata;
    private bool _sendInProgress;
    private bool _closed;
    /// <summary>
    /// Set when a bundle is first built and reused by later clicks; null means no bundle was built
    /// yet or no log existed.
    /// </summary>
    private string? _redactedTempPath;

    public SendDiagnosticsDialog(DiagnosticsMetadata metadata)
    {
        InitializeComponent();
        _metadata = metadata;
        // Closing by any route sets _closed, which later code checks after its awaits so it does
        // not set DialogResult or call Close on a window that is already closed.
        Closed += (_, _) => _closed = true;

        MetadataText.Text = metadata.ToDisplayString();

        ConsentCheckbox.Checked += (_, _) => UpdateSendButton();
        ConsentCheckbox.Unchecked += (_, _) => UpdateSendButton();
        DescriptionText.TextChanged += (_, _) =>
        {
            // Enforce a 4-KB UTF-8 ceiling so the relay never has to reject a payload
            // for "what were you doing?" being unreasonably long.
            var bytes = Encoding.UTF8.GetByteCount(DescriptionText.Text);
            if (bytes > DescriptionMaxBytes)
            {
                // Scales the character count by the byte overshoot: 5000 bytes over 4000
                // characters gives a ratio of 0.8192 and keeps 3276 characters. Setting Text
                // raises TextChanged again, so the check repeats on the shortened text.
                var ratio = (double)DescriptionMaxBytes / bytes;
                var keep = (int)(DescriptionText.Text.Length * ratio);
                DescriptionText.Text = DescriptionText.Text[..Math.Max(0, keep)];
                // Puts the caret at the end of the cut text so typing continues from there.
                DescriptionText.CaretIndex = DescriptionText.Text.Length;
                // Recounts so the label shows the size of the trimmed text, not of the rejected
                // text.
                bytes = Encoding.UTF8.GetByteCount(DescriptionText.Text);
            }
            CharCountText.Text = $"{bytes} / {DescriptionMaxBytes} bytes";
        };
        CharCountText.Text = $"0 / {DescriptionMaxBytes} bytes";

        UpdateSendButton();
    }

    /// <summary>
    /// Send is enabled only while consent is ticked and no send is running; it is re-evaluated
    /// after each change to either.
    /// </summary>
    private void UpdateSendButton()
        => SendButton.IsEnabled = ConsentCheckbox.IsChecked == true && !_sendInProgress;

    private async void ReviewLogButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            ReviewLogButton.IsEnabled = false;
            // Checked before any redaction so a missing log gets a message instead of a bundle
            // attempt.
            if (!File.Exists(PluginLogger.LogFilePath))
            {
                MessageDialog.Info(OwnerHandle, "No log file yet",
                    "The plugin has not written a log for this installation.", null, "Close", "Send diagnostics");
                return;
            }

            // Reuses a bundle built by an earlier click; EnsureBundleAsync returns null if the log
            // has disappeared since the check above.
            _redactedTempPath ??= await EnsureBundleAsync();
            if (_redactedTempPath is null)
            {
                MessageDialog.Info(OwnerHandle, "No log file yet",
                    "The plugin has not written a log for this installation.", null, "Close", "Send diagnostics");
                return;
            }

            // Redact-before-open invariant: only open the temp redacted bundle, never the live log.
            var temp = Path.GetTempPath();
            // Only a path under the temp folder is opened, so the shell is never pointed at the
            // live log; the test is a case-insensitive prefix match.
            if (!_redactedTempPath.StartsWith(temp, StringComparison.OrdinalIgnoreCase))
            {
                Trace.TraceWarning("[SendDiagnostics] Redacted path outside %TEMP% — refusing to open");
                return;
            }

            // UseShellExecute hands the file to the shell, which opens it with its associated
            // viewer.
            Process.Start(new ProcessStartInfo(_redactedTempPath) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Trace.TraceWarning("[SendDiagnostics] Review log failed: " + ex.Message);
            MessageDialog.Info(OwnerHandle, "Could not prepare the log for review", ex.Message, null, "Close", "Send diagnostics");
        }
        finally
        {
            // Runs on every outcome, including the early returns above.
            ReviewLogButton.IsEnabled = true;
        }
    }

    private async void SendButton_Click(object sender, RoutedEventArgs e)
    {
        // Guard against concurrent Send clicks (e.g. double-tap on slow networks).
        // Without this, two simultaneous Tasks each upload separate ticket JSONs.
        if (_sendInProgress) return;

        // Set before the first await, so a second click that arrives while this one is suspended
        // stops at the guard above.
        _sendInProgress = true;
        UpdateSendButton();
        SendSpinner.Visibility = Visibility.Visible;
        StatusText.Text = "Preparing log...";

        var settings = ConnectionSettings.Load();
        // A missing token becomes empty and is caught by the IsNullOrEmpty check below, which
        // routes to the offline save.
        var masterToken = settings.GetToken() ?? string.Empty;

        // Hold the scoped token in a mutable byte buffer so we can ZeroMemory
        // it in `finally`.
        byte[]? scopedTokenBytes = null;

        try
        {
            // Bundle, token and upload availability are checked in that order, and each failure
            // passes its own reason code to the fallback, which logs it.
            _redactedTempPath ??= await EnsureBundleAsync();
            if (_redactedTempPath is null)
            {
                Trace.TraceInformation("[SendDiagnostics] No log to upload — offline save fallback");
                await FallbackSaveAndInformAsync("no_log");
                return;
            }
            if (string.IsNullOrEmpty(masterToken))
            {
                Trace.TraceInformation("[SendDiagnostics] No auth token — offline save fallback");
                await FallbackSaveAndInformAsync("no_token");
                return;
            }
            if (!DiagnosticsUploader.Enabled)
            {
                Trace.TraceInformation("[SendDiagnostics] Upload disabled — offline save fallback");
                await FallbackSaveAndInformAsync("diagnostics_unavailable");
                return;
            }

            StatusText.Text = "Requesting upload token...";
            var scopedToken = await DiagnosticsUploader.FetchScopedTokenAsync(settings.HttpBaseUrl, masterToken);
            if (scopedToken is null)
            {
                await FallbackSaveAndInformAsync("no_scoped_token");
                return;
            }
            // Only this byte copy is zeroed in finally; the scoped token string itself is left as
            // it is.
            scopedTokenBytes = Encoding.UTF8.GetBytes(scopedToken);

            StatusText.Text = "Uploading...";
            // SECURITY: use the scoped token, NOT the master token.
            var result = await DiagnosticsUploader.UploadAsync(
                settings.HttpBaseUrl, _redactedTempPath, _metadata, DescriptionText.Text, scopedToken);
            if (result.Success)
            {
                PluginLogger.LogEvent("diagnostics_uploaded",
                    new[] { ("path", "auto") }, null, true, false, true);
                MessageDialog.Info(OwnerHandle, "Diagnostics sent",
                    "Thank you — our support team has your log. Quote this reference if you reply by email:",
                    result.TicketId, "Close", "Send diagnostics");
                // The window may have been closed while the upload or the message was pending.
                if (!_closed)
                {
                    DialogResult = true;
                    Close();
                }
                return;
            }

            Trace.TraceWarning("[SendDiagnostics] Auto-upload failed (" + result.Error + "); offline save fallback");
            await FallbackSaveAndInformAsync("upload_failed");
        }
        catch (Exception ex)
        {
            Trace.TraceWarning("[SendDiagnostics] " + ex.Message + "; offline save fallback");
            await FallbackSaveAndInformAsync("exception");
        }
        finally
        {
            if (scopedTokenBytes is not null)
                CryptographicOperations.ZeroMemory(scopedTokenBytes);
            // Deletes the temp bundle after every attempt. By this point any fallback has already
            // copied it to the Desktop, and a failed delete is ignored.
            try { if (_redactedTempPath is not null && File.Exists(_redactedTempPath)) File.Delete(_redactedTempPath); } catch { }
            SendSpinner.Visibility = Visibility.Collapsed;
            // Cleared last, so the button comes back only after cleanup has finished.
            _sendInProgress = false;
            UpdateSendButton();
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // Removes the temp bundle on cancel so a redacted copy is not left behind; delete errors
        // are ignored.
        try { if (_redactedTempPath is not null && File.Exists(_redactedTempPath)) File.Delete(_redactedTempPath); } catch { }
        DialogResult = false;
        Close();
    }

    private async Task FallbackSaveAndInformAsync(string reason)
    {
        // The desktop save path is a one-click copy to the Desktop that needs no dialog.

        string? desktopPath = null;
        try
        {
            // Builds the bundle if no earlier step did. It stays null when there is no log, and
            // then no Desktop file is written.
            var bundle = _redactedTempPath ?? (_redactedTempPath = await EnsureBundleAsync());
            if (bundle is not null)
            {
                var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                // The local timestamp to the second gives saves made in different seconds distinct
                // names, so they do not overwrite each other.
                desktopPath = Path.Combine(desktop, $"Dralelor-diagnostics-{DateTime.Now:yyyyMMdd-HHmmss}.log");
                await WriteDesktopFileAsync(desktopPath, bundle);
            }
        }
        catch (Exception ex)
        {
            Trace.TraceWarning("[SendDiagnostics] Desktop save failed: " + ex.Message);
            desktopPath = null;
        }

        // Records the reason and whether a Desktop copy exists, without the path itself.
        PluginLogger.LogEvent("diagnostics_fell_back",
            new[] { ("reason", reason), ("path", desktopPath is not null ? "desktop" : "none") }, null, true, false, true);

        if (desktopPath is not null)
        {
            // A clipboard failure is ignored so the message still appears.
            try { DiagClipboard.SetText(desktopPath); } catch { }
            MessageDialog.Info(OwnerHandle, "Saved to your Desktop instead",
                DiagnosticsFallbackCopy.Body(reason), desktopPath, "Close", "Send diagnostics");
            // The Desktop folder is opened only if it lies under the user profile.
            OpenFolderValidated(Path.GetDirectoryName(desktopPath), Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        }
        else
        {
            MessageDialog.Info(OwnerHandle, "Couldn't send or save the diagnostics",
                "Please use \"Open log file\" on the Contoso ribbon and email plugin.log to support@contoso.example.",
                null, "Close", "Send diagnostics");
            // With no Desktop copy, the log folder is opened instead, and only if it lies under
            // local application data.
            OpenFolderValidated(PluginLogger.LogFolder, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
        }
        // Each fallback ends the dialog with a false result unless the window is already closed.
        if (_closed) return;
        DialogResult = false;
        Close();
    }

    private async Task<string?> EnsureBundleAsync()
    {
        // A cached bundle is returned only while its file still exists; otherwise a new one is
        // built from the live log.
        if (_redactedTempPath is not null && File.Exists(_redactedTempPath))
            return _redactedTempPath;
        if (!File.Exists(PluginLogger.LogFilePath))
            return null;
        var bundle = await LogRedactor.RedactToTempFileAsync(PluginLogger.LogFilePath);
        // Runs after the main log is redacted, so the connect-events section follows it in the
        // same temp file.
        await AppendRedactedRingAsync(bundle);
        return bundle;
    }

    private static async Task AppendRedactedRingAsync(string bundlePath)
    {
        var ring = PluginLogger.ConnectEventsPath;
        // With no ring file, the bundle holds the main log alone.
        if (string.IsNullOrEmpty(ring) || !File.Exists(ring))
            return;

        try
        {
            await using var dst = new StreamWriter(bundlePath, append: true);
            await dst.WriteLineAsync();
            await dst.WriteLineAsync("===== connect-events.log (recent connect funnel) =====");
            // FileShare.ReadWrite lets the read proceed while another writer still has the file
            // open; each line is redacted on its own.
            await using var srcStream = new FileStream(ring, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var src = new StreamReader(srcStream);
            string? line;
            while ((line = await src.ReadLineAsync()) != null)
                await dst.WriteLineAsync(LogRedactor.Redact(line));
        }
        catch (Exception ex)
        {
            // A failed append is only traced, and the bundle keeps the redacted main log it
            // already has.
            Trace.TraceWarning("[SendDiagnostics] connect-events append failed: " + ex.Message);
        }
    }

    private async Task WriteDesktopFileAsync(string destPath, string bundlePath)
    {
        // Creates or overwrites destPath with a header, the metadata and an optional description,
        // then copies the bundle lines unchanged because they are already redacted.
        await using var dst = new StreamWriter(destPath);
        await dst.WriteLineAsync("Contoso plugin diagnostics");
        await dst.WriteLineAsync("Please email this file to support@contoso.example");
        await dst.WriteLineAsync("=====================================================");
        await dst.WriteLineAsync(_metadata.ToDisplayString());

        var description = DescriptionText.Text ?? "";
        // The description section is written only when it has non-blank text.
        if (!string.IsNullOrWhiteSpace(description))
        {
            await dst.WriteLineAsync();
            await dst.WriteLineAsync("What I was doing:");
            await dst.WriteLineAsync(description);
        }
        await dst.WriteLineAsync();
        await dst.WriteLineAsync("===== plugin.log (redacted) =====");
        // Read the pre-redacted temp bundle, NEVER the live log path.
        await using var srcStream = new FileStream(bundlePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var src = new StreamReader(srcStream);
        string? line;
        while ((line = await src.ReadLineAsync()) != null)
            await dst.WriteLineAsync(line);
    }

    /// <summary>
    /// Sanity-validate a folder path before handing it to <c>Process.Start</c>:
    /// nothing outside the expected user-owned root is launched.
    /// </summary>
    private static void OpenFolderValidated(string? dir, string allowedRoot)
    {
        if (string.IsNullOrEmpty(dir)) return;
        // Null, empty, or any path not starting with the root, compared case-insensitively, is
        // skipped without a message.
        if (!dir.StartsWith(allowedRoot, StringComparison.OrdinalIgnoreCase)) return;
        try
        {
            Process.Start(new ProcessStartInfo(dir) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Trace.TraceWarning("[SendDiagnostics] Opening folder failed: " + ex.Message);
        }
    }

    private nint OwnerHandle
    {
        get
        {
            // The handle is zero before the window has a native handle. Any exception also yields
            // zero, and that value is passed on as the message owner.
            try { return new WindowInteropHelper(this).Handle; }
            catch { return IntPtr.Zero; }
        }
    }

    // Drag only from the header grip.
    private void Header_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => HeaderDrag(sender, e);
}
