using System.Diagnostics;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Dralelor.RevitPlugin.Models;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Places windows into host walls and swaps their type, the twin of <see cref="DoorPlacer"/>
/// with the sill height the command carries. Each call runs in its own transaction and throws
/// if Revit rolls that transaction back.
/// </summary>
public static class WindowPlacer
{
    public static FamilyInstance Place(Document doc, ElementCommand cmd, Wall hostWall)
    {
        if (cmd.Position is null)
            throw new ArgumentException("Window command missing position");

        XYZ rawPoint = new(cmd.Position.X, cmd.Position.Y, cmd.Position.Z);

        // A point more than 3 ft from the wall is refused rather than snapped, because it
        // probably belongs to a different wall.
        PositionHelper.ProjectionResult projection = PositionHelper.ProjectOntoWall(rawPoint, hostWall);
        if (projection.Distance > 3.0)
        {
            throw new InvalidOperationException(
                $"Window position is {projection.Distance:F2}ft from host wall " +
                $"(max {3.0}ft). " +
                $"Wall ID={hostWall.Id}, Position=({rawPoint.X:F2}, {rawPoint.Y:F2}, {rawPoint.Z:F2})");
        }

        if (projection.Distance > 0.1)
        {
            Trace.TraceWarning(
                $"[{nameof(WindowPlacer)}] Adjusted position by {projection.Distance:F3}ft " +
                $"to project onto wall {hostWall.Id}");
        }

        XYZ point = PositionHelper.ClampToWallBounds(projection.Point, hostWall, 0.25);

        Level level = doc.GetElement(hostWall.LevelId) as Level
            ?? throw new InvalidOperationException("Could not resolve level from host wall");

        // The instance goes in at the wall base, as a door does; the sill height below then lifts
        // it from the level.
        double wallBaseElevation = hostWall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)?.AsDouble() ?? 0.0;
        XYZ geometricPosition = new(point.X, point.Y, level.Elevation + wallBaseElevation);

        string familyType = cmd.FamilyType ?? "Fixed : 36\" x 48\"";
        FamilySymbol symbol = FamilyResolver.FindFamilySymbol(
            doc, familyType, BuiltInCategory.OST_Windows)
            ?? throw new InvalidOperationException($"No window family found for '{familyType}'");

        using Transaction tx = new(doc, "Dralelor: Place Window");
        FailureHandlingOptions fho = tx.GetFailureHandlingOptions();
        BatchFailureHandler handler = new();
        fho.SetFailuresPreprocessor(handler);
        fho.SetClearAfterRollback(true);
        tx.SetFailureHandlingOptions(fho);
        tx.Start();

        if (!symbol.IsActive) symbol.Activate();

        FamilyInstance instance = doc.Create.NewFamilyInstance(
            geometricPosition, symbol, hostWall, level, StructuralType.NonStructural);

        SetSillHeight(instance, cmd.SillHeightFt);
        SharedParameterHelper.WriteOriginAndSyncId(instance, cmd.BimElementId);

        TransactionStatus status = tx.Commit();
        if (status != TransactionStatus.Committed)
        {
            string diag = handler.CapturedErrors.Count > 0
                ? string.Join("; ", handler.CapturedErrors)
                : $"transaction status {status}";
            throw new TransactionRolledBackException(
                $"Window placement rolled back by Revit for '{cmd.BimElementId ?? "window"}': {diag}",
                status,
                cmd.BimElementId);
        }

        Trace.TraceInformation(
            $"[{nameof(WindowPlacer)}] Placed window: ElementId={instance.Id}, " +
            $"type='{symbol.FamilyName} : {symbol.Name}', " +
            $"hostWall={hostWall.Id}, sillHeightFt={(cmd.SillHeightFt is double s ? $"{s:F3}" : "family default")}, " +
            $"projectionDist={projection.Distance:F3}ft");

        return instance;
    }

    /// <summary>
    /// Only the type, the sill height and the sync ids change here; the window's position and
    /// host are left as they are.
    /// </summary>
    public static void Update(Document doc, FamilyInstance instance, ElementCommand cmd)
    {
        using Transaction tx = new(doc, "Dralelor: Update Window");
        FailureHandlingOptions fho = tx.GetFailureHandlingOptions();
        BatchFailureHandler handler = new();
        fho.SetFailuresPreprocessor(handler);
        fho.SetClearAfterRollback(true);
        tx.SetFailureHandlingOptions(fho);
        tx.Start();

        if (cmd.FamilyType is not null)
        {
            FamilySymbol? newSymbol = FamilyResolver.FindFamilySymbol(
                doc, cmd.FamilyType, BuiltInCategory.OST_Windows);
            // A family type that does not resolve is skipped without an error, and so is the type
            // the window already has.
            if (newSymbol is not null && newSymbol.Id != instance.GetTypeId())
            {
                if (!newSymbol.IsActive) newSymbol.Activate();
                instance.ChangeTypeId(newSymbol.Id);
                Trace.TraceInformation(
                    $"[{nameof(WindowPlacer)}] Updated window type: {instance.Id} → " +
                    $"'{newSymbol.FamilyName} : {newSymbol.Name}'");
            }
        }

        SetSillHeight(instance, cmd.SillHeightFt);
        SharedParameterHelper.WriteOriginAndSyncId(instance, cmd.BimElementId);

        TransactionStatus status = tx.Commit();
        if (status != TransactionStatus.Committed)
        {
            string diag = handler.CapturedErrors.Count > 0
                ? string.Join("; ", handler.CapturedErrors)
                : $"transaction status {status}";
            throw new TransactionRolledBackException(
                $"Window update rolled back by Revit for '{cmd.BimElementId ?? "window"}': {diag}",
                status,
                cmd.BimElementId);
        }
    }

    /// <summary>
    /// Sets the sill height (measured from the instance's level) when the command carries one;
    /// a missing or read-only parameter is logged and the window kept.
    /// </summary>
    private static void SetSillHeight(FamilyInstance instance, double? sillHeightFt)
    {
        if (sillHeightFt is not double sill) return;
        Parameter? p = instance.get_Parameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM);
        if (p is { IsReadOnly: false })
            p.Set(sill);
        else
            Trace.TraceWarning(
                $"[{nameof(WindowPlacer)}] Window {instance.Id}: sill height parameter missing or read-only; " +
                "the family's sill height is kept.");
    }
}
