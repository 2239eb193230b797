/*
 * Carries the outcome of a parameter write as JSON under the wire names set by its attributes.
 */
using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Only Success is required; SetCount and Unchanged default to zero, and Errors and Error to null.
/// </summary>
public record SetParametersResult(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("setCount")] int SetCount = 0,
    [property: JsonPropertyName("errors")] List<string>? Errors = null,
    [property: JsonPropertyName("error")] string? Error = null,
    [property: JsonPropertyName("unchanged")] int Unchanged = 0
);
