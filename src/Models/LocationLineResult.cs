using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models;

/// <summary>
/// Pick-location-line response.
/// </summary>
public record LocationLineResult(
    [property: JsonPropertyName("value")] int Value,
    [property: JsonPropertyName("label")] string Label);
