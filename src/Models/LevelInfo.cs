using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models;

/// <summary>
/// ONE project level {Id, Name, Elevation, IsStructural}, with an optional ProjectElevation
/// that is omitted on the wire when null.
/// </summary>
public record LevelInfo(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("elevation")] double Elevation,
    [property: JsonPropertyName("isStructural")] bool IsStructural,
    [property: JsonPropertyName("projectElevation"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? ProjectElevation = null);
