// Raw Revit API handlers that don't need the Revit.Async helper: view creation
// (floor/ceiling plans and area plans per level) and the unplaced-view purge.
// Each Preview* describes the change; the matching Apply* performs it.
// This class never commits the Revit transaction.
using Autodesk.Revit.DB;

namespace Dralelor.RevitPlugin.LocalPipe;

internal static class DocumentService
{
    public static (int count, string summary) PreviewPlanViews(Document doc, IReadOnlyList<string> levelNames, string kind)
    {
        // The count excludes unknown names and covers every level when none are given.
        var levels = SelectLevels(doc, levelNames, out _);
        var what = kind == "ceiling" ? "ceiling plan" : "floor plan";
        return (levels.Count, $"Create an agent-tagged {what} for {levels.Count} level(s).");
    }

    public static Dictionary<string, object?> ApplyCreatePlanViews(Document doc, IReadOnlyList<string> levelNames,
        string kind, string origin, string? discipline = null)
    {
        // Any kind other than "ceiling" makes a floor plan, matching the preview text.
        var family = kind == "ceiling" ? ViewFamily.CeilingPlan : ViewFamily.FloorPlan;
        // Uses the first view family type of the wanted family and throws before any view is
        // created.
        var vft = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                      .FirstOrDefault(t => t.ViewFamily == family)
                  ?? throw new InvalidOperationException($"No {family} view family type in this document.");
        // Lets a plan open with a trade discipline (electrical / mechanical / plumbing /
        // structural) instead of the generic one. A missing or unknown discipline falls back to
        // the full-model coordination scope — a bad discipline must never block plan creation.
        var disc = ViewService.ParseDiscipline(discipline) ?? ViewDiscipline.Coordination;
        var levels = SelectLevels(doc, levelNames, out var unknown);
        var suffix = kind == "ceiling" ? "RCP" : "Plan";

        var created = new List<Dictionary<string, object?>>();
        foreach (var lvl in levels)
        {
            var vp = ViewPlan.Create(doc, vft.Id, lvl.Id);
            vp.Name = UniqueViewName(doc, AgentArtifact.Decorate(lvl.Name + " " + suffix));
            try { vp.Discipline = disc; } catch { /* a family-imposed discipline wins; the plan still exists */ }
            AgentArtifact.Stamp(vp, "view", origin);
            // Reports the discipline the view actually has, which can differ from the one
            // requested.
            created.Add(new Dictionary<string, object?> { ["viewId"] = vp.Id.Value, ["viewName"] = vp.Name, ["level"] = lvl.Name, ["discipline"] = SafeDiscipline(vp) });
        }
        return new Dictionary<string, object?> { ["changed"] = created.Count, ["created"] = created, ["unknownLevels"] = unknown };
    }

    // ---- Area plans --------------------------------------------------------------------

    /// <summary>Plan which levels need a new area plan for a scheme (the missing-ones model).
    /// A level that already has one is reported as <c>noted</c> — it is neither recreated nor renamed.</summary>
    public static (List<Level> missing, List<(Level lvl, ViewPlan vp)> noted, string summary) PreviewAreaPlans(
        Document doc, IReadOnlyList<string> levelNames, AreaScheme scheme)
    {
        var levels = SelectLevels(doc, levelNames, out _);
        var existing = new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
            .Where(v => !v.IsTemplate && v.ViewType == ViewType.AreaPlan && v.AreaScheme?.Id == scheme.Id).ToList();
        var missing = new List<Level>();
        var noted = new List<(Level, ViewPlan)>();
        foreach (var lvl in levels)
        {
            // An area plan with no GenLevel matches no level, so that level counts as missing.
            var have = existing.FirstOrDefault(p => p.GenLevel?.Id == lvl.Id);
            if (have is null) missing.Add(lvl); else noted.Add((lvl, have));
        }
        var summary = $"Create an agent-tagged area plan for scheme “{scheme.Name}” on {missing.Count} level(s)" +
                      (noted.Count > 0 ? $"; {noted.Count} level(s) already have one and are left alone." : ".");
        return (missing, noted, summary);
    }

    public static Dictionary<string, object?> ApplyCreateAreaPlans(Document doc, IReadOnlyList<string> levelNames,
        AreaScheme scheme, bool schemeDefaulted, string origin)
    {
        // Re-runs the preview instead of trusting an earlier result, so a level that gained an
        // area plan for this scheme since the preview is still skipped rather than given a second
        // one.
        var (missing, noted, _) = PreviewAreaPlans(doc, levelNames, scheme);
        var created = new List<Dictionary<string, object?>>();
        foreach (var lvl in missing)
        {
            var vp = ViewPlan.CreateAreaPlan(doc, scheme.Id, lvl.Id);
            vp.Name = UniqueViewName(doc, AgentArtifact.Decorate(lvl.Name + " Area Plan"));
            AgentArtifact.Stamp(vp, "view", origin);
            created.Add(new Dictionary<string, object?> { ["viewId"] = vp.Id.Value, ["viewName"] = vp.Name, ["level"] = lvl.Name });
        }
        var result = new Dictionary<string, object?>
        {
            ["changed"] = created.Count,
            ["created"] = created,
            ["areaScheme"] = new Dictionary<string, object?> { ["id"] = scheme.Id.Value, ["name"] = scheme.Name },
            ["alreadyHad"] = noted.Select(e => (object?)new Dictionary<string, object?> { ["viewId"] = e.vp.Id.Value, ["level"] = e.lvl.Name }).ToList(),
        };
        // Tells the caller the area scheme was chosen for it, not named in the request.
        if (schemeDefaulted) result["defaulted"] = new[] { "areaScheme" };
        return result;
    }

    private static string? SafeDiscipline(View v)
    {
        try { return v.Discipline.ToString(); } catch { return null; }  // some families forbid it
    }

    /// <summary>Resolve level names (trimmed, case-insensitive, de-duplicated) sorted by elevation;
    /// no names means every level. Names that match no level go to <paramref name="unknown"/>.</summary>
    private static List<Level> SelectLevels(Document doc, IReadOnlyList<string>? levelNames, out List<string> unknown)
    {
        var all = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().ToList();
        unknown = new List<string>();
        // An empty or null list selects every level, so unknown stays empty.
        if (levelNames is null || levelNames.Count <= 0) return all.OrderBy(l => l.Elevation).ToList();

        var picked = new List<Level>();
        var seen = new HashSet<long>();
        foreach (var n in levelNames)
        {
            // Matching uses the trimmed name, but an unmatched name is reported as it was given.
            // Two spellings of the same level add it only once.
            var lvl = all.FirstOrDefault(x => string.Equals(x.Name, n.Trim(), StringComparison.OrdinalIgnoreCase));
            if (lvl is null) unknown.Add(n);
            else if (seen.Add(lvl.Id.Value)) picked.Add(lvl);
        }
        // Output is ordered by elevation, not by the order the names were given.
        return picked.OrderBy(l => l.Elevation).ToList();
    }

    // ---- Housekeeping ----------------------------------------------------------------

    /// <summary>List every view that is NOT on any sheet, is not a template/sheet/the active view, and
    /// has no dependents (which deleting would cascade away) and is not itself a dependent view.
    /// Only floor plan / ceiling plan / engineering plan / area plan / 3D views are candidates;
    /// sections, elevations, details and schedules are left alone. This only previews; nothing is deleted.</summary>
    public static (List<ElementId> ids, List<Dictionary<string, object?>> items, string summary) PreviewPurge(Document doc)
    {
        // A view counts as placed if a viewport or a schedule instance on any sheet refers to it.
        var onSheet = new HashSet<long>();
        foreach (var vp in new FilteredElementCollector(doc).OfClass(typeof(Viewport)).Cast<Viewport>()) onSheet.Add(vp.ViewId.Value);
        foreach (var sv in new FilteredElementCollector(doc).OfClass(typeof(ScheduleSheetInstance)).Cast<ScheduleSheetInstance>()) onSheet.Add(sv.ScheduleId.Value);
        // With no active view this is -1, the value of InvalidElementId, so no real view is
        // skipped by this test.
        var activeId = doc.ActiveView?.Id.Value ?? -1L;

        var ids = new List<ElementId>(); var items = new List<Dictionary<string, object?>>();
        foreach (var v in new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>())
        {
            if (v.IsTemplate || v is ViewSheet) continue;          // templates/sheets are never purged
            if (v.Id.Value == activeId) continue;                  // never delete the view we're standing in
            if (!IsPurgeableType(v.ViewType)) continue;            // only plan/area-plan/3D views
            if (onSheet.Contains(v.Id.Value)) continue;            // placed on a sheet ⇒ not "unplaced"
            if (v.GetDependentViewIds().Count > 0) continue;       // has dependents ⇒ deleting cascades, so skip
            if (v.GetPrimaryViewId() != ElementId.InvalidElementId) continue;  // a dependent of a primary view ⇒ skip
            ids.Add(v.Id);
            items.Add(new Dictionary<string, object?> { ["viewId"] = v.Id.Value, ["name"] = v.Name, ["type"] = v.ViewType.ToString() });
        }
        var summary = $"Delete {ids.Count} plan/3D view(s) NOT placed on any sheet and NOT a primary/dependent " +
                      "view (templates, sheets, the active view, sections/elevations/details/schedules and referenced views are all excluded). " +
                      "Deleting a view also removes any annotations/dimensions drafted in it — " +
                      "REVIEW this list before confirming. The model is untouched.";
        return (ids, items, summary);
    }

    public static Dictionary<string, object?> ApplyPurge(Document doc, List<ElementId> ids)
    {
        int deleted = 0;
        // The null check covers a view that is already gone, for example removed along with an
        // earlier id in the list. A delete that throws is skipped and not counted, so deletedCount
        // can be lower than ids.Count.
        foreach (var id in ids) try { if (doc.GetElement(id) is not null) { doc.Delete(id); deleted++; } } catch { /* non-fatal: dependents/elsewhere */ }
        return new Dictionary<string, object?> { ["deletedCount"] = deleted };
    }

    private static bool IsPurgeableType(ViewType t) =>
        t is ViewType.FloorPlan or ViewType.CeilingPlan or ViewType.ThreeD or ViewType.EngineeringPlan or ViewType.AreaPlan;

    private static string UniqueViewName(Document doc, string baseName)
    {
        // Names are collected again on every call, so plans made earlier in the same loop are seen
        // as taken. Matching ignores case: if "L1 Plan" or "l1 plan" exists, the result is "L1
        // Plan (2)", then "(3)" and so on.
        var names = new HashSet<string>(new FilteredElementCollector(doc).OfClass(typeof(View)).Select(v => v.Name), StringComparer.OrdinalIgnoreCase);
        if (!names.Contains(baseName)) return baseName;
        // Tries suffixes 2 to 9999 and throws once all are taken.
        for (int i = 2; i < 10000; i++) { var cand = $"{baseName} ({i})"; if (!names.Contains(cand)) return cand; }
        throw new InvalidOperationException("Could not find a free view name based on '" + baseName + "'.");
    }
}
