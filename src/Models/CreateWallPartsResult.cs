using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models;

/// <summary>
/// Structured result of the createWallParts command: the host wall reference,
/// whether parts were created, and the per-layer results.
/// </summary>
public record CreateWallPartsResult(
    [property: JsonPropertyName("ownerRef")] string OwnerRef,
    [property: JsonPropertyName("partsCreated")] bool PartsCreated,
    [property: JsonPropertyName("layers")] List<CreateWallPartsLayer> Layers);

/// <summary>
/// Per-layer result of createWallParts: the layer index and how many parts the
/// layer holds.
/// </summary>
public record CreateWallPartsLayer(
    [property: JsonPropertyName("layerIndex")] int LayerIndex,
    [property: JsonPropertyName("leafCount")] int LeafCount);
