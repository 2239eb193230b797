using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// View lookups and view-level writes of the pipe: name matching for a targeted view, the not-found
/// wording, scale and view-property edits, discipline parsing and the fit of a view onto a sheet.
/// </summary>
internal static class ViewService
{
    /// <summary>The smallest and largest scale denominators a Revit view takes.</summary>
    internal const int MinScale = 1;
    internal const int MaxScale = 24000;

    /// <summary>Scales tried, finest first, when a view is fitted onto a sheet.</summary>
    private static readonly int[] FitScales =
        { 1, 2, 5, 10, 20, 25, 50, 100, 200, 250, 500, 1000, 2000, 2500, 5000, 10000, 20000 };

    /// <summary>
    /// True when the stored view name equals one of the wanted names exactly (ordinal). The
    /// second form also accepts the agent-decorated name.
    /// </summary>
    internal static bool NameMatches(string viewName, params string[] wanted) =>
        wanted.Any(w => string.Equals(viewName, w, StringComparison.Ordinal));

    /// <summary>The plain "no view matched" text for a verb, by how the view was addressed.</summary>
    internal static string NotFoundMessage(string verb, bool byId, string? viewName, string agentPrefix)
    {
        if (byId) return $"{verb}: no view with that viewId in the target document.";
        if (!string.IsNullOrWhiteSpace(viewName))
        {
            var want = viewName!.Trim();
            return $"{verb}: no view named “{want}” (also tried “{agentPrefix}{want}”).";
        }
        return $"{verb}: there is no active view; pass viewId or viewName.";
    }

    /// <summary>The names a by-name lookup tried: the plain name, then the decorated one.</summary>
    internal static IReadOnlyList<string> TriedNames(bool byId, string? want, Func<string, string> decorate)
    {
        // A lookup by id tried no names.
        if (byId || string.IsNullOrWhiteSpace(want)) return Array.Empty<string>();
        var plain = want!.Trim();
        return new[] { plain, decorate(plain) }.Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>A scale denominator forced into the range Revit accepts.</summary>
    internal static int ClampScale(int scale) => Math.Clamp(scale, MinScale, MaxScale);

    /// <summary>
    /// True when the view has a scale that can be set: not a sheet, schedule or template, and one
    /// whose scale can be read.
    /// </summary>
    internal static bool SupportsScale(View view)
    {
        if (view.IsTemplate || view is ViewSheet || view is ViewSchedule) return false;
        if (view.ViewType is ViewType.DrawingSheet or ViewType.Schedule) return false;
        try { return view.Scale > 0; }
        catch (Autodesk.Revit.Exceptions.ApplicationException) { return false; }
        catch (InvalidOperationException) { return false; }
    }

    /// <summary>The preview line of a scale change.</summary>
    internal static string PreviewSetScale(View view, int scale) =>
        $"Set view “{view.Name}” scale from 1:{view.Scale} to 1:{scale}.";

    /// <summary>Sets the view's scale and reports the scale before and after.</summary>
    internal static Dictionary<string, object?> ApplySetScale(View view, int scale)
    {
        int before = view.Scale;
        view.Scale = scale;
        return new Dictionary<string, object?>
        {
            ["viewId"] = view.Id.Value, ["viewName"] = view.Name,
            ["scaleBefore"] = before, ["scale"] = view.Scale,
        };
    }

    /// <summary>
    /// Sets the supplied properties of a view (either may be null). An unknown value throws
    /// before anything changes.
    /// </summary>
    internal static Dictionary<string, object?> ApplySetViewProperty(View view, string? discipline, string? detailLevel)
    {
        ViewDiscipline? disc = null;
        if (discipline is not null)
            disc = ParseDiscipline(discipline) ?? throw new ArgumentException(
                $"Unknown discipline '{discipline}'. Use architectural | structural | mechanical | electrical | plumbing | coordination.");
        ViewDetailLevel? level = null;
        if (detailLevel is not null)
            level = ParseDetailLevel(detailLevel) ?? throw new ArgumentException(
                $"Unknown detailLevel '{detailLevel}'. Use coarse | medium | fine.");
        var result = new Dictionary<string, object?> { ["viewId"] = view.Id.Value, ["viewName"] = view.Name };
        if (disc is { } d)
        {
            view.Discipline = d;
            result["discipline"] = view.Discipline.ToString();
        }
        if (level is { } l)
        {
            view.DetailLevel = l;
            result["detailLevel"] = view.DetailLevel.ToString();
        }
        return result;
    }

    /// <summary>A discipline name (any case), or null when it names none.</summary>
    internal static ViewDiscipline? ParseDiscipline(string? discipline) =>
        discipline?.Trim().ToLowerInvariant() switch
        {
            "architectural" => ViewDiscipline.Architectural,
            "structural" => ViewDiscipline.Structural,
            "mechanical" => ViewDiscipline.Mechanical,
            "electrical" => ViewDiscipline.Electrical,
            "plumbing" => ViewDiscipline.Plumbing,
            "coordination" => ViewDiscipline.Coordination,
            _ => null,
        };

    private static ViewDetailLevel? ParseDetailLevel(string detailLevel) =>
        detailLevel.Trim().ToLowerInvariant() switch
        {
            "coarse" => ViewDetailLevel.Coarse,
            "medium" => ViewDetailLevel.Medium,
            "fine" => ViewDetailLevel.Fine,
            _ => null,
        };

    /// <summary>
    /// Sets the finest listed scale at which the view's crop extent fits the sheet with the given
    /// margin (a fraction of each side) and returns it; null when the view has no scale or no
    /// extent, or when no listed scale fits.
    /// </summary>
    internal static int? FitViewToSheet(View view, ViewSheet sheet, double margin)
    {
        if (!SupportsScale(view)) return null;
        var crop = view.CropBox;
        var outline = sheet.Outline;
        if (crop is null || outline is null) return null;
        double modelW = Math.Abs(crop.Max.X - crop.Min.X), modelH = Math.Abs(crop.Max.Y - crop.Min.Y);
        double paperW = (outline.Max.U - outline.Min.U) * (1 - 2 * margin);
        double paperH = (outline.Max.V - outline.Min.V) * (1 - 2 * margin);
        if (modelW <= 0 || modelH <= 0 || paperW <= 0 || paperH <= 0) return null;
        foreach (var scale in FitScales)
        {
            if (modelW / scale <= paperW && modelH / scale <= paperH)
            {
                view.Scale = scale;
                return scale;
            }
        }
        return null;
    }
}
