namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// The pure (Revit-free) structural-layer resolution for a placed wall: the summed
/// thickness of the compound structure's Structural layers, the number of such layers, and the
/// basis for the result.
/// </summary>
public static class StructuralLayerService
{
    /// <summary>
    /// A structural-layer resolution: the summed thickness (feet) of the compound structure's
    /// Structural layers when present, the Structural layer count when a compound structure exists,
    /// and the source tag describing which path produced the result.
    /// </summary>
    public record Resolution(double? ThicknessFt, int? LayerCount, string Source);

    /// <summary>
    /// Resolve the structural-layer thickness for a placed wall.
    /// </summary>
    /// <param name="wallKindIsBasic">
    /// True when the instance's type is a <c>WallType</c> whose <c>Kind == Basic</c>.
    /// </param>
    /// <param name="hasCompoundStructure">
    /// The type's <c>WallType.CompoundStructure</c> is present (non-null).
    /// </param>
    /// <param name="layers">
    /// The compound's layers as (widthFt, isStructural) — in CompoundStructure order.
    /// </param>
    public static Resolution Resolve(
        bool wallKindIsBasic,
        bool hasCompoundStructure,
        IReadOnlyList<(double WidthFt, bool IsStructural)> layers)
    {
        // The order of these checks decides the Source tag: a non-basic wall reports
        // non_basic_wall_kind even when it has a compound structure.
        if (!wallKindIsBasic)
        {
            // Non-basic kinds (Curtain/Stacked) carry no layer claim.
            return new Resolution(null, null, "non_basic_wall_kind");
        }

        if (!hasCompoundStructure)
        {
            // A Basic wall with NO compound structure: nothing to read, no claim.
            return new Resolution(null, null, "no_compound_structure");
        }

        // Layer order does not affect the sum. Only layers flagged structural count, so finish and
        // membrane layers are excluded.
        var structuralWidths = layers.Where(l => l.IsStructural).Select(l => l.WidthFt).ToList();
        // A LayerCount of 0 here distinguishes "compound present, no structural layer" from null,
        // which means there is no compound structure at all.
        if (structuralWidths.Count == 0)
        {
            // Compound structure present but NO Structural layer — claim nothing, but observe 0 layers.
            return new Resolution(null, 0, "no_structure_layer");
        }

        // Sum of all Structural layer widths.
        var compoundSum = structuralWidths.Sum();
        // Example: structural layers of 0.5 ft and 0.25 ft give ThicknessFt 0.75 and LayerCount 2.
        return new Resolution(compoundSum, structuralWidths.Count, "compound_structure_summed");
    }
}
