namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Pure (Revit-free) decision core for converting a resolved structural concrete
/// compressive strength (<c>f′c</c>, MPa) into the deterministic, name-encoded concrete Revit
/// <c>Material</c> name it should drive (reuse-by-name, no new material while a matching one exists).
/// </summary>
public static class StructuralConcreteResolution
{
    /// <summary>
    /// Resolve the deterministic, name-encoded Revit concrete material name for a given f′c (MPa) and
    /// concrete kind. Two authors at the same f′c (and kind) resolve to the SAME material:
    ///
    /// <code>Dralelor Concrete 30 MPa (RC)</code>
    /// </summary>
    /// <remarks>
    /// The kind suffix is carried in the name ("RC" / "Plain") so a reinforced and a plain/mass
    /// element at the same f′c do not collide.
    /// </remarks>
    public static string MaterialName(double fcMpa, ConcreteKind kind)
    {
        // The invariant culture with "0.###" keeps the name the same in every locale and rounds to
        // three decimals: 30 → "30", 32.5 → "32.5", 27.58621 → "27.586". Strengths that differ
        // only past the third decimal therefore share one material.
        var mpa = fcMpa.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        return $"Dralelor Concrete {mpa} MPa ({(kind == ConcreteKind.Reinforced ? "RC" : "Plain")})";
    }

    /// <summary>
    /// The concrete material kind parsed from a declaration string:
    /// plain/pc/mass/unreinforced/cyclopean ⇒ <see cref="ConcreteKind.Plain"/>; anything else
    /// (including null/empty) ⇒ <see cref="ConcreteKind.Reinforced"/>.
    /// </summary>
    public static ConcreteKind ParseKind(string? kind)
    {
        // Trimming and lowercasing make " Plain " and "PC" match. Any unrecognised spelling falls
        // through to Reinforced.
        var normalized = (kind ?? string.Empty).Trim().ToLowerInvariant();
        return normalized switch
        {
            "plain" or "pc" or "mass" or "unreinforced" or "cyclopean" => ConcreteKind.Plain,
            _ => ConcreteKind.Reinforced,
        };
    }

    /// <summary>The concrete material kind (RC vs plain/mass).</summary>
    public enum ConcreteKind
    {
        Reinforced,
        Plain,
    }
}
