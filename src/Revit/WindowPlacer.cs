using System.Diagnostics;
using Autodesk.Revit.DB;
using Dralelor.RevitPlugin.Models;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Places windows into host walls and swaps their type as <see cref="DoorPlacer"/> does doors, with
/// the sill height the command carries. Each call runs in its own transaction and throws if Revit
/// rolls that transaction back.
/// </summary>
public static class WindowPlacer
{
    private static readonly DoorPlacer.Opening Window = new(
        "window", "Window", nameof(WindowPlacer), BuiltInCategory.OST_Windows, "Fixed : 36\" x 48\"",
        (instance, cmd) => SetSillHeight(instance, cmd.SillHeightFt),
        cmd => $"sillHeightFt={(cmd.SillHeightFt is double s ? $"{s:F3}" : "family default")}, ");

    /// <summary>The instance goes in at the wall base, as a door does; the sill height then lifts it
    /// from the level.</summary>
    public static FamilyInstance Place(Document doc, ElementCommand cmd, Wall hostWall) =>
        DoorPlacer.Place(doc, cmd, hostWall, Window);

    /// <summary>Only the type, the sill height and the sync ids change here; the window's position and
    /// host are left as they are.</summary>
    public static void Update(Document doc, FamilyInstance instance, ElementCommand cmd) =>
        DoorPlacer.Update(doc, instance, cmd, Window);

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
