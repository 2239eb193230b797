using System;
using System.Diagnostics;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Dralelor.RevitPlugin.Commands;

/// <summary>
/// Opens the web app in the default browser.
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
public class OpenWebappCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            // UseShellExecute hands the URL to the default browser.
            Process.Start(new ProcessStartInfo { FileName = "https://" + Brand.AppHost, UseShellExecute = true });
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            Trace.TraceError("[OpenWebapp] Failed: " + ex.Message);
            message = ex.Message;
            return Result.Failed;
        }
    }
}
