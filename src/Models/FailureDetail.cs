/*
 * Immutable record describing one failure, serialized with fixed camelCase JSON names; Index,
 * Action and Error are required and every other field defaults to null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models;

/// <summary>
/// Family fields and the FamilyNearMiss list with its separate count are plain optional values;
/// unlike Detail, they have no ignore condition, so a null one is written as null unless the
/// serializer options say otherwise.
/// </summary>
public record FailureDetail(
    [property: JsonPropertyName("index")] int Index,
    [property: JsonPropertyName("action")] string Action,
    [property: JsonPropertyName("error")] string Error,
    [property: JsonPropertyName("code")] string? Code = null,
    [property: JsonPropertyName("bimElementId")] string? BimElementId = null,
    [property: JsonPropertyName("label")] string? Label = null,
    [property: JsonPropertyName("familyRequested")] string? FamilyRequested = null,
    [property: JsonPropertyName("familyKind")] string? FamilyKind = null,
    [property: JsonPropertyName("familySource")] string? FamilySource = null,
    [property: JsonPropertyName("familyNearMiss")] IReadOnlyList<string>? FamilyNearMiss = null,
    [property: JsonPropertyName("familyNearMissCount")] int? FamilyNearMissCount = null,
    [property: JsonPropertyName("familyRequestedIsLoaded")] bool? FamilyRequestedIsLoaded = null,
    // Open bag of extra failure fields. IgnoreCondition.WhenWritingNull keeps
    // the field omitted when it is not set.
    [property: JsonPropertyName("detail")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyDictionary<string, object?>? Detail = null);
