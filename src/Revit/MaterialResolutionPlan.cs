namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Decides which document material each wall layer is told to use from the
/// material the client named: by id, by exact name, or by the one material
/// whose name contains it, and without ever changing documents.
/// 
/// Nothing here is allowed to pick one of several hits by guesswork. Every
/// material is decided before any document is changed, and a refusal changes
/// nothing. Pure, so the rule is tested; it takes materials and hands back
/// answers, and asks Revit nothing.
/// </summary>
internal static class MaterialResolutionPlan
{
    /// <summary>Revit's own id for "no material" in a material slot.</summary>
    internal const long NoMaterialId = -1L;

    /// <summary>An id that named a material in the document.</summary>
    internal const string ById = "id";

    /// <summary>A name that named a material exactly, or exactly up to letter case.</summary>
    internal const string Exact = "exact";

    /// <summary>A name found inside the name of exactly one material.</summary>
    internal const string Fuzzy = "fuzzy";

    /// <summary>No name was sent, so no material is asked for.</summary>
    internal const string NoneRequested = "none_requested";

    /// <summary>How many similar names a refusal sends back. Plenty to pick from.</summary>
    internal const int CandidateCap = 10;

    /// <summary>
    /// Decide every layer, and say why if any cannot be. Nothing is changed
    /// yet, whatever this returns.
    /// </summary>
    internal static (IReadOnlyList<Resolution>? Resolutions, string? Refusal) ResolveAll(
        IReadOnlyList<(long? MaterialId, string? MaterialName)> layers,
        IReadOnlyList<Candidate> materials)
    {
        // Every layer is checked, even after a refusal, so one answer can name every bad layer
        // instead of only the first.
        var resolutions = new List<Resolution>(layers.Count);
        var refusals = new List<string>();

        for (var index = 0; index < layers.Count; index++)
        {
            var (resolution, refusal) =
                Resolve(index, layers[index].MaterialId, layers[index].MaterialName, materials);
            if (refusal is not null)
            {
                refusals.Add(refusal);
                // A refused layer adds no resolution. That is harmless because any refusal
                // discards the whole list.
                continue;
            }

            resolutions.Add(resolution);
        }

        // A single refusal voids the entire plan, so callers never get a partial set to apply.
        // When this returns resolutions, they match the layers one for one, in order, and Summary
        // indexes layers by that position.
        return refusals.Count == 0
            ? (resolutions, null)
            : (null, "Material not resolved, nothing was changed: "
                + string.Join("; ", refusals) + ".");
    }

    /// <summary>Decide one layer. The refusal explains it; null means it resolved.</summary>
    internal static (Resolution Resolution, string? Refusal) Resolve(
        int index,
        long? materialId,
        string? materialName,
        IReadOnlyList<Candidate> materials)
    {
        // An empty name counts the same as no name.
        var named = !string.IsNullOrEmpty(materialName);

        if (materialId is { } id)
        {
            // The id -1 together with a name is contradictory and is refused, not settled in
            // favour of either one.
            if (id == NoMaterialId)
            {
                return named
                    ? (default, $"layer {index}: materialId -1 means no material, but materialName is "
                        + $"'{materialName}'. Send one of them")
                    : (Resolution.None, null);
            }

            // An id is matched only by id. Anything other than a single hit refuses, and no name
            // match is tried.
            var hits = materials.Where(material => material.Id == id).ToList();
            return hits.Count == 1
                ? (Resolution.Of(hits[0], ById), null)
                : (default, $"layer {index}: materialId {id} is not a material in this document "
                    + "(name matching is not tried for an id)");
        }

        // With no id and a null or empty name, the layer gets no material.
        if (!named)
        {
            return (Resolution.None, null);
        }

        var name = materialName!;
        // A whitespace-only name is refused. Used as a substring, it would match any name
        // containing a space.
        if (string.IsNullOrWhiteSpace(name))
        {
            return (default, $"layer {index}: materialName is only whitespace. Send \"\" (or omit it) "
                + "for no material");
        }

        // A case-sensitive match goes first, so "Brick" still picks "Brick" when "BRICK" also
        // exists.
        var exact = materials
            .Where(material => string.Equals(material.Name, name, StringComparison.Ordinal))
            .ToList();
        if (exact.Count == 1)
        {
            return (Resolution.Of(exact[0], Exact), null);
        }

        // If two materials share the exact name, this finds at least both and so refuses below
        // rather than picking one.
        var different = materials
            .Where(material => string.Equals(material.Name, name, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (different.Count == 1)
        {
            return (Resolution.Of(different[0], Exact), null);
        }

        if (different.Count > 1)
        {
            return (default, $"layer {index}: materialName '{name}' matches {different.Count} materials "
                + $"exactly except for case: {List(different)}. Send materialId");
        }

        // The substring match is tried only after every exact match has failed. "Concrete" inside
        // both "Concrete, Cast" and "Concrete, Precast" is refused, with both listed.
        var similar = materials
            .Where(material => material.Name.Contains(name, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (similar.Count == 1)
        {
            return (Resolution.Of(similar[0], Fuzzy), null);
        }

        return similar.Count == 0
            ? (default, $"layer {index}: no material is named '{name}' or has it in its name. "
                + "Send an existing material's name or materialId")
            : (default, $"layer {index}: materialName '{name}' has no exact match and is in the names of "
                + $"{similar.Count} materials: {List(similar)}. Send the exact name or materialId");
    }

    /// <summary>What the client reads back once the assemblies are changed.</summary>
    internal static string Summary(
        IReadOnlyList<Resolution> resolutions,
        IReadOnlyList<(long? MaterialId, string? MaterialName)> layers) =>
        "Materials: " + string.Join("; ", resolutions.Select((resolution, i) =>
            resolution.MaterialName is null
                ? $"layer {i}: no material"
                : resolution.MatchedBy == Fuzzy
                    ? $"layer {i}: {resolution.MaterialName} (closest match for '{layers[i].MaterialName}')"
                    : $"layer {i}: {resolution.MaterialName}"));

    /// <summary>A handful of the closest names, id next to each.</summary>
    private static string List(IReadOnlyList<Candidate> candidates)
    {
        // Shortest names come first, as the nearest to what was typed. Name and then id break
        // ties, so the same input always lists the same way.
        var shown = candidates
            .OrderBy(material => material.Name.Length)
            .ThenBy(material => material.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(material => material.Id)
            .Take(CandidateCap)
            .Select(material => $"'{material.Name}' (id {material.Id})");
        // With 14 candidates, 10 are shown and ", and 4 more" is added.
        var more = candidates.Count > CandidateCap
            ? $", and {candidates.Count - CandidateCap} more"
            : "";
        return string.Join(", ", shown) + more;
    }

    internal readonly record struct Candidate(long Id, string Name);

    /// <summary>
    /// What a layer should be made of. MaterialName null means no material,
    /// and the name is the material's own name as the document spells it:
    /// never the caller's.
    /// </summary>
    internal readonly record struct Resolution(long? MaterialId, string? MaterialName, string? MatchedBy, string? Reason)
    {
        /// <summary>
        /// Also used for id -1, so an explicit "no material" reads back as none_requested.
        /// </summary>
        internal static Resolution None =>
            new(null, null, null, NoneRequested);

        internal static Resolution Of(Candidate material, string matchedBy) =>
            new(material.Id, material.Name, matchedBy, null);
    }
}
