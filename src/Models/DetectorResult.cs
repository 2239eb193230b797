using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models;

/// <summary>
/// One detector finding. <c>measured</c>/<c>expected</c> stay dynamic JSON.
/// </summary>
public record DetectorResult(
    [property: JsonPropertyName("check")] string Check,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("code")] string? Code = null,
    [property: JsonPropertyName("elementIds")] List<long>? ElementIds = null,
    [property: JsonPropertyName("measured")] Dictionary<string, JsonElement>? Measured = null,
    [property: JsonPropertyName("expected")] Dictionary<string, JsonElement>? Expected = null);
