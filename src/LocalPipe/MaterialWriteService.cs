using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// Material-domain writes.
///
/// PreviewDuplicate is the shared resolve-and-refuse leg (dry run and mutation both run
/// it). ApplyDuplicate is the mutation: one Material.Duplicate plus the optional class
/// set, then a read-back of the copy and the source.
/// </summary>
internal static class MaterialWriteService {

    /// <summary>
    /// Resolve the source and refuse every ill-typed target: an ID that names a
    /// non-material element or nothing, a source name that is absent or ambiguous, or a new
    /// name that is already taken, each throws with a structured message.
    /// </summary>
    public static Material PreviewDuplicate(Document doc, DuplicateMaterialPlan.Source source,
        string newName) {
        // The list is read once and serves both the source-name match and the new-name collision
        // probe.
        var materials = new FilteredElementCollector(doc).OfClass(typeof(Material))
            .Cast<Material>().ToList();

        Material duplicateSource;
        // When an id is given it wins, and the source name is never looked at.
        if (source.Id is { } id) {
            // A non-material element is refused with its kind; an absent id carries none.
            var element = doc.GetElement(new ElementId(id));
            if (element is not Material material) {
                // The kind is the category name, or else the CLR type name. For an id that
                // resolves to nothing, it stays null.
                var kind = element?.Category?.Name ?? element?.GetType().Name;
                throw new InvalidOperationException(DuplicateMaterialPlan.NotAMaterial(id, kind));
            }
            duplicateSource = material;
        } else {
            // The name path requires a Source whose Name is set whenever Id is null.
            var wanted = source.Name!;
            // Case-insensitive ordinal name match.
            var matches = materials.Where(m => string.Equals(m.Name, wanted,
                    StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (matches.Count == 0) {
                throw new InvalidOperationException(DuplicateMaterialPlan.SourceNotFound(wanted,
                    DuplicateMaterialPlan.CloseNames(materials.Select(m => m.Name), wanted)));
            }
            // Several matches are possible because matching ignores case. The ids are sorted so
            // the message lists them in a stable order.
            if (matches.Count > 1) {
                throw new InvalidOperationException(DuplicateMaterialPlan.SourceAmbiguous(
                    wanted, matches.Select(m => m.Id.Value).OrderBy(v => v).ToList()));
            }
            duplicateSource = matches[0];
        }

        // A material already carrying the new name (case-insensitive ordinal match).
        var collision = materials.FirstOrDefault(m => string.Equals(m.Name, newName,
            StringComparison.OrdinalIgnoreCase));
        if (collision is not null) {
            throw new InvalidOperationException(DuplicateMaterialPlan.NameTaken(collision.Name));
        }
        // IsNameUnique is the API's own check beside the probe.
        if (!Material.IsNameUnique(doc, newName)) {
            throw new InvalidOperationException(DuplicateMaterialPlan.NameTaken(newName));
        }
        return duplicateSource;
    }

    /// <summary>
    /// The mutation: one Revit Material.Duplicate, then the optional MaterialClass set on
    /// the copy; the result reads back both the copy and the source.
    /// </summary>
    public static Dictionary<string, object?> ApplyDuplicate(Document doc, Material source,
        string newName, string? materialClass) {
        // No checks are repeated here. The source and name are expected to have passed
        // PreviewDuplicate, and Revit requires an open transaction for this change.
        var duplicate = source.Duplicate(newName)
            ?? throw new InvalidOperationException("Revit could not duplicate material '"
                + source.Name + "' (Material.Duplicate returned null); nothing was created.");
        // A null class leaves whatever class the copy came with. An empty string is still set.
        if (materialClass is not null) {
            duplicate.MaterialClass = materialClass;
        }
        return DuplicateMaterialPlan.Result(Read(duplicate), Read(source));
    }

    private static DuplicateMaterialPlan.MaterialRead Read(Material m) {
        return new DuplicateMaterialPlan.MaterialRead(m.Id.Value, m.Name, m.MaterialClass,
            AssetId(m.AppearanceAssetId), AssetId(m.StructuralAssetId), AssetId(m.ThermalAssetId));
    }

    private static long? AssetId(ElementId id) {
        // InvalidElementId becomes null, so a material without that asset reads as null rather
        // than as an id.
        return id == ElementId.InvalidElementId ? null : id.Value;
    }
}
