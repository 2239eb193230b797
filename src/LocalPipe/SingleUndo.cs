using System.Diagnostics;
using Autodesk.Revit.DB;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// Wraps a write window in one TransactionGroup so that it becomes a single undo entry. On disposal the group is
/// assimilated when the reply shows a kept write and rolled back otherwise.
/// </summary>
internal sealed class SingleUndo : IDisposable
{
    private readonly TransactionGroup _group;
    /// <summary>
    /// Commit-count snapshot. Dispose compares against it to tell whether any transaction committed
    /// inside the window.
    /// </summary>
    private readonly long _commitsAtBegin;

    // Set by Done(): the reply decides whether the window is kept or rolled back.
    private string? _undoName;
    private string? _reply;

    private SingleUndo(TransactionGroup group, string undoName, long commitsAtBegin)
    {
        _group = group;
        _undoName = undoName;
        _commitsAtBegin = commitsAtBegin;
    }

    /// Start the group. A group that fails to start is disposed and the exception rethrown.
    internal static SingleUndo Begin(Document doc, string undoName)
    {
        var group = new TransactionGroup(doc, undoName);
        try
        {
            group.Start();
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
            // The group is disposed before rethrowing, so a group that failed to start is not left
            // undisposed.
            group.Dispose();
            throw;
        }

        // The snapshot is taken after Start, so commits made before the window do not count.
        return new SingleUndo(group, undoName, ModelChange.Commits);
    }

    /// Record the reply and, when it names a different undo entry while the group is still open, rename the group
    /// to it.
    internal string? Done(string? reply)
    {
        _reply = reply;
        var undo = WriteGateReply.Read(reply).Undo;
        // The group is renamed only while it is still open. Once it is assimilated or rolled back
        // its name no longer matters.
        if (!string.IsNullOrEmpty(undo) && undo != _undoName && _group.GetStatus() == TransactionStatus.Started)
        {
            _group.SetName(undo);
            _undoName = undo;
        }

        return reply;
    }

    /// A null reply keeps the group; a refused, declined or gate-refused reply rolls it back.
    internal static bool Keep(string? reply)
    {
        // If Done was never called, _reply stays null, so the window is kept.
        if (reply == null)
        {
            return true;
        }

        var r = WriteGateReply.Read(reply);
        return !r.Refused && !r.Declined && r.GateRefusalCode == null;
    }

    /// As <see cref="Keep(string?)"/>, then lets NoOpWrites weigh the reply's changed count against whether the
    /// window committed anything.
    internal static bool Keep(string? reply, bool windowCommitted)
    {
        if (!Keep(reply))
        {
            return false;
        }

        // A null reply bypasses NoOpWrites and is kept.
        return reply == null || NoOpWrites.KeepGroup(WriteGateReply.Read(reply).ChangedCount, windowCommitted);
    }

    public void Dispose()
    {
        // The decision is made before the try so the log message can name the action that failed.
        var keep = Keep(_reply, ModelChange.Commits > _commitsAtBegin);
        try
        {
            // Only a started group is finished here. A group already closed is only disposed.
            if (_group.GetStatus() == TransactionStatus.Started)
            {
                if (keep)
                {
                    _group.Assimilate();
                }
                else
                {
                    _group.RollBack();
                }
            }
        }
        catch (Autodesk.Revit.Exceptions.InvalidOperationException ex)
        {
            Trace.TraceError($"[Dralelor.SingleUndo] could not {(keep ? "assimilate" : "roll back")} undo group "
                             + $"'{_undoName}': {ex.Message}. Disposal rolls the group back.");
        }
        finally
        {
            // Disposal always runs, even after a failed assimilate or rollback.
            _group.Dispose();
        }
    }
}
