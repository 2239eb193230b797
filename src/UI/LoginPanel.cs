/*
 * Runs sign-in and the first connect as a modal dialog. Connect first asks AccessTokenSource for a
 * fresh token. If none exists and sign-in is required, a browser sign-in runs with a five-minute
 * limit and its tokens are saved. Either way the token is handed to the shared
 * PluginWebSocketClient. ConnectWithToken attaches four dispatcher-marshalled handlers to that
 * client, and the connected, gave-up and auth-failure outcomes detach all four. The fields
 * _isConnecting, _cancelled and _oauthCts tie the Connect and Cancel buttons to whatever attempt
 * is in flight. The HTTP checkbox is saved to the settings file as soon as it changes.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Dralelor.RevitPlugin.Auth;
using Dralelor.RevitPlugin.LocalPipe;
using Dralelor.RevitPlugin.Logging;
using Dralelor.RevitPlugin.Models;
using Dralelor.RevitPlugin.Support;
using Dralelor.RevitPlugin.Transport;
using Dralelor.RevitPlugin.WebSocket;

namespace Dralelor.RevitPlugin.UI;

/// <summary>
/// LoginPanel — modal dialog that owns sign-in and the first connect.
/// Signed out → sign-in in the system browser → tokens are stored in
/// settings.json → connect → close.
/// </summary>
public partial class LoginPanel : BrandedWindow
{
    /// <summary>
    /// Loaded once here; token changes and the transport choice are written back by saving this
    /// same instance.
    /// </summary>
    private readonly ConnectionSettings _settings;
    /// <summary>
    /// Set on Connect and cleared only by ResetButton; it blocks a second click and tells Cancel
    /// whether the shared client must be disconnected.
    /// </summary>
    private bool _isConnecting;
    /// <summary>
    /// Kept as a field so CancelBtn_Click can cancel the browser wait; it stays null until a
    /// browser sign-in starts.
    /// </summary>
    private CancellationTokenSource? _oauthCts;
    private bool _suppressTransportSave;
    /// <summary>
    /// Checked after the token fetch returns, because Cancel can close the dialog while that await
    /// is still pending.
    /// </summary>
    private bool _cancelled;

    public LoginPanel()
    {
        InitializeComponent();

        _settings = ConnectionSettings.Load();
        // The checkbox's initial checked state must not write the file.
        _suppressTransportSave = true;
        // Any stored value that TransportSelector.Parse does not map to Http leaves the box
        // unchecked, which selects WebSocket.
        HttpTransportCheck.IsChecked = TransportSelector.Parse(_settings.PreferredTransport) ==
                                       TransportPreference.Http;
        _suppressTransportSave = false;
    }

    /// <summary>
    /// Persist the checkbox as the PreferredTransport setting.
    /// </summary>
    private void HttpTransport_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressTransportSave) return;
        try
        {
            // A null IsChecked counts as unchecked, so only an explicit check selects HTTP.
            var preference = HttpTransportCheck.IsChecked == true
                ? TransportPreference.Http
                : TransportPreference.WebSocket;
            _settings.PreferredTransport = TransportSelector.ToSettingValue(preference);
            ConnectionSettings.Save(_settings);
            PluginLogger.LogEvent("transport_preference_set", new[] { ("preferred_transport", _settings.PreferredTransport) }, null, true, false, true);
        }
        catch (Exception ex)
        {
            // The checkbox keeps its new state even though the file was not written.
            Trace.TraceWarning($"[LoginPanel] Could not save transport preference: {ex.Message}");
        }
    }

    private void ConnectBtn_Click(object sender, RoutedEventArgs e)
    {
        // This test runs before the _isConnecting guard, so a missing URL always shows its message
        // and never disables the button.
        if (string.IsNullOrWhiteSpace(_settings.ServerUrl))
        {
            SetStatus("Server URL not configured in settings.json", ThemeBrushes.Danger);
            return;
        }

        if (_isConnecting)
            return;

        _isConnecting = true;
        ConnectBtn.IsEnabled = false;
        // One id for this sign-in: the OAuth flow and the connect that follows
        // it all attribute to it.
        TelemetryContext.BeginAttempt();
        // Reports "true" when either the access token is still valid or a refresh token is stored.
        PluginLogger.LogEvent("connect_clicked",
            new[] { ("has_stored_token", _settings.HasValidToken || _settings.GetRefreshToken() != null ? "true" : "false") },
            null, true, false, true);

        // Not awaited: ConnectAsync reports its own outcomes and resets the button, so the click
        // handler returns at once.
        _ = ConnectAsync();
    }

    private async System.Threading.Tasks.Task ConnectAsync()
    {
        try
        {
            // Bounded: a dead identity service must leave the button usable.
            ConnectBtn.Content = "Connecting...";
            // The 30 seconds bound only the token fetch; a cancellation from it reaches the catch
            // below and shows the same unreachable-service message.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var fresh = await AccessTokenSource.GetFreshAsync(cts.Token);
            // The dialog was cancelled while the token was being fetched.
            if (_cancelled)
                return;

            // A token connects directly, SignInRequired opens the browser, and anything else is
            // treated as the service being unreachable.
            if (fresh.Token != null)
            {
                ConnectWithToken(fresh.Token);
                return;
            }

            if (fresh.SignInRequired)
            {
                // No usable session: open the sign-in page instead of refusing.
                ConnectBtn.Content = "Opening browser...";
                await RunOAuthFlowAsync();
                return;
            }

            SetStatus("Could not reach the sign-in service. Check your connection and try again.", ThemeBrushes.Danger);
            ResetButton();
        }
        catch (OperationCanceledException)
        {
            SetStatus("Could not reach the sign-in service. Check your connection and try again.", ThemeBrushes.Danger);
            ResetButton();
        }
    }

    private async System.Threading.Tasks.Task RunOAuthFlowAsync()
    {
        try
        {
            // Gives the user five minutes to finish in the browser; Cancel also cancels this
            // source.
            _oauthCts = new CancellationTokenSource(TimeSpan.FromMinutes(5));

            SetStatus("Waiting for authorization in browser...", ThemeBrushes.Progress);

            var tokens = await ClerkOAuth.SignInAsync(_oauthCts.Token);
            // The tokens are stored and saved before connecting, so they persist unless the
            // connect later ends with a definitive rejection.
            _settings.SetTokens(tokens);
            ConnectionSettings.Save(_settings);
            // Started without awaiting, so the connect below does not wait for it.
            AutonomyEntitlement.RefreshInBackground();

            SetStatus("Token received, connecting...", ThemeBrushes.Progress);
            ConnectBtn.Content = "Connecting...";

            ConnectWithToken(tokens.AccessToken);
        }
        catch (OperationCanceledException)
        {
            // Both the five-minute timeout and a Cancel click end up here.
            SetStatus("Authorization cancelled", ThemeBrushes.Muted);
            ResetButton();
        }
        catch (Exception ex)
        {
            Trace.TraceError($"[LoginPanel] OAuth flow failed: {ex.Message}");
            SetStatus("Auth failed: " + ex.Message, ThemeBrushes.Danger);
            ResetButton();
        }
    }

    /// <summary>The shared asynchronous connect with user-facing status updates.</summary>
    private void ConnectWithToken(string token)
    {
        // A shared instance: the handlers below are attached per connect and must be detached, or
        // they would keep firing into this dialog.
        var client = PluginWebSocketClient.Instance;

        // Only a definitive rejection may end the sign-in. An indeterminate
        // one keeps the stored token.
        string? shownError = null;
        // These start as null so each lambda can name the others when it detaches them all.
        Action<string>? statusHandler = null;
        Action<bool>? gaveUpHandler = null;

        Action? connectedHandler = null;
        Action<string>? errorHandler = null;

        // Each handler marshals through Dispatcher.BeginInvoke so the controls are touched on the
        // UI thread; a new status clears shownError so a later give-up does not reuse an old
        // error.
        statusHandler = status => Dispatcher.BeginInvoke(() =>
        {
            shownError = null;
            SetStatus(status, ThemeBrushes.Progress);
        });
        gaveUpHandler = exhausted => Dispatcher.BeginInvoke(() =>
        {
            // When exhausted is false no message is set and the last status stays visible; the
            // button is reset either way.
            if (exhausted)
                SetStatus(ConnectDiagnostics.GaveUpStatus(shownError), ThemeBrushes.Danger);
            ResetButton();
            client.OnStatusChanged -= statusHandler!;
            client.OnConnected -= connectedHandler!;
            client.OnError -= errorHandler!;
            client.OnGaveUp -= gaveUpHandler!;
        });

        connectedHandler = () => Dispatcher.BeginInvoke(() =>
        {
            SetStatus("Connected!", ThemeBrushes.Success);
            client.OnStatusChanged -= statusHandler!;
            client.OnConnected -= connectedHandler!;
            client.OnError -= errorHandler!;
            client.OnGaveUp -= gaveUpHandler!;

            // The half-second pause leaves "Connected!" visible; the continuation runs off the UI
            // thread, so DialogResult is set through the dispatcher.
            Task.Delay(500).ContinueWith(_ => Dispatcher.BeginInvoke(() => DialogResult = true));
        });

        errorHandler = error => Dispatcher.BeginInvoke(() =>
        {
            // Example: "auth_failed" with a refusal that SignInPolicy.EndsSignIn accepts clears
            // the token; "auth_failed" with no LastAuthRefusal keeps it; any
            // "token_exchange_failed" prefix, in any case, always clears it.
            if (error == "auth_failed" || error.StartsWith("token_exchange_failed", StringComparison.OrdinalIgnoreCase))
            {
                // Either the server marked the connect refused, or the token
                // exchange it runs failed.
                var refusal = client.LastAuthRefusal;
                var ended = error == "auth_failed"
                    ? refusal is { } known && SignInPolicy.EndsSignIn(known)
                    : true;
                string message;
                if (ended)
                {
                    message = error == "auth_failed"
                        ? "Your sign-in has ended. Click Connect to sign in again."
                        : "Authorization failed on the server. Try again.";
                    _settings.ClearToken();
                    ConnectionSettings.Save(_settings);
                }
                else
                {
                    // The version code is tested only in the non-ending branch, so an ended
                    // sign-in always gets the sign-in-again wording.
                    message = refusal?.Code == "plugin_version_rejected"
                        ? "This plugin version is no longer supported. Please update it."
                        : "Could not refresh your sign-in. Check your connection, then click Connect again.";
                }
                SetStatus(message, ThemeBrushes.Danger);
                ResetButton();
                client.OnStatusChanged -= statusHandler!;
                client.OnConnected -= connectedHandler!;
                client.OnError -= errorHandler!;
                client.OnGaveUp -= gaveUpHandler!;
                client.DisconnectAsync();
                return;
            }
            // Other errors leave the handlers attached and the button disabled; the slug's UI text
            // is kept so a later give-up status can include it.
            shownError = ConnectDiagnostics.UiMessageForSlug(error);
            SetStatus(shownError, ThemeBrushes.Danger);
        });

        client.OnStatusChanged += statusHandler;
        client.OnConnected += connectedHandler;
        client.OnError += errorHandler;
        client.OnGaveUp += gaveUpHandler;
        // Detaches the handlers if the dialog closes before any outcome, for example after Cancel.
        Closed += (_, _) =>
        {
            client.OnStatusChanged -= statusHandler;
            client.OnConnected -= connectedHandler;
            client.OnError -= errorHandler;
            client.OnGaveUp -= gaveUpHandler;
        };

        // Not awaited; every result comes back only through the events attached above.
        client.ConnectAsync(_settings.ServerUrl, token, _settings.PreferredTransport);
    }

    private void CancelBtn_Click(object sender, RoutedEventArgs e)
    {
        // Raised before closing so a pending token fetch returns without connecting.
        _cancelled = true;
        _oauthCts?.Cancel();
        if (_isConnecting)
        {
            Trace.TraceInformation("[LoginPanel] Connection cancelled by user");
            // Disconnects only while an attempt is running, so a cancel before Connect leaves the
            // shared client alone.
            PluginWebSocketClient.Instance.DisconnectAsync();
        }
        DialogResult = false;
        Close();
    }

    private void ResetButton()
    {
        ConnectBtn.IsEnabled = true;
        ConnectBtn.Content = "Connect";
        // Clearing the flag is what allows the next Connect click through.
        _isConnecting = false;
    }

    private void SetStatus(string message, Brush color)
    {
        StatusText.Text = message;
        StatusText.Foreground = color;
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => HeaderDrag(sender, e);
}
