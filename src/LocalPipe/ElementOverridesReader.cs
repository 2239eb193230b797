using Autodesk.Revit.DB;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// Revit surface of <see cref="ElementOverridesPlan"/> and nothing else: read the
/// current-view graphic override per element, normalised through a snapshot.
/// </summary>
/// <remarks>
/// <para>The calls it wraps:</para>
/// <list type="bullet">
///   <item><description><c>GetElementOverrides(ElementId)</c> — a non-graphical
///   id (level, grid, reference plane, …) → <c>InvalidOperationException</c>, which
///   is refusal, not absence.</description></item>
///   <item><description><c>OverrideGraphicSettings</c> getters do not throw on a
///   freshly built value: unset line pattern / weight are already
///   <see cref="ElementId.InvalidElementId"/> / <c>-1</c>, unset colour reads back
///   <see cref="Color.IsValid"/> = false, and <c>DetailLevel</c> reads back
///   <c>DetailLevelType.ByView</c> — Revit's own "unset" default.</description></item>
/// </list></remarks>
internal static class ElementOverridesReader
{
    /// <summary>
    /// The default settings go through the same Snap as every element read, so unset fields carry
    /// the same encoding on both sides: invalid id, -1 weight, null colour, ByView detail level.
    /// </summary>
    internal static System.Collections.Generic.Dictionary<string, object> Read(
        Document doc,
        View view,
        ElementOverridesPlan.Request request
    ) => ElementOverridesPlan.Result(
        view.Id.Value,
        view.Name,
        request,
        Snap(new OverrideGraphicSettings()),
        id => ReadOne(doc, view, id));

    /// <summary>
    /// One element's outcome; always yields an <see cref="ElementOverridesPlan.Outcome"/>.
    /// </summary>
    private static ElementOverridesPlan.Outcome ReadOne(Document doc,
        View view,
        long id)
    {
        ElementId revitId = new(id);
        // Checked before GetElementOverrides so a deleted or unknown id becomes Missing, not an
        // exception that the handlers below would turn into Refused.
        if (doc.GetElement(revitId) == null)
        {
            // A deleted or unknown element reads as absent.
            return ElementOverridesPlan.Outcome.Missing();
        }
        // Only these two Revit exception types become Refused; any other exception propagates out
        // of Read.
        try
        {
            return ElementOverridesPlan.Outcome.Read(Snap(view.GetElementOverrides(revitId)));
        }
        catch (Autodesk.Revit.Exceptions.ArgumentException)
        {
            // Element not usable in this view: refused, not absent.
            return ElementOverridesPlan.Outcome.Refused();
        }
        catch (Autodesk.Revit.Exceptions.InvalidOperationException)
        {
            // Non-graphical id (level, grid, …): graphic overrides cannot apply.
            return ElementOverridesPlan.Outcome.Refused();
        }
    }

    /// <summary>The whole projection slice, through the vocabulary module.</summary>
    internal static ElementOverridesPlan.Snapshot Snap(OverrideGraphicSettings o) => new(
        o.ProjectionLinePatternId.Value,
        o.ProjectionLineWeight,
        Hex(o.ProjectionLineColor),
        o.SurfaceForegroundPatternId.Value,
        Hex(o.SurfaceForegroundPatternColor),
        o.IsSurfaceForegroundPatternVisible,
        o.SurfaceBackgroundPatternId.Value,
        Hex(o.SurfaceBackgroundPatternColor),
        o.IsSurfaceBackgroundPatternVisible,
        o.CutLinePatternId.Value,
        o.CutLineWeight,
        Hex(o.CutLineColor),
        o.CutForegroundPatternId.Value,
        Hex(o.CutForegroundPatternColor),
        o.IsCutForegroundPatternVisible,
        o.CutBackgroundPatternId.Value,
        Hex(o.CutBackgroundPatternColor),
        o.IsCutBackgroundPatternVisible,
        o.Transparency,
        o.Halftone,
        (int)o.DetailLevel);

    /// <summary>A valid colour as <c>#RRGGBB</c>, else null (unset).</summary>
    private static string Hex(Color c) => c == null || !c.IsValid
        ? null
        : $"#{c.Red:X2}{c.Green:X2}{c.Blue:X2}";
}
