using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models;

/// <summary>
/// Sent when a live batch is refused because the plugin build needs an update.
/// </summary>
public record UpdateRequiredResponse(
    // The batch's own requestId.
    [property: JsonPropertyName("requestId")] string RequestId,
    [property: JsonPropertyName("type")] string Type = "update_required",
    [property: JsonPropertyName("status")] string Status = "update_required",
    [property: JsonPropertyName("latestVersion")] string? LatestVersion = null,
    [property: JsonPropertyName("updateUrl")] string? UpdateUrl = null);
