using System.Text.Json.Nodes;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// <c>duplicate_material</c> — a new material, copied from one that exists.
///
/// A clone may <em>share</em> the source's asset elements rather than copying them, so an appearance
/// cloned and then recoloured restyles the source too. That is disclosed on the wire —
/// <c>sharedAssets</c> names which of appearance / structural / thermal the clone holds in common with
/// the source; it is never withheld, because a reader who could not see it would conclude
/// <c>recolour_material</c> had done it.
///
/// Pure rules — the source reference and the new name/class, and the disclosure — computed without the
/// Revit host so they can be exercised in plain tests; <see cref="MaterialDuplicateService"/> holds the
/// Revit side. A duplicate is a new element: it gets a <em>fresh</em> <c>revitId</c>, the source's handle
/// is unchanged.
/// </summary>
internal static class DuplicateMaterialPlan
{
    /// <summary>The suggestions a failed source name carries — enough to point the next call at the
    /// right name rather than list the whole material library.</summary>
    internal const int MaxSuggestions = 5;

    /// <summary>Which material to copy, from the request.</summary>
    internal readonly record struct Source(long? Id, string? Name);

    /// <summary>A material's name, class, and asset references — read both before the copy (to find the
    /// source, and so the result can say whether it shares an asset) and after it (on the material that was
    /// made).</summary>
    /// <remarks>The asset references are <c>long?</c> because a material need not hold an asset of a
    /// given kind at all. Equality of two handles is meaningful where both are present: two materials
    /// holding the <em>same</em> asset element share it, which is the fact under report.</remarks>
    internal readonly record struct MaterialRead(
        long Id, string Name, string? MaterialClass,
        long? AppearanceAssetId, long? StructuralAssetId, long? ThermalAssetId);

    /// <summary><c>sourceMaterialId</c> and <c>sourceMaterialName</c> are each optional individually and
    /// one of the two is required — i.e. exactly one of them must actually be supplied. A present-but-
    /// malformed id (non-positive or non-integer) is rejected outright, never silently treated as
    /// absent, because the caller asked for that specific id.</summary>
    /// <exception cref="ArgumentException">Neither or both are supplied, or one is supplied malformed.</exception>
    internal static Source ParseSource(JsonNode? node)
    {
        var idNode      = node?["sourceMaterialId"];
        var nameNode    = node?["sourceMaterialName"];
        var explicitId  = (idNode as JsonValue)?.TryGetValue<long>(out var siId)   == true ? siId     : (long?)null;
        // A whitespace-only name becomes null here. Because its node is present, the check below
        // then rejects it instead of falling through to the id.
        var explicitName = (nameNode as JsonValue)?.TryGetValue<string>(out var siName) == true && !string.IsNullOrWhiteSpace(siName) ? siName.Trim() : null;
        // `is null or <= 0` binds to explicitId alone, so a present id that is zero, negative, a
        // fraction or a numeric string is rejected rather than treated as absent. A JSON null
        // comes back as a null node, so it counts as not supplied.
        if (idNode is not null && explicitId is null or <= 0)
            throw new ArgumentException("duplicate_material's 'sourceMaterialId', when given, must be a positive integer.");
        if (nameNode is not null && explicitName is null)
            throw new ArgumentException("duplicate_material's 'sourceMaterialName', when given, must be a non-empty string.");
        // Comparing the two presence flags rejects both "neither" and "both". For example, id 12
        // together with name "Brick" gives true == true and throws.
        if ((explicitId is not null) == (explicitName is not null))
            throw new ArgumentException("duplicate_material needs exactly one of 'sourceMaterialId' or 'sourceMaterialName'.");
        return new Source(explicitId, explicitName);
    }

    /// <summary>The characters Revit refuses in a material name.</summary>
    internal static readonly char[] ProhibitedNameChars =
        ['{', '}', '[', ']', '|', ';', '<', '>', '?', '`', '~'];

    /// <summary>The new name — required, hard-failed through <see cref="GeometryWritePlan.RequireName"/>.</summary>
    /// <exception cref="ArgumentException">Missing, empty, or containing a name Revit will not store.</exception>
    internal static string NewName(JsonNode? node)
    {
        var name = GeometryWritePlan.RequireName(node, "newName", "duplicate_material");
        // Distinct names each offending character once. For example, "A[1][2]" reports "[ ]".
        var bad = name.Where(ProhibitedNameChars.Contains).Distinct().ToList();
        if (bad.Count > 0)
            throw new ArgumentException(
                $"duplicate_material's 'newName' cannot contain {string.Join(" ", bad)} " +
                $"(Revit refuses {string.Join(" ", ProhibitedNameChars)} in a material name).");
        return name;
    }

    /// <summary>Null when <c>materialClass</c> is absent — a duplicate inherits its source's class, so
    /// the clone already <em>is</em> the right class; present, it must be a non-empty string, trimmed
    /// (the case stays the caller's).</summary>
    /// <exception cref="ArgumentException">Present but not a non-empty string (invalid_params).</exception>
    internal static string? OptionalClass(JsonNode? node)
    {
        var node2 = node?["materialClass"];
        // An explicit JSON null also lands here, so the clone keeps its source's class.
        if (node2 is null)
            return null;
        // A number or other non-string value fails TryGetValue and is rejected below as if empty.
        var text = (node2 as JsonValue)?.TryGetValue<string>(out var s) == true ? s : null;
        if (string.IsNullOrWhiteSpace(text))
            throw new ArgumentException("duplicate_material's 'materialClass', when given, must be a non-empty string.");
        // Only surrounding whitespace is removed. "  Concrete " becomes "Concrete", with its case
        // unchanged.
        return text.Trim();
    }

    /// <summary>Called on "No material named", naming at most <see cref="MaxSuggestions"/> close matches,
    /// shortest first.</summary>
    internal static IReadOnlyList<string> CloseNames(IEnumerable<string> names, string name) =>
        names.Where(n => n.Contains(name, StringComparison.OrdinalIgnoreCase))
             .OrderBy(n => n.Length).ThenBy(n => n, StringComparer.OrdinalIgnoreCase)
             .Take(MaxSuggestions)
             .ToList();

    /// <summary>The adviser's line — when a class was asked for, that is a statement of what will be true,
    /// not an observation of what was.</summary>
    internal static string Summary(string sourceName, string newName, string? materialClass) =>
        $"Duplicate material “{sourceName}” as “{newName}”" +
        (materialClass is null ? "." : $", with class “{materialClass}”.");

    /// <summary>
    /// The closing hint is always appended, so a message with no close names still tells the caller
    /// how to resolve a source.
    /// </summary>
    internal static string SourceNotFound(string name, IReadOnlyList<string> closeNames) =>
        $"No material is named '{name}'; nothing was duplicated." +
        (closeNames.Count > 0
            ? $" Close names: {string.Join(", ", closeNames.Select(n => $"'{n}'"))}."
            : "") +
        @" A source resolves by its exact name (case-insensitive) or by sourceMaterialId.";

    /// <summary>
    /// The listed ids let the caller pick one and retry with sourceMaterialId.
    /// </summary>
    internal static string SourceAmbiguous(string name, IReadOnlyList<long> ids) =>
        $"'{name}' matches {ids.Count} materials (ids {string.Join(", ", ids)}); nothing was duplicated. " +
        @"Pass sourceMaterialId.";

    /// <summary>
    /// A null category means no element has this id at all. A non-null category means the element
    /// exists but is of another kind.
    /// </summary>
    internal static string NotAMaterial(long id, string? category) =>
        (category is null ? $"No element with id {id}" : $"Element {id} is not a material ({category})") +
        "; nothing was duplicated.";

    /// <summary>
    /// Names must be unique, so this is a hard failure and never an automatic rename.
    /// </summary>
    internal static string NameTaken(string existing) =>
        $"A material named '{existing}' already exists, and material names must be unique. " +
        "Pick another newName.";

    /// <summary>The wire result — the clone's read (its one fresh handle) and the source's handles, so
    /// the adviser can see, rather than infer, which assets the two now hold in common.</summary>
    internal static Dictionary<string, object?> Result(MaterialRead created, MaterialRead source)
    {
        // Named per kind, not as one flag — an appearance shared and a thermal made fresh is a
        // different state from "are they the same material", and the wire should not collapse the two.
        // An id unset on either side shares nothing.
        List<string> shared = [];
        // The pattern requires the clone's id to be present, and comparing a long with a long? is
        // false when the source's is null. So 7 and 7 is shared, while null and null is not.
        if (created.AppearanceAssetId is { } ca && ca == source.AppearanceAssetId) shared.Add("appearance");
        if (created.StructuralAssetId is { } cs && cs == source.StructuralAssetId) shared.Add("structural");
        if (created.ThermalAssetId is { } ct && ct == source.ThermalAssetId) shared.Add("thermal");
        // A successful duplicate always makes exactly one element, so changed is fixed at 1 and
        // matches changedIds.
        return new Dictionary<string, object?>
        {
            ["changed"] = 1,
            ["materialId"] = created.Id,
            ["name"] = created.Name,
            ["materialClass"] = created.MaterialClass,
            ["source"] = new Dictionary<string, object?>
            {
                ["materialId"] = source.Id,
                ["name"] = source.Name,
                ["materialClass"] = source.MaterialClass,
            },
            // Each is null when the material holds no asset of the kind — a disclosure of fact, not an
            // omission.
            ["appearanceAssetId"] = created.AppearanceAssetId,
            ["structuralAssetId"] = created.StructuralAssetId,
            ["thermalAssetId"] = created.ThermalAssetId,
            ["sharedAssets"] = shared,
            // The one element the duplicate created.
            ["changedIds"] = new List<long> { created.Id },
        };
    }
}
