using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models;

public record CapabilitiesResponse(
    // Echoed from the matching query frame.
    [property: JsonPropertyName("requestId")] string RequestId,
    [property: JsonPropertyName("type")] string Type = "capabilities_response",
    [property: JsonPropertyName("door")] string? Door = null,
    [property: JsonPropertyName("plugin")] Dictionary<string, object?>? Plugin = null,
    [property: JsonPropertyName("actions")] List<Dictionary<string, object?>>? Actions = null,
    [property: JsonPropertyName("placementKinds")] List<string>? PlacementKinds = null,
    [property: JsonPropertyName("placementReport")] Dictionary<string, object?>? PlacementReport = null,
    [property: JsonPropertyName("bundledFamilies")] Dictionary<string, object?>? BundledFamilies = null)
{
    /// <summary>
    /// The indexer throws KeyNotFoundException if any of the six keys is missing. A value of
    /// another runtime type becomes null through as; for example, a List&lt;object&gt; under
    /// "actions" yields null Actions.
    /// </summary>
    public static CapabilitiesResponse FromSnapshot(
        string requestId, Dictionary<string, object?> snapshot) => new(
            requestId,
            Door: snapshot["door"] as string,
            Plugin: snapshot["plugin"] as Dictionary<string, object?>,
            Actions: snapshot["actions"] as List<Dictionary<string, object?>>,
            PlacementKinds: snapshot["placementKinds"] as List<string>,
            PlacementReport: snapshot["placementReport"] as Dictionary<string, object?>,
            BundledFamilies: snapshot["bundledFamilies"] as Dictionary<string, object?>);
}
