/*
 * Shows a modal diagnostics dialog filled from a snapshot of the current Revit context; any
 * exception is traced and handed back to Revit as a failed command.
 */
using System;
using System.Diagnostics;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Dralelor.RevitPlugin.Models;
using Dralelor.RevitPlugin.UI;

namespace Dralelor.RevitPlugin.Commands;

/// <summary>
/// Opens the send-diagnostics window, owned by the Revit main window and filled
/// from the current Revit context.
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
public class SendDiagnosticsCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            var window = new SendDiagnosticsDialog(DiagnosticsMetadata.Capture(commandData));
            // Revit's main window is a Win32 handle, not a WPF Window, so the owner is set through
            // the interop helper; this keeps the dialog above Revit.
            new WindowInteropHelper(window).Owner = commandData.Application.MainWindowHandle;
            window.ShowDialog();
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            Trace.TraceError("[SendDiagnostics] Failed: " + ex.Message);
            message = ex.Message;
            return Result.Failed;
        }
    }
}
