using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models;

/// <summary>
/// Type has a fixed default, so callers normally pass only RequestId.
/// </summary>
public record QueryRefusedResponse(
    // Echoed from the matching query frame.
    [property: JsonPropertyName("requestId")] string RequestId,
    [property: JsonPropertyName("type")] string Type = "query_refused",
    [property: JsonPropertyName("status")] string Status = "");
