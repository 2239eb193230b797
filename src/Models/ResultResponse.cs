using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models;

/// <summary>
/// Outgoing result envelope. <c>type</c> defaults to <c>"result"</c> and
/// <c>status</c> to <c>"done"</c>.
/// </summary>
public record ResultResponse(
    [property: JsonPropertyName("requestId")] string RequestId,
    [property: JsonPropertyName("type")] string Type = "result",
    [property: JsonPropertyName("status")] string Status = "done",
    [property: JsonPropertyName("modelChanged")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? ModelChanged = null,
    [property: JsonPropertyName("summary")] ResultSummary? Summary = null,
    [property: JsonPropertyName("failures")] List<FailureDetail>? Failures = null,
    [property: JsonPropertyName("created")] List<CreatedElement>? Created = null,
    [property: JsonPropertyName("missingBimElementIds")] List<string>? MissingBimElementIds = null,
    [property: JsonPropertyName("loadedFamilies")] List<string>? LoadedFamilies = null,
    [property: JsonPropertyName("audit")] BatchAudit? Audit = null,
    [property: JsonPropertyName("detectors")] List<DetectorResult>? Detectors = null,
    [property: JsonPropertyName("answeredFrom")] AnsweredFrom? AnsweredFrom = null,
    [property: JsonPropertyName("replaced")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] List<long>? Replaced = null,
    [property: JsonPropertyName("replacedNote")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ReplacedNote = null,
    [property: JsonPropertyName("applyId")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ApplyId = null,
    [property: JsonPropertyName("chunk")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] BatchChunk? Chunk = null,
    [property: JsonPropertyName("partsVisibilityNote")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? PartsVisibilityNote = null,
    [property: JsonPropertyName("stoppedBy")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? StoppedBy = null,
    [property: JsonPropertyName("notAttempted")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? NotAttempted = null);
