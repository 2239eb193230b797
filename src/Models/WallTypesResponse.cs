/*
 * Reply to a wall types request echoing its request id, with a fixed type tag and an optional
 * WallTypeInfo list.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models;

public record WallTypesResponse(
	[property: JsonPropertyName("requestId")] string RequestId,
	[property: JsonPropertyName("type")] string Type = "wall_types_response",
	[property: JsonPropertyName("wallTypes")] List<WallTypeInfo>? WallTypes = null
);
