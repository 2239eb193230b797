/*
 * Immutable records that pair each C# property with a fixed JSON key through JsonPropertyName
 * attributes, so serialized output uses those keys whatever naming policy the serializer has.
 * Optional parameters default to null unless the caller supplies a value.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models
{
    /// <summary>
    /// WidthFt is nullable, and WidthUnavailable is an optional string that stays null unless a
    /// caller passes one.
    /// </summary>
    public record WallTypeInfo(
        [property: JsonPropertyName("id")] long Id,
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("kind")] string Kind,
        [property: JsonPropertyName("widthFt")] double? WidthFt,
        [property: JsonPropertyName("widthUnavailable")] string? WidthUnavailable = null);

    /// <summary>
    /// FullName is stored as given rather than built here from FamilyName and TypeName; WidthFt and
    /// HeightFt are null when omitted.
    /// </summary>
    public record FamilySymbolInfo(
        [property: JsonPropertyName("id")] long Id,
        [property: JsonPropertyName("familyName")] string FamilyName,
        [property: JsonPropertyName("typeName")] string TypeName,
        [property: JsonPropertyName("fullName")] string FullName,
        [property: JsonPropertyName("widthFt")] double? WidthFt = null,
        [property: JsonPropertyName("heightFt")] double? HeightFt = null);

    /// <summary>
    /// LevelName is nullable, while Scale and DetailLevel are required.
    /// </summary>
    public record ViewInfo(
        [property: JsonPropertyName("id")] long Id,
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("viewType")] string ViewType,
        [property: JsonPropertyName("levelName")] string? LevelName,
        [property: JsonPropertyName("scale")] int Scale,
        [property: JsonPropertyName("detailLevel")] string DetailLevel);

    /// <summary>
    /// Type defaults to "levels_response", so callers usually pass only RequestId; Levels is null,
    /// not an empty list, when omitted.
    /// </summary>
    public record LevelsResponse(
        [property: JsonPropertyName("requestId")] string RequestId,
        [property: JsonPropertyName("type")] string Type = "levels_response",
        [property: JsonPropertyName("levels")] List<LevelInfo>? Levels = null);

    /// <summary>
    /// Holds both elevations for one level name, so a consumer can compare the requested and actual
    /// values.
    /// </summary>
    public record LevelConflict(
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("requestedElevationFt")] double RequestedElevationFt,
        [property: JsonPropertyName("actualElevationFt")] double ActualElevationFt);

    /// <summary>
    /// Pairs a level name with its error text.
    /// </summary>
    public record LevelFailure(
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("error")] string Error);
}
