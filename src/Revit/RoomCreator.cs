/*
 * Creates one Revit room from an ElementCommand inside its own transaction, then applies the
 * optional label and number and writes the command's bim element id onto the room. The command
 * must carry a position, and the level is looked up by name before the transaction opens. Failures
 * are handled by a BatchFailureHandler. After commit, a rolled-back status is raised as a
 * TransactionRolledBackException, which RevitFailureClassifier maps to "transaction_rolled_back".
 */
using System;
using System.Diagnostics;
using Autodesk.Revit.DB;
using Dralelor.RevitPlugin.Models;
using Autodesk.Revit.DB.Architecture;

namespace Dralelor.RevitPlugin.Revit;

public static class RoomCreator
{
    public static Room Create(Document doc, ElementCommand cmd)
    {
        if (cmd.Position == null) throw new ArgumentException("Room command missing position");
        // A null LevelName falls back to the name "Level 1"; a null result from FindLevel becomes
        // the "No levels found" exception whatever name was asked for.
        var level = FamilyResolver.FindLevel(doc, cmd.LevelName ?? "Level 1")
            ?? throw new InvalidOperationException("No levels found in document");

        using var trans = new Transaction(doc, "Dralelor: Create Room");

        var opts = trans.GetFailureHandlingOptions();
        // The preprocessor sees Revit's warnings and errors during Commit, and
        // SetClearAfterRollback(true) discards pending failure messages once a rollback happens.
        opts.SetFailuresPreprocessor(new BatchFailureHandler());
        opts.SetClearAfterRollback(true);
        trans.SetFailureHandlingOptions(opts);

        trans.Start();

        // doc.Create.NewRoom takes a plan point as UV coordinates
        var uv = new UV(cmd.Position.X, cmd.Position.Y);

        var room = doc.Create.NewRoom(level, uv);
        if (room == null) throw new InvalidOperationException(
            $"Failed to create room on level '{level.Name}' at ({cmd.Position.X:F2}, {cmd.Position.Y:F2})");

        // Set the room name/label if provided
        if (!string.IsNullOrEmpty(cmd.Label))
        {
            var nameParam = room.get_Parameter(BuiltInParameter.ROOM_NAME);
            // A missing or read-only parameter is skipped without error, so the room keeps
            // whatever name Revit gave it.
            if (nameParam != null && !nameParam.IsReadOnly) nameParam.Set(cmd.Label);
        }

        // Set the room number if provided
        if (!string.IsNullOrEmpty(cmd.RoomNumber))
        {
            var numParam = room.get_Parameter(BuiltInParameter.ROOM_NUMBER);
            if (numParam != null && !numParam.IsReadOnly) numParam.Set(cmd.RoomNumber);
        }

        // This runs inside the same transaction, so the id is stored only if the room itself
        // survives the commit.
        SharedParameterHelper.WriteOriginAndSyncId(room, cmd.BimElementId);

        trans.Commit();

        // A room whose creation was rolled back does not exist in the document,
        // so report the rollback instead of logging a success.
        if (trans.GetStatus() == TransactionStatus.RolledBack)
            throw new TransactionRolledBackException("Room creation was rolled back by Revit", trans.GetStatus(), cmd.BimElementId);

        Trace.TraceInformation(
            $"[RoomCreator] Created room: ElementId={room.Id}, " +
            $"level='{level.Name}', label='{cmd.Label ?? "(none)"}', " +
            $"number='{cmd.RoomNumber ?? "(auto)"}', " +
            $"position=({cmd.Position.X:F2}, {cmd.Position.Y:F2})");
        return room;
    }
}
