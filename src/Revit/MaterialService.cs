/*
 * Reads every Material element in the document into MaterialInfo records sorted by name, then
 * keeps only those whose name or category contains the filter, ignoring case, and traces how many
 * were found.
 */
using Dralelor.RevitPlugin.Models;
using Autodesk.Revit.DB;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Lists the materials this document already has, so a client can read an
/// assembly's materialId back instead of guessing at names.
/// </summary>
public static class MaterialService
{
    public static List<MaterialInfo> GetMaterials(Document doc, string? filter = null)
    {
        var materials = new FilteredElementCollector(doc)
            .OfClass(typeof(Material))
            .Cast<Material>()
            .OrderBy(m => m.Name)
            .Select(m => new MaterialInfo(
                m.Id.Value,
                m.Name,
                m.MaterialClass ?? "",
                m.MaterialClass,
                AssetId(m.AppearanceAssetId),
                AssetId(m.StructuralAssetId),
                AssetId(m.ThermalAssetId)))
            .ToList();

        // A null or empty filter keeps every material.
        if (!string.IsNullOrEmpty(filter))
        {
            // Filtering runs after sorting, so the result stays in name order.
            materials = materials.Where(m =>
                m.Name.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                m.Category.Contains(filter, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        System.Diagnostics.Trace.TraceInformation(
            $"[MaterialService] Found {materials.Count} materials" +
            (filter != null ? $" matching '{filter}'" : ""));

        return materials;
    }

    /// <summary>
    /// An unset asset slot (InvalidElementId) comes back as null rather than as an id value.
    /// </summary>
    private static long? AssetId(ElementId id) =>
        id == ElementId.InvalidElementId ? null : id.Value;
}
