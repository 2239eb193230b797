using System.Diagnostics;
using Autodesk.Revit.DB;
using Dralelor.RevitPlugin.Settings;
using Dralelor.RevitPlugin.UI;

namespace Dralelor.RevitPlugin.Revit;

/// Saves the project role into the open model. This method's
/// transaction owns its own start, commit, and rollback. The refusal strings
/// live on ProjectRoleForm; they return as values and this method never
/// raises a Revit exception to its caller.
public static class ProjectRoleSave
{
    /// The one undo step the save makes in Revit's panel.
    public const string UndoName = "Dralelor: Your role on this project";

    /// Writes the role into the open model, or returns why it could not —
    /// one step on Revit's undo stack, or none either way.
    public static string? Save(Document doc, string? changeAuthority)
    {
        // Refusals are decided before any transaction starts, so a refused save leaves nothing on
        // the undo stack.
        var refusal = Refusal(
            doc.IsFamilyDocument,
            doc.IsReadOnly,
            doc.IsWorkshared,
            () =>
            {
                // The project information element is the one element every
                // project document has: its checkout status stands for the
                // model's.
                var status = WorksharingUtils.GetCheckoutStatus(
                    doc, doc.ProjectInformation.Id, out string owner);
                // owner is only used to name who holds the element in the refusal.
                return (status == CheckoutStatus.OwnedByOtherUser, owner);
            });
        if (refusal != null)
        {
            Trace.TraceWarning($"[ProjectRole] Save refused before its transaction");
            return refusal;
        }

        using var tx = new Transaction(doc, UndoName);
        // Only Revit's ApplicationException is turned into a refusal below; any other exception
        // propagates.
        try
        {
            tx.Start();
            ProjectRoleStore.Write(doc, changeAuthority);
            var outcome = tx.Commit();
            // Commit can return a status other than Committed without throwing. That status's name
            // becomes the refusal.
            return outcome == TransactionStatus.Committed
                ? null
                : ProjectRoleForm.RevitRefusal(outcome.ToString());
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException ex)
        {
            // Rolls back only a transaction that started and has not ended; one that Commit
            // already ended is left alone.
            if (tx.HasStarted() && !tx.HasEnded())
            {
                tx.RollBack();
            }

            Trace.TraceWarning($"[ProjectRole] Save failed: {ex.Message}");
            return ProjectRoleForm.RevitRefusal(ex.Message);
        }
    }

    /// The refusal, if there is one — the document states first (a family
    /// or read-only document), then, for a workshared document only, the
    /// checkout. The checkout is asked behind a thunk so it never runs on a
    /// document that is not workshared.
    internal static string? Refusal(
        bool isFamily, bool isReadOnly, bool isWorkshared,
        Func<(bool OwnedByOther, string Owner)> checkout)
    {
        // Family and read-only documents are refused before any checkout question is asked.
        if (isFamily || isReadOnly)
        {
            return ProjectRoleForm.DocumentRefusal(isFamily);
        }

        // A document that is not workshared needs no checkout and is never refused here.
        if (!isWorkshared)
        {
            return null;
        }

        var (ownedByOther, owner) = checkout();
        return ownedByOther ? ProjectRoleForm.WorksharedRefusal(owner) : null;
    }
}
