/*
 * Builds the model-health report for the audit tab by running six independent detectors over the
 * same document and gathering their results into one dictionary. Warnings are grouped by
 * description, duplicate marks are found per category, and CAD imports, in-place families and
 * duplicate sheet numbers are tallied. Most detectors report full counts but cap their element-id
 * samples at SampleCap. Only the warning total and the unplaced spatial total feed the headline
 * issue count.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// Model-health detectors for the audit tab — reads over the existing document API,
/// all bounded by SampleCap. Everything is gathered in one read op.
/// </summary>
internal static partial class AuditService
{
    /// <summary>
    /// Caps every sampled id list and the CAD instance list. Counts and totals are never capped, so
    /// a count of 120 can sit beside 50 ids.
    /// </summary>
    private const int SampleCap = 50;

    // Default mark categories — display names resolved through
    // BenchQueryService.ResolveCategory, same as query_elements.
    private static readonly string[] DefaultMarkCategories =
    {
        "Doors", "Windows", "Walls", "Furniture", "Casework", "Lighting Fixtures",
        "Plumbing Fixtures", "Mechanical Equipment", "Specialty Equipment",
        "Generic Models", "Structural Columns", "Structural Framing", "Structural Foundations",
    };

    public static Dictionary<string, object?> ModelAudit(
        Autodesk.Revit.DB.Document doc, IReadOnlyList<string>? markCategories)
    {
        // The detectors do not depend on each other; each one runs its own collectors or reads
        // over the document.
        var warnings = Warnings(doc);
        var spatial = SpatialProblems(doc);
        var duplicateMarks = DuplicateMarks(
            doc, markCategories is { Count: > 0 } ? markCategories : DefaultMarkCategories);
        var cad = ImportedCad(doc);
        var inPlace = InPlaceFamilies(doc);
        var duplicateSheets = DuplicateSheetNumbers(doc);

        // Duplicate marks, CAD, in-place families and duplicate sheet numbers are reported but not
        // added here. Both casts expect boxed ints under these keys.
        var issueCount = (int)warnings["total"]! + (int)spatial["unplacedTotal"]!;
        return new Dictionary<string, object?>
        {
            ["issueCount"] = issueCount,
            ["warnings"] = warnings,
            ["spatial"] = spatial,
            ["duplicateMarks"] = duplicateMarks,
            ["importedCad"] = cad,
            ["inPlaceFamilies"] = inPlace,
            ["duplicateSheetNumbers"] = duplicateSheets,
        };
    }

    private static List<Dictionary<string, object?>> DuplicateSheetNumbers(Autodesk.Revit.DB.Document doc)
    {
        var sheets = new Autodesk.Revit.DB.FilteredElementCollector(doc)
            .OfClass(typeof(Autodesk.Revit.DB.ViewSheet));
        // Each sheet is reduced to its number and raw id value, and the grouping result from
        // SheetNumberHealth.Duplicates is returned unchanged.
        return SheetNumberHealth.Duplicates(sheets.Cast<Autodesk.Revit.DB.ViewSheet>()
            .Select(sh => (sh.SheetNumber, sh.Id.Value)));
    }

    // Issue grouping: one group per description (severity taken from its first warning) with a
    // count and a capped element sample; overall by-severity totals.
    private static Dictionary<string, object?> Warnings(Autodesk.Revit.DB.Document doc)
    {
        var warnings = doc.GetWarnings();
        var bySeverity = new Dictionary<string, int>(StringComparer.Ordinal);
        var groups = new Dictionary<string, (int Count, string Severity, List<long> Ids)>(StringComparer.Ordinal);
        foreach (var w in warnings)
        {
            var sev = w.GetSeverity().ToString();
            // Tallies every warning, so the values in bySeverity add up to the total reported
            // below.
            bySeverity[sev] = bySeverity.TryGetValue(sev, out var c) ? c + 1 : 1;
            var desc = w.GetDescriptionText() ?? "(no description)";
            // A new group takes the severity of its first warning. Later warnings with the same
            // text but another severity only raise the count.
            if (!groups.TryGetValue(desc, out var g)) g = (0, sev, new List<long>());
            g.Count++;
            // Skips enumerating failing elements once the group's sample is full.
            if (g.Ids.Count < SampleCap)
                foreach (var id in w.GetFailingElements())
                {
                    // One warning can carry many elements, so the cap is checked again per id.
                    // With 48 ids already held and 5 failing elements, only 2 are added.
                    if (g.Ids.Count >= SampleCap) break;
                    g.Ids.Add(id.Value);
                }
            // g is a value tuple, so the Count++ above changed a copy and must be written back.
            // The Ids list is shared by reference.
            groups[desc] = g;
        }

        // Largest groups come first; groups with equal counts are ordered by description.
        var groupRows = groups
            .OrderByDescending(kv => kv.Value.Count)
            .ThenBy(kv => kv.Key)
            .Select(kv => (Dictionary<string, object?>)new()
            {
                ["description"] = kv.Key,
                ["severity"] = kv.Value.Severity,
                ["count"] = kv.Value.Count,
                ["sampleElementIds"] = kv.Value.Ids,
            })
            .ToList();

        return new Dictionary<string, object?>
        {
            ["total"] = warnings.Count,
            ["bySeverity"] = bySeverity,
            ["groups"] = groupRows,
        };
    }

    // Marks rule: within a category, an instance 'Mark' shared by 2+ elements.
    // Element instances only (types excluded).
    private static List<Dictionary<string, object?>> DuplicateMarks(
        Autodesk.Revit.DB.Document doc, IReadOnlyList<string> categories)
    {
        var rows = new List<Dictionary<string, object?>>();
        foreach (var name in categories)
        {
            var bic = BenchQueryService.ResolveCategory(name);
            if (bic is not { } b) continue; // unknown display name → zero rows (query_elements parity)
            var byMark = new Dictionary<string, List<long>>(StringComparer.Ordinal);
            foreach (var el in new Autodesk.Revit.DB.FilteredElementCollector(doc)
                         .OfCategory(b).WhereElementIsNotElementType())
            {
                var param = el.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.ALL_MODEL_MARK);
                var mark = param?.AsString();
                // Elements with a missing, empty or whitespace-only mark are never counted as
                // duplicates.
                if (string.IsNullOrWhiteSpace(mark)) continue;
                // Marks are compared ordinally, so "A1" and "a1" are different marks.
                if (!byMark.TryGetValue(mark!, out var ids)) byMark[mark!] = ids = new List<long>();
                ids.Add(el.Id.Value);
            }
            // Rows follow the order of the input categories, and within a category the most-shared
            // mark comes first. A category named twice produces its rows twice.
            foreach (var (mark, ids) in byMark.Where(kv => kv.Value.Count > 1)
                         .OrderByDescending(kv => kv.Value.Count))
                rows.Add(new Dictionary<string, object?>
                {
                    ["category"] = name,
                    ["mark"] = mark,
                    ["count"] = ids.Count,
                    ["elementIds"] = ids.Take(SampleCap).ToList(),
                });
        }
        return rows;
    }

    // ImportInstance rule: linked CAD vs. explicitly imported CAD.
    private static Dictionary<string, object?> ImportedCad(Autodesk.Revit.DB.Document doc)
    {
        var instances = new List<Dictionary<string, object?>>();
        var imports = 0;
        var links = 0;
        foreach (var inst in new Autodesk.Revit.DB.FilteredElementCollector(doc)
                     .OfClass(typeof(Autodesk.Revit.DB.ImportInstance)).Cast<Autodesk.Revit.DB.ImportInstance>())
        {
            // Every instance is counted, even after the sample list is full.
            if (inst.IsLinked) links++;
            else imports++;
            if (instances.Count < SampleCap)
                instances.Add(new Dictionary<string, object?>
                {
                    ["id"] = inst.Id.Value,
                    ["name"] = doc.GetElement(inst.GetTypeId())?.Name ?? inst.Category?.Name ?? "(CAD)",
                    ["isLink"] = inst.IsLinked,
                });
        }
        return new Dictionary<string, object?>
        {
            ["imports"] = imports,
            ["cadLinks"] = links,
            ["instances"] = instances,
        };
    }

    // InPlace rule: in-place families (modeled-into-project one-offs), counted per category.
    private static Dictionary<string, object?> InPlaceFamilies(Autodesk.Revit.DB.Document doc)
    {
        // Category names are keyed case-insensitively.
        var byCategory = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var ids = new List<long>();
        foreach (var fi in new Autodesk.Revit.DB.FilteredElementCollector(doc)
                     .OfClass(typeof(Autodesk.Revit.DB.FamilyInstance)).Cast<Autodesk.Revit.DB.FamilyInstance>())
        {
            var sym = fi.Symbol;
            // Instances whose symbol or family is null are skipped, the same as non-in-place ones.
            if (sym?.Family?.IsInPlace != true) continue;
            var cat = fi.Category?.Name ?? "(uncategorized)";
            byCategory[cat] = byCategory.TryGetValue(cat, out var n) ? n + 1 : 1;
            if (ids.Count < SampleCap) ids.Add(fi.Id.Value);
        }
        return new Dictionary<string, object?>
        {
            ["count"] = byCategory.Values.Sum(),
            ["byCategory"] = byCategory,
            ["sampleElementIds"] = ids,
        };
    }
}
