using System.Text.Json.Nodes;

namespace Dralelor.RevitPlugin.LocalPipe;

// The pure logic of `revit_write`'s assembly verbs: parse and validate the verb arguments, build
// the refusals and their `details`, and lay the sheet out. Nothing here is async and nothing
// reads a document handle.
internal static class AssemblyPlan
{
    internal const string CreateVerb = "create_assembly";
    internal const string RenameVerb = "rename_assembly";
    internal const string BuildSheetVerb = "build_assembly_sheet";

    // Refusal codes the verbs and the reader share: `member_not_assemblable` and
    // `member_in_assembly` (details `members`), `naming_category_invalid` (details `requested`,
    // `validCategories`), `assembly_not_found` (details `assemblyId`), `assembly_has_sheet`
    // (details `assemblyId`, `sheetId`), `assembly_views_unavailable` (details `assemblyId`),
    // `no_titleblock_loaded` (no details).
    internal const string MemberNotAssemblableCode = "member_not_assemblable";
    internal const string MemberInAssemblyCode = "member_in_assembly";
    internal const string NamingCategoryInvalidCode = "naming_category_invalid";
    internal const string AssemblyNotFoundCode = "assembly_not_found";
    internal const string AssemblyHasSheetCode = "assembly_has_sheet";
    internal const string AssemblyViewsUnavailableCode = "assembly_views_unavailable";
    internal const string NoTitleblockLoadedCode = "no_titleblock_loaded";

    // The `reason` a `not_found` candidate carries.
    internal const string ReasonNotFound = "not_found";

    // The `reason`s one candidate's walk reports — a refused id carries it, and the verbs reuse
    // the words in their messages.
    internal const string ReasonNotAssemblable = "not_assemblable";
    internal const string ReasonSetNotAssemblable = "set_not_assemblable";

    // The most ids one create_assembly call takes — a typical group has tens, so 500 is a cap
    // nobody hits in practice and low enough to refuse a list pasted from a whole-model query.
    internal const int ElementIdsCap = 500;

    // The graphical assembly views placed on the sheet.
    internal static readonly string[] GraphicalRoles =
    {
        "3D Ortho", "Elevation Front", "Elevation Back", "Elevation Left",
        "Elevation Right", "Elevation Top", "Elevation Bottom",
    };

    /// <summary>
    /// Together with GraphicalRoles, these fix SheetElementCount at (7 + 2) * 2 + 1 = 19.
    /// GridLayout cuts the schedule column into as many slices as there are entries here.
    /// </summary>
    internal static readonly string[] ScheduleRoles = { "Structural Column Schedule", "Structural Framing Schedule" };

    // The Revit drafting scales, fine to coarse.
    internal static readonly int[] ScaleDenominators = { 1, 2, 4, 8, 12, 16, 24, 32, 48, 64, 96, 120, 192, 240, 480, 960 };

    // How many sheet elements the batch places — the seven graphical views and their seven viewport
    // labels, two schedules and their two labels, and the titleblock — for the sheet-cap
    // preflight. A fixed arithmetic, not a read of the batch: the plan fixes it.
    internal static int SheetElementCount => (GraphicalRoles.Length + ScheduleRoles.Length) * 2 + 1;

    // ——— Pure orchestration: parse and validate the verb arguments ———————————————

    // create_assembly: `elementIds` (1..ElementIdsCap distinct element ids, required) and an
    // optional `namingCategory` (blank is refused). Shape problems throw `argument_shape`.
    internal static CreateRequest ParseCreate(JsonNode node)
    {
        // A null node and a non-array elementIds are both reported as missing.
        if (node?["elementIds"] is not JsonArray ids)
        {
            throw ArgumentShape("elementIds", "missing", "create_assembly needs 'elementIds', the elements that become the assembly.");
        }

        if (ids.Count == 0)
        {
            throw ArgumentShape("elementIds", "empty", "create_assembly needs at least one element in 'elementIds'.");
        }

        // The cap is checked before any element is read, so an oversized list is refused whatever
        // it holds.
        if (ids.Count > ElementIdsCap)
        {
            throw ArgumentShape("elementIds", "too_many", $"create_assembly takes at most {ElementIdsCap} elements in 'elementIds'; {ids.Count} were sent. Group fewer elements.");
        }

        var list = new List<long>(ids.Count);
        foreach (var element in ids)
        {
            // Zero and negative ids are refused, and the first bad element ends the parse.
            if (!TryLong(element, out long id) || id <= 0)
            {
                throw ArgumentShape("elementIds", "not_an_id", "'elementIds' holds Revit element ids, positive integers.");
            }

            list.Add(id);
        }

        // Duplicates are checked only after every id has parsed, so a list with both a bad id and
        // a repeat reports not_an_id.
        if (list.Distinct().Count() != list.Count)
        {
            throw ArgumentShape("elementIds", "duplicate", "'elementIds' names an element more than once; an assembly holds each element once.");
        }

        string? naming = node["namingCategory"]?.GetValue<string>();
        // A blank namingCategory is refused, but an absent one or a JSON null is accepted. The
        // value is stored trimmed.
        if (naming is not null && naming.Trim().Length == 0)
        {
            throw ArgumentShape("namingCategory", "blank", "'namingCategory' is blank; name a category of the members or leave it out.");
        }

        return new CreateRequest(list, naming?.Trim());
    }

    // rename_assembly: `assemblyId` names the assembly, `name` the new Name (required, not
    // blank, no character of SheetIdentityPlan.ForbiddenChars).
    internal static RenameRequest ParseRename(JsonNode node)
    {
        // The id is checked before the name, so a request missing both reports assemblyId.
        long assemblyId = RequiredId(node, "assemblyId", RenameVerb);
        string name = node?["name"]?.GetValue<string>()
            ?? throw ArgumentShape("name", "missing", RenameVerb + " needs 'name', the assembly's new name.");

        // The check runs on the untrimmed text, but the trimmed name is stored.
        string? reason = NameProblem(name);
        if (reason is not null)
        {
            // A bad rename name is refused as name_invalid. A bad sheetNumber or sheetName is
            // refused as argument_shape.
            throw NameInvalid(name, reason);
        }

        return new RenameRequest(assemblyId, name.Trim());
    }

    // build_assembly_sheet: `assemblyId` (required), titleblock type and sheet number and name
    // optional. The sheet number and name follow the same rule as an assembly name, so a
    // brace or a colon is refused here rather than by Revit mid-verb.
    internal static BuildSheetRequest ParseBuildSheet(JsonNode node)
    {
        long assemblyId = RequiredId(node, "assemblyId", BuildSheetVerb);
        long? titleblockTypeId = null;
        // A JSON null here reads as absent, the same as leaving the key out.
        JsonNode? definition = node?["titleblockTypeId"];
        if (definition is not null)
        {
            if (!TryLong(definition, out long typeId) || typeId <= 0)
            {
                throw ArgumentShape("titleblockTypeId", "not_an_id", "'titleblockTypeId' is a Revit element id, a positive integer.");
            }

            titleblockTypeId = typeId;
        }

        // roomNumber holds sheetNumber and inventoryNumber holds sheetName.
        string? roomNumber = node?["sheetNumber"]?.GetValue<string>();
        string? inventoryNumber = node?["sheetName"]?.GetValue<string>();
        foreach ((string field, string? value) in new[] { ("sheetNumber", roomNumber), ("sheetName", inventoryNumber) })
        {
            // An absent field is skipped, but a present blank one is refused.
            if (value is null)
            {
                continue;
            }

            string? problem = NameProblem(value);
            if (problem is not null)
            {
                throw ArgumentShape(field, problem, $"'{field}' is {ProblemText(problem)}.");
            }
        }

        return new BuildSheetRequest(assemblyId, titleblockTypeId, roomNumber?.Trim(), inventoryNumber?.Trim());
    }

    // Why `name` cannot be an assembly or sheet name, or null when it can.
    internal static string? NameProblem(string name)
    {
        // The null test guards callers that pass null despite the non-nullable parameter.
        if (name is null || name.Trim().Length == 0)
        {
            return "blank";
        }

        return name.IndexOfAny(SheetIdentityPlan.ForbiddenChars) < 0 ? null : "forbidden_character";
    }

    private static string ProblemText(string problem)
        => problem == "blank" ? "blank; use a non-empty text" : "holding a character Revit refuses in a name";

    // ——— Refusal builders: the codes and details the spec pins ———————————————

    internal static PredicateRefusal ArgumentShape(string field, string reason, string message)
        => PredicateRefusal.Refused(
            "argument_shape",
            message,
            new Dictionary<string, object?> { ["field"] = field, ["reason"] = reason });

    /// <summary>
    /// The details echo the name as sent, untrimmed.
    /// </summary>
    internal static PredicateRefusal NameInvalid(string name, string reason)
        => PredicateRefusal.Refused(
            "name_invalid",
            $"'{name}' is {ProblemText(reason)}. Nothing was changed.",
            new Dictionary<string, object?> { ["name"] = name, ["reason"] = reason });

    internal static PredicateRefusal NameTaken(string name, long holderId)
        => PredicateRefusal.Refused(
            "name_taken",
            $"The assembly name '{name}' is already taken by assembly {holderId}. Nothing was changed.",
            new Dictionary<string, object?> { ["name"] = name, ["holderId"] = holderId });

    // members: [{elementId, reason}].
    internal static PredicateRefusal MembersNotAssemblable(IReadOnlyList<(long Id, string Reason)> rows)
        => PredicateRefusal.Refused(
            MemberNotAssemblableCode,
            $"{rows.Count} element(s) cannot be members of an assembly "
                + $"({string.Join(", ", rows.Select(r => $"{r.Id}: {r.Reason}"))}). Nothing was created.",
            new Dictionary<string, object?> { ["members"] = rows.Select(r => new Dictionary<string, object?> { ["elementId"] = r.Id, ["reason"] = r.Reason }).ToList() });

    // members: [{elementId, assemblyId}].
    internal static PredicateRefusal MembersInAssembly(IReadOnlyList<(long ElementId, long AssemblyId)> rows)
        => PredicateRefusal.Refused(
            MemberInAssemblyCode,
            $"{rows.Count} element(s) already belong to an assembly "
                + $"({string.Join(", ", rows.Select(r => $"{r.ElementId} in {r.AssemblyId}"))}). Nothing was created.",
            new Dictionary<string, object?> { ["members"] = rows.Select(r => new Dictionary<string, object?> { ["elementId"] = r.ElementId, ["assemblyId"] = r.AssemblyId }).ToList() });

    internal static PredicateRefusal NamingCategoryInvalid(string requested, IReadOnlyList<string> valid)
        => PredicateRefusal.Refused(
            NamingCategoryInvalidCode,
            $"'{requested}' is not a category of the members, so it cannot name the assembly. "
                + $"Valid: {string.Join(", ", valid)}. Nothing was created.",
            new Dictionary<string, object?> { ["requested"] = requested, ["validCategories"] = valid });

    internal static PredicateRefusal AssemblyNotFound(long assemblyId)
        => PredicateRefusal.Refused(
            AssemblyNotFoundCode,
            $"No assembly with id {assemblyId}. Nothing was changed.",
            new Dictionary<string, object?> { ["assemblyId"] = assemblyId });

    internal static PredicateRefusal AssemblyHasSheet(long assemblyId, long sheetId)
        => PredicateRefusal.Refused(
            AssemblyHasSheetCode,
            $"Assembly {assemblyId} already has a sheet ({sheetId}); a second sheet would make the first ambiguous for assembly_layout and reproduce. Nothing was changed.",
            new Dictionary<string, object?> { ["assemblyId"] = assemblyId, ["sheetId"] = sheetId });

    internal static PredicateRefusal AssemblyViewsUnavailable(long assemblyId)
        => PredicateRefusal.Refused(
            AssemblyViewsUnavailableCode,
            $"Revit cannot create views for assembly {assemblyId}: another assembly of the same assembly type already owns assembly views. "
                + "Assemblies whose members are identical share a type; make the members differ, or work on the assembly that owns the views. Nothing was changed.",
            new Dictionary<string, object?> { ["assemblyId"] = assemblyId });

    /// <summary>
    /// Details is an empty dictionary rather than null, so every refusal carries an object.
    /// </summary>
    internal static PredicateRefusal NoTitleblockLoaded()
        => PredicateRefusal.Refused(NoTitleblockLoadedCode, "No title block family is loaded, so there is no sheet to make. Load one (revit_define load_family) and ask again. Nothing was changed.", new Dictionary<string, object?>());

    // ——— The sheet layout ————————————————

    // The graphical views fill a four-column, two-row grid on the left of the sheet block; the
    // schedules stack top-down in the column to its right.
    internal static Layout GridLayout(double minU, double minV, double maxU, double maxV)
    {
        double width = maxU - minU;
        double height = maxV - minV;
        // The inset is 4% of the shorter side, and 12% of the width is held back on the right. For
        // a block 0..3 by 0..2, the inset is 0.08 and the inner box is U 0.08..2.64, V 0.08..1.92.
        // That gives cellWidth 2.56 * 0.68 / 4 = 0.4352 and cellHeight 0.92.
        double inset = 0.04 * Math.Min(width, height);
        double innerMinU = minU + inset;
        double innerMaxU = maxU - 0.12 * width;
        double innerMinV = minV + inset;
        double innerMaxV = maxV - inset;

        // The 0.01 floor keeps the width positive when the block is degenerate or inverted.
        double innerWidth = Math.Max(innerMaxU - innerMinU, 0.01);
        double gridWidth = innerWidth * 0.68;
        double cellWidth = gridWidth / 4;
        double cellHeight = (innerMaxV - innerMinV) / 2;

        var centres = new List<(double U, double V)>();
        for (int i = 0; i < GraphicalRoles.Length; i++)
        {
            // Column is i % 4 and row is i / 4, so the seven views fill row 0 with indices 0–3 and
            // row 1 with 4–6, leaving the eighth cell empty. The grid has room for eight; a ninth
            // role would get row 2, below innerMinV.
            int column = i % 4;
            int row = i / 4;
            centres.Add((
                innerMinU + cellWidth * (column + 0.5),
                innerMaxV - cellHeight * (row + 0.5)));
        }

        // The schedule column starts 2% of innerWidth past the grid and has no right bound in the
        // layout.
        double scheduleMinU = innerMinU + gridWidth + 0.02 * innerWidth;
        double scheduleHeight = (innerMaxV - innerMinV) / ScheduleRoles.Length;
        var corners = new List<(double U, double V)>();
        for (int i = 0; i < ScheduleRoles.Length; i++)
        {
            // These are top-left corners, one equal slice of the inner height per schedule. In the
            // 3 by 2 example, the two schedules start at V 1.92 and 1.0.
            corners.Add((scheduleMinU, innerMaxV - scheduleHeight * i));
        }

        return new Layout(centres, cellWidth, cellHeight, corners);
    }

    // The finest scale that fits: the first denominator at which the modelled extents, less a
    // 10% margin, span within the cell on each axis; when none fits, the coarsest.
    internal static int ScaleFor(double modelW, double modelH, double cellW, double cellH)
    {
        foreach (int denominator in ScaleDenominators)
        {
            // Dividing by the denominator gives the size on paper, and 0.9 keeps a 10% margin. For
            // a model 20 by 10 in a 0.4352 by 0.92 cell, 1:48 gives 0.417, which is over 0.392, so
            // 1:64 is the first that fits.
            if (modelW / denominator <= cellW * 0.9 && modelH / denominator <= cellH * 0.9)
            {
                return denominator;
            }
        }

        // The coarsest scale is returned even if the view still overflows the cell.
        return ScaleDenominators[^1];
    }

    /// <summary>
    /// A JSON null value counts as missing, the same as an absent key.
    /// </summary>
    private static long RequiredId(JsonNode? node, string key, string verb)
    {
        JsonNode? value = node?[key];
        if (value is null)
        {
            throw ArgumentShape(key, "missing", verb + " needs '" + key + "'.");
        }

        if (!TryLong(value, out long id) || id <= 0)
        {
            throw ArgumentShape(key, "not_an_id", "'" + key + "' is a Revit element id, a positive integer.");
        }

        return id;
    }

    // Reads a JSON integer value as a long.
    private static bool TryLong(JsonNode? n, out long value)
    {
        // On failure, value is left at 0.
        value = 0;
        if (n is not JsonValue v)
        {
            return false;
        }

        // A node built in memory from an int may not read as long, so the int read follows.
        // Fractions and numeric strings fail both reads and are reported as not_an_id.
        if (v.TryGetValue<long>(out value))
        {
            return true;
        }

        if (v.TryGetValue<int>(out int small))
        {
            value = small;
            return true;
        }

        return false;
    }

    internal sealed record CreateRequest(IReadOnlyList<long> ElementIds, string? NamingCategory);

    internal sealed record RenameRequest(long AssemblyId, string Name);

    internal sealed record BuildSheetRequest(long AssemblyId, long? TitleblockTypeId, string? SheetNumber, string? SheetName);

    // The cells' centres and sizes in sheet coordinates, and the schedule cells' top-left
    // corners, all from the modelled block's extents.
    internal sealed record Layout(
        IReadOnlyList<(double U, double V)> ViewCentres,
        double CellWidth,
        double CellHeight,
        IReadOnlyList<(double U, double V)> ScheduleCorners);
}
