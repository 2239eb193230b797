using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// Maps a write's touch set onto the datum carve-out: levels, grid lines,
/// reference planes, project base points and survey points, classified by
/// the category of each touched element. An element that cannot be
/// classified is logged and skipped.
/// </summary>
internal static class WriteCarveOuts
{
    // Classifying by category reports a generic label per touched element
    // rather than the name of the datum instance.
    private static readonly Dictionary<BuiltInCategory, string> Datums = new()
    {
        [BuiltInCategory.OST_Levels] = "Level",
        [BuiltInCategory.OST_Grids] = "Grid",
        [BuiltInCategory.OST_CLines] = "Reference Plane",
        [BuiltInCategory.OST_ProjectBasePoint] = "Project Base Point",
        [BuiltInCategory.OST_SharedBasePoint] = "Survey Point",
    };

    /// <summary>
    /// The write carve-out statement for a touch set, or null when no datum
    /// was touched (the field is then omitted entirely).
    /// </summary>
    internal static string Describe(Document doc, IReadOnlyCollection<long> touchedIds)
    {
        // No document or no touched ids means nothing to classify, so the field is omitted.
        if (doc == null || touchedIds == null || touchedIds.Count == 0)
        {
            return null;
        }

        // Stays null until a datum is found; the policy maps null to null, and the field is then
        // omitted.
        List<string> datumLabels = null;
        foreach (var id in touchedIds)
        {
            string label;
            try
            {
                // An id with no element, or an element with no category, yields null and is
                // skipped without logging.
                var categoryId = doc.GetElement(new ElementId(id))?.Category?.Id.Value;
                // The category id is cast to BuiltInCategory. Any category not in the map falls
                // through to null.
                label = categoryId != null && Datums.TryGetValue((BuiltInCategory)categoryId.Value, out var l)
                    ? l
                    : null;
            }
            catch (Exception ex)
            {
                // One failing id is logged and skipped; the remaining ids are still classified.
                Trace.TraceWarning($"[Dralelor.CarveOuts] could not classify element {id}: {ex.Message}");
                continue;
            }

            if (label != null)
            {
                (datumLabels ??= new List<string>()).Add(label);
            }
        }

        return DatumCarveOutPolicy.Describe(datumLabels);
    }

    /// <summary>
    /// Converts to raw id values and delegates; a null set yields null.
    /// </summary>
    internal static string Describe(Document doc, IReadOnlyCollection<ElementId> touchedIds) =>
        touchedIds == null ? null : Describe(doc, touchedIds.Select(i => i.Value).ToList());
}
