/*
 * Creates a Revit ceiling from an ElementCommand inside one transaction. It resolves a level and
 * ceiling type by name, with default names when the command gives none, and builds curve loops
 * from the contours. It then creates the ceiling, optionally sets its height offset and stamps the
 * identity parameters before committing. A rolled-back commit raises
 * TransactionRolledBackException carrying the command's BimElementId.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Dralelor.RevitPlugin.Models;

namespace Dralelor.RevitPlugin.Revit;

public static class CeilingCreator
{
    public static Ceiling Create(Document doc, ElementCommand cmd)
    {
        if (cmd.Contours == null || cmd.Contours.Count == 0)
            throw new ArgumentException("Ceiling command missing contours");

        Level? level = FamilyResolver.FindLevel(doc, cmd.LevelName ?? "Level 1")
            ?? throw new InvalidOperationException("No levels found in document");

        CeilingType? ceilingType = FamilyResolver.FindCeilingType(doc, cmd.CeilingType ?? "Generic Ceiling")
            ?? throw new InvalidOperationException("No ceiling types found in document");

        // The loops are built before the transaction starts, so bad contours fail without an open
        // transaction.
        IList<CurveLoop> curveLoops = CurveLoopBuilder.Build(cmd.Contours);

        using Transaction tx = new(doc, "Dralelor: Create Ceiling");

        FailureHandlingOptions options = tx.GetFailureHandlingOptions();
        options.SetFailuresPreprocessor(new BatchFailureHandler());
        // Failure messages are cleared after a rollback, so a failed commit surfaces only through
        // the status check below.
        options.SetClearAfterRollback(true);
        tx.SetFailureHandlingOptions(options);

        tx.Start();

        Ceiling ceiling = Ceiling.Create(doc, curveLoops, ceilingType.Id, level.Id);

        if (ceiling == null)
        {
            throw new InvalidOperationException(
                $"Failed to create ceiling with type '{ceilingType.Name}' on level '{level.Name}'");
        }

        if (cmd.OffsetFt.HasValue)
        {
            Parameter? heightOffsetParam = ceiling.get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM);
            // A missing or read-only offset parameter is skipped silently, and the ceiling keeps
            // its default height.
            if (heightOffsetParam != null && !heightOffsetParam.IsReadOnly)
            {
                heightOffsetParam.Set(cmd.OffsetFt.Value);
            }
        }

        // Stamp the origin and sync-id identity parameters.
        SharedParameterHelper.WriteOriginAndSyncId(ceiling, cmd.BimElementId);

        tx.Commit();

        TransactionStatus commitStatus = tx.GetStatus();
        // Commit can end in a rollback instead of throwing, so the status is checked explicitly.
        if (commitStatus == TransactionStatus.RolledBack)
        {
            throw new TransactionRolledBackException(
                "Ceiling creation was rolled back by Revit",
                commitStatus,
                cmd.BimElementId);
        }

        // The first contour is treated as the boundary and the rest as holes; for example, 3
        // contours logs as 1 boundary + 2 holes.
        System.Diagnostics.Trace.TraceInformation(
            $"[CeilingCreator] Created ceiling: ElementId={ceiling.Id}, " +
            $"type='{ceilingType.Name}', level='{level.Name}', " +
            $"offsetFt={cmd.OffsetFt?.ToString("F2") ?? "default"}, " +
            $"contours={cmd.Contours.Count} (1 boundary + {cmd.Contours.Count - 1} holes)");

        return ceiling;
    }
}
