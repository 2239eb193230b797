using System.Diagnostics;
using Autodesk.Revit.DB;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Apply the Dralelor structural concrete compressive strength (f′c) by re-pointing a
/// Revit element at a concrete <see cref="Material"/> whose
/// <see cref="StructuralAsset.ConcreteCompression"/> carries the f′c value.
/// </summary>
/// <remarks>
/// <list type="number">
///   <item>
///     <description>
///       Search the document's existing <see cref="Material"/> elements for one whose name encodes
///       this f′c (deterministic, name-based, reusable: e.g. two beams at 35 MPa share the SAME
///       Revit material).
///     </description>
///   </item>
///   <item>
///     <description>
///       Miss → <see cref="Material.Create"/> a new material named per
///       <see cref="StructuralConcreteResolution.MaterialName"/>, give it a Concrete
///       <see cref="StructuralAsset"/> with <c>ConcreteCompression</c> converted from MPa into
///       internal units, and attach it via <see cref="Material.StructuralAssetId"/>.
///     </description>
///   </item>
///   <item>
///     <description>
///       Re-point the element at that material through its writable
///       <see cref="BuiltInParameter.STRUCTURAL_MATERIAL_PARAM"/>.
///     </description>
///   </item>
/// </list>
/// <para>
/// Every public method here is best-effort and never throws: an absent or non-writable parameter,
/// or a material that cannot be created, simply leaves the family material in place.
/// </para>
/// </remarks>
public static class StructuralConcreteMaterial
{
    /// <summary>
    /// Resolve-or-create the concrete <see cref="Material"/> carrying <paramref name="fcMpa"/> and
    /// re-point the element's structural material at it. The instance's writable structural
    /// material parameter is used first, falling back to the owned type's. No-op when
    /// <paramref name="fcMpa"/> is null/non-positive (the family material is kept).
    /// </summary>
    public static void Apply(
        Document doc,
        Element instance,
        ElementType? ownedType,
        double? fcMpa,
        string? concreteKind)
    {
        // Null, zero and negative strengths all mean "no value", so no 0 MPa material is ever
        // created and the family material stays.
        if (fcMpa is null or <= 0)
            return;

        try
        {
            // The instance slot wins, and the type's slot is tried only when the instance has no
            // writable ElementId parameter. Setting it on the type changes every instance of that
            // type.
            var hostParam = WritableStructuralMaterialParam(instance)
                            ?? (ownedType is not null ? WritableStructuralMaterialParam(ownedType) : null);
            if (hostParam is null)
            {
                // No writable slot reachable: the element keeps its family material.
                Trace.TraceWarning(
                    $"[StructuralConcreteMaterial] Element {instance.Id} exposes no writable Structural " +
                    $"Material parameter — f′c {fcMpa:0.###} MPa not applied (element keeps its family material).");
                return;
            }

            // Find-or-create the deterministic, name-encoded material and re-point the element at it
            // (the family material itself is never mutated).
            var materialId = FindOrCreate(doc, fcMpa, concreteKind);
            // FindOrCreate logs and returns null on failure, so the parameter is left as it was
            // rather than set to an empty id.
            if (materialId is not null)
                hostParam.Set(materialId);
        }
        catch (Exception ex)
        {
            // Catches any exception, including one thrown by Set, so one failed element does not
            // stop the caller's batch.
            Trace.TraceWarning(
                $"[StructuralConcreteMaterial] Could not apply f′c {fcMpa} MPa to element {instance.Id} " +
                $"({ex.Message}); leaving the family material.");
        }
    }

    /// <summary>
    /// Find the concrete <see cref="Material"/> carrying <paramref name="fcMpa"/> by its deterministic
    /// <see cref="StructuralConcreteResolution.MaterialName">Dralelor name</see> WITHOUT creating one.
    /// Returns null when <paramref name="fcMpa"/> is null/non-positive OR no material bears the name yet.
    /// </summary>
    public static ElementId? FindExisting(Document doc, double? fcMpa, string? concreteKind)
    {
        if (fcMpa is null or <= 0)
            return null;

        // Uses the same naming as FindOrCreate, so this lookup finds what that method created. For
        // example, 35 with "plain" gives "Dralelor Concrete 35 MPa (Plain)".
        var name = StructuralConcreteResolution.MaterialName(
            (double)fcMpa,
            StructuralConcreteResolution.ParseKind(concreteKind));

        // The name match is exact and case-sensitive, and the first material with that name wins.
        return new FilteredElementCollector(doc)
            .OfClass(typeof(Material))
            .Cast<Material>()
            .FirstOrDefault(m => m.Name == name)
            ?.Id;
    }

    /// <summary>
    /// Find-or-create the deterministic, name-encoded concrete <see cref="Material"/> for
    /// <paramref name="fcMpa"/> and return its <see cref="ElementId"/> WITHOUT retargeting any
    /// element. Returns null when <paramref name="fcMpa"/> is null/non-positive. Best-effort: never
    /// throws.
    ///
    /// Shared with <see cref="Apply"/> so both routes resolve THE SAME material.
    /// </summary>
    public static ElementId? FindOrCreate(Document doc, double? fcMpa, string? concreteKind)
    {
        if (fcMpa is null or <= 0)
            return null;

        try
        {
            var kind = StructuralConcreteResolution.ParseKind(concreteKind);
            // The cast is safe because the guard above has already excluded null.
            var name = StructuralConcreteResolution.MaterialName((double)fcMpa, kind);

            var material = FindOrCreateConcreteMaterial(doc, name, (double)fcMpa, kind);
            return material?.Id;
        }
        catch (Exception ex)
        {
            Trace.TraceWarning(
                $"[StructuralConcreteMaterial] Could not find-or-create concrete material for " +
                $"f′c {fcMpa} MPa ({ex.Message}).");
            return null;
        }
    }

    /// <summary>
    /// Look the Material up by the deterministic name, else create a new Concrete-class material
    /// named that and attach a Concrete structural asset whose
    /// <see cref="StructuralAsset.ConcreteCompression"/> is the f′c converted from megapascals into
    /// internal units. Returns the material, or null when the material cannot be created or found.
    /// </summary>
    private static Autodesk.Revit.DB.Material? FindOrCreateConcreteMaterial(
        Document doc,
        string name,
        double fcMpa,
        StructuralConcreteResolution.ConcreteKind kind)
    {
        // 1) REUSE an existing material by its deterministic name. Because the name encodes f′c,
        //    a second element at the same strength resolves to THIS material.
        var existing = new FilteredElementCollector(doc)
            .OfClass(typeof(Material))
            .Cast<Material>()
            .FirstOrDefault(m => m.Name == name);
        // A reused material is returned as it is. Its structural asset and f′c are not checked or
        // rewritten, so a hand-edited material bearing this name is used unchanged.
        if (existing is not null)
            return existing;

        // 2) CREATE: a Material class "Concrete", named per the convention, carrying a Concrete
        //    structural asset with f′c in internal units.
        var newMaterialId = Autodesk.Revit.DB.Material.Create(doc, name);
        // Material.Create modifies the document, so the caller must already have a transaction
        // open.
        if (doc.GetElement(newMaterialId) is not Autodesk.Revit.DB.Material material)
            return null;

        // The class is set before the asset is attached, so the material is classed as Concrete
        // even if the asset step below fails.
        material.MaterialClass = "Concrete";

        try
        {
            // Revit stores stress in its own internal units, so the MPa figure must be converted.
            // Assigning the raw MPa number would store a different strength.
            var fcInternal = UnitUtils.ConvertToInternalUnits(fcMpa, UnitTypeId.Megapascals);

            var asset = new StructuralAsset(name, StructuralAssetClass.Concrete)
            {
                Behavior = StructuralBehavior.Isotropic,
                ConcreteCompression = fcInternal,
            };

            // Attach the new structural asset as the material's property set.
            var concreteAssetElement = PropertySetElement.Create(doc, asset);
            // If PropertySetElement.Create throws, the material keeps whatever structural asset it
            // was created with.
            material.StructuralAssetId = concreteAssetElement.Id;
        }
        catch (Exception ex)
        {
            // Best-effort: the material exists even if the f′c property could not be attached;
            // log and return the material so callers still re-point at it.
            Trace.TraceWarning(
                $"[StructuralConcreteMaterial] Created material '{name}' but could not attach its " +
                $"structural asset ({ex.Message}); f′c value not stored on the material.");
        }

        // This is logged only on the create path, because the reuse path has already returned
        // above.
        Trace.TraceInformation(
            $"[StructuralConcreteMaterial] Ensured concrete material '{name}' " +
            $"(f′c={fcMpa:0.###} MPa, {(kind == StructuralConcreteResolution.ConcreteKind.Reinforced ? "reinforced" : "plain")}).");

        return material;
    }

    /// <summary>
    /// The element's writable <see cref="BuiltInParameter.STRUCTURAL_MATERIAL_PARAM"/>, or null when
    /// the element has none / it is read-only / not an ElementId-storage parameter.
    /// </summary>
    private static Parameter? WritableStructuralMaterialParam(Element element)
    {
        var p = element.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM);
        // Set(ElementId) only suits ElementId storage, so a parameter with any other storage type
        // is treated as absent.
        return p is null || p.IsReadOnly || p.StorageType != StorageType.ElementId ? null : p;
    }
}
