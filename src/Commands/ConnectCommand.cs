using System;
using System.Diagnostics;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Dralelor.RevitPlugin.UI;
using Dralelor.RevitPlugin.WebSocket;

namespace Dralelor.RevitPlugin.Commands;

/// <summary>
/// The Connect button: while connected it disconnects; otherwise it opens the sign-in panel,
/// which connects with a fresh stored token or signs in through the browser when that is needed.
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
public class ConnectCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            var client = PluginWebSocketClient.Instance;
            if (client.IsConnected)
            {
                // Not awaited; the ribbon follows through the client's OnDisconnected.
                _ = client.DisconnectAsync();
                Trace.TraceInformation("[Connect] Disconnected by the user");
                return Result.Succeeded;
            }

            // LoginPanel does not wire the client, and without the wiring no frame reaches the
            // message handler. A second call is a no-op.
            ClientWiring.EnsureWired(client);

            var panel = new LoginPanel();
            panel.SetRevitOwner(commandData.Application.MainWindowHandle);
            // DialogResult is true only once the connection is up; Cancel or ✕ leave it false.
            return panel.ShowDialog() == true ? Result.Succeeded : Result.Cancelled;
        }
        catch (Exception ex)
        {
            Trace.TraceError("[Connect] Failed: " + ex.Message);
            message = ex.Message;
            return Result.Failed;
        }
    }
}
