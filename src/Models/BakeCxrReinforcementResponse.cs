/*
 * Serializable reply to a bake request that echoes its request id and reports created rebar ids,
 * warnings, failures and loaded families under camelCase JSON keys.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models;

/// <summary>
/// Only RequestId must be passed, and ColumnId defaults to an empty string rather than null.
/// </summary>
public record BakeCxrReinforcementResponse(
	[property: JsonPropertyName("requestId")] string RequestId,
	[property: JsonPropertyName("type")] string Type = "bake_cxr_reinforcement_response",
	[property: JsonPropertyName("columnId")] string? ColumnId = "",
	[property: JsonPropertyName("createdRebarIds")] List<long>? CreatedRebarIds = null,
	[property: JsonPropertyName("warnings")] List<string>? Warnings = null,
	[property: JsonPropertyName("failures")] List<CxrBakeFailure>? Failures = null,
	[property: JsonPropertyName("loadedFamilies")] List<string>? LoadedFamilies = null
);
