using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Dralelor.RevitPlugin.Auth;
using Dralelor.RevitPlugin.Logging;
using Dralelor.RevitPlugin.Models;
using Dralelor.RevitPlugin.UI;
using Dralelor.RevitPlugin.WebSocket;

namespace Dralelor.RevitPlugin.Commands;

internal static class SignOutGate
{
    /// <summary>
    /// Either condition is enough: a stored sign-in without a connection still has a token to
    /// clear, and a connection without a stored sign-in still has a socket to drop.
    /// </summary>
    internal static bool IsAvailable(bool signInStored, bool connected) => signInStored || connected;
}

/// <summary>
/// Sign-out is offered while a sign-in is stored or the plugin is connected.
/// </summary>
public class SignOutAvailability : IExternalCommandAvailability
{
    public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
        => SignOutGate.IsAvailable(StoredSignIn.Present, PluginWebSocketClient.Instance.IsConnected);
}

/// <summary>
/// Clears the stored token and disconnects. This changes app state, not the model.
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
public class SignOutCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            // Declining returns Cancelled before any state changes.
            if (!MessageDialog.ConfirmDestructive(commandData.Application.MainWindowHandle,
                    "Sign out of Axolotl BIM?",
                    "This disconnects the plugin. You will need to authorize again the next time you connect.",
                    "Sign out", "Cancel", "Sign out"))
                return Result.Cancelled;

            var settings = ConnectionSettings.Load();
            // Read before ClearToken, because after clearing the refresh token is gone and could
            // not be revoked.
            var refreshToken = settings.GetRefreshToken();
            settings.ClearToken();
            ConnectionSettings.Save(settings);
            // The returned task is not awaited, so the command returns without waiting for the
            // disconnect to finish.
            PluginWebSocketClient.Instance.DisconnectAsync();

            // Clearing the session is the sign-out and already done, so the
            // revocation is best-effort. The network call stays off the Revit UI
            // thread so a slow server cannot freeze the model.
            if (refreshToken != null)
                _ = RevokeInBackgroundAsync(refreshToken);
            Trace.TraceInformation("[SignOut] Token cleared and disconnected");
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            Trace.TraceError("[SignOut] Failed: " + ex.Message);
            message = ex.Message;
            return Result.Failed;
        }
    }

    /// <summary>
    /// Revocation gets at most 15 seconds. ConfigureAwait(false) keeps the continuation off the
    /// Revit UI thread. A false result only logs a warning, since the local clear already happened.
    /// </summary>
    private static async Task RevokeInBackgroundAsync(string refreshToken)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        if (!await ClerkOAuth.RevokeAsync(refreshToken, cts.Token).ConfigureAwait(false))
            Trace.TraceWarning("[SignOut] Clerk did not confirm the refresh-token revoke; it was cleared locally.");
    }
}
