/*
 * Defines the JSON shape of per-layer material results, with each property name fixed by an
 * attribute.
 */
using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models;

/// <summary>
/// Material and MaterialReason are marked JsonIgnore Never, so they are written as explicit nulls
/// instead of being dropped, even under null-ignoring serializer options.
/// </summary>
public record LayerResult(
    [property: JsonPropertyName("index")] int Index,
    [property: JsonPropertyName("materialResolved")] bool MaterialResolved,
    [property: JsonPropertyName("materialName")] string? MaterialName,
    [property: JsonPropertyName("materialId")] long? MaterialId,
    [property: JsonPropertyName("material")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] ResolvedMaterial? Material = null,
    [property: JsonPropertyName("materialReason")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] string? MaterialReason = null);

/// <summary>
/// MatchedBy is a free string, and nothing here limits its values.
/// </summary>
public record ResolvedMaterial(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("matchedBy")] string MatchedBy);
