using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Outcome of duplicating an element type, as reported back over the wire.
/// </summary>
public record DuplicateTypeResult(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("newTypeId")] long? NewTypeId = null,
    [property: JsonPropertyName("newTypeName")] string? NewTypeName = null,
    [property: JsonPropertyName("alreadyExisted")] bool AlreadyExisted = false,
    [property: JsonPropertyName("error")] string? Error = null);
