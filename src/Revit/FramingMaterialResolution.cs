using System;
using System.Linq;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Infere se um elemento de estrutura (framing) é de concreto, madeira ou metal
/// a partir de pistas do material e da família.
/// </summary>
public static class FramingMaterialResolution
{
    /// <summary>
    /// Classifica a partir das 4 pistas disponíveis, em ordem de confiança:
    /// <para/>
    /// <paramref name="structuralAssetClass"/> — classe do StructuralAsset do material.
    /// É a fonte canônica quando o material tem um StructuralAsset definido.
    /// <para/>
    /// <paramref name="materialClass"/> — categoria do material (Material.MaterialClass), mais
    /// confiável que o nome, usada quando o StructuralAsset não decide.
    /// <para/>
    /// <paramref name="materialName"/> e <paramref name="familyName"/> — último recurso textual.
    /// <para/>
    /// Se nenhum indício for reconhecido, devolve <see cref="FramingMaterialKind.Unknown"/>.
    /// </summary>
    public static FramingMaterialKind Classify(string structuralAssetClass, string materialClass, string materialName, string familyName)
    {
        // Only an exact, trimmed match decides here. Null or any other value falls through to the
        // text hints.
        string asset = (structuralAssetClass ?? "").Trim();
        if (asset.Equals("Concrete", StringComparison.OrdinalIgnoreCase)) return FramingMaterialKind.Concrete;
        if (asset.Equals("Wood", StringComparison.OrdinalIgnoreCase)) return FramingMaterialKind.Wood;
        if (asset.Equals("Metal", StringComparison.OrdinalIgnoreCase)) return FramingMaterialKind.Metal;

        string matClass = materialClass ?? "";
        // Concrete is tested before wood and metal, so text naming both concrete and steel
        // resolves to Concrete.
        if (ContainsAny(matClass, ConcreteHints)) return FramingMaterialKind.Concrete;
        if (ContainsAny(matClass, WoodHints)) return FramingMaterialKind.Wood;
        if (ContainsAny(matClass, MetalHints)) return FramingMaterialKind.Metal;

        // The space keeps the end of the material name and the start of the family name from
        // joining into a false hint.
        string combined = (materialName ?? "") + " " + (familyName ?? "");
        if (ContainsAny(combined, ConcreteHints)) return FramingMaterialKind.Concrete;
        if (ContainsAny(combined, WoodHints)) return FramingMaterialKind.Wood;
        if (ContainsAny(combined, MetalHints)) return FramingMaterialKind.Metal;

        return FramingMaterialKind.Unknown;
    }

    /// <summary>
    /// OrdinalIgnoreCase does not fold accents, so "béton" and "beton" are both listed. "hormig" is
    /// a stem that matches with or without the accent.
    /// </summary>
    private static readonly string[] ConcreteHints = { "concrete", "hormig", "béton", "beton" };
    private static readonly string[] WoodHints = { "wood", "timber", "lumber", "madera", "bois" };
    private static readonly string[] MetalHints = { "metal", "steel", "aluminum", "aluminium", "acero", "acier" };

    private static bool ContainsAny(string haystack, string[] needles)
    {
        return needles.Any(n => haystack.Contains(n, StringComparison.OrdinalIgnoreCase));
    }

    public enum FramingMaterialKind
    {
        Concrete,
        Wood,
        Metal,
        Unknown,
    }
}
