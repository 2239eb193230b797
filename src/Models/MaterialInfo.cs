/*
 * Defines the JSON shape of a material listing: MaterialInfo describes one material, and
 * MaterialsResponse wraps a list of them under a type tag and a request id.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models;

/// <summary>
/// The four optional members use JsonIgnore Never, so an absent class or asset id is written as an
/// explicit null instead of being omitted.
/// </summary>
public record MaterialInfo(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("category")] string Category,
    [property: JsonPropertyName("materialClass")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] string? MaterialClass = null,
    [property: JsonPropertyName("appearanceAssetId")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] long? AppearanceAssetId = null,
    [property: JsonPropertyName("structuralAssetId")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] long? StructuralAssetId = null,
    [property: JsonPropertyName("thermalAssetId")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] long? ThermalAssetId = null);

/// <summary>
/// Type defaults to the materials_response tag, and Materials defaults to null, not to an empty
/// list.
/// </summary>
public record MaterialsResponse(
    [property: JsonPropertyName("requestId")] string RequestId,
    [property: JsonPropertyName("type")] string Type = "materials_response",
    [property: JsonPropertyName("materials")] List<MaterialInfo>? Materials = null);
