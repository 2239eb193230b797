using System;
using System.Diagnostics;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Dralelor.RevitPlugin.LocalPipe;
using Dralelor.RevitPlugin.UI;

namespace Dralelor.RevitPlugin.Commands;

[Transaction(TransactionMode.Manual)]
public class StopAgentWritesCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // Assigned only inside the first try. If the stop fails, the command returns early, so the
        // confirmation below always sees a value.
        WriteMode storedMode;
        try
        {
            // Captured before Stop (which sets it to Off), so the message knows
            // which kind of work was stopped.
            storedMode = WriteGate.Current();
            // The stop comes before the log line, so a logged stop is one that took effect.
            WriteGate.Stop();
            Trace.TraceInformation("[StopAgentWrites] User pressed Stop — agent access forced Off");
        }
        catch (Exception ex)
        {
            Trace.TraceError("[StopAgentWrites] Failed: " + ex.Message);
            message = ex.Message;
            return Result.Failed;
        }

        // Confirm what was stopped. A failure here must not become a failed command:
        // the stop above has already happened.
        try
        {
            (string title, string body) = StopOutcomeText.For(storedMode);
            AgentModeDialog.ShowMessage(commandData.Application.MainWindowHandle, title, body, "Close");
        }
        catch (Exception ex)
        {
            Trace.TraceWarning("[StopAgentWrites] Stop applied, but its confirmation could not be shown: " + ex.Message);
        }
        return Result.Succeeded;
    }
}
