/*
 * Records for grid results, where each entry names a grid by label and carries either its numeric
 * id, a conflict reason or an error message, mapped to camel-case JSON keys.
 */
using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models;

public record GridInfo(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("label")] string Label
);

public record GridConflict(
    [property: JsonPropertyName("label")] string Label,
    [property: JsonPropertyName("reason")] string Reason
);

public record GridFailure(
    [property: JsonPropertyName("label")] string Label,
    [property: JsonPropertyName("error")] string Error
);
