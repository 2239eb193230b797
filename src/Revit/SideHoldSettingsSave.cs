using System.Diagnostics;
using Autodesk.Revit.DB;
using Dralelor.RevitPlugin.Settings;
using Dralelor.RevitPlugin.UI;

namespace Dralelor.RevitPlugin.Revit;

/// Saves the project's wall side holds into the open model, the twin of
/// <see cref="ProjectRoleSave"/>. The refusal strings live on WallSideHoldsForm; they
/// return as values and this method never raises a Revit exception to its caller.
public static class SideHoldSettingsSave
{
    /// The one undo step the save makes in Revit's panel.
    public const string UndoName = "Dralelor: Wall side holds";

    /// Writes the side holds into the open model, or returns why it could not —
    /// one step on Revit's undo stack, or none either way.
    public static string? Save(Document doc, SideHoldSettings settings)
    {
        // Refusals are decided before any transaction starts, so a refused save leaves nothing on
        // the undo stack.
        string? refusal = null;
        if (doc.IsFamilyDocument || doc.IsReadOnly)
        {
            refusal = WallSideHoldsForm.DocumentRefusal(doc.IsFamilyDocument);
        }
        else if (doc.IsWorkshared
                 && WorksharingUtils.GetCheckoutStatus(doc, doc.ProjectInformation.Id, out string owner)
                 == CheckoutStatus.OwnedByOtherUser)
        {
            refusal = WallSideHoldsForm.WorksharedRefusal(owner);
        }

        if (refusal != null)
        {
            Trace.TraceWarning("[SideHolds] Save refused before its transaction");
            return refusal;
        }

        using var tx = new Transaction(doc, UndoName);
        try
        {
            tx.Start();
            SideHoldSettingsStore.Write(doc, settings);
            var outcome = tx.Commit();
            return outcome == TransactionStatus.Committed
                ? null
                : WallSideHoldsForm.RevitRefusal(outcome.ToString());
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException ex)
        {
            if (tx.HasStarted() && !tx.HasEnded())
            {
                tx.RollBack();
            }

            Trace.TraceWarning($"[SideHolds] Save failed: {ex.Message}");
            return WallSideHoldsForm.RevitRefusal(ex.Message);
        }
    }
}
