using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models;

/// <summary>
/// Shaft wire encoding of one level: <c>{id, name, elevationFt}</c>, where ElevationFt is the
/// level's elevation in feet.
/// </summary>
public record ShaftLevelRef(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("elevationFt")] double ElevationFt);
