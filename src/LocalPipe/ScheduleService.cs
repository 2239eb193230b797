using System.Globalization;
using Autodesk.Revit.DB;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// Views › Schedules backend: a schedule is a <b>view</b> — a table, no sheet involved —
/// that can be built, edited and kept. <c>create_schedule</c> is in-process
/// <c>ViewSchedule.CreateSchedule</c> (Key / MaterialTakeoff also supported) and <b>stamps</b>
/// the view; field, filter and sort edits land on its <c>ScheduleDefinition</c>;
/// <c>place_schedule</c> puts one onto a sheet as a <c>ScheduleSheetInstance</c>.
///
/// Every read and edit here needs document access. A refusal the agent can correct
/// (unknown field, not valid here, no such column) is thrown as
/// <see cref="InvalidOperationException"/>; a duplicate combined column is a
/// <see cref="PredicateRefusal"/>; an edit that is already in place comes back as
/// <c>changed: 0</c>.
/// </summary>
internal static class ScheduleService
{
    // ---------------------------------------------------------------- create -------

    /// <summary>
    /// Creates a schedule of <paramref name="bic"/>. <paramref name="kind"/> maps the
    /// createable kinds: <c>key</c> → CreateKeySchedule, <c>material_takeoff</c> →
    /// CreateMaterialTakeoff, anything else → CreateSchedule. <paramref name="requestedName"/>
    /// goes through <see cref="AgentArtifact.Decorate"/> and is then made unique (Revit refuses
    /// duplicate view names outright). Itemize / grand total apply to the <c>instance</c> kind
    /// only. The initial fields are added one by one; an unknown or already-present name is
    /// skipped and REPORTED, not fatal.
    /// </summary>
    public static Dictionary<string, object?> ApplyCreateSchedule(Document doc, BuiltInCategory bic, string requestedName,
        string kind, bool itemize, bool grandTotal, IReadOnlyList<string>? initialFields, string origin)
    {
        ViewSchedule schedule;
        try
        {
            var catId = new ElementId(bic);
            schedule = kind switch
            {
                "key" => ViewSchedule.CreateKeySchedule(doc, catId),
                "material_takeoff" => ViewSchedule.CreateMaterialTakeoff(doc, catId),
                _ => ViewSchedule.CreateSchedule(doc, catId)
            };
        }
        catch (Autodesk.Revit.Exceptions.ArgumentException)
        {
            // That category isn't schedulable (or not for this schedule kind) — a refusable
            // answer the wire layer explains, never a crashed dispatch.
            throw new InvalidOperationException($"The category '{bic}' can't be turned into a {kind} schedule.");
        }
        // Name collisions are checked case-insensitively against every view, not just schedules.
        schedule.Name = UniqueScheduleName(doc, AgentArtifact.Decorate(requestedName));

        var def = schedule.Definition;
        // Itemize and grand total are written only for the instance kind; the returned itemized /
        // grandTotal echo the arguments.
        if (string.Equals(kind, "instance", StringComparison.Ordinal))
        {
            def.IsItemized = itemize;
            def.ShowGrandTotal = grandTotal;
        }
        var added = new List<string>();
        var skipped = new List<string>();
        if (initialFields is not null)
        {
            foreach (var name in initialFields)
            {
                var sf = SchedulableByName(doc, def, name);
                // FindField matches by field name or heading, so a name already present either way
                // is reported as skipped rather than added twice.
                if (sf is null || FindField(def, name) is not null)
                {
                    skipped.Add(name);
                    continue;
                }
                // The reported name is the heading Revit gave the column, which can differ in
                // spelling from the requested name.
                added.Add(def.AddField(sf).ColumnHeading);
            }
        }
        // Stamped after naming and fields, so the stamp goes on the finished view.
        AgentArtifact.Stamp(schedule, "schedule", origin);
        return new Dictionary<string, object?>
        {
            ["changed"] = 1,
            ["scheduleId"] = schedule.Id.Value,
            ["name"] = schedule.Name,
            ["kind"] = kind,
            ["fields"] = added,
            ["skippedFields"] = skipped,
            ["itemized"] = itemize,
            ["grandTotal"] = grandTotal,
        };
    }

    // ----------------------------------------------------------------- place -------

    /// <summary>Pure check for <c>place_schedule</c>: both ids resolve and the schedule is not a template.</summary>
    public static (bool ok, string message) PreviewPlaceSchedule(Document doc, long sheetId, long scheduleId)
    {
        var sheet = doc.GetElement(new ElementId(sheetId)) as ViewSheet;
        var schedule = doc.GetElement(new ElementId(scheduleId)) as ViewSchedule;
        if (sheet is null)
            return (false, $"No sheet with id {sheetId}.");
        if (schedule is null)
            return (false, $"No schedule with id {scheduleId}.");
        if (schedule.IsTemplate)
            return (false, "That schedule is a template and can't be placed.");
        return (true, $"Place schedule “{schedule.Name}” on sheet “{sheet.Name}”.");
    }

    /// <summary>
    /// Places the schedule on the sheet as a <c>ScheduleSheetInstance</c> at the centre of
    /// the sheet outline (the origin when the outline can't be read).
    /// </summary>
    public static Dictionary<string, object?> ApplyPlaceSchedule(Document doc, long sheetId, long scheduleId)
    {
        // Relies on PreviewPlaceSchedule having confirmed both ids resolve to a sheet and a
        // non-template schedule.
        var sheet = (ViewSheet)doc.GetElement(new ElementId(sheetId));
        var schedule = (ViewSchedule)doc.GetElement(new ElementId(scheduleId));
        XYZ point;
        try
        {
            var outline = sheet.Outline;
            // Midpoint of the outline in sheet coordinates: Min (0, 0) and Max (2, 1.5) place the
            // schedule at (1, 0.75, 0).
            point = new XYZ((outline.Min.U + outline.Max.U) / 2, (outline.Min.V + outline.Max.V) / 2, 0);
        }
        catch
        {
            // Any failure reading the outline places the schedule at the sheet origin instead of
            // refusing.
            point = XYZ.Zero;
        }
        var instance = ScheduleSheetInstance.Create(doc, sheet.Id, schedule.Id, point);
        return new Dictionary<string, object?>
        {
            ["changed"] = 1,
            ["scheduleSheetInstanceId"] = instance.Id.Value,
            ["sheetId"] = sheet.Id.Value,
            ["scheduleId"] = schedule.Id.Value,
            ["sheetName"] = sheet.Name,
            ["scheduleName"] = schedule.Name,
        };
    }

    // ------------------------------------------------------- add_combined_field -----

    /// <summary>
    /// Refuses (<see cref="PredicateRefusal"/>) when the schedule already holds a combined
    /// column with the same parameters in the same order and with the same separators.
    /// Fewer than two resolvable parameters is left to <see cref="ApplyAddCombinedField"/>.
    /// </summary>
    public static void RefuseIfSameCombinedFieldExists(Document doc, ViewSchedule schedule,
        IReadOnlyList<string> paramNames, string separator)
    {
        var def = schedule.Definition;
        // Names that don't resolve are dropped here, so the comparison covers only the parameters
        // an insert would actually combine.
        var ids = paramNames
            .Select(p => SchedulableByName(doc, def, p))
            .OfType<SchedulableField>()
            .Select(sf => sf.ParameterId.Value)
            .ToList();
        // One or zero resolved parameters is not refused here, so ApplyAddCombinedField can give
        // its fuller shortfall message.
        if (ids.Count < 2)
            return;
        // Built with the same helper ApplyAddCombinedField uses, so the separators compared are
        // the ones an insert would write: 3 ids with "-" give ["-", "-", null].
        var separators = CombinedSeparators(ids.Count, separator);
        var wanted = ids.Select((id, i) => (id, separators[i])).ToList();
        for (int i = 0; i < def.GetFieldCount(); i++)
        {
            var field = def.GetField(i);
            if (!field.IsCombinedParameterField)
                continue;
            var existing = field.GetCombinedParameters()
                .Select(d => (d.ParamId.Value, d.Separator))
                .ToList();
            // SameCombination treats null and "" alike, so the trailing null built here matches an
            // existing last separator reported as empty.
            if (SameCombination(existing, wanted))
                throw PredicateRefusal.ScheduleFieldExists(schedule.Id.Value, field.ColumnHeading);
        }
    }

    /// <summary>Same parameter ids in the same order; a null separator equals an empty one.</summary>
    internal static bool SameCombination(IReadOnlyList<(long id, string? separator)> existing,
        IReadOnlyList<(long id, string? separator)> wanted)
    {
        // Zip stops at the shorter list, so differing lengths must be ruled out first or a prefix
        // would count as a match.
        if (existing.Count != wanted.Count)
            return false;
        return existing.Zip(wanted).All(p =>
            p.First.id == p.Second.id && (p.First.separator ?? "") == (p.Second.separator ?? ""));
    }

    /// <summary>
    /// A combined column needs at least two parameters (Revit rejects fewer); returns the
    /// refusal text, or null when enough resolved.
    /// </summary>
    internal static string? CombinedFieldShortfall(int resolved, int named)
    {
        if (resolved < 2)
            return $"add_combined_field combines at least two schedulable parameters, and {resolved} of the {named} named "
                + (resolved == 1 ? "resolves" : "resolve")
                + " here (Revit rejects a one-parameter combined column). Name two or more, or use add_schedule_field for a single column; schedule_fields lists what is schedulable.";
        return null;
    }

    /// <summary>
    /// Appends ONE combined column via <c>ScheduleDefinition.InsertCombinedParameterField</c>:
    /// the named parameters IN ORDER, joined by <paramref name="separator"/> (a space when
    /// empty). Parameters are resolved by the schedulable field's name; names that don't
    /// resolve are reported in <c>missing</c>. <c>IsValidCombinedParameters</c> is checked
    /// before the insert, and a column that combined fewer than two parameters is refused.
    /// </summary>
    public static Dictionary<string, object?> ApplyAddCombinedField(Document doc, ViewSchedule schedule,
        IReadOnlyList<string> paramNames, string heading, string separator)
    {
        var def = schedule.Definition;
        // Resolve exactly as add_schedule_field does — by the schedulable field's NAME, the
        // name the agent was shown — and keep the order the caller asked for.
        var parameters = new List<SchedulableField>();
        var missing = new List<string>();
        foreach (var name in paramNames)
        {
            var sf = SchedulableByName(doc, def, name);
            if (sf is null) { missing.Add(name); continue; }
            parameters.Add(sf);
        }
        // No resolved parameters gets its own message before the shortfall check.
        if (parameters.Count == 0)
            throw new InvalidOperationException("None of those parameters are schedulable here — call schedule_fields.");

        string? shortfall = CombinedFieldShortfall(parameters.Count, paramNames.Count);
        if (shortfall is not null) throw new InvalidOperationException(shortfall);

        // Separators follow the resolved parameters, so a missing name leaves no gap in the joined
        // text.
        var separators = CombinedSeparators(parameters.Count, separator);
        var combination = new List<TableCellCombinedParameterData>();
        for (int i = 0; i < parameters.Count; i++)
        {
            var cell = TableCellCombinedParameterData.Create();
            cell.ParamId = parameters[i].ParameterId;
            var sep = separators[i];
            // The last cell keeps no separator, since CombinedSeparators gives it null.
            if (sep is not null)
                cell.Separator = sep;
            combination.Add(cell);
        }
        // Checking first turns Revit's refusal into a correctable InvalidOperationException before
        // anything is inserted.
        if (!def.IsValidCombinedParameters(combination))
            throw new InvalidOperationException(
                "Revit refused those parameters as one combined column (ScheduleDefinition.IsValidCombinedParameters is false); schedule_fields lists what is schedulable.");

        // The default heading joins the caller's spelling of the resolved names with spaces;
        // Except is set-based, so a repeated name appears once, e.g. ["Mark", "Level", "Mark"]
        // with nothing missing gives "Mark Level".
        var columnName = string.IsNullOrEmpty(heading)
            ? string.Join(" ", paramNames.Except(missing))
            : heading;
        // Inserting at the current field count appends the column after every existing one.
        var field = def.InsertCombinedParameterField(combination, columnName, def.GetFieldCount());
        if (!string.IsNullOrEmpty(heading))
            field.ColumnHeading = heading;
        // Throwing here keeps a column that combined fewer than two parameters from being reported
        // as a success.
        int combined = field.IsCombinedParameterField ? field.GetCombinedParameters().Count : 0;
        if (combined < 2)
            throw new InvalidOperationException(
                $"add_combined_field: the new column combined only {combined} of the {parameters.Count} parameters, so the write was rolled back. Nothing was written.");
        return new Dictionary<string, object?>
        {
            ["changed"] = 1,
            ["added"] = field.ColumnHeading,
            ["combined"] = combined,
            ["missing"] = missing,
        };
    }

    /// <summary>One separator per parameter; the last parameter gets none (null).</summary>
    internal static string?[] CombinedSeparators(int count, string separator)
    {
        // An empty or null separator becomes a single space.
        var sep = string.IsNullOrEmpty(separator) ? " " : separator;
        return Enumerable.Range(0, count)
            .Select(i => i >= count - 1 ? null : sep)
            .ToArray();
    }

    // ------------------------------------------------------------------ read -------

    /// <summary>
    /// Reads the body rows of the schedule, a page at a time: visible column headings, the
    /// data rows from <paramref name="offset"/> (at most <paramref name="limit"/>, at least
    /// one), and the grand-total row when the schedule shows one.
    /// </summary>
    public static Dictionary<string, object?> ReadSchedule(ViewSchedule schedule, int offset, int limit)
    {
        var def = schedule.Definition;
        var headers = new List<string>();
        for (int i = 0; i < def.GetFieldCount(); i++)
        {
            var field = def.GetField(i);
            // Hidden fields are left out, so the positions in headers line up with the visible
            // body columns HasHeaderRow compares against.
            if (!field.IsHidden)
                headers.Add(field.ColumnHeading);
        }
        var body = schedule.GetTableData().GetSectionData(SectionType.Body);
        int nRows = body?.NumberOfRows ?? 0;
        int nCols = body is null ? 0 : body.NumberOfColumns;
        // The body section can open with a row repeating the headings (or a blank one); it is
        // skipped so row 0 of the result is the first data row.
        int headerRows = HasHeaderRow(schedule, headers, nRows, nCols) ? 1 : 0;
        // When a grand total is shown it is taken to be the last body row and is kept out of the
        // data rows.
        int totalRows = def.ShowGrandTotal ? 1 : 0;
        // Example: 12 body rows, a header row and a total row leave 10 data rows; the floor of 0
        // covers tables with only a header and a total.
        int dataRows = Math.Max(0, nRows - headerRows - totalRows);
        // A negative offset reads from the start; a limit of 0 or less still returns one row.
        int start = Math.Max(0, offset);
        int take = Math.Max(1, limit);

        var rows = new List<List<string>>();
        // An offset at or past the data end returns an empty page rather than failing.
        for (int row = start; row < Math.Min(dataRows, start + take); row++)
        {
            int tableRow = row + headerRows;
            var cells = new List<string>(nCols);
            for (int col = 0; col < nCols; col++)
            {
                string text;
                // An unreadable cell becomes "" so every row keeps nCols cells and columns stay
                // aligned.
                try { text = schedule.GetCellText(SectionType.Body, tableRow, col); }
                catch { text = ""; }
                cells.Add(text);
            }
            rows.Add(cells);
        }

        List<string>? grandTotalRow = null;
        // The nRows guard keeps an empty body from reading row -1.
        if (totalRows == 1 && nRows > 0)
        {
            grandTotalRow = new List<string>(nCols);
            for (int col = 0; col < nCols; col++)
            {
                string text;
                try { text = schedule.GetCellText(SectionType.Body, nRows - 1, col); }
                catch { text = ""; }
                grandTotalRow.Add(text);
            }
        }

        return new Dictionary<string, object?>
        {
            ["scheduleId"] = schedule.Id.Value,
            ["name"] = schedule.Name,
            ["headers"] = headers,
            ["rows"] = rows,
            ["totalRows"] = dataRows,
            ["offset"] = start,
            ["returned"] = rows.Count,
            ["itemized"] = def.IsItemized,
            ["showGrandTotal"] = def.ShowGrandTotal,
            ["grandTotal"] = grandTotalRow,
        };
    }

    /// <summary>
    /// The first body row is a header row when it repeats the column headings, or when it is
    /// entirely blank.
    /// </summary>
    private static bool HasHeaderRow(ViewSchedule schedule, List<string> headers, int nRows, int nCols)
    {
        if (nRows == 0 || nCols == 0)
            return false;
        // Only as many columns as there are headings are checked, capped by nCols and at least
        // one: 5 columns and 3 headings check 3; no headings still checks column 0 for blankness.
        int checkedCols = Math.Min(nCols, Math.Max(headers.Count, 1));
        // With no visible headings, only an all-blank first row counts as a header.
        bool matchesHeadings = headers.Count > 0;
        bool allBlank = true;
        for (int col = 0; col < checkedCols; col++)
        {
            string text;
            try
            {
                text = schedule.GetCellText(SectionType.Body, 0, col)?.Trim() ?? "";
            }
            catch
            {
                // If the first row can't be read it is treated as data, so no row is skipped.
                return false;
            }
            if (text.Length > 0)
                allBlank = false;
            if (col < headers.Count
                && !string.Equals(text, headers[col]?.Trim(), StringComparison.OrdinalIgnoreCase))
                matchesHeadings = false;
        }
        return matchesHeadings | allBlank;
    }

    /// <summary>Current column headings and the sorted, distinct names of every schedulable field.</summary>
    public static Dictionary<string, object?> ListFields(Document doc, ViewSchedule schedule)
    {
        var def = schedule.Definition;
        var current = new List<string>();
        for (int i = 0; i < def.GetFieldCount(); i++)
            current.Add(def.GetField(i).ColumnHeading);
        // Different schedulable fields can share a display name; they are listed once, and
        // SchedulableByName always takes the first match.
        var schedulable = def.GetSchedulableFields()
            .Select(f => f.GetName(doc))
            .Where(n => !string.IsNullOrEmpty(n))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();
        return new Dictionary<string, object?>
        {
            ["scheduleId"] = schedule.Id.Value,
            ["name"] = schedule.Name,
            ["currentFields"] = current,
            ["schedulableFields"] = schedulable,
        };
    }

    // ---------------------------------------------------------------- fields -------

    public static Dictionary<string, object?> ApplyAddField(Document doc, ViewSchedule schedule, string paramName)
    {
        var def = schedule.Definition;
        // A column already present, by field name or heading, is a no-op with changed 0, checked
        // before schedulability.
        if (FindField(def, paramName) is not null)
            return new Dictionary<string, object?>
            {
                ["changed"] = 0,
                ["note"] = $"'{paramName}' is already a column.",
            };
        var sf = SchedulableByName(doc, def, paramName)
            ?? throw new InvalidOperationException($"'{paramName}' is not a schedulable field here — call schedule_fields for the list.");
        var field = def.AddField(sf);
        return new Dictionary<string, object?>
        {
            ["changed"] = 1,
            ["added"] = field.ColumnHeading,
        };
    }

    public static Dictionary<string, object?> ApplyRemoveField(ViewSchedule schedule, string fieldName)
    {
        var def = schedule.Definition;
        var field = FindField(def, fieldName);
        if (field is null)
            return new Dictionary<string, object?>
            {
                ["changed"] = 0,
                ["note"] = $"no column '{fieldName}'.",
            };
        // The heading is read before removal, while the field is still in the definition.
        var heading = field.ColumnHeading;
        def.RemoveField(field.FieldId);
        return new Dictionary<string, object?>
        {
            ["changed"] = 1,
            ["removed"] = heading,
        };
    }

    // --------------------------------------------------------------- filters -------

    /// <summary>
    /// Adds a filter on a column. Text operators filter by the string; comparisons need a
    /// number (converted from display to internal units); equals / not-equals try the string
    /// first and then the number. The first form Revit accepts wins.
    /// </summary>
    public static Dictionary<string, object?> ApplyAddFilter(ViewSchedule schedule, string fieldName, string op, string value)
    {
        var def = schedule.Definition;
        var column = FindField(def, fieldName)
            ?? throw new InvalidOperationException($"No column '{fieldName}' to filter.");
        var filterType = ParseFilterType(op);
        bool textOnly = filterType is ScheduleFilterType.Contains or ScheduleFilterType.NotContains
            or ScheduleFilterType.BeginsWith or ScheduleFilterType.EndsWith;
        bool numericOnly = filterType is ScheduleFilterType.GreaterThan or ScheduleFilterType.GreaterThanOrEqual
            or ScheduleFilterType.LessThan or ScheduleFilterType.LessThanOrEqual;
        // Parsing uses the invariant culture with NumberStyles.Any, so "." is the decimal point
        // and "," a thousands separator: "1,200" parses as 1200.
        bool isNumber = double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var number);

        // Attempts run in this order: equals / not-equals try the raw string and then the number;
        // comparisons try only the number, so a comparison with a non-numeric value has no
        // attempts and falls straight to the refusal below.
        var attempts = new List<Func<ScheduleFilter>>();
        if (textOnly)
        {
            attempts.Add(() => new ScheduleFilter(column.FieldId, filterType, value));
        }
        else
        {
            if (!numericOnly)
                attempts.Add(() => new ScheduleFilter(column.FieldId, filterType, value));
            if (isNumber)
                attempts.Add(() => new ScheduleFilter(column.FieldId, filterType, ToInternal(column, number)));
        }
        foreach (var make in attempts)
        {
            try
            {
                // The filter is built inside the try, so a constructor that rejects the value or
                // type is caught like a refused AddFilter.
                def.AddFilter(make());
                return new Dictionary<string, object?>
                {
                    ["changed"] = 1,
                    ["field"] = column.ColumnHeading,
                    ["op"] = op,
                    ["value"] = value,
                };
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException)
            {
                // Not accepted in this form — try the next one.
            }
        }
        throw new InvalidOperationException($"Column '{column.ColumnHeading}' can't be filtered by '{op}' with '{value}'.");
    }

    private static double ToInternal(ScheduleField field, double display)
    {
        try
        {
            // The value is converted through the column's own format unit; for a column shown in
            // millimetres, 2400 becomes about 7.874 internal feet.
            var unit = field.GetFormatOptions()?.GetUnitTypeId();
            if (unit is not null && !unit.Empty())
                return UnitUtils.ConvertToInternalUnits(display, unit);
        }
        catch
        {
            // No usable unit — the value is taken as given.
        }
        return display;
    }

    public static Dictionary<string, object?> ApplyClearFilters(ViewSchedule schedule)
    {
        var def = schedule.Definition;
        int count = def.GetFilterCount();
        // Removing from the last index down keeps the remaining indices valid; changed is 0 when
        // there were none.
        for (int i = count - 1; i >= 0; i--)
            def.RemoveFilter(i);
        return new Dictionary<string, object?>
        {
            ["changed"] = count,
            ["cleared"] = count,
        };
    }

    // ------------------------------------------------------------ sort/group -------

    public static Dictionary<string, object?> ApplyAddSortGroup(ViewSchedule schedule, string fieldName, bool ascending,
        bool header, bool footer, bool blankLine)
    {
        var def = schedule.Definition;
        var field = FindField(def, fieldName)
            ?? throw new InvalidOperationException($"No column '{fieldName}' to sort/group.");
        var sortGroup = new ScheduleSortGroupField(field.FieldId,
            ascending ? ScheduleSortOrder.Ascending : ScheduleSortOrder.Descending)
        {
            ShowHeader = header,
            ShowFooter = footer,
            ShowBlankLine = blankLine,
        };
        try
        {
            def.AddSortGroupField(sortGroup);
        }
        catch (Autodesk.Revit.Exceptions.ArgumentException)
        {
            throw new InvalidOperationException($"Column '{field.ColumnHeading}' can't be sorted/grouped.");
        }
        return new Dictionary<string, object?>
        {
            ["changed"] = 1,
            ["field"] = field.ColumnHeading,
            ["order"] = ascending ? "asc" : "desc",
            ["grouped"] = header | footer | blankLine,
        };
    }

    public static Dictionary<string, object?> ApplyClearSortGroups(ViewSchedule schedule)
    {
        var def = schedule.Definition;
        int count = def.GetSortGroupFieldCount();
        // Removed from the end down so each index still points at an existing sort/group field.
        for (int i = count - 1; i >= 0; i--)
            def.RemoveSortGroupField(i);
        return new Dictionary<string, object?>
        {
            ["changed"] = count,
            ["cleared"] = count,
        };
    }

    // --------------------------------------------------------------- display -------

    public static Dictionary<string, object?> ApplySetScheduleDisplay(ViewSchedule schedule, bool? itemize, bool? grandTotal)
    {
        var def = schedule.Definition;
        int changed = 0;
        // Only a value that differs is written and counted, so alreadySet is true when every
        // requested value was already in place.
        if (itemize.HasValue && def.IsItemized != itemize.Value)
        {
            def.IsItemized = itemize.Value;
            changed++;
        }
        if (grandTotal.HasValue && def.ShowGrandTotal != grandTotal.Value)
        {
            def.ShowGrandTotal = grandTotal.Value;
            changed++;
        }
        return new Dictionary<string, object?>
        {
            ["changed"] = changed,
            ["itemized"] = def.IsItemized,
            ["showGrandTotal"] = def.ShowGrandTotal,
            ["alreadySet"] = changed == 0,
        };
    }

    /// <summary>
    /// Edits one column: heading, hidden, alignment, totals and number format (decimals,
    /// trailing zeros). Totals and format only apply to numeric, unit-bearing columns.
    /// </summary>
    public static Dictionary<string, object?> ApplySetField(ViewSchedule schedule, string fieldName, string heading,
        bool? hidden, string alignment, bool? calculateTotals, int? decimals, bool? suppressTrailingZeros)
    {
        var field = FindField(schedule.Definition, fieldName)
            ?? throw new InvalidOperationException($"No column '{fieldName}'.");
        if (!string.IsNullOrEmpty(heading))
            field.ColumnHeading = heading;
        if (hidden.HasValue)
            field.IsHidden = hidden.Value;
        if (!string.IsNullOrEmpty(alignment))
            field.HorizontalAlignment = ParseAlign(alignment);
        if (calculateTotals.HasValue)
        {
            try
            {
                // Revit refuses totals on non-numeric columns; any exception here becomes a
                // correctable refusal.
                field.DisplayType = calculateTotals.Value
                    ? ScheduleFieldDisplayType.Totals
                    : ScheduleFieldDisplayType.Standard;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    $"Cannot calculate totals on column '{field.ColumnHeading}' — it is not a numeric " +
                    $"field. {ex.Message}");
            }
        }
        if (decimals.HasValue || suppressTrailingZeros.HasValue)
        {
            try
            {
                var spec = field.GetSpecTypeId();
                // The format starts from the document's project-wide options for this spec, not
                // from the column's current ones, so any per-column setting not edited here falls
                // back to the project value.
                var format = schedule.Document.GetUnits().GetFormatOptions(spec);
                format.UseDefault = false;
                if (decimals.HasValue)
                {
                    format.RoundingMethod = RoundingMethod.Nearest;
                    // Decimals map to a rounding step: 2 gives 0.01, 3 gives 0.001, and 0 or any
                    // negative count gives 1.0 (whole units).
                    format.Accuracy = decimals.Value <= 0 ? 1.0 : Math.Pow(10.0, -decimals.Value);
                }
                if (suppressTrailingZeros.HasValue)
                    format.SuppressTrailingZeros = suppressTrailingZeros.Value;
                field.SetFormatOptions(format);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    $"Cannot set the number format on column '{field.ColumnHeading}' — it is not a " +
                    $"unit-bearing numeric field (Count and text columns have no format). {ex.Message}");
            }
        }
        return new Dictionary<string, object?>
        {
            ["changed"] = 1,
            ["field"] = field.ColumnHeading,
            ["hidden"] = field.IsHidden,
            ["calculatesTotals"] = field.DisplayType == ScheduleFieldDisplayType.Totals,
        };
    }

    // ---------------------------------------------------------------- export -------

    /// <summary>
    /// Exports the schedule to a fresh temp folder as CSV (comma-delimited) or as Revit's
    /// default tab-delimited text; <c>path</c> is null when nothing was written.
    /// </summary>
    public static Dictionary<string, object?> ExportSchedule(ViewSchedule schedule, string format)
    {
        // Any format other than "csv" (case-insensitive) produces the tab-delimited .txt, reported
        // as "tsv".
        bool csv = string.Equals(format, "csv", StringComparison.OrdinalIgnoreCase);
        // Creating the folder clears this process's earlier exports, so a path returned by a
        // previous export may no longer exist.
        var dir = NewExportDir();
        var fileName = csv ? "schedule.csv" : "schedule.txt";
        var options = new ViewScheduleExportOptions();
        if (csv)
            options.FieldDelimiter = ",";
        schedule.Export(dir, fileName, options);
        var path = System.IO.Path.Combine(dir, fileName);
        // path is reported only for a file that exists and is non-empty; otherwise it is null and
        // bytes is 0.
        long bytes = System.IO.File.Exists(path) ? new System.IO.FileInfo(path).Length : 0L;
        return new Dictionary<string, object?>
        {
            ["scheduleId"] = schedule.Id.Value,
            ["name"] = schedule.Name,
            ["path"] = bytes > 0 ? path : null,
            ["format"] = csv ? "csv" : "tsv",
            ["bytes"] = bytes,
        };
    }

    // --------------------------------------------------------------- helpers -------

    /// <summary>A column by field name first, then by column heading (case-insensitive).</summary>
    private static ScheduleField? FindField(ScheduleDefinition def, string name)
    {
        // Field names are searched before headings, so a field's name wins over another column
        // whose heading happens to match.
        for (int i = 0; i < def.GetFieldCount(); i++)
        {
            var field = def.GetField(i);
            if (string.Equals(field.GetName(), name, StringComparison.OrdinalIgnoreCase))
                return field;
        }
        for (int i = 0; i < def.GetFieldCount(); i++)
        {
            var field = def.GetField(i);
            if (string.Equals(field.ColumnHeading, name, StringComparison.OrdinalIgnoreCase))
                return field;
        }
        return null;
    }

    private static SchedulableField? SchedulableByName(Document doc, ScheduleDefinition def, string name) =>
        def.GetSchedulableFields()
            .FirstOrDefault(f => string.Equals(f.GetName(doc), name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A null or unrecognised operator, including spellings such as "equals", falls back to Equal.
    /// </summary>
    private static ScheduleFilterType ParseFilterType(string op) =>
        op?.Trim().ToLowerInvariant() switch
        {
            "not_equals" or "!=" => ScheduleFilterType.NotEqual,
            "greater" or ">" => ScheduleFilterType.GreaterThan,
            ">=" or "greater_equal" => ScheduleFilterType.GreaterThanOrEqual,
            "less" or "<" => ScheduleFilterType.LessThan,
            "less_equal" or "<=" => ScheduleFilterType.LessThanOrEqual,
            "contains" => ScheduleFilterType.Contains,
            "not_contains" => ScheduleFilterType.NotContains,
            "begins_with" => ScheduleFilterType.BeginsWith,
            "ends_with" => ScheduleFilterType.EndsWith,
            _ => ScheduleFilterType.Equal,
        };

    /// <summary>
    /// Anything other than center, centre or right means left.
    /// </summary>
    private static ScheduleHorizontalAlignment ParseAlign(string alignment) =>
        alignment.Trim().ToLowerInvariant() switch
        {
            "center" or "centre" => ScheduleHorizontalAlignment.Center,
            "right" => ScheduleHorizontalAlignment.Right,
            _ => ScheduleHorizontalAlignment.Left,
        };

    private static string UniqueScheduleName(Document doc, string baseName)
    {
        var taken = new FilteredElementCollector(doc)
            .OfClass(typeof(View))
            .Cast<View>()
            .Select(v => v.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!taken.Contains(baseName))
            return baseName;
        // Suffixes run from (2) upward: "Doors" taken gives "Doors (2)", then "Doors (3)", and so
        // on up to (9999).
        for (int n = 2; n < 10000; n++)
        {
            var candidate = $"{baseName} ({n})";
            if (!taken.Contains(candidate))
                return candidate;
        }
        throw new InvalidOperationException($"Could not find a free schedule name based on '{baseName}'.");
    }

    /// <summary>
    /// A fresh folder under this process's export root; earlier exports of this process are
    /// cleared first when possible.
    /// </summary>
    private static string NewExportDir()
    {
        // The root is per process, so another running instance never clears these exports.
        var root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dralelor-schedules", $"pid-{Environment.ProcessId}");
        try
        {
            // A failed cleanup is ignored; the new folder below has a fresh random name either
            // way.
            if (System.IO.Directory.Exists(root))
                System.IO.Directory.Delete(root, true);
        }
        catch (System.IO.IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        // The first 8 hex digits of a new GUID name the folder.
        var dir = System.IO.Path.Combine(root, Guid.NewGuid().ToString("N").Substring(0, 8));
        System.IO.Directory.CreateDirectory(dir);
        return dir;
    }
}
