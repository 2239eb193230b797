using System;
using System.Diagnostics;
using System.IO;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Dralelor.RevitPlugin.Logging;
using Dralelor.RevitPlugin.UI;
using File = System.IO.File;
using StringComparison = System.StringComparison;

namespace Dralelor.RevitPlugin.Commands;

/// <summary>
/// Opens the plugin's log in the default text viewer. When there is no log yet,
/// the user is told rather than left with a silent no-op.
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
public class ShowLogFileCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            // Both paths are normalized so relative forms and ".." segments cannot slip past the
            // prefix check. The separator is appended so a sibling folder such as "Logs2" does not
            // match "Logs".
            var logPath = Path.GetFullPath(PluginLogger.LogFilePath);
            var logFolder = Path.GetFullPath(PluginLogger.LogFolder)
                + Path.DirectorySeparatorChar;
            if (!logPath.StartsWith(logFolder, StringComparison.OrdinalIgnoreCase))
            {
                // Defensive: ShellExecute on anything outside the log folder is not wanted.
                Trace.TraceError("[ShowLogFile] Refusing to open path outside log folder: " + logPath);
                message = "Log path is outside the expected location.";
                return Result.Failed;
            }
            // A missing log is not an error, so the command reports Succeeded after telling the
            // user.
            if (!File.Exists(logPath))
            {
                MessageDialog.Info(
                    commandData.Application.MainWindowHandle,
                    "No log file yet",
                    "The plugin has not written a log for this installation. Connect once, then try again.");
                return Result.Succeeded;
            }

            // UseShellExecute opens the file in its associated viewer. Without it .NET tries to
            // run the file as an executable.
            Process.Start(new ProcessStartInfo { FileName = logPath, UseShellExecute = true });
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            Trace.TraceError("[ShowLogFile] Failed: " + ex.Message);
            message = ex.Message;
            return Result.Failed;
        }
    }
}
