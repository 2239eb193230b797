using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Outcome of loading a family file into a document, as reported back over the wire.
/// </summary>
public record LoadFamilyResult(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("familyId")] long? FamilyId = null,
    [property: JsonPropertyName("familyName")] string? FamilyName = null,
    [property: JsonPropertyName("alreadyLoaded")] bool AlreadyLoaded = false,
    [property: JsonPropertyName("error")] string? Error = null,
    [property: JsonPropertyName("reloaded")] bool Reloaded = false,
    [property: JsonPropertyName("replacedEmptyShell")] bool ReplacedEmptyShell = false,
    [property: JsonPropertyName("failureScope")] LoadFailureScope FailureScope = LoadFailureScope.None,
    [property: JsonPropertyName("packVersion")] int? PackVersion = null);
