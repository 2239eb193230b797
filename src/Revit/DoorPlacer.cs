using System.Diagnostics;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Dralelor.RevitPlugin.Models;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Places doors into host walls and swaps their type. Each call runs in its own transaction and
/// throws if Revit rolls that transaction back. <see cref="WindowPlacer"/> places windows the same way.
/// </summary>
public static class DoorPlacer
{
    /// <summary>What differs between the wall openings placed here: the noun in messages and the undo
    /// name, the placer named in the log, the category, the default type, and a step run on the
    /// instance inside the transaction with its log detail.</summary>
    internal sealed record Opening(
        string Noun, string Title, string Placer, BuiltInCategory Category, string DefaultType,
        Action<FamilyInstance, ElementCommand>? Finish = null, Func<ElementCommand, string>? Detail = null);

    private static readonly Opening Door =
        new("door", "Door", nameof(DoorPlacer), BuiltInCategory.OST_Doors, "Single-Flush : 36\" x 80\"");

    public static FamilyInstance Place(Document doc, ElementCommand cmd, Wall hostWall) =>
        Place(doc, cmd, hostWall, Door);

    internal static FamilyInstance Place(Document doc, ElementCommand cmd, Wall hostWall, Opening kind)
    {
        if (cmd.Position is null)
            throw new ArgumentException($"{kind.Title} command missing position");

        XYZ rawPoint = new(cmd.Position.X, cmd.Position.Y, cmd.Position.Z);

        // Project position onto the host wall centerline
        PositionHelper.ProjectionResult projection = PositionHelper.ProjectOntoWall(rawPoint, hostWall);
        // Distances are in feet. A point more than 3 ft from the wall is refused rather than
        // snapped, because it probably belongs to a different wall.
        if (projection.Distance > 3.0)
        {
            throw new InvalidOperationException(
                $"{kind.Title} position is {projection.Distance:F2}ft from host wall " +
                $"(max {3.0}ft). " +
                $"Wall ID={hostWall.Id}, Position=({rawPoint.X:F2}, {rawPoint.Y:F2}, {rawPoint.Z:F2})");
        }

        // Between 0.1 ft and 3 ft the door is still placed, but the shift is logged.
        if (projection.Distance > 0.1)
        {
            Trace.TraceWarning(
                $"[{kind.Placer}] Adjusted position by {projection.Distance:F3}ft " +
                $"to project onto wall {hostWall.Id}");
        }

        // Only the X and Y of the clamped point are kept; its Z is replaced by the wall base
        // below.
        XYZ point = PositionHelper.ClampToWallBounds(projection.Point, hostWall, 0.25);

        // Determine level and base elevation
        Level level = doc.GetElement(hostWall.LevelId) as Level
            ?? throw new InvalidOperationException("Could not resolve level from host wall");

        // Set the geometric position to WALL BASE elevation
        double wallBaseElevation = hostWall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)?.AsDouble() ?? 0.0;
        // The command's Z is ignored. For example, level elevation 10.0 plus base offset 0.5 gives
        // 10.5. A missing offset parameter counts as 0.
        double doorZ = level.Elevation + wallBaseElevation;
        XYZ geometricPosition = new(point.X, point.Y, doorZ);

        // Resolve family symbol
        string familyType = cmd.FamilyType ?? kind.DefaultType;
        FamilySymbol symbol = FamilyResolver.FindFamilySymbol(
            doc, familyType, kind.Category)
            ?? throw new InvalidOperationException($"No {kind.Noun} family found for '{familyType}'");

        using Transaction tx = new(doc, $"Dralelor: Place {kind.Title}");
        // The preprocessor must be attached before Start so it sees the failures raised at Commit.
        // Its captured errors become the rollback message.
        FailureHandlingOptions fho = tx.GetFailureHandlingOptions();
        BatchFailureHandler handler = new();
        fho.SetFailuresPreprocessor(handler);
        fho.SetClearAfterRollback(true);
        tx.SetFailureHandlingOptions(fho);
        tx.Start();

        // Activating changes the document, so it has to happen inside the open transaction and
        // before the instance is created from the symbol.
        if (!symbol.IsActive) symbol.Activate();

        FamilyInstance instance = doc.Create.NewFamilyInstance(
            geometricPosition, symbol, hostWall, level, StructuralType.NonStructural);

        // Write bim_element_id and origin_object_id for onward sync
        SharedParameterHelper.WriteOriginAndSyncId(instance, cmd.BimElementId);
        kind.Finish?.Invoke(instance, cmd);

        TransactionStatus status = tx.Commit();
        if (status != TransactionStatus.Committed)
        {
            // If the handler captured nothing, the message falls back to the transaction status.
            string diag = handler.CapturedErrors.Count > 0
                ? string.Join("; ", handler.CapturedErrors)
                : $"transaction status {status}";
            // Throw a distinct exception so a rollback by Revit can be told apart from other failures.
            throw new TransactionRolledBackException(
                $"{kind.Title} placement rolled back by Revit for '{cmd.BimElementId ?? kind.Noun}': {diag}",
                status,
                cmd.BimElementId);
        }

        Trace.TraceInformation(
            $"[{kind.Placer}] Placed {kind.Noun}: ElementId={instance.Id}, " +
            $"type='{symbol.FamilyName} : {symbol.Name}', " +
            $"hostWall={hostWall.Id}, {kind.Detail?.Invoke(cmd)}projectionDist={projection.Distance:F3}ft");

        return instance;
    }

    /// <summary>
    /// Only the type and the sync ids change here; the door's position and host are left as they
    /// are.
    /// </summary>
    public static void Update(Document doc, FamilyInstance instance, ElementCommand cmd) =>
        Update(doc, instance, cmd, Door);

    internal static void Update(Document doc, FamilyInstance instance, ElementCommand cmd, Opening kind)
    {
        using Transaction tx = new(doc, $"Dralelor: Update {kind.Title}");
        FailureHandlingOptions fho = tx.GetFailureHandlingOptions();
        BatchFailureHandler handler = new();
        fho.SetFailuresPreprocessor(handler);
        fho.SetClearAfterRollback(true);
        tx.SetFailureHandlingOptions(fho);
        tx.Start();

        // Type swap
        if (cmd.FamilyType is not null)
        {
            FamilySymbol? newSymbol = FamilyResolver.FindFamilySymbol(
                doc, cmd.FamilyType, kind.Category);
            // A family type that does not resolve is skipped without an error, and so is the type
            // the door already has. The sync ids are still written.
            if (newSymbol is not null && newSymbol.Id != instance.GetTypeId())
            {
                if (!newSymbol.IsActive) newSymbol.Activate();
                instance.ChangeTypeId(newSymbol.Id);
                Trace.TraceInformation(
                    $"[{kind.Placer}] Updated {kind.Noun} type: {instance.Id} → " +
                    $"'{newSymbol.FamilyName} : {newSymbol.Name}'");
            }
        }

        // Write bim_element_id and origin_object_id for onward sync
        SharedParameterHelper.WriteOriginAndSyncId(instance, cmd.BimElementId);
        kind.Finish?.Invoke(instance, cmd);

        TransactionStatus status = tx.Commit();
        if (status != TransactionStatus.Committed)
        {
            string diag = handler.CapturedErrors.Count > 0
                ? string.Join("; ", handler.CapturedErrors)
                : $"transaction status {status}";
            // Distinct type so a rollback by Revit can be told apart from other failures.
            throw new TransactionRolledBackException(
                $"{kind.Title} update rolled back by Revit for '{cmd.BimElementId ?? kind.Noun}': {diag}",
                status,
                cmd.BimElementId);
        }
    }
}
