using Autodesk.Revit.DB;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// The live read behind `list_schedules`: every schedule view in the model, as rows,
/// built with the same `FilteredElementCollector` reader shape the existing
/// `Local*Reader` classes use.
///
/// No transaction: schedule enumeration is a pure `FilteredElementCollector` walk.
/// </summary>
internal static class ListSchedulesReader
{
    /// <summary>Every schedule view in `doc`, as unpaged rows; paging (and the final
    /// value shape) is the caller's concern, via `ListSchedulesPlan.Result`.</summary>
    internal static Dictionary<string, object?> Read(
        Autodesk.Revit.DB.Document doc,
        ListSchedulesPlan.Request request)
    {
        var rows = new List<ListSchedulesPlan.Row>();

        // Schedule templates are not filtered here. They are reported with IsTemplate set.
        foreach (var view in new FilteredElementCollector(doc)
                     .OfClass(typeof(ViewSchedule))
                     .Cast<ViewSchedule>())
        {
            // Revision Schedules and Keynote Schedules are schedule VIEWS but never a
            // `specs[]` `name` target—a `build_schedule` onto either is a real Revit
            // failure mode, so enumerating them would invite exactly that error. A
            // tidy enumeration excludes what the caller cannot use.
            if (view.IsTitleblockRevisionSchedule || view.IsInternalKeynoteSchedule)
            {
                // Excluded schedules are dropped before paging, so they count toward neither total
                // nor offset.
                continue;
            }

            // Definition is read once and used for both the category lookup and the itemization
            // flag.
            var definition = view.Definition;
            rows.Add(new ListSchedulesPlan.Row(
                RevitId: view.Id.Value,
                UniqueId: view.UniqueId,
                Name: view.Name,
                Category: CategoryName(doc, definition),
                IsTemplate: view.IsTemplate,
                Itemized: definition.IsItemized));
        }

        // Rows are collected in collector order. Ordering and paging happen in Result, which sees
        // the whole list.
        return ListSchedulesPlan.Result(rows, request);
    }

    /// <summary>The schedule's category name, or `null` when the schedule's
    /// `CategoryId` cannot resolve in this document (`InvalidElementId`, or an id the
    /// document has no category for).</summary>
    private static string? CategoryName(Autodesk.Revit.DB.Document doc, ScheduleDefinition definition)
    {
        var id = definition.CategoryId;
        // An invalid id returns early, so GetCategory is only asked about real ids.
        if (id == ElementId.InvalidElementId)
        {
            return null;
        }

        // An id with no category in this document gives null, so the row omits its category.
        return Autodesk.Revit.DB.Category.GetCategory(doc, id)?.Name;
    }
}
