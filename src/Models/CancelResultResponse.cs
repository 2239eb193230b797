using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models;

/// <summary>
/// Callers pass RequestId and Outcome; Type keeps its fixed default.
/// </summary>
public record CancelResultResponse(
    // Echoed from the matching cancel_request frame.
    [property: JsonPropertyName("requestId")] string RequestId,
    [property: JsonPropertyName("outcome")] string Outcome,
    [property: JsonPropertyName("type")] string Type = "cancel_result");
