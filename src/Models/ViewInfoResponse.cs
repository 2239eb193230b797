/*
 * Reply to a view info request, echoing the request id and carrying one optional ViewInfo, null
 * when not set.
 */
using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models;

public record ViewInfoResponse(
	[property: JsonPropertyName("requestId")] string RequestId,
	[property: JsonPropertyName("type")] string Type = "view_info_response",
	[property: JsonPropertyName("view")] ViewInfo? View = null
);
