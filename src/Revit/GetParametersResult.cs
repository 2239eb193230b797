/*
 * Carries the outcome of a parameter read as JSON, with each property's wire name fixed by its
 * JsonPropertyName attribute.
 */
using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Only Success is required; the element id, category, parameter list and error all default to
/// null.
/// </summary>
public record GetParametersResult(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("elementId")] long? ElementId = null,
    [property: JsonPropertyName("category")] string? Category = null,
    [property: JsonPropertyName("parameters")] List<ParameterInfo>? Parameters = null,
    [property: JsonPropertyName("error")] string? Error = null
);
