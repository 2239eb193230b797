/*
 * Shows the About dialog modally, owned by Revit's main window, and returns Succeeded once it
 * closes. Any exception is traced, copied into message so Revit can show it, and returned as
 * Failed. The ReadOnly transaction mode means the command cannot change the document.
 */
using System;
using System.Diagnostics;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Dralelor.RevitPlugin.UI;

namespace Dralelor.RevitPlugin.Commands;

/// <summary>
/// Shows the About window over the Revit main window.
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
public class AboutCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            var dialog = new AboutDialog();
            dialog.SetRevitOwner(commandData.Application.MainWindowHandle);
            dialog.ShowDialog();
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            Trace.TraceError("[About] Failed: " + ex.Message);
            message = ex.Message;
            return Result.Failed;
        }
    }
}
