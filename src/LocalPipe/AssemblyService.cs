using Autodesk.Revit.DB;
using Dralelor.RevitPlugin.Support;
using WriteResult = System.Collections.Generic.Dictionary<string, object?>;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>The model-side work for <c>RevitSetOps/v1</c>'s assembly ops — the
/// counterpart to <see cref="BenchWriteService"/>, split out because this one is
/// `AssemblyInstance`-shaped (its members, its naming category, its name, its sheet) rather
/// than `ViewSchedule`-shaped.
/// </summary>
/// <remarks>
/// <para><b>Every assembly is an `AssemblyInstance`.</b> The name (`AssemblyTypeName`) is read
/// and written on the instance.</para>
///
/// <para><b>The view set is Revit's.</b> The assembly views and schedules are created by
/// <see cref="BenchWriteService"/>, and `CreateSheet` creates the sheet they are placed on.</para>
///
/// <para><b>Why the title block is required.</b> `CreateSheet` takes a title block type, so a
/// title block must be loaded in the document or assembly documentation cannot be built at all.
/// <see cref="RequireTitleblock"/> takes the asked type or else the first loaded one.</para>
/// </remarks>
internal static class AssemblyService
{
    /// <summary>
    /// The members a create request was checked against, and the naming category chosen for them.
    /// </summary>
    /// <remarks>
    /// `IsValidNamingCategory` decides whether a category can name the new assembly; a request
    /// whose members admit no valid naming category fails with a named reason.
    /// </remarks>
    internal sealed record MemberCheck(
        List<ElementId> Ids,
        ElementId NamingCategoryId,
        string NamingCategoryName,
        Dictionary<string, int> ByCategory);

    internal static MemberCheck CheckCreate(Document doc, AssemblyPlan.CreateRequest request)
    {
        var ids = new List<ElementId>();
        var bad = new List<(long Id, string Why)>();
        foreach (var raw in request.ElementIds)
        {
            var element = doc.GetElement(new ElementId(raw));
            if (element == null) { bad.Add((raw, "not_found")); continue; }
            ids.Add(element.Id);
        }

        // Thrown only after the loop, so one error lists every missing id.
        if (bad.Count > 0) throw AssemblyPlan.MembersNotAssemblable(bad);

        var inSomething = new List<(long Member, long Assembly)>();
        foreach (var id in ids)
        {
            // GetElement cannot return null here, since every id in ids resolved above.
            var holder = doc.GetElement(id).AssemblyInstanceId;
            if (holder != ElementId.InvalidElementId) inSomething.Add((id.Value, holder.Value));
        }

        // Every member already in an assembly is reported together with that assembly's id.
        if (inSomething.Count > 0) throw AssemblyPlan.MembersInAssembly(inSomething);

        var perMemberBad = new List<(long Id, string Why)>();
        foreach (var id in ids)
        {
            // Each member is tested alone first so the error can name the offending members. The
            // set test below can only blame the whole set.
            if (!AssemblyInstance.AreElementsValidForAssembly(doc, new List<ElementId> { id }, ElementId.InvalidElementId))
            {
                perMemberBad.Add((id.Value, "not_assemblable"));
            }
        }

        if (perMemberBad.Count > 0) throw AssemblyPlan.MembersNotAssemblable(perMemberBad);

        // Members that each pass alone can still fail together. In that case every member is
        // reported as set_not_assemblable.
        if (!AssemblyInstance.AreElementsValidForAssembly(doc, ids, ElementId.InvalidElementId))
        {
            throw AssemblyPlan.MembersNotAssemblable(ids.Select(i => (i.Value, "set_not_assemblable")).ToList());
        }

        // Resolve a naming category ourselves rather than pass `InvalidElementId`.
        //
        // We prefer the category most members share. Preference is bounded by legality:
        // `IsValidNamingCategory` tests whether the category can name the new assembly. An
        // explicit `namingCategory` the members do not satisfy is a named reason.
        var byCategory = new Dictionary<string, int>(StringComparer.Ordinal);
        var categoryOf = new Dictionary<string, ElementId>(StringComparer.Ordinal);
        foreach (var id in ids)
        {
            var category = doc.GetElement(id).Category;
            // Uncategorised members count toward no category and cannot name the assembly.
            if (category == null) continue;
            byCategory[category.Name] = byCategory.GetValueOrDefault(category.Name) + 1;
            // For a repeated name, the id from the last member seen is kept.
            categoryOf[category.Name] = category.Id;
        }

        // Most-shared category first, with ties broken by ordinal name so the choice repeats. For
        // example, Walls=3, Floors=1, Doors=1 orders Walls, Doors, Floors.
        var sharedCandidates = byCategory.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => kv.Key).ToList();
        var asked = request.NamingCategory;
        if (asked is not null)
        {
            // Every candidate key was also written to categoryOf, so these lookups always find an
            // entry.
            var match = sharedCandidates.FirstOrDefault(n => NamesCategory(n, categoryOf[n], asked));
            // An asked category that fails legality is not swapped for another valid one. The
            // request fails and lists the candidates.
            if (match is null || !AssemblyInstance.IsValidNamingCategory(doc, categoryOf[match], ids))
            {
                throw AssemblyPlan.NamingCategoryInvalid(asked, sharedCandidates);
            }

            return new MemberCheck(ids, categoryOf[match], match, byCategory);
        }

        // With no asked category, the first candidate that passes legality wins. A less-shared
        // category can be chosen when the most-shared one is refused.
        foreach (var name in sharedCandidates)
        {
            if (AssemblyInstance.IsValidNamingCategory(doc, categoryOf[name], ids))
            {
                return new MemberCheck(ids, categoryOf[name], name, byCategory);
            }
        }

        // Also reached when no member has a category, since the candidate list is then empty.
        throw AssemblyPlan.NamingCategoryInvalid("(default)", sharedCandidates);
    }

    /// <summary>A display name or an `OST_…` token; no aliases.</summary>
    private static bool NamesCategory(string displayName, ElementId id, string asked)
    {
        if (string.Equals(displayName, asked, StringComparison.OrdinalIgnoreCase)) return true;
        if (asked.StartsWith("OST_", StringComparison.OrdinalIgnoreCase))
        {
            // A built-in category's id equals its BuiltInCategory value, so the cast yields its
            // OST_ name. Any other id formats as a number and never matches an OST_ token.
            return string.Equals(
                ((BuiltInCategory)(int)id.Value).ToString(),
                asked,
                StringComparison.OrdinalIgnoreCase);
        }

        return false;
    }

    internal static WriteResult Create(Document doc, MemberCheck check, int requested)
    {
        // CheckCreate resolved the naming category; it is passed explicitly.
        var assembly = AssemblyInstance.Create(doc, check.Ids, check.NamingCategoryId);
        return new()
        {
            ["changed"] = 1,
            ["assemblyId"] = assembly.Id.Value,
            ["namingCategory"] = check.NamingCategoryName,
            ["memberCount"] = check.Ids.Count,
            ["membersByCategory"] = check.ByCategory,
            ["requested"] = requested
        };
    }

    // ------------------------------------------------------------------ name ---

    internal static AssemblyInstance RequireAssembly(Document doc, long assemblyId)
    {
        // An id that resolves to any element other than an assembly is also reported as not found.
        return doc.GetElement(new ElementId(assemblyId)) as AssemblyInstance
            ?? throw AssemblyPlan.AssemblyNotFound(assemblyId);
    }

    /// <summary>
    /// The id of a same-category assembly already holding <paramref name="name"/>, or null.
    /// </summary>
    internal static long? NameHolder(Document doc, AssemblyInstance self, string name)
    {
        // Scoped to the same naming category: a holder in another category is not a collision.
        foreach (var other in new FilteredElementCollector(doc)
                     .OfClass(typeof(AssemblyInstance)).Cast<AssemblyInstance>())
        {
            // Skipping self means re-applying the assembly's current name is never a collision.
            if (other.Id == self.Id) continue;
            if (other.NamingCategoryId != self.NamingCategoryId) continue;
            // Matching ignores case here, but Rename's no-change test is ordinal, so a case-only
            // change to the assembly's own name is still written.
            if (string.Equals(other.AssemblyTypeName, name, StringComparison.OrdinalIgnoreCase))
            {
                return other.Id.Value;
            }
        }

        return null;
    }

    /// <summary>
    /// Sets `AssemblyTypeName`; no write when the name already holds.
    /// </summary>
    internal static WriteResult Rename(AssemblyInstance assembly, string name)
    {
        var previous = assembly.AssemblyTypeName;
        // Ordinal comparison, so a change in case alone is written.
        if (string.Equals(previous, name, StringComparison.Ordinal))
        {
            return new()
            {
                ["changed"] = 0, ["assemblyId"] = assembly.Id.Value, ["name"] = name, ["previousName"] = previous
            };
        }

        try
        {
            assembly.AssemblyTypeName = name;
        }
        catch (Exception ex) when (IsRevitRefusal(ex))
        {
            // Revit's refusal becomes a named reason carrying its message. Other exceptions
            // propagate.
            throw AssemblyPlan.NameInvalid(name, $"refused_by_revit: {ex.Message}");
        }

        return new()
        {
            ["changed"] = 1, ["assemblyId"] = assembly.Id.Value, ["name"] = name, ["previousName"] = previous
        };
    }

    // ----------------------------------------------------------------- sheet ---

    /// <summary>The sheet associated with the assembly, or null. Reading
    /// `AssociatedAssemblyInstanceId` can raise; a refusal counts as no match.
    /// </summary>
    internal static ViewSheet? SheetOf(Document doc, AssemblyInstance assembly)
    {
        return new FilteredElementCollector(doc)
            .OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
            .FirstOrDefault(s =>
            {
                try { return s.AssociatedAssemblyInstanceId == assembly.Id; }
                catch (Exception ex) when (IsRevitRefusal(ex)) { return false; }
            });
    }

    /// <summary>
    /// The asked title-block type, or else the first loaded one by <c>FamilyName</c>, then Name,
    /// compared ordinally ignoring case.
    /// </summary>
    internal static FamilySymbol RequireTitleblock(Document doc, long? asked)
    {
        if (asked is { } chosen)
        {
            // A missing id or any non-title-block element fails here. There is no fallback to the
            // default title block.
            if (doc.GetElement(new ElementId(chosen)) is FamilySymbol candidate
                && candidate.Category?.Id.Value == (long)BuiltInCategory.OST_TitleBlocks)
            {
                return candidate;
            }

            throw AssemblyPlan.ArgumentShape(
                "titleblockTypeId",
                "not_a_titleblock",
                $"{chosen} is not a title block type; list them with revit_catalog (types, category Title Blocks).");
        }

        // The ordering makes the default title block the same on every run.
        return new FilteredElementCollector(doc)
                   .OfCategory(BuiltInCategory.OST_TitleBlocks)
                   .WhereElementIsElementType()
                   .OfType<FamilySymbol>()
                   .OrderBy(s => s.FamilyName, StringComparer.OrdinalIgnoreCase)
                   .ThenBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
                   .FirstOrDefault()
               ?? throw AssemblyPlan.NoTitleblockLoaded();
    }

    /// <summary>
    /// Creates the assembly's views, names them by role, creates the sheet and places the
    /// views and schedules on it.
    /// </summary>
    internal static WriteResult BuildSheet(
        Document doc,
        AssemblyInstance assembly,
        FamilySymbol titleblock,
        string? sheetNumber,
        string? sheetName)
    {
        // The title block type must be active before it is used.
        if (!titleblock.IsActive) titleblock.Activate();
        var (views, schedules, cropDiag) = BenchWriteService.CreateAssemblyViews(doc, assembly);
        var viewLog = new List<WriteResult>();
        foreach (var (view, role) in views)
        {
            // On refusal the view keeps its generated name, and the log records renamed as false.
            var renamed = TryName(() => view.Name = role, view.Name, role);
            // The name is read after the attempt, so the log shows the final name, not the role.
            viewLog.Add(Named(role, "viewId", view.Id.Value, view.Name, renamed));
        }

        var scheduleLog = new List<WriteResult>();
        foreach (var (schedule, role) in schedules)
        {
            var renamed = TryName(() => schedule.Name = role, schedule.Name, role);
            scheduleLog.Add(Named(role, "scheduleId", schedule.Id.Value, schedule.Name, renamed));
        }

        var sheet = AssemblyViewUtils.CreateSheet(doc, assembly.Id, titleblock.Id);

        // Regenerate before the views are scaled and placed.
        using (Revit.Regen.Time("AssemblyService")) doc.Regenerate();

        // An explicit number is assigned as given and is not made unique. Only the number Revit
        // generated goes through EnsureUniqueNumber.
        if (sheetNumber != null)
        {
            sheet.SheetNumber = sheetNumber;
        }
        else
        {
            EnsureUniqueNumber(doc, sheet);
        }

        if (sheetName != null) sheet.Name = sheetName;

        // Lay the views out on one grid across the sheet outline.
        var outline = sheet.Outline;
        var layout = AssemblyPlan.GridLayout(outline.Min.U, outline.Min.V, outline.Max.U, outline.Max.V);

        var placed = 0;
        var unplaced = new List<string>();
        for (var i = 0; i < views.Count; i++)
        {
            var (view, role) = views[i];
            var extent = ViewExtentFt(view);
            // The scale is chosen so the view's extent fits one grid cell. A refused scale keeps
            // the generated one, and placement still goes ahead.
            try { view.Scale = AssemblyPlan.ScaleFor(extent.Width, extent.Height, layout.CellWidth, layout.CellHeight); }
            catch (Exception ex) when (IsRevitRefusal(ex))
            {
                // Leave the generated scale.
            }

            // An unplaced view still uses index i, so the views after it keep their own grid cells
            // rather than shifting up.
            if (!Viewport.CanAddViewToSheet(doc, sheet.Id, view.Id))
            {
                // A view that cannot go on the sheet is reported as unplaced.
                unplaced.Add(role);
                continue;
            }

            var (x, y) = layout.ViewCentres[i];
            Viewport.Create(doc, sheet.Id, view.Id, new XYZ(x, y, 0));
            placed++;
        }

        var placedTables = 0;
        for (var i = 0; i < schedules.Count; i++)
        {
            var (corner_x, corner_y) = layout.ScheduleCorners[i];
            // Schedules are positioned by a corner, not a centre like the views.
            ScheduleSheetInstance.Create(doc, sheet.Id, schedules[i].Item1.Id, new XYZ(corner_x, corner_y, 0));
            placedTables++;
        }

        var createdViewCount = views.Count + schedules.Count;
        return new()
        {
            ["changed"] = createdViewCount + 1 + placed + placedTables,
            ["assemblyId"] = assembly.Id.Value,
            ["sheetId"] = sheet.Id.Value,
            ["sheetNumber"] = sheet.SheetNumber,
            ["sheetName"] = sheet.Name,
            ["createdViewCount"] = createdViewCount,
            ["placedViewports"] = placed,
            ["placedSchedules"] = placedTables,
            ["titleblock"] = titleblock.FamilyName + " / " + titleblock.Name,
            ["views"] = viewLog,
            ["schedules"] = scheduleLog,
            ["unplaced"] = unplaced,
            ["cropDiag"] = cropDiag
        };
    }

    private static WriteResult Named(string role, string idKey, long id, string finalName, bool renamed)
    {
        return new WriteResult { ["role"] = role, [idKey] = id, ["name"] = finalName, ["renamed"] = renamed };
    }

    /// <summary>
    /// Makes the sheet's number unique in the document.
    /// </summary>
    internal static void EnsureUniqueNumber(Document doc, ViewSheet sheet)
    {
        var number = ArtifactService.UniqueSheetNumber(doc, sheet.SheetNumber, sheet.Id);
        // Writes only when the number changes, so an already-unique number causes no write.
        if (!string.Equals(number, sheet.SheetNumber, StringComparison.Ordinal)) sheet.SheetNumber = number;
    }

    /// <summary>
    /// Assigns <paramref name="role"/> unless the name already holds it; false when Revit refuses.
    /// </summary>
    private static bool TryName(Action assign, string current, string role)
    {
        // Idempotent: a name already holding `role` needs no write.
        if (string.Equals(current, role, StringComparison.Ordinal)) return true;
        try
        {
            assign();
            return true;
        }
        catch (Exception ex) when (IsRevitRefusal(ex))
        {
            return false;
        }
    }

    /// <summary>A view's model extent in feet — scale is chosen to contain it.</summary>
    private static (double Width, double Height) ViewExtentFt(View view)
    {
        try
        {
            var box = view.CropBox;
            return (Math.Abs(box.Max.X - box.Min.X), Math.Abs(box.Max.Y - box.Min.Y));
        }
        catch (Exception ex) when (IsRevitRefusal(ex))
        {
            // When the crop box cannot be read, a fixed 10 by 10 ft extent lets a scale still be
            // chosen.
            return (10.0, 10.0);
        }
    }

    /// <summary>
    /// These exception types count as Revit declining an operation. Anything else propagates to the
    /// caller.
    /// </summary>
    private static bool IsRevitRefusal(Exception ex)
    {
        return ex is Autodesk.Revit.Exceptions.ApplicationException or ArgumentException or InvalidOperationException;
    }
}
