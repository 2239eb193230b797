namespace Dralelor.RevitPlugin.LocalPipe;

using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

/// <summary>
/// Shared element-instance reads for the wall and part query paths.
/// </summary>
internal static class WallQueryScope
{
    /// <summary>
    /// The class name the parts scope is filtered to.
    /// </summary>
    internal const string PartClassFilter = "Part";

    /// <summary>
    /// The numeric WallType.Kind code treated as a stacked wall.
    /// </summary>
    internal const int StackedKindCode = (int)WallKind.Stacked;

    /// <summary>
    /// Instances of one category; see <see cref="InstancesWithDropped"/>.
    /// </summary>
    /// <param name="newCollector">
    /// A factory rather than one shared collector: a FilteredElementCollector
    /// can be enumerated only once, and the wall read needs a second pass.
    /// Real callers pass () =&gt; new FilteredElementCollector(document).
    /// </param>
    internal static IReadOnlyList<Element> Instances(
        Func<FilteredElementCollector> newCollector,
        BuiltInCategory bic)
        => InstancesWithDropped(newCollector, bic, out _);

    /// <summary>
    /// True only for the parts scope, where the category read is filtered
    /// down to Part elements.
    /// </summary>
    internal static bool FiltersToPartClass(BuiltInCategory bic)
        => bic == BuiltInCategory.OST_Parts;

    /// <summary>
    /// Keeps the items where isPart(item) is true and counts the rest. The
    /// kept list preserves source order.
    /// </summary>
    internal static (List<T> Kept, int Dropped) KeepClass<T>(
        IReadOnlyList<T> byCategory,
        Func<T, bool> isPart)
    {
        // The predicate runs once per item. Source order is kept because Where preserves order.
        var kept = byCategory.Where(isPart).ToList();
        return (kept, byCategory.Count - kept.Count);
    }

    /// <summary>
    /// Non-type instances of one category, with the number of elements the
    /// parts filter dropped surfaced through <paramref name="dropped"/>.
    /// </summary>
    internal static IReadOnlyList<Element> InstancesWithDropped(
        Func<FilteredElementCollector> newCollector,
        BuiltInCategory bic,
        out int dropped)
    {
        // Stays 0 on the walls and other-category paths; only the parts filter sets it.
        dropped = 0;
        var byCategory = newCollector().OfCategory(bic)
            .WhereElementIsNotElementType()
            .ToElements()
            .ToList();

        // The parts scope keeps only elements that really are Parts.
        if (FiltersToPartClass(bic))
        {
            (var kept, dropped) = KeepClass(byCategory,
                e => e is Autodesk.Revit.DB.Part);
            // Parts return here, so the wall merge never applies to them.
            return kept;
        }

        // Categories other than parts and walls come back exactly as the category read returned
        // them.
        if (bic != BuiltInCategory.OST_Walls) return byCategory;

        // Walls: every Wall element is added to the category read, on a
        // fresh collector, without duplicating ids already present.
        var allWalls = newCollector()
            .OfClass(typeof(Autodesk.Revit.DB.Wall))
            .ToElements();
        // Ids are compared by their numeric value. A wall already in the category read keeps its
        // first position.
        return Merge(byCategory, allWalls, e => e.Id.Value);
    }

    /// <summary>
    /// Union of two reads, deduplicated by id key. Order is byCategory first,
    /// then every id not seen in byCategory in byClass order.
    /// </summary>
    internal static List<T> Merge<T>(
        IReadOnlyList<T> byCategory,
        IEnumerable<T> byClass,
        Func<T, long> id)
    {
        // Seeded from the category read. HashSet.Add returns false for a repeat, so duplicates
        // inside byClass are dropped as well.
        var seen = new HashSet<long>(byCategory.Select(id));
        var merged = new List<T>(byCategory);
        merged.AddRange(byClass.Where(e => seen.Add(id(e))));
        return merged;
    }

    /// <summary>
    /// The wall's WallType.Kind as a number. Null for any element that is
    /// not a wall.
    /// </summary>
    internal static int? KindCode(Element element)
        => (element as Autodesk.Revit.DB.Wall)?.WallType.Kind is { } kind
            ? (int)kind
            : null;

    /// <summary>
    /// True when the kind code is the stacked-wall code.
    /// </summary>
    internal static bool IsStackedParent(int? kindCode)
        => kindCode == StackedKindCode;
}
