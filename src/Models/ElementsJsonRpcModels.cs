/*
 * Defines immutable reply messages that System.Text.Json serializes under the camel-case names set
 * by each JsonPropertyName attribute. Each response record takes the caller's requestId, so a
 * reply can be matched to its request. It also takes a type field whose default fixes the message
 * kind, and an optional payload that defaults to null or, for the error reply, to an empty string.
 * DocumentInfo writes its synced element count twice, under syncedElementCount and
 * ctaiElementCount. The second comes from a getter-only property, so the two values always agree,
 * and that property is not set when JSON is deserialized.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models;

// ---- elements/query response -------------------------------------------

public record ElementsQueryResponse(
    [property: JsonPropertyName("requestId")] string RequestId,
    [property: JsonPropertyName("type")] string Type = "elements_response",
    [property: JsonPropertyName("elements")] List<ElementQueryItem>? Elements = null
);

// ---- document/get_info response ----------------------------------------

public record DocumentInfo(
    [property: JsonPropertyName("creationGuid")] string CreationGuid,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("isWorkshared")] bool IsWorkshared,
    [property: JsonPropertyName("syncedElementCount")] int SyncedElementCount
)
{
    // Alias keeps CTAI-compatible field name in outbound responses.
    [JsonPropertyName("ctaiElementCount")]
    public int CtaiElementCountAlias => SyncedElementCount;
}

/// <summary>
/// Pairs a DocumentInfo payload with its request id. For example, new DocumentInfoResponse("r1")
/// yields RequestId "r1", Type "document_info_response" and Document null, so a reply built from
/// the id alone carries no document. Whether a null document is written to the JSON depends on the
/// serializer options in use.
/// </summary>
public record DocumentInfoResponse(
    [property: JsonPropertyName("requestId")] string RequestId,
    [property: JsonPropertyName("type")] string Type = "document_info_response",
    [property: JsonPropertyName("document")] DocumentInfo? Document = null
);

// ---- query_error response ----------------------------------------------

public record QueryErrorResponse(
    [property: JsonPropertyName("requestId")] string RequestId,
    [property: JsonPropertyName("type")] string Type = "query_error",
    [property: JsonPropertyName("error")] string Error = ""
);

// ---- duplicate_type response -------------------------------------------

public record DuplicateTypeResponse(
    [property: JsonPropertyName("requestId")] string RequestId,
    [property: JsonPropertyName("type")] string Type = "duplicate_type_response",
    [property: JsonPropertyName("result")] Dralelor.RevitPlugin.Revit.DuplicateTypeResult? Result = null
);

// ---- load_family response -----------------------------------------------

public record LoadFamilyResponse(
    [property: JsonPropertyName("requestId")] string RequestId,
    [property: JsonPropertyName("type")] string Type = "load_family_response",
    [property: JsonPropertyName("result")] Dralelor.RevitPlugin.Revit.LoadFamilyResult? Result = null
);

// ---- get_parameters response ---------------------------------------------

public record GetParametersResponse(
    [property: JsonPropertyName("requestId")] string RequestId,
    [property: JsonPropertyName("type")] string Type = "get_parameters_response",
    [property: JsonPropertyName("result")] Dralelor.RevitPlugin.Revit.GetParametersResult? Result = null
);
