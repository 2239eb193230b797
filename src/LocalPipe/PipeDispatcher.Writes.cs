/*
 * Turns pipe requests into Revit edits and schedule queries. The element handlers resolve the
 * target document and ids, then preview the change. They decline with a "nothing matched" reply
 * when the preview is empty. Otherwise they hand WriteGate.CommitWrite a deferred apply callback,
 * a write kind and a count. Schedule edits go through ScheduleWrite with a description builder and
 * an apply lambda. Schedule read and export only resolve the schedule and answer through Ok or
 * Error.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Dralelor.RevitPlugin.Revit;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// Pipe command handlers for type changes, sheet renames, moves and schedules. Element writes commit through
/// <see cref="WriteGate.CommitWrite"/>.
/// </summary>
internal static partial class PipeDispatcher
{
    /// <summary>
    /// Type reassignment over the resolved targets, committed as a Destructive write.
    /// </summary>
    private static string DispatchChangeType(JsonNode node, long typeId, string requestId, UIApplication app)
    {
        var (doc, ids, scopedTo, explicitIds) = WriteTargets.Resolve(app, node);
        var bgLabel = DocTargeting.BackgroundDocLabel(app, doc);
        // The type id is checked before any preview, so an id that is missing or names a non-type
        // element is refused as "type_not_found" and never reaches ApplyChangeType.
        if (doc.GetElement(new ElementId(typeId)) is not ElementType)
        {
            return Declined(requestId, BenchTypeService.NotATypeSummary(typeId), rejected: "type_not_found");
        }

        // Only matchIds, not the resolved ids, feed the commit count, the apply callback and
        // touchedIds, so elements the preview filtered out are never retyped.
        var (matchIds, action) = BenchTypeService.PreviewChangeType(doc, ids, typeId, scopedTo);
        if (matchIds.Count == 0)
        {
            // The rejection code comes from whether ids were given explicitly and from how many
            // targets were resolved, so an empty explicit list and an empty scope can be told
            // apart.
            return Declined(requestId, action + " (nothing matched)",
                rejected: WriteRejection.ForChangeType(explicitIds, ids.Count));
        }

        // Type changes commit as Destructive, while the sheet rename and move handlers below
        // commit as Benign.
        return WriteGate.CommitWrite(doc, requestId,
            "Change element type", action, "Dralelor: Change element type",
            matchIds.Count, WriteKind.Destructive,
            () => BenchTypeService.ApplyChangeType(doc, matchIds, typeId),
            targetDocLabel: bgLabel, touchedIds: matchIds);
    }
    /// <summary>RenameSheets: stage immediately, confirm via a gated card, then commit.</summary>
    private static string DispatchRenameSheets(JsonNode? node, string? fromName, string toName, string requestId, UIApplication app)
    {
        var doc = DocTargeting.ResolveDoc(app, node, false);
        var bgLabel = DocTargeting.BackgroundDocLabel(app, doc);
        // Sheets are found by name in the resolved document rather than from a target id set, and
        // fromName may be null.
        var (ids, action) = BenchWriteService.PreviewRenameSheets(doc, fromName, toName);
        if (ids.Count == 0)
        {
            return Declined(requestId, action + " (nothing matched)");
        }

        // Unlike the type change and move handlers, no touchedIds are passed here.
        return WriteGate.CommitWrite(doc, requestId,
            "Rename sheets", action, "Dralelor: Rename sheets to " + toName,
            ids.Count, WriteKind.Benign,
            () => BenchWriteService.ApplyRenameSheets(doc, ids, toName),
            targetDocLabel: bgLabel);
    }
    /// <summary>MoveOnIds: move the resolved id set by an offset (dx, dy, dz).</summary>
    private static string DispatchMoveOnIds(JsonNode? node, double dx, double dy, double dz, string requestId, UIApplication app)
    {
        var (doc, ids, scopedTo, explicitIds) = WriteTargets.Resolve(app, node);
        var bgLabel = DocTargeting.BackgroundDocLabel(app, doc);
        // The id set is materialized once because it is walked twice, first for the wall check and
        // then by the preview.
        var targetIds = ids.ToList();
        // Only the ids of elements that are walls reach Decide, together with dz. A non-null
        // refusal aborts by throwing rather than returning a Declined reply, so nothing is
        // previewed or committed.
        var refusal = WallDzMovePlan.Decide(dz, targetIds.Where(id => doc.GetElement(id) is Wall).Select(id => id.Value));
        if (refusal is not null)
        {
            throw PredicateRefusal.WallDzMoveRefused(refusal);
        }

        // elementCount, not matchIds.Count, is what CommitWrite receives as the count, while
        // matchIds is what gets moved and reported as touched.
        var (matchIds, elementCount, action) = BenchWriteService.PreviewMoveOnIds(doc, targetIds, dx, dy, dz, scopedTo);
        if (matchIds.Count == 0)
        {
            return Declined(requestId, action + " (nothing matched)",
                rejected: WriteRejection.ForTargets(explicitIds));
        }

        return WriteGate.CommitWrite(doc, requestId,
            "Move elements", action, "Dralelor: Move elements",
            elementCount, WriteKind.Benign,
            () => BenchWriteService.ApplyMoveOnIds(doc, matchIds, dx, dy, dz),
            targetDocLabel: bgLabel, touchedIds: matchIds);
    }

    // ---------------- schedules (built-in ViewSchedule control) ----------------
    //
    // read/export are non-mutating: they never reach WriteGate and stage nothing.
    private static string DispatchScheduleRead(JsonNode? node, int offset, int limit, string requestId, UIApplication app)
    {
        var doc = DocTargeting.ResolveDoc(app, node, false);
        var sched = ResolveSchedule(doc, node);
        if (sched is null)
        {
            return Error(requestId, "No schedule matched scheduleId/scheduleName.");
        }

        // offset and limit go unchanged to ReadSchedule, which does the paging.
        return Ok(requestId, "schedule", ScheduleService.ReadSchedule(sched, offset, limit));
    }
    /// <summary>
    /// The description lambda receives the resolved schedule so the summary can quote its Name. The
    /// apply lambda takes the document only here, where ApplyAddField needs it.
    /// </summary>
    private static string DispatchAddFieldToSchedule(JsonNode? node, string field, string requestId, UIApplication app)
        => ScheduleWrite(node, requestId, app, "Add schedule column", "Dralelor: Add schedule column",
            s => "Add column ‘" + field + "’ to schedule “" + s.Name + "”.",
            (doc, s) => ScheduleService.ApplyAddField(doc, s, field));

    private static string DispatchRemoveFieldFromSchedule(JsonNode? node, string field, string requestId, UIApplication app)
        => ScheduleWrite(node, requestId, app, "Remove schedule column", "Dralelor: Remove schedule column",
            s => "Remove column ‘" + field + "’ from schedule “" + s.Name + "”.",
            (_, s) => ScheduleService.ApplyRemoveField(s, field));

    private static string DispatchAddScheduleFilter(JsonNode? node, string field, string op, string value, string requestId, UIApplication app)
        => ScheduleWrite(node, requestId, app, "Filter schedule", "Dralelor: Filter schedule",
            s => "Filter schedule “" + s.Name + "” where ‘" + field + "’ " + op + " ‘" + value + "’.",
            (_, s) => ScheduleService.ApplyAddFilter(s, field, op, value));

    /// <summary>
    /// Any one of header, footer or blank marks the summary as grouped. For example, field "Level"
    /// with ascending true and only footer true gives "Sort schedule “S” by ‘Level’ (asc),
    /// grouped."
    /// </summary>
    private static string DispatchAddScheduleSortGroup(JsonNode? node, string field, bool ascending, bool header, bool footer, bool blank, string requestId, UIApplication app)
        => ScheduleWrite(node, requestId, app, "Sort/group schedule", "Dralelor: Sort/group schedule",
            s => "Sort schedule “" + s.Name + "” by ‘" + field + "’ (" + (ascending ? "asc" : "desc") + ")" + (header || footer || blank ? ", grouped" : "") + ".",
            (_, s) => ScheduleService.ApplyAddSortGroup(s, field, ascending, header, footer, blank));

    /// <summary>
    /// Every column setting is nullable and passed to ApplySetField as given. The summary names
    /// only the column, not which settings change.
    /// </summary>
    private static string DispatchSetScheduleField(JsonNode? node, string field, string? heading, bool? hidden, string? alignment, bool? calcTotals, int? decimals, bool? suppressZeros, string requestId, UIApplication app)
        => ScheduleWrite(node, requestId, app, "Set schedule column", "Dralelor: Set schedule column",
            s => "Adjust column ‘" + field + "’ on schedule “" + s.Name + "”.",
            (_, s) => ScheduleService.ApplySetField(s, field, heading, hidden, alignment, calcTotals, decimals, suppressZeros));

    /// <summary>ExportSchedule: the schedule exported in the given format, returned in the response (not staged).</summary>
    private static string DispatchExportSchedule(JsonNode? node, string format, string requestId, UIApplication app)
    {
        var doc = DocTargeting.ResolveDoc(app, node, false);
        var sched = ResolveSchedule(doc, node);
        if (sched is null)
        {
            return Error(requestId, "No schedule matched scheduleId/scheduleName.");
        }

        // The export result is returned inline under "export", and the format string is passed
        // through unchecked here.
        return Ok(requestId, "export", ScheduleService.ExportSchedule(sched, format));
    }
}
