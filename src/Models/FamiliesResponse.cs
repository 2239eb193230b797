/*
 * Reply to a families request that echoes its request id and maps string keys to lists of family
 * symbol infos, null by default.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models;

public record FamiliesResponse(
	[property: JsonPropertyName("requestId")] string RequestId,
	[property: JsonPropertyName("type")] string Type = "families_response",
	[property: JsonPropertyName("families")] Dictionary<string, List<FamilySymbolInfo>>? Families = null
);
