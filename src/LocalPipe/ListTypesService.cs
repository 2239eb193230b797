using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using InvalidOperationException = Autodesk.Revit.Exceptions.InvalidOperationException;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// ListTypes — the element types (family types: wall types, door/window types,
/// floor/ceiling/roof types, …) of a document, with per-type properties, optional parameter
/// values, and an in-use marker, answered from the live Revit API.
///
/// One read only: enumerate the element-type rows of this document that match the category
/// filter, collect which types any non-type element in the document references, and page
/// the rows by id ascending.
/// </summary>
internal static class ListTypesService {

    /// <summary>
    /// Lists the element types matching the category filter; unused types are left out
    /// unless <paramref name="includeUnused"/> is set.
    /// </summary>
    internal static Dictionary<string, object?> List(Document doc, string? categoryRaw,
        bool includeUnused, bool includeParameterValues, int? limitRequested, int? offsetRequested) {
        // The category filter resolves BEFORE the limit and offset clamp. A null category
        // lets every ElementType row through.
        (string Name, BuiltInCategory BuiltIn)? category = categoryRaw is null ? null : CategoryResolver.Resolve(categoryRaw);

        var (limit, limitClamped) = ListTypesPlan.Limit(limitRequested);
        var offset = ListTypesPlan.Offset(offsetRequested);

        // uncategorized counts type rows that carry no Category; they are left out of the
        // matched set.
        var collector = new FilteredElementCollector(doc).WhereElementIsElementType();
        if (category is not null) {
            collector = collector.OfCategory(category.Value.BuiltIn);
        }

        var uncategorized = 0;
        var matched = new List<ElementType>();
        foreach (var element in collector) {
            if (element is not ElementType type) {
                continue;
            }
            // Uncategorized rows are counted before the in-use filter and paging, so includeUnused
            // and offset never change this count.
            if (type.Category is null) {
                uncategorized++;
                continue;
            }
            matched.Add(type);
        }

        // The scan runs even when includeUnused is set, because every row's inUse marker needs it.
        var used = UsedTypeIds(doc, category?.BuiltIn);
        // Filtering happens before paging, so total and truncated count only the pool that
        // survives the in-use filter.
        var pool = includeUnused ? matched : matched.FindAll(t => used.Contains(t.Id.Value));

        var (page, total, truncated) = ListTypesPlan.Page(
            pool, t => t.Id.Value, offset, limit);

        var rows = page.ConvertAll(t => RowOf(t, used.Contains(t.Id.Value), includeParameterValues));

        return ListTypesPlan.Reply(
            category?.Name, total, offset, limit, rows.Count, truncated, uncategorized,
            limitClamped,
            rows);
    }

    // ─── the used-type scan: one collector for the whole request ──────────

    // Non-type elements only, restricted to the same category as the listing when one was
    // given: every valid type id they reference counts as in use.
    private static HashSet<long> UsedTypeIds(Document doc, BuiltInCategory? category) {
        var collector = new FilteredElementCollector(doc).WhereElementIsNotElementType();
        if (category is not null) {
            // Under a category filter, a type referenced only by elements of another category
            // reads as unused here.
            collector = collector.OfCategory(category.Value);
        }
        var used = new HashSet<long>();
        foreach (var element in collector) {
            var typeId = element.GetTypeId();
            // Elements with no type return InvalidElementId. Skipping them keeps that id out of
            // the used set.
            if (typeId != ElementId.InvalidElementId) {
                used.Add(typeId.Value);
            }
        }
        return used;
    }

    // ─── one row ──────────────────────────────────────────────────

    /// <summary>
    /// One row: id, name, family name, category, active state and the in-use marker; a wall
    /// type adds its kind and width (see SafeWidth).
    /// </summary>
    private static Dictionary<string, object?> RowOf(ElementType type, bool inUse,
        bool includeParameterValues) {
        var wall = type as WallType;
        return ListTypesPlan.Row(
            type.Id.Value, type.Name, SafeFamilyName(type), CategoryName(type),
            type is not FamilySymbol symbol || symbol.IsActive,
            inUse,
            isWall: wall is not null,
            kind: wall?.Kind.ToString(),
            widthFeet: wall is null ? null : SafeWidth(wall),
            parameters: includeParameterValues ? Parameters(type) : null);
    }

    // A type whose FamilyName read throws, or is null, gets an empty family name.
    private static string SafeFamilyName(ElementType type) {
        try {
            return type.FamilyName ?? "";
        } catch (InvalidOperationException) {
            return "";
        }
    }

    // The Category id read back as the BuiltInCategory enum's name; a category with no such
    // constant falls back to Category.Name.
    private static string CategoryName(ElementType type) {
        // Category is non-null here because uncategorized types never reach the matched set. An id
        // that is not a BuiltInCategory constant falls back to the category's display name.
        var builtIn = (BuiltInCategory)type.Category.Id.Value;
        return Enum.IsDefined(typeof(BuiltInCategory), builtIn) ? builtIn.ToString() : type.Category.Name;
    }

    // The wall type's Width, or null where the read throws.
    private static double? SafeWidth(WallType wall) {
        try {
            return wall.Width;
        } catch (InvalidOperationException) {
            return null;
        }
    }

    // ─── parameter values ─────────────────────────────────────────

    private static List<Dictionary<string, object?>> Parameters(ElementType type) {
        var rows = new List<Dictionary<string, object?>>();
        foreach (Parameter parameter in type.Parameters) {
            var name = parameter.Definition?.Name ?? "";
            // Parameters without a definition name are dropped, so the list can be shorter than
            // type.Parameters.
            if (name == "") {
                continue;
            }
            rows.Add(ListTypesPlan.ParameterRow(name, parameter.StorageType.ToString(),
                Raw(parameter), DisplayString(parameter)));
        }
        return rows;
    }

    // A JSON-typed value per storage class: double rounded to 9 decimal places, integer as
    // is, string as is (null → ''), ElementId as its raw integer. A parameter without a
    // value, or whose read throws, gives null.
    private static object? Raw(Parameter p) {
        // This check runs before the storage switch, so a String parameter with no value gives
        // null, not ''.
        if (!p.HasValue) {
            return null;
        }
        try {
            return p.StorageType switch {
                StorageType.Double => Math.Round(p.AsDouble(), ListTypesPlan.WidthDecimals),
                StorageType.Integer => p.AsInteger(),
                StorageType.String => p.AsString() ?? "",
                StorageType.ElementId => p.AsElementId().Value,
                _ => null,      // StorageType.None
            };
        } catch (InvalidOperationException) {
            return null;
        }
    }

    // The display string: a String parameter's display string is the string itself, every
    // other storage class uses AsValueString; null where the read throws.
    private static string? DisplayString(Parameter p) {
        try {
            // AsString may be null. ParameterRow turns that into ''.
            return p.StorageType == StorageType.String ? p.AsString() : p.AsValueString();
        } catch (InvalidOperationException) {
            return null;
        }
    }
}
