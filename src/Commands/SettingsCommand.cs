/*
 * Builds and shows the modal settings hub. Each project-scoped section, wall side holds and
 * project role, gets either an action that opens its editor on the active document or a reason
 * string explaining why it is unavailable. Agent budgets are always offered. A successful save in
 * either editor calls App.ReportProjectSettings for that document.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Dralelor.RevitPlugin.Revit;
using Dralelor.RevitPlugin.Settings;
using Dralelor.RevitPlugin.UI;

namespace Dralelor.RevitPlugin.Commands;

/// <summary>
/// Opens the settings window. Wall side holds and the project role belong to a
/// project, so both are offered only when a project document is active; otherwise
/// the window is told why they are unavailable.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class SettingsCommand : IExternalCommand
{
    internal const string NoProject = "Open a project to set its wall side holds.";
    internal const string FamilyDocument = "Wall side holds belong to a project; the active document is a family.";
    internal const string RoleNoProject = "Open a project to set your role on it.";
    internal const string RoleFamilyDocument = "Your role belongs to a project; the active document is a family.";

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            var doc = commandData.Application.ActiveUIDocument?.Document;
            // Declared before the lambdas so they can capture it; they run only after the hub is
            // assigned and shown, so each child dialog is owned by the hub.
            SettingsDialog hub = null;

            Action openSideHolds = null;
            string sideHoldsUnavailable = null;
            // Exactly one of openSideHolds and sideHoldsUnavailable ends up set, which is what the
            // hub is given.
            if (doc == null)
            {
                sideHoldsUnavailable = NoProject;
            }
            else if (doc.IsFamilyDocument)
            {
                sideHoldsUnavailable = FamilyDocument;
            }
            else
            {
                ShippedSideHolds shipped = null;
                try
                {
                    shipped = ShippedSideHolds.Current;
                }
                catch (Exception ex) when (ex is InvalidDataException || ex is InvalidOperationException)
                {
                    Trace.TraceError("[Settings] The shipped side-role holds are unreadable: " + ex.Message);
                    sideHoldsUnavailable = "This build's shipped wall side holds could not be read. Send diagnostics.";
                }

                if (shipped != null)
                {
                    openSideHolds = () =>
                    {
                        // Stored project settings are read against the shipped holds digest.
                        var form = new WallSideHoldsForm(shipped, SideHoldSettingsStore.Read(doc, shipped.HoldsDigest));
                        new WallSideHoldsDialog(form, settings =>
                        {
                            // The callback returns null on success or an error text that goes back
                            // to the dialog; project settings are reported only after a successful
                            // save.
                            var error = SideHoldSettingsSave.Save(doc, settings);
                            if (error == null)
                                App.ReportProjectSettings(doc);
                            return error;
                        }) { Owner = hub }.ShowDialog();
                    };
                }
            }

            Action openRole = null;
            string roleUnavailable = null;
            if (doc == null)
            {
                roleUnavailable = RoleNoProject;
            }
            else if (doc.IsFamilyDocument)
            {
                roleUnavailable = RoleFamilyDocument;
            }
            else
            {
                openRole = () =>
                {
                    // Same save-then-report pattern as the side holds editor, applied to the
                    // project role.
                    new ProjectRoleDialog(new ProjectRoleForm(ProjectRoleStore.Read(doc)), role =>
                    {
                        var error = ProjectRoleSave.Save(doc, role);
                        if (error == null)
                            App.ReportProjectSettings(doc);
                        return error;
                    }) { Owner = hub }.ShowDialog();
                };
            }

            hub = new SettingsDialog(
                () => new AgentBudgetsDialog { Owner = hub }.ShowDialog(),
                openSideHolds,
                sideHoldsUnavailable,
                openRole,
                roleUnavailable);
            new WindowInteropHelper(hub).Owner = commandData.Application.MainWindowHandle;
            hub.ShowDialog();
            return Result.Succeeded;
        }
        catch (InvalidOperationException ex)
        {
            Trace.TraceError("[Settings] Failed to open the window: " + ex.Message);
            message = ex.Message;
            return Result.Failed;
        }
    }
}
