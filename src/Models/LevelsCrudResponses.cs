/*
 * Response records for creating and updating levels, each echoing the caller's requestId and
 * carrying a fixed type tag plus optional result lists, serialized under the camel-case keys given
 * by the JsonPropertyName attributes.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models;

/// <summary>
/// Only RequestId must be supplied; Type defaults to the create_levels_response tag and every list
/// defaults to null, while Coincident reuses the conflict record shape.
/// </summary>
public record CreateLevelsResponse(
    [property: JsonPropertyName("requestId")] string RequestId,
    [property: JsonPropertyName("type")] string Type = "create_levels_response",
    [property: JsonPropertyName("created")] List<LevelInfo>? Created = null,
    [property: JsonPropertyName("existing")] List<LevelInfo>? Existing = null,
    [property: JsonPropertyName("conflicts")] List<LevelConflict>? Conflicts = null,
    [property: JsonPropertyName("failures")] List<LevelFailure>? Failures = null,
    [property: JsonPropertyName("coincident")] List<LevelConflict>? Coincident = null
);

/// <summary>
/// Entries under notFound hold the level name with its numeric Revit element id.
/// </summary>
public record LevelUpdateMiss(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("revitElementId")] long RevitElementId
);

/// <summary>
/// Type defaults to the update_levels_response tag, and each list stays null unless set.
/// </summary>
public record UpdateLevelsResponse(
    [property: JsonPropertyName("requestId")] string RequestId,
    [property: JsonPropertyName("type")] string Type = "update_levels_response",
    [property: JsonPropertyName("updated")] List<LevelInfo>? Updated = null,
    [property: JsonPropertyName("notFound")] List<LevelUpdateMiss>? NotFound = null,
    [property: JsonPropertyName("conflicts")] List<LevelFailure>? Conflicts = null,
    [property: JsonPropertyName("failures")] List<LevelFailure>? Failures = null
);
